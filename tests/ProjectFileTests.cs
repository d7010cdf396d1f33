/*
 * Checks ProjectFile's zip format directly, without the app. Write must keep only valid file
 * entries, Read must return null when project.json is absent, and a failed Write must return false
 * and leave no file. Each test uses its own folder under App.Home.
 */
using System.IO.Compression;

namespace CyreZo.Tests;

public class ProjectFileTests
{
    static string Dir(string name) => Directory.CreateDirectory(Path.Combine(App.Home, "pf-" + name)).FullName;

    [Fact]
    public void WriteSkipsEntriesWithDotDotNoSourceOrNoName()
    {
        var a = App.Wav("pf.wav", 0.1);
        var p = Path.Combine(Dir("skip"), "p.kbtr");
        // Of the four entries only the first is written: a name containing "..", an entry without
        // from, and an entry without name are skipped, and project.json comes first.
        Assert.True(ProjectFile.Write("{}", new JsonArray(
            new JsonObject { ["from"] = a, ["name"] = "audio/a.wav" },
            new JsonObject { ["from"] = a, ["name"] = "audio/../x.wav" },
            new JsonObject { ["name"] = "audio/b.wav" },
            new JsonObject { ["from"] = a }), p));
        using var z = ZipFile.OpenRead(p);
        Assert.Equal(["project.json", "audio/a.wav"], z.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void AZipWithoutProjectJsonReadsAsNull()
    {
        var d = Dir("bare");
        var p = Path.Combine(d, "p.kbtr");
        using (var z = ZipFile.Open(p, ZipArchiveMode.Create)) z.CreateEntry("audio/a.wav");
        Assert.Null(ProjectFile.Read(p, d));
    }

    [Fact]
    public void AFailedWriteReturnsFalseAndLeavesNoFile()
    {
        var d = Dir("fail");
        // The only source file does not exist, so Write fails, and the folder must then be empty,
        // with no leftover p.kbtr.
        var files = new JsonArray(new JsonObject { ["from"] = Path.Combine(d, "missing.wav"), ["name"] = "audio/m.wav" });
        Assert.False(ProjectFile.Write("{}", files, Path.Combine(d, "p.kbtr")));
        Assert.Empty(Directory.GetFiles(d));
    }
}
