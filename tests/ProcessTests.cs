/*
 * Runs CyreZo.exe under mono as a separate process to check the self test through headless
 * Chromium, the hand-over when a second start meets an existing single-instance claim, and
 * self-install. Start gives the child the assembly path and arguments, sets KT_PAGE_PORT to 0,
 * removes KT_SPEAKER, and sets KT_BROWSER only when a browser command line is passed.
 */
using System.Diagnostics;
using Valnovik.Common;

namespace CyreZo.Tests;

// Whole starts of CyreZo.exe, as its users run it.
[Collection("app")]
public class ProcessTests(App app)
{
    static Process Start(string args, string browser = null)
    {
        var psi = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["KT_PAGE_PORT"] = "0";
        psi.EnvironmentVariables.Remove("KT_SPEAKER");
        if (browser != null) psi.EnvironmentVariables["KT_BROWSER"] = browser;
        return Process.Start(psi);
    }

    [Fact]
    public void SelfTestPassesThroughThePageInChromium()
    {
        var dir = Path.Combine(App.Home, "selftest");
        Directory.CreateDirectory(Path.Combine(dir, "inputs"));
        File.Copy(App.Wav("st.wav", 2, 44100, 2), Path.Combine(dir, "inputs", "st.wav"), true);
        // Chromium gets its own user-data-dir under the self-test folder. The process has 120 s to
        // exit, and success needs the pass line at the end of the report, exit code 0, and
        // st-enhanced.wav larger than 2 × 48000 × 3 = 288000 bytes.
        using var p = Start($"--selftest \"{dir}\"", $"chromium --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir={dir}/browser");
        Assert.True(p.WaitForExit(120_000));
        Assert.EndsWith("KT-SELFTEST ALL PASS\r\n", File.ReadAllText(Path.Combine(dir, "selftest-report.txt")));
        Assert.Equal(0, p.ExitCode);
        Assert.True(new FileInfo(Path.Combine(dir, "st-enhanced.wav")).Length > 2 * 48000 * 3);
    }

    [Fact]
    public void ASecondStartAsksTheFirstForwardAndExits()
    {
        var asked = new ManualResetEventSlim();
        // While this process holds the claim, the second start must exit with 0 and fire the
        // bring-forward callback; once the claim is disposed, a new Claim must succeed.
        using (var one = SingleInstance.Claim(Program.Product))
        {
            one.BringForwardOnRequest(app.Form, asked.Set);
            using var second = Start("");
            Assert.True(second.WaitForExit(60_000));
            Assert.Equal(0, second.ExitCode);
            Assert.True(asked.Wait(10_000));
        }
        using var again = SingleInstance.Claim(Program.Product);
        Assert.NotNull(again);
    }

    [Fact]
    public void InstallCopiesTheProgramAndPayloadThenStartsTheCopy()
    {
        var asked = new ManualResetEventSlim();
        using var one = SingleInstance.Claim(Program.Product);
        one.BringForwardOnRequest(app.Form, asked.Set);
        // Run returns false here, each listed file must then be in InstallDir, and the message
        // names the file that is absent.
        Assert.False(SelfInstall.Run(Program.Product, ["--install"]));
        foreach (var f in new[] { "CyreZo.exe", "CyreZo.exe.config", "NAudio.Core.dll", "kt.dll", "KTDocument.ico" })
            Assert.True(File.Exists(Path.Combine(Program.Paths.InstallDir, f)), f);
        // The installed copy starts, finds this claim and asks it forward.
        Assert.True(asked.Wait(60_000));
    }
}
