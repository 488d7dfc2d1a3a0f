/*
 * Local storage under the user's application-data folder. LauncherPaths resolves the root and
 * per-server directories and reads or writes JSON files there, and TokenStorage and
 * UserPreferencesStore use it for tokens.json and preferences.json. ClientLockConfigWriter instead
 * writes renletec-lock.json into a game directory's config folder.
 */
using System;
using System.IO;
using System.Text.Json;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public static class LauncherPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenleTecLauncher");

    public static string ServerDir(string slug) => Path.Combine(Root, "servers", slug);

    /// <summary>
    /// A missing file gives default, which is null for these classes, while malformed JSON throws.
    /// </summary>
    internal static T? ReadJson<T>(string name) =>
        File.Exists(Path.Combine(Root, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Root, name))) : default;

    /// <summary>
    /// Creates the root folder on first write, so callers need not.
    /// </summary>
    internal static void WriteJson(string name, object value) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Root).FullName, name), JsonSerializer.Serialize(value));
}

public static class TokenStorage
{
    public static StoredTokens? Load() => LauncherPaths.ReadJson<StoredTokens>("tokens.json");

    public static void Save(StoredTokens tokens) => LauncherPaths.WriteJson("tokens.json", tokens);

    /// <summary>
    /// Does nothing if tokens.json is already gone, but throws if the root folder itself does not
    /// exist.
    /// </summary>
    public static void Clear() => File.Delete(Path.Combine(LauncherPaths.Root, "tokens.json"));
}

public static class UserPreferencesStore
{
    /// <summary>
    /// Without a preferences file the RAM value comes from settings.DefaultRamMb.
    /// </summary>
    public static UserPreferences Load(LauncherSettings settings) =>
        LauncherPaths.ReadJson<UserPreferences>("preferences.json") ?? new UserPreferences { RamMb = settings.DefaultRamMb };

    public static void Save(UserPreferences preferences) => LauncherPaths.WriteJson("preferences.json", preferences);
}

public static class ClientLockConfigWriter
{
    /// <summary>
    /// Host, port, title and message are written as camelCase-free property names exactly as given.
    /// </summary>
    public static void Write(string gameDir, string host, int port, string title, string message) => File.WriteAllText(
        Path.Combine(Directory.CreateDirectory(Path.Combine(gameDir, "config")).FullName, "renletec-lock.json"),
        JsonSerializer.Serialize(new { host, port, title, message }));
}
