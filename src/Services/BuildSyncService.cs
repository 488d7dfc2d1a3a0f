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
        foreach (var file in manifest.Files ?? new())
        {
            var path = Path.Combine(gameDir, file.Path);
            if (File.Exists(path) && IsSha1(await File.ReadAllBytesAsync(path), file.Sha1))
                continue;

            ProgressChanged?.Invoke(this, "Загрузка " + file.Path);
            var data = await Http.GetByteArrayAsync(file.Url);
            if (!IsSha1(data, file.Sha1))
                throw new InvalidDataException($"Контрольная сумма не совпадает: {file.Path}");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, data);
        }
    }

    private static bool IsSha1(byte[] data, string sha1) =>
        Convert.ToHexString(SHA1.HashData(data)).Equals(sha1, StringComparison.OrdinalIgnoreCase);
}
