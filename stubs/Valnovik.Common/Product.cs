// Stands in for the maker's library Valnovik.Common, which no package registry serves.
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Valnovik.Common;

/// <summary>Names one product; the paths, the instance claim and the installer derive from it.</summary>
public sealed class ProductInfo
{
    public string Id { get; }            // lower case, for file names
    public string Version { get; }
    public string FolderName { get; }    // under VALNOVIK and under Programs
    public string ExeName { get; }

    // The display name and the edition name nothing that the program calls.
    public ProductInfo(string name, string displayName, string id, string version, string edition, string folderName, string? exeName)
        => (Id, Version, FolderName, ExeName) = (id, version, folderName, exeName ?? name + ".exe");
}

/// <summary>Where the product keeps its things for the current user; nothing is created here.</summary>
public sealed class AppPaths
{
    public string LocalDataDir { get; private set; } = "";  // LocalApplicationData/VALNOVIK/<folder>: engines, cloud.json
    public string SettingsDir { get; private set; } = "";   // ApplicationData/VALNOVIK/<folder>: session.json, prefs.json
    public string InstallDir { get; private set; } = "";    // LocalApplicationData/Programs/<folder>: the installed copy

    public static AppPaths ForCurrentUser(ProductInfo p)
    {
        string At(Environment.SpecialFolder f, params string[] sub) => Path.Combine(new[] { Environment.GetFolderPath(f) }.Concat(sub).ToArray());
        return new AppPaths
        {
            LocalDataDir = At(Environment.SpecialFolder.LocalApplicationData, "VALNOVIK", p.FolderName),
            SettingsDir = At(Environment.SpecialFolder.ApplicationData, "VALNOVIK", p.FolderName),
            InstallDir = At(Environment.SpecialFolder.LocalApplicationData, "Programs", p.FolderName),
        };
    }
}

public static class ValnovikApp
{
    static int _done;

    /// <summary>Process-wide Windows Forms set-up before the first window; later calls do nothing.</summary>
    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _done, 1) == 1) return;
        Application.EnableVisualStyles();
        try { Application.SetCompatibleTextRenderingDefault(false); } catch (InvalidOperationException) { } // a window exists
    }
}

public static class SelfInstall
{
    /// <summary>
    /// With --install: copies the program's folder and its "payload.zip" into InstallDir, starts the
    /// copy there with the other arguments and returns false (this process ends). Otherwise true.
    /// </summary>
    public static bool Run(ProductInfo product, string[] args)
    {
        if (!args.Contains("--install")) return true;
        // The assembly carrying payload.zip is the program, also when the entry assembly is a test runner.
        var app = new[] { Assembly.GetEntryAssembly() }.Concat(AppDomain.CurrentDomain.GetAssemblies())
            .FirstOrDefault(a => a is { IsDynamic: false } && a.GetManifestResourceNames().Contains("payload.zip")) ?? Assembly.GetEntryAssembly();
        var at = app is { IsDynamic: false, Location.Length: > 0 } ? app.Location : null;
        char sep = Path.DirectorySeparatorChar;
        var from = Path.GetFullPath(at != null ? Path.GetDirectoryName(at)! : AppDomain.CurrentDomain.BaseDirectory).TrimEnd(sep);
        var to = Path.GetFullPath(AppPaths.ForCurrentUser(product).InstallDir).TrimEnd(sep);
        var cmp = sep == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        if (!string.Equals(from, to, cmp))
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                if (!file.StartsWith(to + sep, cmp)) Put(to + file.Substring(from.Length), d => File.Copy(file, d, true));
        using (var s = app?.GetManifestResourceStream("payload.zip"))
            if (s != null)
                foreach (var e in new ZipArchive(s).Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(to, e.FullName));
                    if (!dest.StartsWith(to + sep, cmp)) continue;   // stays inside the folder
                    if (e.Name.Length == 0) Directory.CreateDirectory(dest);
                    else Put(dest, d => e.ExtractToFile(d, true));
                }

        var exe = Path.Combine(to, at != null ? Path.GetFileName(at) : product.ExeName);
        var mono = Type.GetType("Mono.Runtime") != null;
        // Mono splits the command line the way a POSIX shell does; Windows the way CommandLineToArgvW does.
        var line = (mono ? new[] { exe } : new string[0]).Concat(args.Where(a => a != "--install"))
            .Select(a => mono ? "'" + a.Replace("'", "'\\''") + "'" : WinQuote(a));
        Process.Start(new ProcessStartInfo(mono ? "mono" : exe, string.Join(" ", line)) { UseShellExecute = false, WorkingDirectory = to })?.Dispose();
        return false;
    }

    // A file that a running installed copy has open stays as it is.
    static void Put(string dest, Action<string> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        try { write(dest); } catch (IOException) when (File.Exists(dest)) { }
    }

    static string WinQuote(string a)
    {
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var ch in a)
            if (ch == '\\') slashes++;
            else { sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch); slashes = 0; }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
}
