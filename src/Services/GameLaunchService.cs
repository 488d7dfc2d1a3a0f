/*
 * Starts a Forge client. When the Forge version JSON is missing, it first runs the Forge installer
 * jar, downloading it if needed. It then reads that JSON and the vanilla one it inherits from,
 * downloads missing libraries allowed on this OS and builds the classpath. Finally it expands
 * ${...} placeholders in the JVM and game arguments and starts java pointed at the given server.
 * The game process is not awaited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenleTec.Launcher.App.Services;

public class GameLaunchService
{
    public event EventHandler<string>? ProgressChanged;

    public async Task LaunchForgeAsync(string gameDir, string mcVersion, string forgeVersion, string playerName,
        int ramMb, string host, int port, string[]? jvmArgs)
    {
        var id = $"{mcVersion}-forge-{forgeVersion}";
        var full = $"{mcVersion}-{forgeVersion}";
        var versions = Path.Combine(gameDir, "versions");
        // Read parses versions/<name>/<name>.json as a JSON tree and throws if it is absent.
        JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(versions, name, name + ".json")))!;
        if (!File.Exists(Path.Combine(versions, id, id + ".json")))
        {
            var installer = Path.Combine(gameDir, $"forge-{full}-installer.jar");
            if (!File.Exists(installer))
                await BuildSyncService.DownloadAsync($"https://maven.minecraftforge.net/net/minecraftforge/forge/{full}/forge-{full}-installer.jar", installer);
            var profiles = Path.Combine(gameDir, "launcher_profiles.json");
            // An existing profiles file is kept and only created when absent.
            if (!File.Exists(profiles))
                await File.WriteAllTextAsync(profiles, "{\"profiles\":{}}");
            ProgressChanged?.Invoke(this, "Установка Forge " + full);
            using var installation = Process.Start("java", ["-jar", installer, "--installClient", gameDir]);
            await installation.WaitForExitAsync();
            // A non-zero installer exit stops here, before any version JSON is read.
            if (installation.ExitCode != 0)
                throw new InvalidOperationException("Установщик Forge вернул код " + installation.ExitCode);
        }

        var version = Read(id);
        var parentId = (string)version["inheritsFrom"]!;
        var parent = Read(parentId);
        var libraries = Path.Combine(gameDir, "libraries");
        var classpath = new List<string>();
        // Forge libraries come before the parent's on the classpath. Entries whose rules reject
        // this OS are skipped.
        foreach (var library in Items(version, "libraries").Concat(Items(parent, "libraries")).Where(Allowed))
        {
            // A library without a downloads.artifact entry is left off the classpath.
            if (library["downloads"]?["artifact"] is not { } artifact)
                continue;
            var path = Path.Combine(libraries, (string)artifact["path"]!);
            if (!File.Exists(path))
                await BuildSyncService.DownloadAsync((string)artifact["url"]!, path);
            classpath.Add(path);
        }
        // The parent version's client jar always goes last on the classpath.
        classpath.Add(Path.Combine(versions, parentId, parentId + ".jar"));

        // Fill maps one ${name} to its value, and unknown names stay as the original text. The
        // access token is a fixed "0", the UUID is derived from the player name, and the assets
        // index falls back to mcVersion when the parent has none.
        string Fill(Match placeholder) => placeholder.Groups[1].Value switch
        {
            "auth_player_name" => playerName,
            "version_name" => id,
            "game_directory" => gameDir,
            "assets_root" => Path.Combine(gameDir, "assets"),
            "assets_index_name" => (string?)parent["assets"] ?? mcVersion,
            "auth_uuid" => OfflineUuid(playerName),
            "auth_access_token" => "0",
            "user_type" => "legacy",
            "version_type" => "release",
            "natives_directory" => Path.Combine(versions, id, "natives"),
            "library_directory" => libraries,
            "classpath" => string.Join(Path.PathSeparator, classpath),
            "classpath_separator" => Path.PathSeparator.ToString(),
            _ => placeholder.Value,
        };
        // Order: max heap (ramMb 4096 gives -Xmx4096M), manifest JVM args, JVM arguments of parent
        // then Forge, Forge's mainClass, game arguments of parent then Forge, and finally --server
        // host --port port.
        string[] arguments =
        [
            $"-Xmx{ramMb}M", .. jvmArgs ?? [], .. Arguments("jvm", parent, version), (string)version["mainClass"]!,
            .. Arguments("game", parent, version), "--server", host, "--port", port.ToString(),
        ];
        // Each argument is expanded on its own and passed as a separate list entry, and the method
        // returns as soon as java is started.
        Process.Start(new ProcessStartInfo("java", arguments.Select(a => Regex.Replace(a, @"\$\{(\w+)\}", Fill)))
        {
            WorkingDirectory = gameDir,
        });
    }

    /// <summary>
    /// Yields the array under key, or nothing when the node or key is missing. AsArray throws if
    /// the value is not an array.
    /// </summary>
    private static IEnumerable<JsonNode> Items(JsonNode? node, string key) =>
        node?[key]?.AsArray().Select(item => item!) ?? [];

    /// <summary>
    /// Flattens each version's list of this kind in order. Plain strings pass as they are, and rule
    /// objects pass only if Allowed. A rule object's value may be one string or an array of
    /// strings.
    /// </summary>
    private static IEnumerable<string> Arguments(string kind, params JsonNode[] versions) =>
        from version in versions
        from entry in Items(version["arguments"], kind)
        where entry is JsonValue || Allowed(entry)
        from value in entry is JsonValue ? [entry] : entry["value"] as IList<JsonNode?> ?? [entry["value"]]
        select (string)value!;

    /// <summary>
    /// Rules apply in order and the last matching one wins. A node without rules is allowed, and
    /// any rule with features rejects it at once. A rule with no os, or whose os.name matches this
    /// platform, sets the result to whether its action is "allow". E.g. on Linux, [allow, disallow
    /// os=windows] gives true, because the second rule does not match.
    /// </summary>
    private static bool Allowed(JsonNode node)
    {
        var allowed = node["rules"] == null;
        foreach (var rule in Items(node, "rules"))
        {
            if (rule["features"] != null)
                return false;
            var os = (string?)rule["os"]?["name"];
            if (os == null || OperatingSystem.IsOSPlatform(os))
                allowed = (string?)rule["action"] == "allow";
        }
        return allowed;
    }

    /// <summary>
    /// Builds a name-based version 3 UUID from MD5 of "OfflinePlayer:" plus the name. It is
    /// returned as 32 lowercase hex digits without dashes.
    /// </summary>
    private static string OfflineUuid(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // Sets the version nibble to 3.
        hash[6] = (byte)(hash[6] & 0x0f | 0x30);
        // Sets the RFC 4122 variant bits to 10.
        hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        return Convert.ToHexStringLower(hash);
    }
}
