/*
 * Shows the setup UI as web pages in a borderless WebView2 window, drives payload.exe silently and
 * reports its progress to the page. The constructor unpacks ui.zip and meta.json from the work
 * folder, picks a visual style, sizes the window, and starts the web view on Load. Pages and form
 * talk through JSON messages: OnMessage handles requests from the page and Post sends replies.
 * StartInstall launches the payload and a timer whose Tick turns bytes written into a percentage
 * until Done or Fail. Cancel and closing kill the payload and remove a folder it created; ExitCode
 * ends 0, 1 or 2. Environment variables select test modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElroVia
{
    class SetupForm : Form
    {
        readonly string work;
        readonly string uiDir;
        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        readonly Dictionary<string, object> meta;
        WebView2 wv;
        Process proc;
        System.Windows.Forms.Timer timer;
        // Held in a static field, so the collector cannot drop the backup exit timer before it fires,
        // even once the form itself is gone.
        static System.Threading.Timer exitTimer;
        string style;
        string installDir;
        string exePath;
        string shotDir;
        long totalBytes;
        DateTime started;
        string chosenLang = "en";
        string view = "installing";
        int shotNo;
        /// <summary>
        /// Highest percent shown so far; the bar never moves backward.
        /// </summary>
        double shown;
        /// <summary>
        /// Install phase sent to the page: 0, 1 and 2 while running, 3 when done.
        /// </summary>
        int step;
        bool installing;
        bool finished;
        bool canceled;
        bool noLaunch;
        /// <summary>
        /// Set once at install start; decides whether cancel may delete the install folder.
        /// </summary>
        bool hadFiles;
        /// <summary>
        /// Read by Program.Run after Application.Run returns: 0 for success or launch, 1 for
        /// failure or a window closed early, 2 for cancel.
        /// </summary>
        public int ExitCode = 1;
        readonly HashSet<string> shotsTaken = new HashSet<string>();

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        /// <summary>
        /// Logging failures are swallowed, so logging never stops setup.
        /// </summary>
        static void Log(string m)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "elrovia-log.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + "\r\n"); }
            catch { }
        }

        public SetupForm(string work)
        {
            this.work = work;
            uiDir = Path.Combine(work, "ui");
            // Unpacked into a ui subfolder of the work folder, so it is removed with that folder.
            ZipFile.ExtractToDirectory(Path.Combine(work, "ui.zip"), uiDir);
            meta = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(work, "meta.json")));

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            BackColor = Color.Black;
            Text = M("product") + " Setup";

            // NOLAUNCH keeps Launch from starting the program; SHOTS names a folder for page
            // screenshots.
            noLaunch = Environment.GetEnvironmentVariable("ELROVIA_NOLAUNCH") == "1";
            shotDir = Environment.GetEnvironmentVariable("ELROVIA_SHOTS");
            if (!string.IsNullOrEmpty(shotDir)) Directory.CreateDirectory(shotDir);

            style = PickStyle();
            Log("style " + style);
            Size want = StyleWindow(style);
            float dpi;
            using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
            // Sizes in style.json are logical pixels with a floor of 640 by 440; for example 600
            // by 500 at 144 DPI gives 960 by 750.
            ClientSize = new Size((int)(Math.Max(want.Width, 640) * dpi), (int)(Math.Max(want.Height, 440) * dpi));

            string over = Environment.GetEnvironmentVariable("ELROVIA_DIR");
            // ELROVIA_DIR overrides the default folder under the per-user local application data
            // Programs folder.
            installDir = !string.IsNullOrEmpty(over) ? over
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", M("dir"));
            exePath = Path.Combine(installDir, M("exe"));
            totalBytes = Convert.ToInt64(meta["size"]);
            Load += async delegate
            {
                // Pick-only mode records the chosen style to a log and closes before any web view
                // starts, which exercises PickStyle alone.
                if (Environment.GetEnvironmentVariable("ELROVIA_PICKONLY") == "1")
                {
                    try { File.AppendAllText(Environment.GetEnvironmentVariable("ELROVIA_PICKLOG") ?? Path.Combine(Path.GetTempPath(), "branorio-pick.log"), style + "\n"); }
                    catch { }
                    Close();
                    return;
                }
                await InitWeb();
            };
        }

        /// <summary>
        /// Reads a meta.json value as a string; a missing key throws.
        /// </summary>
        string M(string k) { return Convert.ToString(meta[k]); }

        bool fellBack;
        string brandIcon;

        string BrandIcon()
        {
            // The result is cached; an empty string means no icon and is also cached, so a failing
            // icon file is read only once.
            if (brandIcon != null) return brandIcon;
            try
            {
                string ico = Path.Combine(work, "app.ico");
                // Without app.ico the page gets an empty icon string.
                if (!File.Exists(ico)) { brandIcon = ""; return brandIcon; }
                // Ask for the 256 px frame of the icon.
                Icon big = null;
                using (FileStream fs = File.OpenRead(ico))
                    big = new Icon(fs, 256, 256);
                using (big)
                using (Bitmap bmp = big.ToBitmap())
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // The PNG is sent as a data URI, so the page needs no file access to show it.
                    brandIcon = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex) { Log("icon " + ex.Message); brandIcon = ""; }
            return brandIcon;
        }

        /// <summary>
        /// The folder is created on each call, so writing the file does not fail for lack of it.
        /// </summary>
        string StateFile()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRANORIO");
            Directory.CreateDirectory(root);
            return Path.Combine(root, "setup-last-style.txt");
        }

        string PickStyle()
        {
            // index.json lists the style ids, each a folder holding a style.json.
            List<string> ids = js.Deserialize<List<string>>(File.ReadAllText(Path.Combine(uiDir, "styles", "index.json")));
            string pinned = Environment.GetEnvironmentVariable("ELROVIA_STYLE");
            string pick;
            // A pinned style is used only if index.json lists it; otherwise the random pick
            // applies.
            if (!string.IsNullOrEmpty(pinned) && ids.Contains(pinned)) pick = pinned;
            else
            {
                string last = "";
                try { last = File.ReadAllText(StateFile()).Trim(); } catch { }
                // The last style used is left out, so consecutive runs differ; with one style the
                // pool is empty and falls back to the full list.
                var pool = ids.FindAll(delegate(string x) { return x != last; });
                if (pool.Count == 0) pool = ids;
                // Seeding from a new GUID gives each run its own sequence.
                Random r = new Random(Guid.NewGuid().GetHashCode());
                pick = pool[r.Next(pool.Count)];
            }
            // The pick is saved even when pinned, so the next unpinned run avoids it.
            try { File.WriteAllText(StateFile(), pick); } catch { }
            return pick;
        }

        Size StyleWindow(string id)
        {
            // Reads window.width and window.height from the style's style.json; a missing key or
            // file throws out of the constructor.
            Dictionary<string, object> s = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(uiDir, "styles", id, "style.json")));
            Dictionary<string, object> w = (Dictionary<string, object>)s["window"];
            return new Size(Convert.ToInt32(w["width"]), Convert.ToInt32(w["height"]));
        }

        async Task InitWeb()
        {
            try
            {
                wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
                Controls.Add(wv);
                // The browser's data folder sits inside the work folder, which Main deletes on
                // exit.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(work, "wv2"), null);
                await wv.EnsureCoreWebView2Async(env);
                CoreWebView2 c = wv.CoreWebView2;
                c.Settings.AreDefaultContextMenusEnabled = false;
                c.Settings.AreDevToolsEnabled = false;
                c.Settings.IsZoomControlEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                // The ui folder is served under a fixed virtual host name, so pages load over
                // https without a server.
                c.SetVirtualHostNameToFolderMapping("branorio.setup", uiDir, CoreWebView2HostResourceAccessKind.Allow);
                c.WebMessageReceived += OnMessage;
                c.Navigate("https://branorio.setup/index.html");
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "elrovia-error.txt"), ex.ToString()); }
                catch { }
                // Marks that the web view never came up, so closing the form does not run cancel
                // cleanup.
                fellBack = true;
                Log("webview failed " + ex.Message);
                Hide();
                ExitCode = Program.FallbackPlain();
                Close();
            }
        }

        /// <summary>
        /// Send failures, such as before the web view exists, are dropped silently.
        /// </summary>
        void Post(object o) { try { wv.CoreWebView2.PostWebMessageAsJson(js.Serialize(o)); } catch { } }

        void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Every message carries a type; unknown types are ignored, and a message without type
            // throws.
            var msg = js.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string type = Convert.ToString(msg["type"]);
            switch (type)
            {
                case "ready":
                {
                    Log("ui ready");
                    // The page first gets the style and brand texts, then answers with styled once
                    // it has applied them.
                    Post(new Dictionary<string, object> {
                        { "type", "init" }, { "style", style },
                        { "brand", new Dictionary<string, object> {
                            { "product", M("product") }, { "tagline", M("tagline") },
                            { "publisher", M("publisher") }, { "descriptor", M("descriptor") },
                            { "icon", BrandIcon() } } }
                    });
                    break;
                }
                case "styled":
                {
                    Log("ui styled");
                    var wizard = new Dictionary<string, object> {
                        { "type", "wizard" }, { "dir", installDir }, { "lang", "en" },
                        { "brand", new Dictionary<string, object> { { "product", M("product") }, { "icon", BrandIcon() } } }
                    };
                    string auto = Environment.GetEnvironmentVariable("ELROVIA_AUTO");
                    // ELROVIA_AUTO hands the page a language so it can step through the wizard
                    // itself.
                    if (!string.IsNullOrEmpty(auto)) wizard["auto"] = new Dictionary<string, object> { { "lang", auto } };
                    Post(wizard);
                    break;
                }
                case "wizpage":
                    // Page dir with tag de is saved as w-dir-de; tag en or no tag gives w-dir.
                    Shot("w-" + Convert.ToString(msg["page"]) + (msg.ContainsKey("tag") && Convert.ToString(msg["tag"]) != "en" ? "-" + Convert.ToString(msg["tag"]) : ""));
                    break;
                case "browse":
                    Browse(Convert.ToString(msg["dir"]));
                    break;
                case "checkdir":
                    CheckDir(Convert.ToString(msg["dir"]));
                    break;
                case "install":
                {
                    // The page's folder and language replace the defaults, and the exe path is
                    // rebuilt to match.
                    installDir = Convert.ToString(msg["dir"]).Trim();
                    exePath = Path.Combine(installDir, M("exe"));
                    chosenLang = Convert.ToString(msg["lang"]);
                    Log("wizard lang " + chosenLang + " dir " + installDir);
                    StartInstall();
                    break;
                }
                case "drag":
                    ReleaseCapture();
                    // Sends the caption hit test button-down message (0xA1 with 2), so Windows
                    // drags the borderless window as if its title bar were clicked.
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                    break;
                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "close":
                    // Closing during an install runs the same cleanup as Cancel.
                    if (installing) Cancel(); else Close();
                    break;
                case "cancel":
                    Cancel();
                    break;
                case "launch":
                    Launch();
                    break;
                case "error":
                    Log("ui error " + Convert.ToString(msg["message"]));
                    // The page's error text is logged and overwrites a file in the temp folder.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "elrovia-ui-error.txt"), Convert.ToString(msg["message"]));
                    break;
            }
        }

        long DirBytes()
        {
            try
            {
                if (!Directory.Exists(installDir)) return 0;
                long total = 0;
                foreach (var f in new DirectoryInfo(installDir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Only files created or written since a second before start count, so files
                    // already in the folder do not inflate progress.
                    try { if (f.CreationTimeUtc >= started.AddSeconds(-1) || f.LastWriteTimeUtc >= started.AddSeconds(-1)) total += f.Length; } catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        void Browse(string cur)
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Choose the install folder";
                fb.ShowNewFolderButton = true;
                try { if (Directory.Exists(cur)) fb.SelectedPath = cur; } catch { }
                // The product folder name is appended, so picking D:\Apps offers D:\Apps plus that
                // name.
                if (fb.ShowDialog(this) == DialogResult.OK)
                    Post(new Dictionary<string, object> { { "type", "dir" }, { "dir", Path.Combine(fb.SelectedPath, M("dir")) } });
            }
        }

        void CheckDir(string dir)
        {
            bool ok = true;
            string msg = "";
            double free = 0;
            string code = "";
            try
            {
                dir = (dir ?? "").Trim();
                // Paths shorter than four characters or not rooted are refused before any drive is
                // touched.
                if (dir.Length < 4 || !Path.IsPathRooted(dir))
                {
                    ok = false;
                    code = "path";
                    msg = "Enter a full folder path, for example C:\\Programs\\" + M("dir");
                }
                else
                {
                    DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                    if (!d.IsReady) { ok = false; code = "drive"; msg = "That drive is not available."; }
                    else
                    {
                        // Free space goes to the page in gibibytes with one decimal, for example
                        // 12.3.
                        free = Math.Round(d.AvailableFreeSpace / 1073741824.0, 1);
                        // The drive must hold 1.2 times the payload size, so a 500 MB payload
                        // needs 600 MB free.
                        if (d.AvailableFreeSpace < totalBytes * 1.2)
                        {
                            ok = false;
                            code = "space";
                            msg = "Not enough free space on that drive.";
                        }
                    }
                    if (ok && dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    {
                        ok = false;
                        code = "chars";
                        msg = "The folder name has characters that are not allowed.";
                    }
                    // A non-empty folder is accepted only if it already holds the product's exe or
                    // the old exe named in meta.json, as with an existing install.
                    if (ok && Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0 && !File.Exists(Path.Combine(dir, M("exe"))))
                    {
                        if (!meta.ContainsKey("oldExe") || !File.Exists(Path.Combine(dir, Convert.ToString(meta["oldExe"]))))
                        {
                            ok = false;
                            code = "nonempty";
                            msg = "Pick an empty folder or a new one. The installer will not mix files into other programs.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ok = false;
                code = "other";
                msg = "That folder cannot be used (" + ex.Message + ")";
            }
            Post(new Dictionary<string, object> {
                { "type", "dircheck" }, { "ok", ok }, { "code", code },
                { "example", M("dir") }, { "message", msg }, { "free", free },
                { "need", totalBytes / 1048576 + 1 }
            });
        }

        void StartInstall()
        {
            // A second install request while one runs is ignored.
            if (installing) return;
            installing = true;
            started = DateTime.UtcNow;
            // Decides whether a cancel may delete the folder later.
            hadFiles = Directory.Exists(installDir) && Directory.GetFileSystemEntries(installDir).Length > 0;
            Log("install start " + installDir);
            // The payload gets the silent switch and the target folder, with no quotes around the
            // path.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(work, "payload.exe"), "/S /D=" + installDir) { UseShellExecute = false, CreateNoWindow = true };
            try { proc = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception)
            {
                // If a plain start is refused, the payload is retried elevated through the shell; if
                // that is refused too, as when the prompt is declined, setup ends in the error view.
                psi = new ProcessStartInfo(Path.Combine(work, "payload.exe"), "/S /D=" + installDir) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                try { proc = Process.Start(psi); }
                catch (System.ComponentModel.Win32Exception ex) { Fail("Setup could not start (" + ex.Message + ")."); return; }
            }
            // Screenshot runs poll every 40 ms instead of 60 ms.
            timer = new System.Windows.Forms.Timer { Interval = string.IsNullOrEmpty(shotDir) ? 60 : 40 };
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        void Tick()
        {
            if (finished || canceled) return;
            if (proc.HasExited)
            {
                timer.Stop();
                Log("payload exit " + proc.ExitCode + " exe=" + File.Exists(exePath));
                // Success needs both exit code 0 and the product exe in place; either alone goes
                // to Fail.
                if (proc.ExitCode == 0 && File.Exists(exePath))
                {
                    // The chosen language is left in the install folder as setup-language.txt.
                    try { File.WriteAllText(Path.Combine(installDir, "setup-language.txt"), chosenLang); } catch { }
                    step = 3;
                    Done();
                }
                else Fail("Setup could not finish (code " + proc.ExitCode + ").");
                return;
            }
            // Progress is bytes written over payload size, capped at 97 percent; 100 MB of 200 MB
            // gives 0.5 times 97 = 48.5.
            double bytes = totalBytes > 0 ? Math.Min(1.0, (double)DirBytes() / totalBytes) : 0;
            double read = Math.Min(97.0, bytes * 97.0);
            if (read > shown) shown = read;
            // Below 35 is step 0 and below 96 is step 1, so 48.5 is step 1; only a value of 96 or
            // more reaches step 2.
            step = shown < 35 ? 0 : shown < 96 ? 1 : 2;
            Post(new Dictionary<string, object> { { "type", "progress" }, { "percent", Math.Round(shown, 1) }, { "step", step }, { "view", "installing" } });
            // Test mode: cancel once a quarter of the bar is reached.
            if (shown >= 25 && Environment.GetEnvironmentVariable("ELROVIA_AUTOCANCEL") == "1")
            {
                Log("autocancel");
                Cancel();
                return;
            }
            // Screenshots are taken once each, at the first percent and at 40.
            if (shown >= 1) Shot("a-start");
            if (shown >= 40) Shot("b-mid");
        }

        async void Done()
        {
            // Setting finished first makes Tick stop and makes Cancel only close.
            finished = true;
            shown = 100;
            view = "done";
            Post(new Dictionary<string, object> { { "type", "progress" }, { "percent", 100 }, { "step", 3 }, { "view", "done" } });
            // The delay lets the page show the done view before it is captured.
            await Task.Delay(1200);
            await ShotAsync("c-done");
            ExitCode = 0;
            if (Environment.GetEnvironmentVariable("ELROVIA_AUTOLAUNCH") == "1")
            {
                Log("autolaunch");
                Launch();
                return;
            }
            if (Environment.GetEnvironmentVariable("ELROVIA_AUTOCLOSE") == "1") Close();
        }

        async void Fail(string msg)
        {
            finished = true;
            Log("fail " + msg);
            // The bar keeps its last percent and step while the page switches to the error view.
            Post(new Dictionary<string, object> { { "type", "progress" }, { "percent", Math.Round(shown, 1) }, { "step", step }, { "view", "error" }, { "message", msg } });
            ExitCode = 1;
            await ShotAsync("x-error");
            if (Environment.GetEnvironmentVariable("ELROVIA_AUTOCLOSE") == "1") Close();
        }

        void Cancel()
        {
            // After Done or Fail nothing is killed or deleted; the window just closes.
            if (finished) { Close(); return; }
            // Cleanup sets canceled before Close runs, so OnFormClosing does not clean up a second
            // time.
            CancelCleanup();
            Close();
        }

        void CancelCleanup()
        {
            canceled = true;
            if (timer != null) timer.Stop();
            try
            {
                if (proc != null && !proc.HasExited)
                {
                    // The whole process tree is killed, and the wait is capped at five seconds.
                    Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + proc.Id) { CreateNoWindow = true, UseShellExecute = false }).WaitForExit(5000);
                }
            }
            catch { }
            try
            {
                // Give the engine a moment to release its files, then remove the install folder.
                System.Threading.Thread.Sleep(800);
                // Only a folder that the install made is deleted; one that already held files, as in
                // an upgrade, is left as it is.
                if (!hadFiles && Directory.Exists(installDir)) Directory.Delete(installDir, true);
            }
            catch { }
            ExitCode = 2;
        }

        void Launch()
        {
            // NOLAUNCH skips starting the program but still ends with code 0.
            if (!noLaunch)
            {
                try { Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = installDir, UseShellExecute = true }); }
                catch { }
            }
            ExitCode = 0;
            Log("launch: closing installer");
            // WebView2 can keep threads alive past the form; hide first, close,
            // and force the exit after a short delay.
            try { Hide(); } catch { }
            Close();
            // If lingering threads keep the process up, the process is ended 1.5 seconds later.
            exitTimer = new System.Threading.Timer(delegate { Environment.Exit(0); }, null, 1500, System.Threading.Timeout.Infinite);
            Application.Exit();
        }

        /// <summary>
        /// Fire and forget; errors are swallowed inside ShotAsync.
        /// </summary>
        void Shot(string name) { ShotAsync(name); }

        async Task ShotAsync(string name)
        {
            if (string.IsNullOrEmpty(shotDir) || wv == null || wv.CoreWebView2 == null) return;
            // Each name is captured at most once per run, even if asked for again on later ticks.
            if (!shotsTaken.Add(name)) return;
            try
            {
                await Task.Delay(200);
                // Files are named by style then shot, for example a style id followed by
                // -b-mid.png.
                string path = Path.Combine(shotDir, style + "-" + name + ".png");
                using (FileStream fs = File.Create(path))
                    await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-install cancels, and it must take the engine with it.
            if (installing && !finished && !canceled && !fellBack)
            {
                // Covers closing by other means, such as the taskbar or Alt+F4; ExitCode becomes 2
                // as with Cancel.
                CancelCleanup();
            }
            base.OnFormClosing(e);
        }
    }
}
