/*
 * These tests drive Installer end to end against a throwaway folder and the current user's
 * registry key, checking offline installs, digest-checked downloads, updates, uninstall and error
 * messages. The constructor points the release API at a loopback port that nothing listens on, so
 * an install falls back to the embedded program unless a test serves a release itself. Dispose
 * uninstalls and deletes the whole temporary parent. The tests share static state (the default
 * proxy, SetupConstants.ReleaseApi and the registry key), which is why test parallelization is
 * turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerekupSetup.Tests
{
    // Each test installs into a folder of its own; the release API and the mirror are reached only
    // on loopback: a proxy on a closed loopback port takes every request for another host.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Nested under a unique temp parent so Dispose can remove everything in one delete,
        /// including the config folder the uninstall test creates beside it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "perekup-test-" + Guid.NewGuid().ToString("N"), "Zensadex Перекуп");
        /// <summary>
        /// Collects every detail string the progress callback reports, so a test can check that a
        /// download was announced.
        /// </summary>
        private readonly List<string> _details = new List<string>();

        public InstallerTests()
        {
            // Nothing listens on this port, so requests to any non-loopback host fail; the true
            // argument bypasses the proxy for local addresses.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort(), true);
            // This port is also free and unlistened, so the release lookup is refused unless a
            // test starts a listener.
            SetupConstants.ReleaseApi = "http://127.0.0.1:" + FreePort() + "/latest";
        }

        public void Dispose()
        {
            Installer.Uninstall(_dir, false, (a, b, c) => { });
            Directory.Delete(Path.GetDirectoryName(_dir), true);
        }

        private string Install()
        {
            // Returns the path of the installed program and records each reported detail in
            // _details.
            return new Installer(_dir, true, (step, progress, detail) => _details.Add(detail)).Install();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; stopping the listener leaves it free but
            // closed.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static byte[] Embedded()
        {
            // These are the bytes the installer carries inside itself, which the tests compare
            // against what lands on disk.
            using (var s = typeof(Installer).Assembly.GetManifestResourceStream("ZalreFen.exe"))
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        private static object Key(string name)
        {
            // Returns null when the key or the value is missing, which the tests use to assert
            // removal.
            using (var key = Registry.CurrentUser.OpenSubKey(SetupConstants.RegKey))
                return key == null ? null : key.GetValue(name);
        }

        [Fact]
        public void OfflineInstallPutsTheEmbeddedProgramUninstallerAndRegistryKey()
        {
            string exe = Install();

            Assert.Equal(Path.Combine(_dir, "ZalreFen.exe"), exe);
            Assert.Equal(Embedded(), File.ReadAllBytes(exe));
            Assert.Equal("1.0.0", FileVersionInfo.GetVersionInfo(exe).FileVersion);
            Assert.True(File.Exists(Path.Combine(_dir, "Uninstall.exe")));
            Assert.Equal("1.0.0", Key("DisplayVersion"));
            // InstallLocation is stored with a trailing backslash.
            Assert.Equal(_dir + "\\", Key("InstallLocation"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InstallsTheLatestReleaseOnlyWhenItsDigestMatches(bool digestMatches)
        {
            byte[] embedded = Embedded();
            // Appending bytes makes the served file differ from the embedded one.
            byte[] served = embedded.Concat(Encoding.ASCII.GetBytes("release")).ToArray();
            string hex;
            using (var sha = SHA256.Create())
                hex = BitConverter.ToString(sha.ComputeHash(digestMatches ? served : embedded)).Replace("-", "").ToLowerInvariant();
            string root = "http://127.0.0.1:" + FreePort() + "/";
            SetupConstants.ReleaseApi = root + "latest";
            // This JSON mimics a release listing: a tag, one asset with its download URL, size and
            // "sha256:"-prefixed digest.
            string json = "{\"tag_name\":\"v2.0.0\",\"assets\":[{\"name\":\"ZalreFen.exe\",\"browser_download_url\":\"" +
                          root + "ZalreFen.exe\",\"size\":" + served.Length + ",\"digest\":\"sha256:" + hex + "\"}]}";

            using (var http = new HttpListener())
            {
                http.Prefixes.Add(root);
                http.Start();
                // Answers /latest with the JSON and any other path with the served bytes;
                // GetContext throws once the using block stops the listener, which ends the loop.
                Task.Run(() =>
                {
                    while (http.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = http.GetContext(); } catch { return; }
                        byte[] body = c.Request.Url.AbsolutePath == "/latest" ? Encoding.UTF8.GetBytes(json) : served;
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
                Install();
            }

            byte[] installed = File.ReadAllBytes(Path.Combine(_dir, "ZalreFen.exe"));
            // A bad digest must leave the embedded program installed, not the downloaded one.
            Assert.Equal(digestMatches ? served : embedded, installed);
            // The download detail is reported in both cases, before the digest decides.
            Assert.Contains(_details, d => d != null && d.StartsWith("Загрузка · "));
        }

        [Fact]
        public void UpdateFindsThePreviousFolderAndKeepsASameOrNewerProgram()
        {
            Install();
            Assert.Equal(_dir, Installer.PreviousDir());

            string exe = Path.Combine(_dir, "ZalreFen.exe");
            // Appending text leaves the version resource at 1.0.0, so a reinstall sees the same
            // version and keeps the file.
            File.AppendAllText(exe, "same version, kept");
            byte[] kept = File.ReadAllBytes(exe);
            Install();
            Assert.Equal(kept, File.ReadAllBytes(exe));

            // Plain text has no version information, and the test expects it to be replaced by the
            // embedded program.
            File.WriteAllText(exe, "older");
            Install();
            Assert.Equal(Embedded(), File.ReadAllBytes(exe));
        }

        [Fact]
        public void UninstallRemovesProgramLeftoversAndKeyAndDataOnlyWhenAsked()
        {
            string config = Path.Combine(Path.GetDirectoryName(_dir), "config");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen");
            Directory.CreateDirectory(data);
            Install();
            // These leftover files must go with the program on uninstall.
            File.WriteAllText(Path.Combine(_dir, "ZalreFen.exe.old-1"), "");
            File.WriteAllText(Path.Combine(_dir, "ZalreFen.exe.download"), "");

            Installer.Uninstall(_dir, false, (a, b, c) => { });
            // After an uninstall that keeps data, only the uninstaller remains in the folder, and
            // the data folder survives.
            Assert.Equal(new[] { Path.Combine(_dir, "Uninstall.exe") }, Directory.GetFiles(_dir));
            Assert.Null(Key("DisplayVersion"));
            Assert.True(Directory.Exists(data));

            Installer.Uninstall(_dir, true, (a, b, c) => { });
            Assert.False(Directory.Exists(data));

            // RemoveLeftovers deletes the install folder itself.
            Installer.RemoveLeftovers(_dir);
            Assert.False(Directory.Exists(_dir));
        }
    }

    public class ExplainTests
    {
        [Fact]
        public void ExplainTellsTheUserWhatWentWrong()
        {
            // A SetupException message passes through unchanged, while web and access errors get
            // fixed prefixes.
            Assert.Equal("нет файла", Installer.Explain(new SetupException("нет файла")));
            Assert.StartsWith("Нет связи с сервером загрузки.", Installer.Explain(new WebException("timeout")));
            Assert.StartsWith("Нет доступа к папке установки.", Installer.Explain(new UnauthorizedAccessException("denied")));
        }
    }
}
