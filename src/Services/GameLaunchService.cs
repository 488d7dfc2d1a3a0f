using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenleTec.Launcher.App.Services;

public class GameLaunchService
{
    private static readonly HttpClient Http = new();
    private static readonly string OsName =
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    public event EventHandler<string>? ProgressChanged;

    public async Task LaunchForgeAsync(string gameDir, string mcVersion, string forgeVersion, string playerName,
        int ramMb, string host, int port, string[]? jvmArgs)
    {
        var id = $"{mcVersion}-forge-{forgeVersion}";
        if (!File.Exists(VersionFile(gameDir, id, ".json")))
            await InstallForgeAsync(gameDir, $"{mcVersion}-{forgeVersion}");

        var version = JsonNode.Parse(await File.ReadAllTextAsync(VersionFile(gameDir, id, ".json")))!;
        var parentId = (string)version["inheritsFrom"]!;
        var parent = JsonNode.Parse(await File.ReadAllTextAsync(VersionFile(gameDir, parentId, ".json")))!;

        var libraryDir = Path.Combine(gameDir, "libraries");
        var classpath = new List<string>();
        foreach (var library in Items(version, "libraries").Concat(Items(parent, "libraries")))
        {
            var artifact = library["downloads"]?["artifact"];
            if (artifact == null || !Allowed(library))
                continue;
            var path = Path.Combine(libraryDir, (string)artifact["path"]!);
            if (!File.Exists(path))
                await DownloadAsync((string)artifact["url"]!, path);
            classpath.Add(path);
        }
        classpath.Add(VersionFile(gameDir, parentId, ".jar"));

        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = playerName,
            ["version_name"] = id,
            ["game_directory"] = gameDir,
            ["assets_root"] = Path.Combine(gameDir, "assets"),
            ["assets_index_name"] = (string?)parent["assets"] ?? mcVersion,
            ["auth_uuid"] = OfflineUuid(playerName),
            ["auth_access_token"] = "0",
            ["user_type"] = "legacy",
            ["version_type"] = (string?)version["type"] ?? "release",
            ["natives_directory"] = Path.Combine(gameDir, "versions", id, "natives"),
            ["library_directory"] = libraryDir,
            ["classpath"] = string.Join(Path.PathSeparator, classpath),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
        };
        IEnumerable<string> arguments =
        [
            $"-Xmx{ramMb}M", .. jvmArgs ?? [], .. Arguments("jvm", parent, version),
            (string)(version["mainClass"] ?? parent["mainClass"])!, .. Arguments("game", parent, version),
            "--server", host, "--port", port.ToString(),
        ];
        var start = new ProcessStartInfo("java") { WorkingDirectory = gameDir };
        foreach (var argument in arguments)
            start.ArgumentList.Add(Regex.Replace(argument, @"\$\{(\w+)\}",
                m => values.GetValueOrDefault(m.Groups[1].Value, m.Value)));

        ProgressChanged?.Invoke(this, "Запуск Minecraft " + id);
        Process.Start(start);
    }

    private async Task InstallForgeAsync(string gameDir, string fullVersion)
    {
        var installer = Path.Combine(gameDir, $"forge-{fullVersion}-installer.jar");
        if (!File.Exists(installer))
        {
            ProgressChanged?.Invoke(this, "Загрузка установщика Forge…");
            await DownloadAsync("https://maven.minecraftforge.net/net/minecraftforge/forge/" +
                                $"{fullVersion}/forge-{fullVersion}-installer.jar", installer);
        }

        var profiles = Path.Combine(gameDir, "launcher_profiles.json");
        if (!File.Exists(profiles))
            await File.WriteAllTextAsync(profiles, "{\"profiles\":{}}");

        ProgressChanged?.Invoke(this, "Установка Forge " + fullVersion);
        using var process = Process.Start(new ProcessStartInfo("java")
        {
            ArgumentList = { "-jar", installer, "--installClient", gameDir },
            WorkingDirectory = gameDir,
        })!;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Установщик Forge завершился с кодом {process.ExitCode}.");
    }

    private static string VersionFile(string gameDir, string id, string extension) =>
        Path.Combine(gameDir, "versions", id, id + extension);

    private static IEnumerable<JsonNode> Items(JsonNode? node, string key) =>
        node?[key]?.AsArray().Select(item => item!) ?? [];

    private static IEnumerable<string> Arguments(string kind, params JsonNode[] versions) =>
        from version in versions
        from entry in Items(version["arguments"], kind)
        where entry is JsonValue || Allowed(entry)
        let value = entry is JsonValue ? entry : entry["value"]!
        from item in value is JsonArray array ? array.Select(node => node!) : [value]
        select (string)item!;

    private static bool Allowed(JsonNode node)
    {
        if (node["rules"] is not JsonArray rules)
            return true;
        var allowed = false;
        foreach (var rule in rules)
        {
            if (rule!["features"] != null)
                return false;
            var os = (string?)rule["os"]?["name"];
            if (os == null || os == OsName)
                allowed = (string?)rule["action"] == "allow";
        }
        return allowed;
    }

    private static string OfflineUuid(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        hash[6] = (byte)(hash[6] & 0x0f | 0x30);
        hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        return Convert.ToHexStringLower(hash);
    }

    private static async Task DownloadAsync(string url, string path)
    {
        var data = await Http.GetByteArrayAsync(url);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, data);
    }
}
