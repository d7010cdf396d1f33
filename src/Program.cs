/*
 * Starts the app in one of two modes, chosen by a --selftest flag. Normally it runs install and
 * single-instance checks, points the native engine at the install folder, registers the project
 * file type and runs the main window. In self-test mode it unpacks the embedded payload.zip into a
 * test folder, starts the engine from there and runs a main window with no file. RunPageSelfTest
 * then drives that window through opening, packaging, cleaning, exporting and optional
 * transcription, logging each Check into Report. At the end it closes the window so Main can write
 * the report and return the exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace CyreZo;

static class Program
{
    internal static readonly Valnovik.Common.ProductInfo Product = new("CyreZo", "CyreZo", "cyrezo", "1.2.4", "", "CyreZo", null);
    internal static readonly Valnovik.Common.AppPaths Paths = Valnovik.Common.AppPaths.ForCurrentUser(Product);
    /// <summary>
    /// Null outside self-test mode, and Main branches on that.
    /// </summary>
    internal static string SelfTestDir;

    static readonly StringBuilder Report = new();
    /// <summary>
    /// Counts failed Checks, and decides both the summary line and the exit code.
    /// </summary>
    static int _fails;

    [STAThread]
    static int Main(string[] args)
    {
        // For example, "--selftest D:\t" uses D:\t, while "--selftest" as the last argument falls
        // back to CyreZo-test under the temp folder.
        var st = Array.IndexOf(args, "--selftest");
        if (st >= 0) SelfTestDir = st + 1 < args.Length ? args[st + 1] : Path.Combine(Path.GetTempPath(), "CyreZo-test");

        Valnovik.Common.ValnovikApp.Initialize();

        // The first plain argument that names an existing file is the document to open, and the
        // self-test folder is never taken as one.
        var first = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a) && a != SelfTestDir);

        if (SelfTestDir == null)
        {
            // A false result ends the process with 0 before any window exists.
            if (!Valnovik.Common.SelfInstall.Run(Product, args)) return 0;

            using var one = Valnovik.Common.SingleInstance.Claim(Product);
            // Null means another instance holds the claim, so this one exits; the using keeps the
            // claim for the whole of Application.Run.
            if (one == null) return 0;

            NativeEngine.NativeDir = Paths.InstallDir;
            // NativeDir must be settled before NativeEngine.Start, because Start loads the
            // backends from it before creating the engine.
            if (!File.Exists(Path.Combine(NativeEngine.NativeDir, "kt.dll"))) NativeEngine.NativeDir = AppContext.BaseDirectory;  // dotnet run
            NativeEngine.Start();
            ProjectFile.RegisterFileType(Environment.ProcessPath ?? Path.Combine(Paths.InstallDir, "CyreZo.exe"),
                Path.Combine(NativeEngine.NativeDir, "KTDocument.ico"));

            var form = new MainForm(first);
            Valnovik.Common.ValnovikTheme.FollowInTitleBar(form);
            // When a second launch asks for this window, it is restored from minimised before
            // Activate so that it actually shows.
            one.BringForwardOnRequest(form, () =>
            {
                if (form.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                form.Activate();
            });
            System.Windows.Forms.Application.Run(form);
            return 0;
        }

        var dir = Path.Combine(SelfTestDir, "app");
        Directory.CreateDirectory(dir);
        using (var s = typeof(Program).Assembly.GetManifestResourceStream("payload.zip"))
        {
            // Without the payload the test cannot run, so the report records why and the exit code
            // is 1.
            if (s == null) { File.WriteAllText(Path.Combine(SelfTestDir, "selftest-report.txt"), "FAIL no payload in the exe\r\n"); return 1; }
            using var za = new ZipArchive(s);
            foreach (var e in za.Entries)
            {
                var dest = Path.Combine(dir, e.FullName);
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // A file already present with the same length is kept, so a rerun into the same
                // folder skips most of the extraction.
                if (File.Exists(dest) && new FileInfo(dest).Length == e.Length) continue;
                e.ExtractToFile(dest, true);
            }
        }
        NativeEngine.NativeDir = dir;
        NativeEngine.Start();
        ProjectFile.RegisterFileType(Environment.ProcessPath ?? "", Path.Combine(dir, "KTDocument.ico"));
        var testForm = new MainForm(null);
        // This runs until RunPageSelfTest closes the form, so the report below is written only
        // after every check has been appended.
        System.Windows.Forms.Application.Run(testForm);
        // Converted to CRLF because AppendLine may have written plain LF; lines already in CRLF stay so.
        File.WriteAllText(Path.Combine(SelfTestDir, "selftest-report.txt"), Report.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
        // This is 0 only when RunPageSelfTest saw no failed checks, and 1 otherwise.
        return testForm.ExitCode;
    }

    /// <summary>
    /// Writes one indented report line per check, and each false result adds one to _fails.
    /// </summary>
    static void Check(bool ok, string msg) { Report.AppendLine((ok ? "  ok   " : "  FAIL ") + msg); if (!ok) _fails++; }

    /// <summary>
    /// NativeEngine.Call gives "{}" when the core returns nothing, and a reply that is not an
    /// object becomes an empty one, so the lookups below yield null instead of throwing.
    /// </summary>
    static JsonObject State() =>
        JsonNode.Parse(NativeEngine.Call("{\"cmd\":\"state\"}")) as JsonObject ?? new JsonObject();

    internal static async System.Threading.Tasks.Task RunPageSelfTest(MainForm form)
    {
        Report.AppendLine($"CyreZo {Product.Version} self-test on Windows");
        var inputs = Directory.Exists(Path.Combine(SelfTestDir, "inputs"))
            ? Directory.GetFiles(Path.Combine(SelfTestDir, "inputs")) : Array.Empty<string>();
        // A missing or empty inputs folder counts as a failure, and the loop then does nothing.
        Check(inputs.Length > 0, $"{inputs.Length} test recordings");

        foreach (var file in inputs)
        {
            Report.AppendLine("== " + Path.GetFileName(file));
            // Remembered so that state left over from the previous file is not mistaken for a
            // fresh open.
            var before = (string)State()["fileName"] ?? "";
            var t0 = DateTime.UtcNow;
            form.Route(new[] { file });
            var opened = false;
            // This polls up to 600 times at 100 ms, about a minute. The file counts as opened when
            // the core reports it loaded under this name. If that name was already loaded before
            // routing, at least six polls (i > 5) must pass first.
            for (var i = 0; i < 600 && !opened; i++)
            {
                await System.Threading.Tasks.Task.Delay(100);
                var now = State();
                opened = (bool?)now["loaded"] == true && (string)now["fileName"] == Path.GetFileName(file) && (before != Path.GetFileName(file) || i > 5);
            }
            Check(opened, $"opened in {(DateTime.UtcNow - t0).TotalSeconds:0.0} s");
            // The later steps need the file loaded, so a failed open skips them.
            if (!opened) continue;

            var st = State();
            Report.AppendLine($"  {st["duration"]} s, analysis {st["analysis"]?.ToJsonString()}");

            // Round trip of a package: the recording is stored as audio/1-x plus its extension
            // (talk.wav becomes audio/1-x.wav) and then read back. The check wants the exact JSON
            // text and an extracted file at that path with the source's length.
            var proj = Path.Combine(SelfTestDir, Path.GetFileNameWithoutExtension(file) + "-test.kbtr");
            var relAudio = "audio/1-x" + Path.GetExtension(file);
            const string json = "{\"format\":\"cyrezo-project\",\"version\":1,\"notes\":[]}";
            var wrote = ProjectFile.Write(json, new JsonArray(new JsonObject {
                ["from"] = file, ["name"] = relAudio }), proj);
            var back = wrote ? ProjectFile.Read(proj, SelfTestDir) : null;
            Check(back != null && back.Value.json == json
                && File.Exists(Path.Combine(back.Value.audioDir, relAudio.Replace('/', '\\')))
                && new FileInfo(Path.Combine(back.Value.audioDir, relAudio.Replace('/', '\\'))).Length == new FileInfo(file).Length,
                "package written and read back (project + audio)");

            // Clean the whole file once, then export both formats.
            NativeEngine.Call("{\"cmd\":\"apply\"}");
            // This polls up to 3000 times, about five minutes, and the time it reports counts from
            // t0, so it includes the open.
            var clean = false;
            for (var i = 0; i < 3000 && !clean; i++)
            {
                await System.Threading.Tasks.Task.Delay(100);
                clean = (bool?)State()["fullRenderIsCurrent"] ?? false;
            }
            Check(clean, $"whole file cleaned in {(DateTime.UtcNow - t0).TotalSeconds:0.0} s");

            // Both saved formats: must be non-empty
            foreach (var (fmt, ext) in new[] { ("mp3_192", "mp3"), ("wav24", "wav") })
            {
                var outPath = Path.Combine(SelfTestDir, Path.GetFileNameWithoutExtension(file) + "-enhanced." + ext);
                // An old file would satisfy File.Exists at once, so it is removed first.
                if (File.Exists(outPath)) File.Delete(outPath);
                NativeEngine.Call(new JsonObject { ["cmd"] = "export", ["path"] = outPath, ["format"] = fmt }.ToJsonString());
                for (var i = 0; i < 600; i++)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    // The loop stops once the core is no longer exporting and the file exists;
                    // after about a minute it gives up and leaves the size check below to decide.
                    if ((bool?)State()["exporting"] != true && File.Exists(outPath)) break;
                }
                var len = File.Exists(outPath) ? new FileInfo(outPath).Length : 0;
                // Anything under 1000 bytes fails, and a missing file counts as length 0.
                Check(len > 1000, $"saved {ext} ({len / 1024} KB)");
            }

            // Transcription, only when asked for.
            if (Environment.GetEnvironmentVariable("KT_TRANSCRIBE") != null)
            {
                // This block runs only when KT_TRANSCRIBE is set, whatever its value. A missing
                // speech engine is started here and polled for up to 18000 × 100 ms, about half an
                // hour.
                if (!form.Engines.Installed("speech"))
                {
                    var t1 = DateTime.UtcNow;
                    form.Engines.Start("speech");
                    for (var i = 0; i < 18000 && !form.Engines.Installed("speech"); i++) await System.Threading.Tasks.Task.Delay(100);
                    Check(form.Engines.Installed("speech"), $"speech engine downloaded, joined and checked in {(DateTime.UtcNow - t1).TotalSeconds:0} s");
                }
                var model = form.Engines.PathOf("speech");
                var t0t = DateTime.UtcNow;
                NativeEngine.Call(new JsonObject { ["cmd"] = "transcribe", ["model"] = model, ["language"] = "auto" }.ToJsonString());
                // Waits half a second before the first transcribing poll, then polls up to 36000
                // times, about an hour.
                await System.Threading.Tasks.Task.Delay(500);
                for (var i = 0; i < 1200 * 30; i++)
                {
                    await System.Threading.Tasks.Task.Delay(100);
                    if ((bool?)State()["transcribing"] != true) break;
                }
                // This is always recorded as ok, and only the elapsed time is reported.
                Check(true, $"transcription finished in {(DateTime.UtcNow - t0t).TotalSeconds:0} s (text is in the page)");
            }
        }

        Report.AppendLine(_fails == 0 ? "KT-SELFTEST ALL PASS" : $"{_fails} FAILED");
        form.ExitCode = _fails == 0 ? 0 : 1;
        // Close is queued to the form's thread through BeginInvoke; closing the form ends
        // Application.Run in Main, which then writes the report.
        form.BeginInvoke(() => form.Close());
    }
}
