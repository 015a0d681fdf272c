// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// File store helpers, and what the loader reports as installed: plug-ins (GUID, version, SHA-256 of the DLL)
// and content packages (each folder under BepInEx/plugins, SHA-256 over its files).
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace ForgeCore;

public static class Store
{
    // Writes the text file whole (via a temporary file beside it), creating its folder.
    public static void WriteText(string path, string text)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, full, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public readonly record struct InstalledPlugin(string Guid, string Version, string DllHash);

public readonly record struct ContentPrint(string Package, string Hash);

public static class InstalledPlugins
{
    // The chainloader's plug-ins, then any other DLL under BepInEx/plugins (named by its file).
    public static List<InstalledPlugin> List()
    {
        var found = new List<InstalledPlugin>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PluginInfo[] loaded;
        lock (IL2CPPChainloader.Instance.Plugins) loaded = IL2CPPChainloader.Instance.Plugins.Values.ToArray();
        foreach (var info in loaded)
        {
            string location = info.Location ?? "";
            string hash = File.Exists(location) ? HashFile(location) : "";
            if (hash != "") seen.Add(Path.GetFullPath(location));
            found.Add(new InstalledPlugin(info.Metadata?.GUID ?? "", info.Metadata?.Version?.ToString() ?? "", hash));
        }
        if (Directory.Exists(Paths.PluginPath))
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!seen.Add(Path.GetFullPath(dll))) continue;
                string version;
                try { version = AssemblyName.GetAssemblyName(dll).Version?.ToString() ?? ""; }
                catch (Exception e) when (e is BadImageFormatException or IOException) { version = ""; }
                found.Add(new InstalledPlugin(Path.GetFileNameWithoutExtension(dll), version, HashFile(dll)));
            }
        return found;
    }

    // One print per folder under BepInEx/plugins: SHA-256 over each file's relative path and bytes, in order.
    public static List<ContentPrint> ContentPrints()
    {
        var prints = new List<ContentPrint>();
        if (!Directory.Exists(Paths.PluginPath)) return prints;
        foreach (var folder in Directory.GetDirectories(Paths.PluginPath).OrderBy(p => p, StringComparer.Ordinal))
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                sha.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(folder, file).Replace('\\', '/') + "\n"));
                sha.AppendData(File.ReadAllBytes(file));
            }
            prints.Add(new ContentPrint(Path.GetFileName(folder), Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant()));
        }
        return prints;
    }

    static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
