/*
 * Brings a game directory in line with a server manifest. Each listed file that is missing
 * locally, or whose SHA-1 differs, is downloaded and verified, with one progress message per file.
 * Local files the manifest does not list are left alone. DownloadAsync is also used by the game
 * and update services for downloads without a hash.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public class BuildSyncService
{
    private static readonly HttpClient Http = new();

    public event EventHandler<string>? ProgressChanged;

    public async Task SyncAsync(string gameDir, ManifestDataDto manifest)
    {
        foreach (var file in manifest.Files ?? [])
        {
            var path = Path.Combine(gameDir, file.Path);
            if (File.Exists(path) && IsSha1(await File.ReadAllBytesAsync(path), file.Sha1))
                continue;

            ProgressChanged?.Invoke(this, "Загрузка " + file.Path);
            await DownloadAsync(file.Url, path, file.Sha1);
        }
    }

    internal static async Task DownloadAsync(string url, string path, string? sha1 = null)
    {
        var data = await Http.GetByteArrayAsync(url);
        // The hash is checked before anything is written, so a bad download throws and leaves any
        // existing file untouched.
        if (sha1 != null && !IsSha1(data, sha1))
            throw new InvalidDataException("Неверный SHA-1: " + url);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, data);
    }

    private static bool IsSha1(byte[] data, string sha1) => Convert.ToHexStringLower(SHA1.HashData(data)) == sha1;
}
