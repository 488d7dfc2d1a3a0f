namespace RenleTec.Launcher.App.Models;

public class LauncherSettings
{
    public string ApiBaseUrl { get; set; } = "";
    public string? LauncherChannel { get; set; }
    public int DefaultRamMb { get; set; }
    public string DefaultMcVersion { get; set; } = "";
}
