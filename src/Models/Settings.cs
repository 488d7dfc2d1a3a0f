/*
 * Plain settings classes. LauncherSettings is loaded from appsettings.json at startup, while
 * StoredTokens and UserPreferences are saved as JSON by TokenStorage and UserPreferencesStore.
 */
namespace RenleTec.Launcher.App.Models;

public class LauncherSettings
{
    public string ApiBaseUrl { get; set; } = "";
    public string? LauncherChannel { get; set; }
    public int DefaultRamMb { get; set; }
    public string DefaultMcVersion { get; set; } = "";
}

public class StoredTokens
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}

public class UserPreferences
{
    public int RamMb { get; set; }
}
