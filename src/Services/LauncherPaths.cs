using System;
using System.IO;
using System.Text.Json;

namespace RenleTec.Launcher.App.Services;

public static class LauncherPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenleTecLauncher");

    public static string ServerDir(string slug) => Path.Combine(Root, "servers", slug);

    internal static T? ReadJson<T>(string name)
    {
        var path = Path.Combine(Root, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }

    internal static void WriteJson(string name, object value)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, name), JsonSerializer.Serialize(value));
    }
}
