using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

namespace ElroVia.Tests
{
    // Starts the built ElroVia.exe as the README's start command does (mono, stubs/bin on PATH), with
    // its own TMPDIR and XDG_DATA_HOME, and plays the page's side of the WebView2 stand-in's channel:
    // lines written to its stdin are the page's messages, the lines it prints are the form's. The
    // payload prints on the same streams, and Exit waits for them to close, so for it as well.
    sealed class SetupRun : IDisposable
    {
        static readonly string Exe = typeof(SetupRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ElroViaExe").Value;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "elrovia-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        public readonly List<string> Printed = new List<string>();
        BlockingCollection<string> lines;
        Process process;

        public SetupRun()
        {
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(Data);
        }

        public string Temp { get { return Path.Combine(Root, "tmp"); } }
        public string Data { get { return Path.Combine(Root, "data"); } }

        public SetupRun Start(string args = "", bool display = true)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.GetFullPath(Exe) + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "../../../../stubs/bin")) + ":" + psi.EnvironmentVariables["PATH"];
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            if (!display) psi.EnvironmentVariables.Remove("DISPLAY");
            foreach (var e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
            var seen = lines = new BlockingCollection<string>();
            process = new Process { StartInfo = psi };
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) { seen.CompleteAdding(); return; }
                lock (Printed) Printed.Add(e.Data);
                seen.Add(e.Data);
            };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Printed) Printed.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return this;
        }

        public void Send(string json)
        {
            process.StandardInput.WriteLine(json);
            process.StandardInput.Flush();
        }

        // The next message the form posts, or null when none comes within the time.
        public Dictionary<string, object> Next(int ms = 30000)
        {
            string line;
            while (lines.TryTake(out line, ms))
                if (line.StartsWith("{")) return Json.Deserialize<Dictionary<string, object>>(line);
            return null;
        }

        public Dictionary<string, object> WaitFor(string type)
        {
            for (var m = Next(); m != null; m = Next())
                if ((string)m["type"] == type) return m;
            throw new Exception("no " + type + " message; printed:\n" + string.Join("\n", Printed));
        }

        // The page's handshake, as index.html runs it; returns the init and wizard messages.
        public Dictionary<string, object>[] Handshake()
        {
            Send("{\"type\":\"ready\"}");
            var init = WaitFor("init");
            Send("{\"type\":\"styled\"}");
            return new[] { init, WaitFor("wizard") };
        }

        public void Install(string dir, string lang = "en")
        {
            Send(Json.Serialize(new Dictionary<string, object> { { "type", "install" }, { "dir", dir }, { "lang", lang } }));
        }

        public int Exit()
        {
            Assert.True(process.WaitForExit(60000), "setup still running; printed:\n" + string.Join("\n", Printed));
            process.WaitForExit();
            return process.ExitCode;
        }

        // Runs a command of this machine (xdotool) and returns what it printed.
        public static string Tool(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
