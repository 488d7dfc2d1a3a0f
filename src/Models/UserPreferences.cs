namespace RenleTec.Launcher.App.Models;

public class UserPreferences
{
    public int RamMb { get; set; }
}
