/*
 * Unpacks every resource embedded in the executable into a fresh folder under the temp path, then
 * runs setup from that folder and returns the exit code of the process. Main points native DLL
 * loading and assembly resolution at that folder before Run touches any type that needs them. Run
 * either hands silent switches straight to payload.exe or shows SetupForm and returns the form's
 * ExitCode. If anything throws, FallbackPlain runs payload.exe with no arguments instead. The
 * folder is deleted when Main returns, and the static Work path is shared with SetupForm and
 * FallbackPlain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElroVia
{
    static class Program
    {
        public static string Work;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);

        [STAThread]
        static int Main(string[] args)
        {
            // Stays 1 unless Run or FallbackPlain returns a code.
            int code = 1;
            try
            {
                // A random name such as elrovia-3f9a1c2b keeps two setups running at once from
                // sharing files.
                Work = Path.Combine(Path.GetTempPath(), "elrovia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(Work);
                Assembly self = Assembly.GetExecutingAssembly();
                // Each resource becomes a file named exactly as the resource, so names such as
                // payload.exe, ui.zip and meta.json are the ones SetupForm looks for.
                foreach (string res in self.GetManifestResourceNames())
                {
                    using (Stream s = self.GetManifestResourceStream(res))
                    using (FileStream fs = File.Create(Path.Combine(Work, res)))
                        s.CopyTo(fs);
                }
                // WebView2Loader.dll must be found in the extraction folder.
                SetDllDirectory(Work);
                // Assemblies the runtime cannot find are looked up by simple name in the work
                // folder; returning null lets the normal load failure happen.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object o, ResolveEventArgs e)
                {
                    string name = new AssemblyName(e.Name).Name;
                    string local = Path.Combine(Work, name + ".dll");
                    return File.Exists(local) ? Assembly.LoadFrom(local) : null;
                };
                code = Run(args);
            }
            catch (Exception ex)
            {
                // The full exception is written to the temp folder before the plain fallback runs.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "elrovia-error.txt"), ex.ToString()); }
                catch { }
                code = FallbackPlain();
            }
            // Errors are ignored here, so a folder still locked by a running process is left
            // behind.
            try { if (Work != null) Directory.Delete(Work, true); } catch { }
            return code;
        }

        // Silent switches skip the GUI and pass the same switches straight to the payload.
        static bool WantsSilent(string[] args)
        {
            if (args == null) return false;
            foreach (string a in args)
            {
                if (string.IsNullOrEmpty(a)) continue;
                string v = a.Trim();
                // Matching is whole-argument and case-insensitive after trimming, so "/s" and "
                // --SILENT " match but "/S=1" does not.
                if (v.Equals("/S", StringComparison.OrdinalIgnoreCase)) return true;
                if (v.Equals("-S", StringComparison.OrdinalIgnoreCase)) return true;
                if (v.Equals("/silent", StringComparison.OrdinalIgnoreCase)) return true;
                if (v.Equals("--silent", StringComparison.OrdinalIgnoreCase)) return true;
                if (v.Equals("-silent", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        static int RunPayload(string[] args)
        {
            string eng = Path.Combine(Work, "payload.exe");
            // A missing payload.exe gives exit code 1, as in the failure paths.
            if (!File.Exists(eng)) return 1;
            var psi = new ProcessStartInfo(eng);
            psi.UseShellExecute = true;
            // Each argument is quoted as the Windows command line parser reads it back, so an
            // argument containing spaces reaches the payload whole.
            if (args != null && args.Length > 0) psi.Arguments = string.Join(" ", Array.ConvertAll(args, Quote));
            var p = Process.Start(psi);
            p.WaitForExit();
            return p.ExitCode;
        }

        // Backslashes are doubled where they stand before a quote or the closing quote, as the parser
        // halves them there.
        static string Quote(string a)
        {
            // Arguments without spaces, tabs or quotes pass unchanged; an empty string still falls
            // through and becomes "".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            // For example, say "hi" becomes "say \"hi\"", and C:\a b\ becomes "C:\a b\\".
            return "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Kept out of Main, so the form types and the assemblies they need load when Run is
        /// compiled, after the resolve handler is in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            // The original arguments, silent switch included, are passed on, and the GUI is never
            // created.
            if (WantsSilent(args)) return RunPayload(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SetupForm form = new SetupForm(Work);
            Application.Run(form);
            // The form sets this to 0, 1 or 2 before it closes.
            return form.ExitCode;
        }

        // Runs the payload plainly, used if the GUI itself cannot start.
        public static int FallbackPlain()
        {
            try
            {
                string eng = Path.Combine(Work, "payload.exe");
                if (!File.Exists(eng)) return 1;
                // Unlike RunPayload, no arguments are passed here.
                var p = Process.Start(new ProcessStartInfo(eng) { UseShellExecute = true });
                p.WaitForExit();
                return p.ExitCode;
            }
            catch { return 1; }
        }
    }
}
