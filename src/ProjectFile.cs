/*
 * Packs a project's JSON and its audio files into one zip package and unpacks such a package into
 * a new folder. It also registers the .kbtr extension for the current user. Write builds the zip
 * in a temporary file beside the target and moves it over the target only once the zip is
 * complete. Read takes project.json as text and extracts only the entries under audio/.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace CyreZo;

static class ProjectFile
{
    /// <summary>
    /// Returns false on any failure, such as a missing source file, after removing the temporary
    /// file.
    /// </summary>
    internal static bool Write(string json, JsonArray files, string outPath)
    {
        // Writing to a temporary file leaves the target untouched if anything fails; the temporary
        // name adds eight hex digits from a new GUID.
        var tmp = outPath + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            using (var f = new FileStream(tmp, FileMode.CreateNew))
            using (var zip = new ZipArchive(f, ZipArchiveMode.Create))
            {
                // Written as UTF-8 without a byte order mark.
                using (var w = new StreamWriter(zip.CreateEntry("project.json").Open(), new UTF8Encoding(false)))
                    w.Write(json);
                if (files != null)
                    foreach (JsonNode item in files)
                    {
                        var from = (string)item?["from"];
                        var name = (string)item?["name"];
                        // Entries without a from or a name, or with ".." in the name, are skipped
                        // rather than failing the write.
                        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(name) || name.Contains(".."))
                            continue;
                        // Backslashes become slashes so that Read's "audio/" prefix test matches,
                        // and audio is stored uncompressed.
                        zip.CreateEntryFromFile(from, name.Replace('\\', '/'), CompressionLevel.NoCompression);
                    }
            }
            File.Move(tmp, outPath, true);
            return true;
        }
        catch { try { File.Delete(tmp); } catch { } return false; }
    }

    /// <summary>
    /// Returns null when the file is not a readable zip or has no project.json.
    /// </summary>
    internal static (string json, string audioDir)? Read(string path, string dataDir)
    {
        // Each Read gets its own folder, so opening talk.kbtr twice yields two Projects\talk-
        // folders with different eight-digit suffixes and never overwrites the first.
        var dir = Path.Combine(dataDir, "Projects", Path.GetFileNameWithoutExtension(path) + "-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var e = zip.GetEntry("project.json");
            if (e == null) return null;
            string json; using (var r = new StreamReader(e.Open(), Encoding.UTF8)) json = r.ReadToEnd();
            var extracted = false;
            foreach (var a in zip.Entries)
                if (a.FullName.StartsWith("audio/", StringComparison.Ordinal) && !a.FullName.Contains("..") && !a.FullName.EndsWith('/'))
                {
                    var dest = Path.Combine(dir, a.FullName.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    a.ExtractToFile(dest, true);
                    extracted = true;
                }
            // audioDir is an empty string when the package held no audio, and in that case no
            // folder was created.
            return (json, extracted ? dir : ""); 
        }
        catch { return null; }
    }

    internal static void RegisterFileType(string exe, string icon)
    {
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.kbtr")) k.SetValue("", "CyreZo.Project");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CyreZo.Project"))
            {
                k.SetValue("", "CyreZo project");
                using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", $"\"{icon}\"");
                // The %1 passes the opened package's path as an argument, which Main picks up as
                // the file to open.
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", $"\"{exe}\" \"%1\"");
            }
            // 0x08000000 is SHCNE_ASSOCCHANGED, which tells the shell to reload file associations
            // and icons.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch { }
    }

    [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
}
