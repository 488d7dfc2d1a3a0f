/*
 * Records that EvlariaApiClient deserializes API JSON into: a login result with user and token
 * pair, server list entries, a per-server manifest of build, Java settings and files to sync, and
 * launcher update info. Many members are nullable, so callers check them or use ! before reading.
 */
namespace RenleTec.Launcher.App.Models;

public record UserDto(string? Username, string? Email, string? Nickname, bool IsBlocked);
public record TokenPairDto(string? Access, string? Refresh);
public record LoginDataDto(UserDto? User, TokenPairDto? Tokens);
public record LauncherServerDto(int Id, string? Slug, string? Title, bool IsAvailable, string? StatusMessage);
public record ManifestDataDto(ManifestServerDto? Server, ManifestBuildDto? Build, ManifestJavaDto? Java, ManifestFileDto[]? Files);
public record ManifestServerDto(string? Slug, string? Title, string? Host, int Port);
public record ManifestBuildDto(string? McVersion, string? ForgeVersion);
public record ManifestJavaDto(int? MinRamMb, int? MaxRamMb, string[]? Args);
/// <summary>
/// Path is relative to the game directory, and Sha1 is compared as lowercase hex by
/// BuildSyncService.
/// </summary>
public record ManifestFileDto(string Path, string Url, string Sha1);
public record LauncherVersionDto(bool UpdateAvailable, LauncherReleaseDto? Release);
public record LauncherReleaseDto(string Version, string Url);
