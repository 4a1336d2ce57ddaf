/*
 * Drives the built setup end to end through SetupRun. Each test starts the exe with switches or
 * ELROVIA_* environment variables, plays the page's messages on stdin, reads the JSON the form
 * posts on stdout, and then checks the exit code and the files left under the run's root, temp and
 * data folders. The usual order is Start, then Handshake or Send, then Exit. Every test holds its
 * SetupRun in a using block, so Dispose kills a process that is still running and deletes the
 * root. Tests that keep DISPLAY need a running X display, and some also need xdotool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ElroVia.Tests
{
    // One test for each thing the setup does, then the rules that those rest on.
    public class JobTests
    {
        static bool IsPng(string path)
        {
            // Compares the first four bytes with the PNG signature, so an empty or cut-short file
            // fails instead of throwing.
            return File.Exists(path) && File.ReadAllBytes(path).Take(4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
        }

        // A payload that outlived the cancel finds its folder gone at its end and says so.
        static void AssertPayloadEnded(SetupRun run)
        {
            // Printed collects stderr as well as stdout, and the payload's failure text goes to
            // stderr with this prefix.
            Assert.DoesNotContain(run.Printed, l => l.StartsWith("payload:"));
        }

        static List<Dictionary<string, object>> ProgressUntilEnd(SetupRun run)
        {
            // WaitFor throws after 30 s of silence, so a stalled install fails here rather than
            // hanging. The list keeps the final message, whose view is no longer "installing".
            var seen = new List<Dictionary<string, object>> { run.WaitFor("progress") };
            while ((string)seen.Last()["view"] == "installing") seen.Add(run.WaitFor("progress"));
            return seen;
        }

        [Fact]
        public void SilentInstallPassesTheSwitchesToThePayload()
        {
            using (var run = new SetupRun())
            {
                string dir = Path.Combine(run.Root, "my folder");
                // With DISPLAY removed and /S given, the payload runs directly. The payload joins
                // every argument from /D= onward with spaces, so "my folder" arrives whole even if
                // it was split.
                Assert.Equal(0, run.Start("/S /D=" + dir, display: false).Exit());
                Assert.True(File.Exists(Path.Combine(dir, "Branorio.exe")));
                Assert.False(File.Exists(Path.Combine(run.Temp, "elrovia-error.txt")));
                Assert.Empty(Directory.GetDirectories(run.Temp, "elrovia-*"));
                // A quoted argument reaches the payload whole, its spaces kept.
                string quoted = Path.Combine(run.Root, "two  spaces");
                // A double space survives only if the quoted text reaches the payload as one
                // argument; after a split and rejoin it would shrink to one space.
                Assert.Equal(0, run.Start("/S \"/D=" + quoted + "\"", display: false).Exit());
                Assert.True(File.Exists(Path.Combine(quoted, "Branorio.exe")));
            }
        }

        [Fact]
        public void WithoutADisplayThePayloadRunsPlainly()
        {
            using (var run = new SetupRun())
            {
                Assert.Equal(0, run.Start(display: false).Exit());
                // Without a display the fallback is written to the error file, and the payload
                // picks its default folder, which mono places under XDG_DATA_HOME, here run.Data.
                Assert.Contains("DISPLAY", File.ReadAllText(Path.Combine(run.Temp, "elrovia-error.txt")));
                Assert.True(File.Exists(Path.Combine(run.Data, "Programs", "Branorio", "Branorio.exe")));
                // The payload prints this line only when /S is absent.
                Assert.Contains("Installed Branorio.", run.Printed);
                Assert.Empty(Directory.GetDirectories(run.Temp, "elrovia-*"));
            }
        }

        [Fact]
        public void WizardStartsWithStyleBrandAndFolder()
        {
            using (var run = new SetupRun())
            {
                string dir = Path.Combine(run.Root, "pinned");
                run.Env["ELROVIA_DIR"] = dir;
                run.Env["ELROVIA_AUTO"] = "de";
                var m = run.Start().Handshake();
                string style = (string)m[0]["style"];
                var brand = (Dictionary<string, object>)m[0]["brand"];
                Assert.Equal("Branorio", brand["product"]);
                Assert.StartsWith("data:image/png;base64,", (string)brand["icon"]);
                Assert.Equal(dir, m[1]["dir"]);
                // The pinned ELROVIA_AUTO language arrives separately under "auto", while the
                // wizard's own language stays "en".
                Assert.Equal("en", m[1]["lang"]);
                Assert.Equal("de", ((Dictionary<string, object>)m[1]["auto"])["lang"]);
                string geometry = SetupRun.Tool("xdotool", "search --name \"^Branorio Setup$\" getwindowgeometry");
                // The window size depends on the chosen style: 700x480 for dusk, 760x520
                // otherwise.
                Assert.Contains(style == "dusk" ? "Geometry: 700x480" : "Geometry: 760x520", geometry);
                run.Send("{\"type\":\"close\"}");
                run.Exit();
            }
        }

        [Fact]
        public void BrowsePostsTheChosenFolderWithTheProductDir()
        {
            using (var run = new SetupRun())
            {
                string pick = Directory.CreateDirectory(Path.Combine(run.Root, "pick")).FullName;
                run.Start().Handshake();
                run.Send("{\"type\":\"browse\",\"dir\":\"" + pick + "\"}");
                Dictionary<string, object> m = null;
                // Enter answers the folder dialog with OK once it is open.
                for (int i = 0; i < 40 && m == null; i++)
                {
                    // Presses Return up to 40 times, waiting 500 ms for a reply after each,
                    // because the dialog opens at an unknown moment.
                    SetupRun.Tool("xdotool", "key Return");
                    m = run.Next(500);
                }
                Assert.Equal("dir", m["type"]);
                // The product folder name is appended to the folder chosen in the dialog.
                Assert.Equal(Path.Combine(pick, "Branorio"), m["dir"]);
                run.Send("{\"type\":\"close\"}");
                run.Exit();
            }
        }

        [Fact]
        public void CheckDirAcceptsANewFolder()
        {
            using (var run = new SetupRun())
            {
                // checkdir is answered without a handshake first.
                run.Start().Send("{\"type\":\"checkdir\",\"dir\":\"" + Path.Combine(run.Root, "new", "Branorio") + "\"}");
                var m = run.WaitFor("dircheck");
                Assert.Equal(true, m["ok"]);
                Assert.Equal("", m["code"]);
                Assert.True(Convert.ToDouble(m["free"]) > 0);
                // JavaScriptSerializer reads whole numbers as int, so this boxed comparison holds
                // only when the form posts 3 with no fraction.
                Assert.Equal(3, m["need"]);
                run.Send("{\"type\":\"close\"}");
                run.Exit();
            }
        }

        [Fact]
        public void InstallPostsProgressThenDone()
        {
            using (var run = new SetupRun())
            {
                string dir = Path.Combine(run.Root, "inst", "Branorio");
                // ELROVIA_AUTOCLOSE lets the process end after the final view, with no close
                // message from the page.
                run.Env["ELROVIA_AUTOCLOSE"] = "1";
                run.Start().Install(dir, "de");
                var seen = ProgressUntilEnd(run);
                var percents = seen.Select(m => Convert.ToDouble(m["percent"])).ToList();
                Assert.Equal(percents.OrderBy(p => p), percents);
                // Every message but the last stays at or below 97; only the final done message
                // reaches 100.
                Assert.True(percents.Take(percents.Count - 1).All(p => p <= 97));
                // Distinct keeps first-seen order, so the steps must appear as 0, 1, 2, 3 in
                // sequence.
                Assert.Equal(new[] { 0, 1, 2, 3 }, seen.Select(m => (int)m["step"]).Distinct());
                Assert.Equal("done", seen.Last()["view"]);
                Assert.Equal(100, seen.Last()["percent"]);
                Assert.Equal(0, run.Exit());
                Assert.True(File.Exists(Path.Combine(dir, "Branorio.exe")));
                // The language sent with install is written into the install folder.
                Assert.Equal("de", File.ReadAllText(Path.Combine(dir, "setup-language.txt")));
            }
        }

        [Fact]
        public void CancelEndsThePayloadAndRemovesTheNewFolder()
        {
            using (var run = new SetupRun())
            {
                string dir = Path.Combine(run.Root, "inst", "Branorio");
                run.Env["ELROVIA_AUTOCANCEL"] = "1";
                run.Start().Install(dir);
                // Exit code 2 marks a cancelled install.
                Assert.Equal(2, run.Exit());
                AssertPayloadEnded(run);
                Assert.False(Directory.Exists(dir));
            }
        }

        [Fact]
        public void CancellingAnUpgradeKeepsTheEarlierInstall()
        {
            using (var run = new SetupRun())
            {
                string dir = Directory.CreateDirectory(Path.Combine(run.Root, "Branorio")).FullName;
                File.WriteAllText(Path.Combine(dir, "Branorio.exe"), "earlier");
                run.Start().Install(dir);
                // Loops until a progress message shows more than 0 %, so the payload is already
                // writing when close arrives.
                while (Convert.ToDouble(run.WaitFor("progress")["percent"]) == 0) { }
                // Close while installing goes through cancel.
                run.Send("{\"type\":\"close\"}");
                Assert.Equal(2, run.Exit());
                AssertPayloadEnded(run);
                // The earlier exe's text is unchanged, so nothing was written over it.
                Assert.Equal("earlier", File.ReadAllText(Path.Combine(dir, "Branorio.exe")));
            }
        }

        [Fact]
        public void AutoLaunchStartsTheInstalledProduct()
        {
            using (var run = new SetupRun())
            {
                string dir = Path.Combine(run.Root, "inst", "Branorio");
                run.Env["ELROVIA_AUTOLAUNCH"] = "1";
                run.Start().Install(dir);
                Assert.Equal(0, run.Exit());
                string launched = Path.Combine(dir, "launched.txt");
                // Polls up to 100 × 100 ms (10 s), since the product can start after the setup has
                // exited. The payload, started under the product's name, only appends to
                // launched.txt.
                for (int i = 0; i < 100 && !File.Exists(launched); i++) Thread.Sleep(100);
                Assert.True(File.Exists(launched));
            }
        }

        [Fact]
        public void WindowControlsFromThePageWork()
        {
            using (var run = new SetupRun())
            {
                run.Start().Handshake();
                run.Send("{\"type\":\"drag\"}");
                run.Send("{\"type\":\"minimize\"}");
                run.Send("{\"type\":\"close\"}");
                // Closing before any install gives exit code 1.
                Assert.Equal(1, run.Exit());
                Assert.DoesNotContain(run.Printed, l => l.Contains("Exception"));
            }
        }

        [Fact]
        public void PageErrorsAreLoggedAndWritten()
        {
            using (var run = new SetupRun())
            {
                run.Start().Send("{\"type\":\"error\",\"message\":\"boom at line 3\"}");
                run.Send("{\"type\":\"close\"}");
                run.Exit();
                // The page's message is written verbatim and logged with a "ui error " prefix.
                Assert.Equal("boom at line 3", File.ReadAllText(Path.Combine(run.Temp, "elrovia-ui-error.txt")));
                Assert.Contains("ui error boom at line 3", File.ReadAllText(Path.Combine(run.Temp, "elrovia-log.txt")));
            }
        }

        [Fact]
        public void ScreenshotsAreSavedForPagesAndProgress()
        {
            using (var run = new SetupRun())
            {
                string shots = Path.Combine(run.Root, "shots");
                run.Env["ELROVIA_SHOTS"] = shots;
                run.Env["ELROVIA_STYLE"] = "dusk";
                run.Env["ELROVIA_AUTOCLOSE"] = "1";
                run.Start().Handshake();
                run.Send("{\"type\":\"wizpage\",\"page\":\"lang\",\"tag\":\"en\"}");
                run.Send("{\"type\":\"wizpage\",\"page\":\"dir\",\"tag\":\"de\"}");
                run.Install(Path.Combine(run.Root, "inst", "Branorio"));
                Assert.Equal(0, run.Exit());
                foreach (string name in new[] { "w-lang", "w-dir-de", "a-start", "b-mid", "c-done" })
                    Assert.True(IsPng(Path.Combine(shots, "dusk-" + name + ".png")), name);
            }
        }

        [Fact]
        public void PickOnlyRecordsTheStyleAndCloses()
        {
            using (var run = new SetupRun())
            {
                run.Env["ELROVIA_PICKONLY"] = "1";
                run.Start().Exit();
                // The whole log must be exactly one style name followed by a newline.
                Assert.Contains(File.ReadAllText(Path.Combine(run.Temp, "branorio-pick.log")), new[] { "dusk\n", "paper\n" });
            }
        }

        // Rules the runs above rest on.

        [Fact]
        public void SilentSwitchesMatchWholeArgumentsInAnyCase()
        {
            using (var run = new SetupRun())
            {
                foreach (string silent in new[] { "-s", "\" /SILENT \"", "--Silent", "-silent" })
                {
                    // The folder name is the switch trimmed of quotes, spaces, dashes and slashes:
                    // "-s" gives "s" and "\" /SILENT \"" gives "SILENT", so each variant installs
                    // into its own folder.
                    string dir = Path.Combine(run.Root, silent.Trim('"', ' ', '-', '/'));
                    Assert.Equal(0, run.Start(silent + " /D=" + dir, display: false).Exit());
                    Assert.True(File.Exists(Path.Combine(dir, "Branorio.exe")), silent);
                }
                // No error file across all these runs shows the GUI was never tried.
                Assert.False(File.Exists(Path.Combine(run.Temp, "elrovia-error.txt")));
                // The payload's own exit code comes back: it cannot write below a file.
                File.WriteAllText(Path.Combine(run.Root, "afile"), "");
                // The payload cannot create a folder below a file, returns 3 from its catch, and
                // the setup passes that code through.
                Assert.Equal(3, run.Start("/S /D=" + Path.Combine(run.Root, "afile", "x"), display: false).Exit());
                // A longer word is no switch: the GUI is tried and, with no display, falls back.
                Assert.Equal(0, run.Start("/silently /D=" + Path.Combine(run.Root, "no"), display: false).Exit());
                // No install happened, which proves "/silently" was not taken as a switch.
                Assert.False(Directory.Exists(Path.Combine(run.Root, "no")));
                Assert.True(File.Exists(Path.Combine(run.Temp, "elrovia-error.txt")));
            }
        }

        [Fact]
        public void CheckDirRefusesBadFoldersAndAcceptsAnExistingInstall()
        {
            using (var run = new SetupRun())
            {
                string full = Directory.CreateDirectory(Path.Combine(run.Root, "full")).FullName;
                File.WriteAllText(Path.Combine(full, "notes.txt"), "");
                string old = Directory.CreateDirectory(Path.Combine(run.Root, "old")).FullName;
                File.WriteAllText(Path.Combine(old, "Branorio.exe"), "");
                File.WriteAllText(Path.Combine(old, "notes.txt"), "");
                var cases = new Dictionary<string, string> { { "relative/dir", "path" }, { full, "nonempty" }, { old, "" }, { run.Root + "/a\\u0000b", "other" } };
                run.Start();
                foreach (var c in cases)
                {
                    run.Send("{\"type\":\"checkdir\",\"dir\":\"" + c.Key + "\"}");
                    var m = run.WaitFor("dircheck");
                    Assert.Equal(c.Value, m["code"]);
                    // ok must be true exactly when the code is empty.
                    Assert.Equal(c.Value == "", m["ok"]);
                }
                run.Send("{\"type\":\"close\"}");
                run.Exit();
            }
        }

        [Fact]
        public void AFailingPayloadShowsTheErrorView()
        {
            using (var run = new SetupRun())
            {
                File.WriteAllText(Path.Combine(run.Root, "afile"), "");
                string shots = Path.Combine(run.Root, "shots");
                run.Env["ELROVIA_SHOTS"] = shots;
                run.Env["ELROVIA_STYLE"] = "paper";
                run.Env["ELROVIA_AUTOCLOSE"] = "1";
                // The target lies below a file, so the payload fails with exit code 3.
                run.Start().Install(Path.Combine(run.Root, "afile", "Branorio"));
                var last = ProgressUntilEnd(run).Last();
                Assert.Equal("error", last["view"]);
                Assert.Equal("Setup could not finish (code 3).", last["message"]);
                Assert.Equal(1, run.Exit());
                // The error view gets its own screenshot with the style prefix.
                Assert.True(IsPng(Path.Combine(shots, "paper-x-error.png")));
            }
            // A payload that can be started neither plainly nor elevated ends there as well.
            using (var run = new SetupRun())
            {
                run.Env["ELROVIA_AUTOCLOSE"] = "1";
                run.Start().Handshake();
                // After the handshake, exactly one payload.exe must exist under TMPDIR, or Single
                // throws.
                File.Delete(Directory.GetFiles(run.Temp, "payload.exe", SearchOption.AllDirectories).Single());
                run.Install(Path.Combine(run.Root, "Branorio"));
                var last = run.WaitFor("progress");
                Assert.Equal("error", last["view"]);
                Assert.StartsWith("Setup could not start (", (string)last["message"]);
                Assert.Equal(1, run.Exit());
            }
        }

        [Fact]
        public void StyleNeverRepeatsLastRunsUnlessPinned()
        {
            using (var run = new SetupRun())
            {
                string picks = Path.Combine(run.Root, "picks.log");
                run.Env["ELROVIA_PICKONLY"] = "1";
                run.Env["ELROVIA_PICKLOG"] = picks;
                run.Start().Exit();
                run.Start().Exit();
                string[] styles = File.ReadAllLines(picks);
                // Two runs in a row must pick different styles.
                Assert.NotEqual(styles[0], styles[1]);
                run.Env["ELROVIA_STYLE"] = styles[1];
                run.Start().Exit();
                // Pinning ELROVIA_STYLE overrides the rule against repeating the last style.
                Assert.Equal(styles[1], File.ReadAllLines(picks)[2]);
            }
        }
    }
}
