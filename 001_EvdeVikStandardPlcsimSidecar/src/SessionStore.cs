using System.Text.Json;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// One state folder (under the user's local application data) holds a folder per store and a JSON
/// file per session key.
/// </summary>
internal static class StoreFiles
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "EvdeVik",
        "StandardPlcsimSidecar");

    public static string PathFor(string store, string key) => Path.Combine(Root, store, key + ".json");

    /// <summary>True only for a path strictly below root.</summary>
    public static bool IsInside(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    public static T? Load<T>(string file) where T : class =>
        File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonOptions.Default) : null;

    /// <summary>Every record of a store with the file it was read from.</summary>
    public static (T Session, string File)[] LoadAll<T>(string store) where T : class
    {
        var folder = Path.Combine(Root, store);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Select(file => (Load<T>(file)!, file)).ToArray()
            : [];
    }
}

internal static class SessionStore
{
    public static SimulationSession? Load(string key) =>
        StoreFiles.Load<SimulationSession>(StoreFiles.PathFor(HolderSessionFacts.SimulationStore, key));

    public static (SimulationSession Session, string File)[] LoadAll() =>
        StoreFiles.LoadAll<SimulationSession>(HolderSessionFacts.SimulationStore);

    public static void Save(SimulationSession session)
    {
        var file = StoreFiles.PathFor(HolderSessionFacts.SimulationStore, session.Key);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(session, JsonOptions.Default));
    }

    public static void Delete(string key) =>
        File.Delete(StoreFiles.PathFor(HolderSessionFacts.SimulationStore, key));
}

/// <summary>Records presented by the desktop front end; the sidecar only reads them.</summary>
internal static class FrontendSessionStore
{
    public static FrontendSession? Load(string key) =>
        StoreFiles.Load<FrontendSession>(StoreFiles.PathFor(HolderSessionFacts.FrontendStore, key));

    public static (FrontendSession Session, string File)[] LoadAll() =>
        StoreFiles.LoadAll<FrontendSession>(HolderSessionFacts.FrontendStore);
}
