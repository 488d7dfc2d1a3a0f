using System.IO;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public static class TokenStorage
{
    private const string FileName = "tokens.json";

    public static StoredTokens? Load() => LauncherPaths.ReadJson<StoredTokens>(FileName);

    public static void Save(StoredTokens tokens) => LauncherPaths.WriteJson(FileName, tokens);

    public static void Clear() => File.Delete(Path.Combine(LauncherPaths.Root, FileName));
}
