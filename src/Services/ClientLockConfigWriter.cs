using System.IO;
using System.Text.Json;

namespace RenleTec.Launcher.App.Services;

public static class ClientLockConfigWriter
{
    public static void Write(string gameDir, string host, int port, string title, string message)
    {
        var dir = Directory.CreateDirectory(Path.Combine(gameDir, "config"));
        File.WriteAllText(Path.Combine(dir.FullName, "renletec-lock.json"),
            JsonSerializer.Serialize(new { host, port, title, message }));
    }
}
