using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RALMENEX.Shared;

namespace RALMENEX.Launcher
{
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and changed by the verb handlers, which save after each
        /// change; also saved when the form closes.
        /// </summary>
        private readonly LauncherSettings settings;
        private WebBrowser browser;
        /// <summary>
        /// The game started by OnLaunch, or null if none has been started. Prototype processes are
        /// not kept here, so IsGameRunning ignores them.
        /// </summary>
        private Process gameProcess;
        /// <summary>
        /// Set only after a successful launch. Null means "no log yet" both for the "hasLog" reply
        /// and for OnOpenLog.
        /// </summary>
        private string lastLogDirectory;

        /// <summary>
        /// Any navigation whose URL starts with this prefix, in any letter case, is a command from
        /// the page and is never loaded.
        /// </summary>
        private const string BridgeScheme = "ralmenex://";

        public LauncherForm()
        {
            // Loaded before the browser exists, so no handler can run while settings is still
            // null.
            settings = LauncherSettings.Load();

            Text = "DRARIMEX.DOOM 2D Launcher";
            ClientSize = new Size(1000, 720);
            MinimumSize = new Size(860, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(0x13, 0x15, 0x1D);
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            // The context menu and drag-and-drop are turned off, so the user cannot move the
            // control away from the launcher page. Script errors are suppressed so they raise no
            // dialogs.
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.AllowWebBrowserDrop = false;
            browser.WebBrowserShortcutsEnabled = true;
            browser.ScriptErrorsSuppressed = true;
            // The handler is attached before the first Navigate, so the bridge works from the
            // first page load.
            browser.Navigating += OnNavigating;
            Controls.Add(browser);

            LoadPage();
        }

        /// <summary>
        /// The CSS and script are inlined into the placeholder comments of ui.html, so the page
        /// needs no other files. Brand runs on the CSS and then on the whole page, which also
        /// brands the inlined script. Any missing asset throws out of this method.
        /// </summary>
        public static string AssemblePage()
        {
            string page = ReadAsset("ui.html");
            page = page.Replace("/*__STYLE__*/", Brand(ReadAsset("theme.css")));
            page = page.Replace("/*__SCRIPT__*/", ReadAsset("app.js"));
            return Brand(page);
        }

        /// <summary>
        /// The first dot in the name is wrapped in &lt;em&gt;: "DRARIMEX.DOOM 2D" becomes
        /// "DRARIMEX&lt;em&gt;.&lt;/em&gt;DOOM 2D". A name with no dot, or with the dot first or
        /// last, is used unmarked.
        /// </summary>
        private static string Brand(string asset)
        {
            const string name = "DRARIMEX.DOOM 2D";
            int dot = name.IndexOf('.');
            string marked = (dot > 0 && dot < name.Length - 1)
                ? name.Substring(0, dot) + "<em>" + name.Substring(dot, 1) + "</em>" + name.Substring(dot + 1)
                : name;
            // No token is contained in another and no replacement value contains a token, so the
            // order of these replacements does not matter.
            return asset
                .Replace("__BRAND_NAME__", name)
                .Replace("__BRAND_MARKED__", marked)
                .Replace("__BRAND_TITLE__", "DRARIMEX.DOOM 2D Launcher")
                .Replace("__BRAND_TAGLINE__", "Doom 2D on a native Win32 engine")
                .Replace("__BRAND_VERSION__", "2.3.0")
                .Replace("__BRAND_PRIMARY__", "#FF4D5A")
                .Replace("__BRAND_SECONDARY__", "#C8303C")
                .Replace("__BRAND_DARK__", "#1A0A0E")
                .Replace("__BRAND_ONDARK__", "#FFFFFF");
        }

        /// <summary>
        /// Looks up the resource "RALMENEX.Launcher.Assets." plus the name and decodes it as UTF-8.
        /// A missing resource throws; LoadPage catches that and shows it.
        /// </summary>
        private static string ReadAsset(string name)
        {
            using (Stream stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("RALMENEX.Launcher.Assets." + name))
            {
                if (stream == null)
                {
                    throw new Exception("Missing embedded asset: " + name);
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private void LoadPage()
        {
            try
            {
                // The assembled page is rewritten to a file under the launcher's data directory
                // each time the form opens, and the browser opens that file by its path.
                string dir = Path.Combine(LauncherSettings.DataDirectory, "webview");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "launcher.html");
                File.WriteAllText(path, AssemblePage(), new UTF8Encoding(false));
                string tab = Environment.GetEnvironmentVariable("RALMENEX_LAUNCHER_TAB");
                // RALMENEX_LAUNCHER_TAB, when set, is appended as a "#tab" fragment. Unset or
                // empty means no fragment.
                browser.Navigate(path + (string.IsNullOrEmpty(tab) ? "" : "#" + tab));
            }
            catch (Exception exception)
            {
                // Failures in directory creation, asset reading or navigation all end here. The
                // window stays open with an empty browser.
                MessageBox.Show(this, "Не удалось открыть интерфейс лаунчера: " + exception.Message, "DRARIMEX.DOOM 2D Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // A null URL becomes "". That does not match the prefix, so the navigation goes ahead.
            string url = e.Url == null ? "" : e.Url.AbsoluteUri;
            if (!url.StartsWith(BridgeScheme, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The navigation is cancelled before any handling, so even a handler that throws never
            // leaves the browser trying to open the custom scheme.
            e.Cancel = true;
            string verb = url.Substring(BridgeScheme.Length).Trim('/');
            int query = verb.IndexOf('?');
            if (query >= 0)
            {
                verb = verb.Substring(0, query);
            }
            // The payload is taken before dispatch. It is "" if there is no document, the script
            // call fails, or the result is null.
            string payload = TakePayload();
            try
            {
                HandleVerb(verb, payload);
            }
            catch (Exception exception)
            {
                // A handler exception is reported to the page as "fatal" and does not leave the
                // event handler.
                Send("fatal", "Ошибка лаунчера: " + exception.Message);
            }
        }

        /// <summary>
        /// Calls the page function ralmenexTakePayload and returns its result as a string.
        /// </summary>
        private string TakePayload()
        {
            if (browser.Document == null)
            {
                return "";
            }
            try
            {
                object result = browser.Document.InvokeScript("ralmenexTakePayload");
                return Convert.ToString(result) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every message to the page, raised also where no page is loaded (Mono's WebBrowser has
        /// no engine on Linux).
        /// </summary>
        internal event Action<string, string> Sent;

        /// <summary>
        /// Sent is raised first, before the document check, so listeners get every message even
        /// without a page. A null payload becomes "". Script call failures are ignored, so a page
        /// without drarimexReceive drops messages silently.
        /// </summary>
        private void Send(string verb, string payload)
        {
            if (Sent != null) Sent(verb, payload ?? "");
            if (browser.Document == null)
            {
                return;
            }
            try
            {
                browser.Document.InvokeScript("drarimexReceive", new object[] { verb, payload ?? "" });
            }
            catch
            {
            }
        }

        //================================================================
        //  the verbs that reach the page
        //================================================================
        public void HandleVerb(string verb, string payload)
        {
            // The verb is trimmed and lower-cased, so "Launch" matches. Unknown verbs are ignored.
            switch ((verb ?? "").Trim().ToLowerInvariant())
            {
                // Sends the page the full starting state: theme, settings, game, storage, log and
                // running flags, prototypes, then a ready status.
                case "ready":
                    Send("theme", settings.Theme);
                    Send("state", settings.Encode());
                    Send("game", DescribeGame());
                    Send("storage", DescribeStorage());
                    Send("hasLog", lastLogDirectory != null ? "1" : "0");
                    Send("running", IsGameRunning() ? "1" : "0");
                    Send("protos", DescribePrototypes());
                    Send("status", "Готов. Выбери режим и нажми «Запустить игру».\n" + "0");
                    break;
                case "preview":
                    // The reply is BuildArguments(true), the same form OnLaunch shows in its
                    // status line. The real launch uses false.
                    settings.Decode(payload);
                    settings.Save();
                    Send("preview", settings.BuildArguments(true));
                    break;
                case "pack":
                    settings.Decode(payload);
                    settings.MapPack = payload ?? "";
                    settings.Save();
                    // The game description is resent because CountLevels depends on MapPack.
                    Send("game", DescribeGame());
                    break;
                case "browse":
                    OnBrowse();
                    break;
                case "launch":
                    OnLaunch(payload);
                    break;
                case "mastersave":
                    // The address is stored trimmed but not checked. Checking happens in
                    // OnMasterRefresh.
                    settings.Master = (payload ?? "").Trim();
                    settings.Save();
                    Send("status", "Мастер сохранён: " + settings.Master + "\n" + "0");
                    break;
                case "masterrefresh":
                    OnMasterRefresh(payload);
                    break;
                case "proto":
                    OnRunPrototype(payload);
                    break;
                case "themesave":
                    // Any payload other than "light" stores "dark".
                    settings.Theme = payload == "light" ? "light" : "dark";
                    settings.Save();
                    break;
                case "openlog":
                    OnOpenLog();
                    break;
            }
        }

        //================================================================
        //  game and storage
        //================================================================
        private string DescribeGame()
        {
            // If the saved path is missing or its file is gone, FindGame is tried. A path it finds
            // is kept in memory and saved by the next Save.
            if (string.IsNullOrEmpty(settings.GamePath) || !File.Exists(settings.GamePath))
            {
                string found = LauncherSettings.FindGame();
                if (found != null)
                {
                    settings.GamePath = found;
                }
            }
            if (string.IsNullOrEmpty(settings.GamePath) || !File.Exists(settings.GamePath))
            {
                // When no game exists, a fixed four-line reply is used instead of the six-line
                // form below.
                return "ralmenex.exe\nИгра не найдена рядом с лаунчером — выбери файл вручную.\n\n19";
            }

            string gameDir = Path.GetDirectoryName(settings.GamePath);
            string dataDir = Path.Combine(gameDir, "Data");
            string data = Directory.Exists(dataDir)
                ? "Данные: " + dataDir
                : "Папка Data не найдена рядом с игрой: " + gameDir;

            string[] packs = LauncherSettings.FindMapPacks(settings.GamePath);

            int levels = LauncherSettings.CountLevels(settings.GamePath, settings.MapPack);

            string[] mods = LauncherSettings.FindMods(settings.GamePath);
            StringBuilder modSizes = new StringBuilder();
            for (int i = 0; i < mods.Length; i++)
            {
                // Sizes are measured in Data\Mods beside the game. Names go through Safe so they
                // cannot break the tab-separated list.
                string full = Path.Combine(ModsDirectoryFor(settings.GamePath), mods[i]);
                if (modSizes.Length > 0)
                {
                    modSizes.Append('\t');
                }
                modSizes.Append(Safe(mods[i])).Append('=').Append(DescribeSize(full));
            }

            // Six lines: exe file name, data folder text, tab-joined map packs, level count,
            // name=size mod pairs, and name=title data sets.
            return Path.GetFileName(settings.GamePath) + "\n" + data + "\n" + string.Join("\t", packs) + "\n" + levels + "\n" + modSizes + "\n" + DescribeDataSets();
        }

        /// <summary>
        /// Lists only those names from DataSets.Files that exist in the game's Data folder, as
        /// name=title pairs joined by tabs. Returns "" when there is no game path or no Data
        /// folder.
        /// </summary>
        private string DescribeDataSets()
        {
            if (string.IsNullOrEmpty(settings.GamePath))
            {
                return "";
            }
            string dir = Path.Combine(Path.GetDirectoryName(settings.GamePath), "Data");
            if (!Directory.Exists(dir))
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < DataSets.Files.Length; i++)
            {
                string name = DataSets.Files[i];
                if (File.Exists(Path.Combine(dir, name)))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append('\t');
                    }
                    builder.Append(name).Append('=').Append(DataSets.Title(name));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// With a game path the result is Data\Mods beside it, otherwise
        /// LauncherSettings.ModsDirectory. DescribeGame only calls this after checking that the
        /// path exists.
        /// </summary>
        private static string ModsDirectoryFor(string gamePath)
        {
            if (!string.IsNullOrEmpty(gamePath))
            {
                return Path.Combine(Path.GetDirectoryName(gamePath), "Data", "Mods");
            }
            return LauncherSettings.ModsDirectory;
        }

        /// <summary>
        /// 1572864 bytes gives 1572864 / 1048576 = 1.5, so "1.5 МБ". 500 bytes gives 500 / 1024 =
        /// 0, raised to "1 КБ" by Math.Max. The decimal separator follows the current culture. Any
        /// error, such as a missing file, gives "?".
        /// </summary>
        private static string DescribeSize(string path)
        {
            try
            {
                long bytes = new FileInfo(path).Length;
                if (bytes >= 1024 * 1024)
                {
                    double mb = bytes / (1024.0 * 1024.0);
                    return mb.ToString("0.0") + " МБ";
                }
                return Math.Max(1L, bytes / 1024).ToString() + " КБ";
            }
            catch
            {
                return "?";
            }
        }

        private string DescribeStorage()
        {
            return "Лаунчер: " + LauncherSettings.DataDirectory + " · игра пишет логи в Storage\\Logs";
        }

        private string DescribePrototypes()
        {
            // Each line has six tab-separated fields: id, title, source path, description, a 0/1
            // flag and extra text. The first five lines end in a tab, so their sixth field is
            // empty.
            return "truba\tTRUBA — дым в трубе\toldprog/watcom/PROG/TRUBA\t2000 частиц в туннеле, спрайты SMOKE.VGA. Отсюда вырос smoke.c в Doom2D.\t1\t" + "\n"
                + "planet\tPLANET — генератор мира\toldprog/watcom/PROG/PLANET\tКонтиненты, климат, ветер и осадки на сетке 256x256 с замыканием краёв.\t1\t" + "\n"
                + "landgen\tLANDGEN — фрактальный ландшафт\toldprog/watcom/PROG/TEST\t256x256 высот из value-шума: холмы, скалы, лес и лёд отдельными слоями.\t1\t" + "\n"
                + "escapade\tESCAPADE — платформер\toldprog/TC/PROGS/ESCAPADE\tПоле 64x64, герой с анимациями, спрайты HERO1.VGA. Прямой предок Doom2D.\t1\t" + "\n"
                + "vgamaze\tVGA MAZE — лабиринт\toldprog/TC/PROGS/VGAMAZE\tСлучайные тайлы 64x64 со скроллом: первая программа с формой будущего Doom2D.\t1\t" + "\n"
                + "doomwad\tDOOM WAD MAKER — сборщик WAD\toldprog/TC/PROGS/DOOMWAD\tСобирает WAD из списка файлов (MAKEWAD.C, 1995).\t0\t--wadbuild <list.lst>";
        }

        private void OnRunPrototype(string id)
        {
            // An empty or whitespace-only id is rejected.
            if (string.IsNullOrEmpty(id) || id.Trim().Length == 0)
            {
                Send("status", "Не выбран прототип.\n" + "1");
                return;
            }
            // Spaces, tabs and quotes are refused so the id stays a single token in the "--proto"
            // argument string below.
            if (id.Trim().IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
            {
                Send("status", "Неверный прототип.\n" + "1");
                return;
            }
            string gamePath = settings.GamePath;
            if (string.IsNullOrEmpty(gamePath) || !File.Exists(gamePath))
            {
                // Unlike OnLaunch, a path found here is not written back to settings.
                gamePath = LauncherSettings.FindGame();
            }
            if (gamePath == null)
            {
                Send("status", "ralmenex.exe не найден рядом с лаунчером.\n" + "1");
                return;
            }
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = gamePath;
            info.Arguments = "--proto " + id.Trim();
            info.WorkingDirectory = Path.GetDirectoryName(gamePath);
            info.UseShellExecute = false;
            try
            {
                // The process is not tracked, so several prototypes can run at once, alongside the
                // game.
                Process.Start(info);
                Send("status", "Прототип " + id.Trim() + " запущен в отдельном окне. ESC закрывает.\n" + "0");
            }
            catch (Exception exception)
            {
                Send("status", "Не удалось запустить прототип: " + exception.Message + "\n" + "1");
            }
        }

        private void OnBrowse()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Выбери ralmenex.exe";
                dialog.Filter = "DRARIMEX.DOOM 2D (ralmenex.exe)|ralmenex.exe|Программы (*.exe)|*.exe";
                // The dialog opens in the current game's folder when that folder exists.
                if (Directory.Exists(Path.GetDirectoryName(settings.GamePath ?? "")))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(settings.GamePath);
                }
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Any chosen file is accepted, since the second filter allows every .exe. Both
                // state and game are then resent so the page shows the new path.
                settings.GamePath = dialog.FileName;
                settings.Save();
                Send("state", settings.Encode());
                Send("game", DescribeGame());
            }
        }

        private void OnLaunch(string payload)
        {
            // The page's settings are saved before the running check, so they persist even when
            // the launch is refused.
            settings.Decode(payload);
            settings.Save();
            // Only one tracked game may run at a time.
            if (IsGameRunning())
            {
                Send("status", "Игра уже запущена.\n" + "1");
                return;
            }
            string gamePath = settings.GamePath;
            if (string.IsNullOrEmpty(gamePath) || !File.Exists(gamePath))
            {
                gamePath = LauncherSettings.FindGame();
                if (gamePath == null)
                {
                    Send("status", "ralmenex.exe не найден рядом с лаунчером.\n" + "1");
                    return;
                }
                // The found path is kept in memory and saved by a later Save or on close.
                settings.GamePath = gamePath;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = gamePath;
            // The real command line uses BuildArguments(false), while the status line below shows
            // BuildArguments(true).
            startInfo.Arguments = settings.BuildArguments(false);
            startInfo.WorkingDirectory = Path.GetDirectoryName(gamePath);
            startInfo.UseShellExecute = false;
            try
            {
                gameProcess = Process.Start(startInfo);
                // The log folder is taken as Storage\Logs beside the exe. "hasLog" is sent without
                // checking that the folder exists; OnOpenLog checks it.
                lastLogDirectory = Path.Combine(Path.GetDirectoryName(gamePath), "Storage", "Logs");
                Send("running", "1");
                Send("hasLog", "1");
                Send("status", "Запущено: " + Path.GetFileName(gamePath) + " " + settings.BuildArguments(true) + "\n" + "0");
                // Exited is raised only when EnableRaisingEvents is set. The handler goes on first,
                // so a game that has already exited still raises it.
                gameProcess.Exited += OnGameExited;
                gameProcess.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                Send("status", "Не удалось запустить: " + exception.Message + "\n" + "1");
            }
        }

        /// <summary>
        /// Exited is raised off the UI thread, so the page update goes through BeginInvoke.
        /// Exceptions, for example after the form's handle is gone, are swallowed.
        /// </summary>
        private void OnGameExited(object sender, EventArgs e)
        {
            try
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    Send("running", "0");
                    Send("status", "Игра завершена.\n" + "0");
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// If HasExited throws, the game counts as not running.
        /// </summary>
        private bool IsGameRunning()
        {
            if (gameProcess == null)
            {
                return false;
            }
            try
            {
                return !gameProcess.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the payload, or the saved address when the payload is empty. The normalized
        /// host:port is saved before any network call. For example, " master.example " is saved as
        /// "master.example:" plus the default port.
        /// </summary>
        private void OnMasterRefresh(string endpoint)
        {
            string host;
            int port;
            if (!SplitEndpoint(string.IsNullOrEmpty(endpoint) ? settings.Master : endpoint, out host, out port))
            {
                Send("status", "Адрес мастера должен быть вида master.example:25145\n" + "1");
                return;
            }
            settings.Master = host + ":" + port;
            settings.Save();
            try
            {
                // The local manifest is built once, but each session below fetches its own
                // manifest with a 3000 ms timeout, so a refresh takes longer as the number of
                // sessions grows.
                List<MasterServerEntry> entries = MasterClient.List(host, port, MasterClient.DefaultTimeoutMs);
                List<DataManifest.Entry> local = settings.BuildManifest();
                StringBuilder builder = new StringBuilder();
                int missingSessions = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    MasterServerEntry entry = entries[i];
                    // Entries without Info are neither written nor counted as missing, but they
                    // still count in entries.Count.
                    if (entry.Info == null)
                    {
                        continue;
                    }
                    // A missing map name defaults to MAP01.
                    string map = entry.Info.MapText ?? "MAP01";
                    int mapNumber = ParseMapNumber(map);
                    string dataStatus;
                    string dataDetail;
                    DescribeData(host, port, entry, local, out dataStatus, out dataDetail);
                    if (dataStatus == "missing")
                    {
                        missingSessions++;
                    }

                    if (builder.Length > 0)
                    {
                        builder.Append('\n');
                    }
                    // One line per session with ten tab-separated fields: name, map, map number,
                    // players, address, port, relay flag, hex id, data status and detail.
                    builder.Append(Safe(entry.Info.Name)).Append('\t');
                    builder.Append(map).Append('\t').Append(mapNumber).Append('\t');
                    builder.Append(entry.Info.Players).Append('\t');
                    builder.Append(entry.AddressText).Append('\t');
                    builder.Append(entry.Info.Port).Append('\t');
                    builder.Append(entry.RelayAvailable ? "1" : "0").Append('\t');
                    builder.Append(MasterProtocol.IdToHex(entry.Id)).Append('\t');
                    builder.Append(dataStatus).Append('\t');
                    builder.Append(Safe(dataDetail));
                }
                Send("servers", builder.ToString());
                // The warning needs every entry to be "missing", so one entry skipped for lacking
                // Info is enough to suppress it.
                if (entries.Count > 0 && missingSessions == entries.Count)
                {
                    Send("status", "Ни одна сессия не подходит: у вас нет их файлов. Подробности — в строке сессии.\n" + "1");
                }
            }
            catch (Exception exception)
            {
                // An empty list is sent so the page clears rows from the previous refresh.
                Send("servers", "");
                Send("status", "Мастер недоступен: " + exception.Message + "\n" + "1");
            }
        }

        /// <summary>
        /// status is "unknown" when the remote manifest is null or empty or when anything throws,
        /// "ok" when nothing is missing, and "missing" otherwise. detail lists at most four names:
        /// six missing give "a, b, c, d и ещё 2".
        /// </summary>
        private void DescribeData(string host, int port, MasterServerEntry entry, List<DataManifest.Entry> local, out string status, out string detail)
        {
            status = "unknown";
            detail = "";
            try
            {
                List<DataManifest.Entry> remote =
                    MasterClient.FetchManifest(host, port, entry.Id, 3000);
                if (remote == null || remote.Count == 0)
                {
                    return;
                }
                List<DataManifest.Entry> missing =
                    DataManifest.Missing(remote, local);
                // Entries named "actors", in any letter case, never count as missing. The loop
                // runs backwards so RemoveAt does not shift items that are still to be checked.
                for (int r = missing.Count - 1; r >= 0; r--)
                {
                    if (string.Equals(missing[r].Name, "actors", StringComparison.OrdinalIgnoreCase))
                    {
                        missing.RemoveAt(r);
                    }
                }
                if (missing.Count == 0)
                {
                    status = "ok";
                    return;
                }
                status = "missing";
                StringBuilder builder = new StringBuilder();
                for (int m = 0; m < missing.Count && m < 4; m++)
                {
                    if (m > 0)
                    {
                        builder.Append(", ");
                    }
                    builder.Append(missing[m].Name);
                }
                if (missing.Count > 4)
                {
                    builder.Append(" и ещё ").Append(missing.Count - 4);
                }
                detail = builder.ToString();
            }
            catch
            {
                status = "unknown";
            }
        }

        private static string Safe(string text)
        {
            // Tabs and newlines become spaces so free text cannot split a field or a record. Null
            // becomes "".
            return (text ?? "").Replace('\t', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Only five-character names are parsed, from the fourth character on: "MAP07" gives 7, and
        /// "E1M1" gives 1 because of its length. The first three characters are not checked, so
        /// "ABC12" gives 12.
        /// </summary>
        private static int ParseMapNumber(string map)
        {
            int number;
            if (map == null || map.Length != 5 || !int.TryParse(map.Substring(3), out number))
            {
                return 1;
            }
            return number;
        }

        /// <summary>
        /// Splits at the last colon: "master.example:25145" gives that host and port 25145. A bare
        /// "master.example" keeps the default port. "host:" and ":25145" both return false. The
        /// port range is not checked.
        /// </summary>
        private static bool SplitEndpoint(string endpoint, out string host, out int port)
        {
            host = "";
            port = MasterProtocol.DefaultPort;
            if (string.IsNullOrEmpty(endpoint))
            {
                return false;
            }
            string text = endpoint.Trim();
            int colon = text.LastIndexOf(':');
            if (colon < 0)
            {
                host = text;
                return host.Length > 0;
            }
            host = text.Substring(0, colon).Trim();
            return host.Length > 0 && int.TryParse(text.Substring(colon + 1), out port);
        }

        private void OnOpenLog()
        {
            try
            {
                if (lastLogDirectory != null && Directory.Exists(lastLogDirectory))
                {
                    // The folder path is quoted so paths with spaces reach explorer as one
                    // argument.
                    Process.Start("explorer.exe", "\"" + lastLogDirectory + "\"");
                }
                else
                {
                    Send("status", "Логов пока нет: игра ещё не запускалась.\n" + "1");
                }
            }
            catch (Exception exception)
            {
                Send("status", "Не удалось открыть папку: " + exception.Message + "\n" + "1");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saving on close also stores a game path that was found during the session but not
            // yet saved.
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
