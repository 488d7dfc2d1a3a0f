using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public static class UserPreferencesStore
{
    private const string FileName = "preferences.json";

    public static UserPreferences Load(LauncherSettings settings) =>
        LauncherPaths.ReadJson<UserPreferences>(FileName) ?? new UserPreferences { RamMb = settings.DefaultRamMb };

    public static void Save(UserPreferences preferences) => LauncherPaths.WriteJson(FileName, preferences);
}
