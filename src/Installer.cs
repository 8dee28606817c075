/*
 * Installs, updates and uninstalls a single Windows program for the current user. Install closes
 * any running copy, fetches the latest release description from the GitHub API (falling back to a
 * second server), downloads and verifies the executable, or uses a copy embedded in this assembly
 * when no download path works. It then copies itself in as the uninstaller and writes an HKCU
 * uninstall registry entry and shortcuts. Uninstall reverses these steps in an order that keeps
 * the registry entry until the program file is really gone. Progress goes to the caller through
 * ReportFn as a step index and an overall fraction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PerekupSetup
{
    internal enum Page
    {
        Welcome, Installing, Done, Error,
        UninstallAsk, Uninstalling, UninstallDone
    }

    /// <summary>
    /// Marks errors whose message is already fit for the user: Explain returns it verbatim,
    /// Download does not retry it, and IsDownloadFailure still counts it as a reason to fall back
    /// to the embedded copy.
    /// </summary>
    internal sealed class SetupException : Exception
    {
        public SetupException(string message) : base(message) { }
    }

    // Собственно работа установщика: скачивание и установка.
    internal sealed class Installer
    {
        private readonly string _dir;
        private readonly bool _desktop;
        /// <summary>
        /// step is the wizard stage (0 closing/looking up, 1 downloading/verifying, 2 placing, 3
        /// shortcuts/done). progress is an overall fraction from 0 to 1 that rises across calls
        /// during Install.
        /// </summary>
        public delegate void ReportFn(int step, double progress, string detail);
        private readonly ReportFn _report;

        /// <summary>
        /// One release asset as read from the API: Url is where Download reads from and may be
        /// switched to MirrorUrl mid-download. Sha256 is lowercase hex or null when no digest was
        /// given. Size is the byte count from the API, used when the response has no
        /// Content-Length.
        /// </summary>
        private sealed class Release
        {
            public string Tag;
            public string Url;
            public long Size;
            public string Sha256;
            public string MirrorUrl;
        }

        public Installer(string dir, bool desktop, ReportFn report)
        {
            _dir = dir; _desktop = desktop; _report = report;
        }

        // Ставит программу: сначала свежая версия с сайта, а если до сайта не
        // пробиться — тот файл, что лежит внутри установщика.
        // Возвращает путь к поставленной программе.
        public string Install()
        {
            // Runs first so the old executable is not locked when ReplaceFile later deletes or
            // renames it.
            _report(0, 0.03, "Закрываю программу, если открыта…");
            CloseRunningApp(_dir);

            Directory.CreateDirectory(_dir);

            _report(0, 0.06, "Узнаю последнюю версию…");
            string exe = Path.Combine(_dir, SetupConstants.ExeName);
            // The new file is downloaded beside the real one under a separate name, so a failed
            // download never damages the installed program.
            string tmp = exe + ".download";
            string tag = PrepareProgram(exe, tmp);
            _report(2, 0.90, tag == null ? "Оставляю установленную версию…"
                                         : "Ставлю версию " + tag + "…");

            // A null tag means the installed file is at least as new as the embedded copy, so it
            // is left untouched and no temporary file exists.
            if (tag != null) ReplaceFile(tmp, exe);

            // Деинсталлятор — копия этого же приложения:
            // по «Удалить программу» вызывается Uninstall.exe /uninstall.
            string uni = Path.Combine(_dir, SetupConstants.UninstallerName);
            string selfExe = Application.ExecutablePath;
            // Skips the copy when setup is already running as the uninstaller itself, since a
            // running executable cannot be overwritten with itself.
            if (!string.Equals(Path.GetFullPath(selfExe), Path.GetFullPath(uni),
                               StringComparison.OrdinalIgnoreCase))
                File.Copy(selfExe, uni, true);
            // Removes the uninstaller files a previous installer left in the same folder, so only
            // this uninstaller remains.
            TryDelete(Path.Combine(_dir, "unins000.exe"));
            TryDelete(Path.Combine(_dir, "unins000.dat"));

            // Called after the program file is in place because it reads the executable's version
            // and size.
            WriteRegistry(exe, uni);

            _report(3, 0.96, "Создаю ярлыки…");
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                SetupConstants.AppName + ".lnk"), exe);
            if (_desktop)
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    SetupConstants.AppName + ".lnk"), exe);

            _report(3, 1.0, "Всё готово");
            return exe;
        }

        // Готовит файл программы во временный путь «tmp» и возвращает версию для
        // записи в реестре, либо null, если можно оставить уже стоящий файл.
        private string PrepareProgram(string exe, string tmp)
        {
            // Tries the network first. Only errors classified by IsDownloadFailure lead to the
            // embedded copy; anything else propagates to the caller unchanged.
            try
            {
                Release latest = GetLatestRelease();
                Download(latest, tmp);
                return latest.Tag;
            }
            catch (Exception ex)
            {
                if (!IsDownloadFailure(ex)) throw;
                // До сайта не пробиться — ставим тот файл, что лежит внутри установщика.
                _report(1, 0.08, "Скачивание недоступно. Использую встроенную копию…");
                try
                {
                    // The embedded resource is written to the same temporary path a download would
                    // use, so Install treats both sources the same way.
                    using (Stream s = Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("ZalreFen.exe"))
                    using (FileStream f = File.Create(tmp))
                        s.CopyTo(f);
                    // An empty Release has no Sha256, so only the MZ and minimum size check runs
                    // on the embedded copy.
                    Verify(new Release(), tmp);

                    Version v = ReadVersion(tmp);
                    // Обновлять нечем, когда на этой машине уже лежит программа той
                    // версии, что в установщике, либо новее.
                    if (File.Exists(exe) && ReadVersion(exe) >= v)
                    {
                        File.Delete(tmp);
                        return null;
                    }
                    return v.ToString(3);
                }
                catch
                {
                    // Removes a half-written temporary file before rethrowing, so a failed
                    // fallback leaves nothing behind.
                    TryDelete(tmp);
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a comparable Version from the four file version parts of the executable's version
        /// resource.
        /// </summary>
        private static Version ReadVersion(string path)
        {
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(path);
            return new Version(fv.FileMajorPart, fv.FileMinorPart,
                               fv.FileBuildPart, fv.FilePrivatePart);
        }

        // Сбои сети и скачивания, при которых программу можно поставить из копии,
        // уже лежащей внутри установщика.
        private static bool IsDownloadFailure(Exception ex)
        {
            // The broad set also covers parse failures from the API answer. Bad JSON, a malformed
            // URI (a FormatException) and a non-numeric or huge size from Convert.ToInt64 all
            // trigger the mirror or embedded fallback instead of aborting setup.
            return ex is WebException || ex is IOException || ex is SetupException
                || ex is ArgumentException || ex is InvalidOperationException
                || ex is FormatException || ex is OverflowException;
        }

        // ───────── сеть ─────────

        private static HttpWebRequest Request(string url)
        {
            // Defaults for every request: a 30 s connect and read timeout, redirects followed, and
            // gzip/deflate decoded, since release downloads usually redirect to a storage host.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "ZalreFen-Setup";
            r.Timeout = 30000;
            r.ReadWriteTimeout = 30000;
            r.AllowAutoRedirect = true;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return r;
        }

        // Сперва GitHub напрямую. Только если GitHub не отвечает,
        // берём тот же релиз через запасной сервер.
        private static Release GetLatestRelease()
        {
            try
            {
                return GetLatestRelease(SetupConstants.ReleaseApi);
            }
            catch (Exception first)
            {
                if (!IsDownloadFailure(first)) throw;
                try
                {
                    // A release read from the second server is downloaded only from there:
                    // MirrorUrl equals Url, so Download never switches hosts for it.
                    Release rel = GetLatestRelease("https://mirror.example/dl/latest");
                    rel.MirrorUrl = rel.Url;
                    return rel;
                }
                catch (Exception second)
                {
                    if (!IsDownloadFailure(second)) throw;
                }
                // This bare throw rethrows the first (GitHub) exception, not the mirror's, because
                // it sits in the outer catch after the inner one completed without rethrowing.
                throw;
            }
        }

        // Разбирает последний релиз из JSON-ответа API.
        private static Release GetLatestRelease(string apiUrl)
        {
            // The shorter 8 s timeouts replace the defaults for both the GitHub and the mirror
            // query, not for the file download.
            HttpWebRequest req = Request(apiUrl);
            req.Timeout = 8000;    // на запасной путь не ждём долго
            req.ReadWriteTimeout = 8000;
            req.Accept = "application/vnd.github+json";

            string body;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // A 403 answer is turned into a SetupException with a wait-and-retry message. It
                // still counts as a download failure, so the mirror is tried next.
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.Forbidden)
                    throw new SetupException("GitHub временно ограничил запросы. " +
                        "Подожди пару минут и нажми «Повторить».");
                throw;
            }

            var js = new JavaScriptSerializer();
            // Raises the serializer's default length limit so a release with a long body or many
            // assets still parses.
            js.MaxJsonLength = 16 * 1024 * 1024;
            Dictionary<string, object> root = js.DeserializeObject(body) as Dictionary<string, object>;
            if (root == null) throw new SetupException("Не удалось прочитать ответ GitHub.");

            Release rel = new Release();
            rel.Tag = Str(root, "tag_name") ?? "";

            // Picks the program asset: an .exe whose name has neither "setup" nor "install". The
            // loop keeps overwriting rel, so an exact match on ExeName wins and stops it;
            // otherwise the last qualifying .exe is used.
            IEnumerable assets = root.ContainsKey("assets") ? root["assets"] as IEnumerable : null;
            if (assets != null)
            {
                foreach (object a in assets)
                {
                    Dictionary<string, object> asset = a as Dictionary<string, object>;
                    if (asset == null) continue;
                    string name = Str(asset, "name") ?? "";
                    // программа сама — .exe без слов «setup»/«install».
                    if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("install", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    rel.Url = Str(asset, "browser_download_url");
                    object sz;
                    // A missing or null size gives 0, which DownloadOnce reads as an unknown
                    // length when the server also sends none.
                    rel.Size = (asset.TryGetValue("size", out sz) && sz != null) ? Convert.ToInt64(sz) : 0L;
                    string digest = Str(asset, "digest");     // "sha256:<hex>" — если GitHub его отдал
                    // Example: "sha256:AB12…" becomes "ab12…" after removing the 7-character
                    // prefix; any other or absent digest leaves Sha256 null and skips the hash
                    // check.
                    rel.Sha256 = (digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                        ? digest.Substring(7).Trim().ToLowerInvariant() : null;
                    if (string.Equals(name, SetupConstants.ExeName, StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            if (string.IsNullOrEmpty(rel.Url))
                throw new SetupException("В последнем релизе нет файла программы (ZalreFen.exe).");

            // The mirror address is derived from the tag and the asset's file name, both escaped,
            // so it is only built when the release has a tag.
            if (rel.Tag.Length > 0)
            {
                string fileName = Path.GetFileName(new Uri(rel.Url).AbsolutePath);
                rel.MirrorUrl = "https://mirror.example/dl/asset/" + Uri.EscapeDataString(rel.Tag) +
                                "/" + Uri.EscapeDataString(fileName);
            }
            return rel;
        }

        /// <summary>
        /// Returns null both for a missing key and for a value that is not a string.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v as string : null;
        }

        // Качает файл до трёх раз; при сбое переходит на запасной адрес.
        private void Download(Release rel, string path)
        {
            // Three attempts in total. The first network error switches to the mirror at once,
            // without a pause and using up an attempt. Example: GitHub fails, the mirror fails on
            // attempt 2, a 3000 ms pause follows, and if attempt 3 fails the last error is thrown.
            Exception last = null;
            for (int a = 1; a <= 3; a++)
            {
                // A download only counts as done after Verify passes, so a truncated or mismatched
                // file never reaches the caller.
                try { DownloadOnce(rel, path, a); Verify(rel, path); return; }
                catch (SetupException)            // подмена — повтор не поможет
                {
                    TryDelete(path);
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exception types (parsing, arguments) are not retried and leave at
                    // once.
                    if (!(ex is WebException || ex is IOException)) throw;
                    last = ex;
                    TryDelete(path);
                    // The inequality makes the switch happen only once; after it, Url equals
                    // MirrorUrl and later errors fall through to the pause.
                    if (!string.IsNullOrEmpty(rel.MirrorUrl) && rel.Url != rel.MirrorUrl)
                    {
                        rel.Url = rel.MirrorUrl;      // первая же ошибка — сразу на запасной
                        continue;
                    }
                    if (a < 3) Thread.Sleep(1500 * a);
                }
            }
            throw last;
        }

        private void DownloadOnce(Release rel, string path, int attempt)
        {
            string header = attempt == 1 ? "Начинаю загрузку…"
                                         : "Пробую ещё раз (" + attempt + " из 3)…";
            _report(1, 0.08, header);

            HttpWebRequest req = Request(rel.Url);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream net = resp.GetResponseStream())
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write,
                                                  FileShare.None, 1 << 20))
            {
                // Content-Length takes priority, the API size is second, and 0 means the length is
                // unknown: no percentage is reported and no completeness check is made.
                long total = resp.ContentLength > 0 ? resp.ContentLength : rel.Size;
                byte[] buf = new byte[1 << 18];
                long got = 0;
                int lastThousandth = -1;
                int read;
                while ((read = net.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, read);
                    got += read;
                    if (total > 0)
                    {
                        // Progress is tracked in thousandths and reported only on a rise of at
                        // least 4 (0.4 %) or at the end. Example: a 50 MB file reports about 250
                        // times, not once per 256 KB buffer.
                        int thousandth = (int)(got * 1000 / total);
                        if (thousandth - lastThousandth >= 4 || got == total)
                        {
                            lastThousandth = thousandth;
                            // Maps the download onto the 0.08–0.88 span of the overall bar, e.g.
                            // halfway gives 0.08 + 0.40 = 0.48.
                            _report(1, 0.08 + 0.80 * got / total,
                                    "Загрузка · " + Mb(got) + " из " + Mb(total) + " МБ");
                        }
                    }
                }
                // Thrown as IOException so Download treats a short file as a network failure and
                // retries it.
                if (total > 0 && got != total)
                    throw new IOException("Файл скачался не полностью (" + got + " из " + total + " байт).");
            }
        }

        private void Verify(Release rel, string path)
        {
            _report(1, 0.88, "Проверяю файл…");
            using (FileStream fs = File.OpenRead(path))
            {
                // Программа — .exe, значит начинается с «MZ»; пустой или обрезанный
                // файл так не начинается ни под каким видом.
                if (fs.Length < 1 << 20 || fs.ReadByte() != 'M' || fs.ReadByte() != 'Z')
                    throw new SetupException("Скачанный файл повреждён. Нажми «Повторить».");
            }
            // Сверяем с контрольной суммой, если GitHub её отдал: пришло именно то,
            // что лежит в релизе, а не подмена по дороге.
            if (!string.IsNullOrEmpty(rel.Sha256))
            {
                string got;
                using (FileStream fs = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                    got = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                if (got != rel.Sha256)
                    throw new SetupException("Файл не прошёл проверку подлинности (SHA-256 не совпал с релизом). " +
                        "Нажми «Повторить».");
            }
        }

        private static string Mb(long b)
        {
            // Bytes to MiB with one decimal, e.g. 5242880 gives "5.0" (the decimal mark follows
            // the current culture).
            return (b / 1048576.0).ToString("0.0");
        }

        // ───────── установка на диск ─────────

        // Файл программы заменяем: если старый не удаляется, он уезжает в
        // .old, а новый занимает его имя.
        private static void ReplaceFile(string tmp, string exe)
        {
            if (File.Exists(exe))
            {
                // A locked executable can often be renamed though not deleted, so it is moved
                // aside under a unique tick-stamped name and the new file can take its place.
                try { File.Delete(exe); }
                catch { File.Move(exe, exe + ".old-" + DateTime.Now.Ticks); }
            }
            // Runs before the cleanup below, so the program is installed even if cleaning old
            // copies fails.
            File.Move(tmp, exe);
            // старые копии не копятся на каждой машине
            try
            {
                // Renamed copies that were still locked on earlier runs are removed now if they
                // have been freed. Failures are ignored because the install itself has already
                // succeeded.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe), "ZalreFen.exe.old*"))
                    TryDelete(f);
                TryDelete(exe + ".new");
            }
            catch { }
        }

        // Запись в реестре — под ключом этого приложения, по которому
        // она же и удаляется. Указываем размер и версию.
        private static void WriteRegistry(string exe, string uninstaller)
        {
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
            string version = fv.FileMajorPart + "." + fv.FileMinorPart + "." + fv.FileBuildPart;
            // Size in KB sums the program and the uninstaller, each rounded down: 5,000,000 and
            // 300,000 bytes give 4882 + 292 = 5174.
            long kb = new FileInfo(exe).Length / 1024 + new FileInfo(uninstaller).Length / 1024;

            // Per-user key, so no administrator rights are needed. CreateSubKey opens an existing
            // key, and values from a previous install are overwritten.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SetupConstants.RegKey))
            {
                key.SetValue("DisplayName", SetupConstants.AppName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("Publisher", "Zensadex");
                key.SetValue("URLInfoAbout", "https://vendor.example");
                // путь с концевым слэшем
                key.SetValue("InstallLocation", Path.GetDirectoryName(exe) + "\\");
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The registry value is a 32-bit DWORD, so the size is clamped to int.MaxValue
                // before the cast.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);

                // Старые значения от прежней установки
                foreach (string stale in new[] { "QuietUninstallString", "Inno Setup: App Path", "Inno Setup: Setup Version" })
                {
                    // The false argument makes a missing value not an error. Other failures are
                    // swallowed so stale values never block installation.
                    try { key.DeleteValue(stale, false); }
                    catch { }
                }
            }
        }

        private static void Shortcut(string lnk, string target)
        {
            try { ShortcutCore(lnk, target); }
            catch { }    // ярлык не обязателен: запустить можно и через папку установки
        }

        // Ярлык через WScript.Shell, поздней привязкой.
        private static void ShortcutCore(string lnk, string target)
        {
            // Without the WScript.Shell COM class no shortcut is made, and Shortcut's caller
            // learns nothing.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            object shell = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                                           null, shell, new object[] { lnk });
                Type ts = sc.GetType();
                ts.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                ts.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc,
                                new object[] { Path.GetDirectoryName(target) });
                ts.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc,
                                new object[] { target + ",0" });   // иконка прямо из exe — без отдельного файла
                ts.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { SetupConstants.AppName });
                ts.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                // COM objects are released explicitly so the shell object is not kept alive until
                // garbage collection; the finally releases the shell even if shortcut creation
                // throws.
                Marshal.ReleaseComObject(sc);
            }
            finally { Marshal.ReleaseComObject(shell); }
        }

        // ───────── закрытие программы ─────────

        private static void CloseRunningApp(string dir)
        {
            // Matches by process name only, so copies running from any folder are closed, not just
            // those in the install folder.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SetupConstants.ExeName)))
            {
                try
                {
                    // Skips the current process, in case this setup runs under the same executable
                    // name.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;   // это мы сами
                    // Asks politely first: a window close and up to 8 s to exit. Kill is used only
                    // if that fails, with up to 5 s more wait.
                    if (p.CloseMainWindow() && p.WaitForExit(8000)) continue;
                    if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        // ───────── служебное ─────────

        public static string PreviousDir()
        {
            // Reads the folder a previous install recorded in the registry, so the wizard can
            // offer the same place again.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SetupConstants.RegKey))
                {
                    string loc = key == null ? null : key.GetValue("InstallLocation") as string;
                    // Removes the trailing backslash WriteRegistry adds; empty or whitespace
                    // values count as no previous install.
                    return string.IsNullOrWhiteSpace(loc) ? null : loc.TrimEnd('\\');
                }
            }
            catch { return null; }
        }

        public static bool CanWrite(string dir)
        {
            // проверяем ближайшую существующую папку — сама цель может ещё не быть создана
            try
            {
                // Walks up to the nearest existing ancestor. Example: for C:\Apps\New\Sub where
                // only C:\Apps exists, the probe file is written in C:\Apps.
                string d = dir;
                while (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
                // Reached when no part of the path exists, e.g. a drive that is absent.
                if (string.IsNullOrEmpty(d)) return false;
                // A random GUID name avoids clashing with any real file and with parallel probes.
                string probe = Path.Combine(d, ".zensadex-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok"); File.Delete(probe); return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the installed program from its own folder; a null or missing path and start
        /// errors are ignored.
        /// </summary>
        public static void Launch(string exe)
        {
            try
            {
                if (exe != null && File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
            }
            catch { }
        }

        // ───────── удаление ─────────

        public static void Uninstall(string dir, bool deleteData, ReportFn report)
        {
            // The program is closed and its scheduled update task removed before any file is
            // deleted, so neither can hold the files open.
            report(0, 0.10, "Закрываю программу…");
            CloseRunningApp(dir);
            // заодно убираем и авто-обновление из планировщика
            RunHidden("schtasks.exe", "/Delete /F /TN \"" + SetupConstants.AutoUpdateTask + "\"", wait: true);
            Thread.Sleep(400);

            report(1, 0.40, "Удаляю файлы…");
            string exe = Path.Combine(dir, SetupConstants.ExeName);
            // Deleted first on its own because it alone decides below whether uninstall succeeded.
            TryDelete(exe);                                                // сама программа
            // Also removes renamed old copies, unfinished downloads and a previous installer's
            // uninstall files; each pattern fails independently.
            foreach (string f in new[] { "ZalreFen.exe.old*", "ZalreFen.exe.new", "ZalreFen.exe.download", "unins000.*" })
            {
                try { foreach (string x in Directory.GetFiles(dir, f)) TryDelete(x); }
                catch { }
            }

            // User data in the roaming AppData folder is removed only when the caller asks for it.
            if (deleteData)
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen");
                try { if (Directory.Exists(data)) Directory.Delete(data, true); }
                catch { }
            }

            // Checked before shortcuts and registry are touched, so after this error the entry in
            // the installed-programs list remains and the user can retry.
            if (File.Exists(exe))
                throw new SetupException("Не получилось удалить программу — возможно, она ещё открыта. " +
                                         "Закрой её и нажми «Повторить».");
            Thread.Sleep(300);

            report(2, 0.75, "Убираю ярлыки…");
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                   SetupConstants.AppName + ".lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                   SetupConstants.AppName + ".lnk"));

            // Removes the uninstall entry and all its values; false means an already missing key
            // is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(SetupConstants.RegKey, false); }
            catch { }
            Thread.Sleep(300);
            report(3, 1.0, "Готово");
            // Keeps the final 100 % state visible briefly before the caller moves on.
            Thread.Sleep(300);   // чтобы этап дошёл до 100% глазами, а не схлопнулся сразу
        }

        // Убирает деинсталлятор, если запущен не он сам, и пустую папку программы.
        public static void RemoveLeftovers(string dir)
        {
            // Run after Uninstall. When another copy is running, the uninstaller file is deleted
            // with up to 10 tries 300 ms apart (about 3 s), since it may still be exiting.
            try
            {
                string uni = Path.Combine(dir, SetupConstants.UninstallerName);
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath),
                                   Path.GetFullPath(uni), StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 0; i < 10 && File.Exists(uni); i++)
                    {
                        TryDelete(uni);
                        if (File.Exists(uni)) Thread.Sleep(300);   // файл ещё занят — подождём
                    }
                }
                // Deletes the folder only when nothing at all is left in it, so files the user put
                // there are kept.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);   // пустую папку убираем
            }
            catch { }
        }

        /// <summary>
        /// Starts a console tool with no window. With wait it blocks for at most 10 s; launch
        /// failures are ignored.
        /// </summary>
        private static void RunHidden(string file, string args, bool wait = true)
        {
            try
            {
                var psi = new ProcessStartInfo(file, args)
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi))
                    if (wait && p != null) p.WaitForExit(10000);
            }
            catch { }
        }

        /// <summary>
        /// Best-effort delete used wherever a leftover file must not stop the flow; the caller
        /// checks existence again where it matters.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        // Объясняет применительно к делу вместо «System.Net.WebException».
        public static string Explain(Exception ex)
        {
            // User-facing messages come in four kinds: SetupException text as is, network errors
            // (including IOExceptions mentioning "network") and access denial with the raw message
            // appended, and any other error's raw message.
            if (ex is SetupException) return ex.Message;
            if (ex is WebException || (ex is IOException && ex.Message.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0))
                return "Нет связи с сервером загрузки. Проверь интернет и нажми «Повторить».\n\n(" + ex.Message + ")";
            if (ex is UnauthorizedAccessException)
                return "Нет доступа к папке установки. Выбери другую папку или закрой программу, если она открыта.\n\n(" + ex.Message + ")";
            return ex.Message;
        }
    }
}
