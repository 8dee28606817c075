/*
 * Entry point and shared constants for a Windows Forms installer that also acts as its own
 * uninstaller. With /uninstall but no usable /dir value, Main copies the running executable to the
 * temp folder, starts that copy with the original folder passed as /dir, and exits. Otherwise it
 * enables TLS 1.2, takes a named mutex so only one instance runs, and opens SetupForm with the
 * uninstall flag. UiState gathers the mutable values of the wizard, and HitButton pairs an id with
 * a rectangle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace PerekupSetup
{
    static class SetupConstants
    {
        public const string AppName = "Zensadex Перекуп";
        public const string ExeName = "ZalreFen.exe";
        public const string UninstallerName = "Uninstall.exe";
        public const string Site = "https://vendor-site.example";

        public const string Mirror = "https://sync-mirror.example/dl";
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7E1C4E2A-5B7D-4C1E-9A1F-3D6B2C8E4F10}_is1";
        public const string AutoUpdateTask = "ZalreFen AutoUpdate";

        /// <summary>
        /// The file size is read on every access. For example, a 2,000,000-byte executable gives
        /// 125,829,120 + 2,000,000 = 127,829,120 bytes.
        /// </summary>
        public static long NeedBytes
        {
            // 120 MiB plus this executable's own size.
            get { return 120L * 1024 * 1024 + new FileInfo(Application.ExecutablePath).Length; }
        }
        /// <summary>
        /// The path is rebuilt on every access: LocalApplicationData, then Programs, then AppName.
        /// </summary>
        public static string DefaultDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
            }
        }

        public static string ReleaseApi = "https://api.github.com/repos/example-owner/ZalreFen/releases/latest";

        public static readonly Color Bg     = Color.FromArgb(9, 9, 14);
        public static readonly Color Panel  = Color.FromArgb(14, 14, 21);
        public static readonly Color Line   = Color.FromArgb(34, 34, 46);
        public static readonly Color Text   = Color.FromArgb(240, 240, 246);
        public static readonly Color Gray   = Color.FromArgb(150, 150, 168);
        public static readonly Color Dim    = Color.FromArgb(88, 88, 104);
        public static readonly Color Violet = Color.FromArgb(140, 92, 255);
        public static readonly Color Pink   = Color.FromArgb(255, 79, 168);
        public static readonly Color Red    = Color.FromArgb(255, 99, 99);
    }

    static class Program
    {
        public static string UninstallDir;

        [STAThread]
        static int Main(string[] args)
        {
            var uninstall = args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase));
            if (uninstall)
            {
                // The folder must be the argument right after /dir. If /dir is the last argument,
                // or absent, the temp relaunch is tried instead.
                int i = Array.FindIndex(args, a => string.Equals(a, "/dir", StringComparison.OrdinalIgnoreCase));
                // A trailing backslash is trimmed so the path compares and combines consistently.
                if (i >= 0 && i + 1 < args.Length) UninstallDir = args[i + 1].TrimEnd('\\');
                else if (RelaunchFromTemp()) return 0;
            }

            // This adds TLS 1.2 to the enabled protocols without removing any others. Any failure
            // is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            bool created;
            // The mutex is requested as initially owned and stays open until Application.Run
            // returns and the using block ends.
            using (new System.Threading.Mutex(true, "ZalreFenSetup_v2", out created))
            {
                // Only one setup instance runs. A second one exits quietly with code 0.
                if (!created) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm(uninstall));
            }
            return 0;
        }

        /// <summary>
        /// Returns true only after the temp copy has been started.
        /// </summary>
        static bool RelaunchFromTemp()
        {
            try
            {
                string self = Application.ExecutablePath;
                string dir = Path.GetDirectoryName(self);
                // The temp copy always has the same file name, and File.Copy is told to overwrite
                // it, so an older copy is replaced.
                string copy = Path.Combine(Path.GetTempPath(), "ZalreFen-Uninstall.exe");
                File.Copy(self, copy, true);
                // The directory is wrapped in quotes so that a path with spaces reaches the copy
                // as the single value after /dir.
                Process.Start(new ProcessStartInfo(copy, "/uninstall /dir \"" + dir + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                });
                return true;
            }
            catch { return false; }
        }
    }

    // ------------------------------------------------------------------
    sealed class UiState
    {
        public Page Page;
        /// <summary>
        /// The install folder starts at DefaultDir, and the desktop shortcut option starts enabled.
        /// </summary>
        public string InstallDir = SetupConstants.DefaultDir;
        public bool DesktopShortcut = true;
        public bool IsUpdate;
        public bool DeleteData;
        public string DirProblem;
        public string SpaceText = "";
        public string Detail = "";
        public string Error = "";
        public int Step;
        public double Progress;
        public string Hover;
        public bool Busy;
        public int Slide;
        /// <summary>
        /// NextSlide starts at -1, while Slide starts at 0.
        /// </summary>
        public int NextSlide = -1;
        public float Fade;
    }

    /// <summary>
    /// Id names the button, and Rect is the area that belongs to it.
    /// </summary>
    sealed class HitButton { public string Id; public RectangleF Rect; public HitButton(string id, RectangleF r) { Id = id; Rect = r; } }
}
