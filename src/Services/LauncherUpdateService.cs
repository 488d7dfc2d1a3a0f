/*
 * Downloads a launcher release into the temp folder under the file name from its URL and opens it
 * through the shell. It returns success with the path, or failure with the exception message,
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public class LauncherUpdateService
{
    public async Task<(bool, string)> TryStartUpdateAsync(LauncherReleaseDto release)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(release.Url).LocalPath));
            await BuildSyncService.DownloadAsync(release.Url, path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return (true, path);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
