namespace RenleTec.Launcher.App.Models;

public class StoredTokens
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}
