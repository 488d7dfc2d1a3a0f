/*
 * Integration tests that drive MainViewModel and the services against the stub API, which is
 * started in-process once for the whole class. All tests share that server and one temporary
 * config folder, so tokens and preferences written by one test are visible to the next.
 */
using System.Reflection;
using System.Text.Json;
using RenleTec.Launcher.App.Models;
using RenleTec.Launcher.App.Services;
using RenleTec.Launcher.App.ViewModels;
using Xunit;

namespace RenleTec.Launcher.Tests;

public class LauncherTests
{
    const string Api = "http://127.0.0.1:5081/";

    static LauncherTests()
    {
        var stubs = Path.GetFullPath("../../../../stubs", AppContext.BaseDirectory);
        // The stubs folder goes first on PATH with a Unix ":" separator, so a java found there is
        // started instead of any installed one.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        // On Linux, ApplicationData follows XDG_CONFIG_HOME, so LauncherPaths.Root lands in a
        // fresh temp directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        Task.Run(() => Assembly.Load("EvlariaApi").EntryPoint!.Invoke(null, [new[] { "--urls", Api }]));
        // Polls the server for up to 10 seconds. Any HTTP reply, even a 404 for the root, counts
        // as up.
        SpinWait.SpinUntil(() => new HttpClient().GetAsync(Api).ContinueWith(t => t.IsCompletedSuccessfully).Result, 10000);
    }

    static MainViewModel NewViewModel() => new(new LauncherSettings { ApiBaseUrl = Api });

    static async Task<MainViewModel> SignInAsync()
    {
        var vm = NewViewModel();
        (vm.Username, vm.Password) = ("steve", "creeper");
        await vm.LoginCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task SignInLoadsServersInTitleOrder()
    {
        var vm = await SignInAsync();
        // The stub lists Магия first, so this only passes if the view model orders servers by
        // title.
        Assert.Equal(["Выживание", "Магия"], vm.Servers.Select(s => s.Title));
    }

    [Fact]
    public async Task RestoreRefreshesRefusedAccessToken()
    {
        await SignInAsync();
        var tokens = TokenStorage.Load()!;
        // The stub does not know this token, so me fails with 401. Restore must then use the
        // refresh token and save the new access token.
        tokens.AccessToken = "refused";
        TokenStorage.Save(tokens);
        var vm = NewViewModel();
        await vm.TryRestoreSessionAsync();
        Assert.Equal(2, vm.Servers.Count);
        Assert.NotEqual("refused", TokenStorage.Load()!.AccessToken);
    }

    [Fact]
    public async Task SignOutRevokesAndForgetsTokens()
    {
        var vm = await SignInAsync();
        var refresh = TokenStorage.Load()!.RefreshToken!;
        await vm.LogoutCommand.ExecuteAsync(null);
        Assert.Null(TokenStorage.Load());
        // Logout removed the refresh token on the server, so refreshing with it now returns an
        // error.
        Assert.NotNull((await new EvlariaApiClient(Api).RefreshAsync(refresh)).Item2);
    }

    [Fact]
    public void RamSettingIsKept()
    {
        var vm = NewViewModel();
        vm.RamMb = 6144;
        vm.SaveRamCommand.Execute(null);
        // A fresh view model reads preferences.json, which proves the value was saved to disk.
        Assert.Equal(6144, NewViewModel().RamMb);
    }

    [Fact]
    public async Task PrepareChecksVersionSyncsBuildAndWritesLock()
    {
        var api = new EvlariaApiClient(Api);
        // The stub reports an update only for versions below 0.1.0.
        Assert.False((await api.GetLauncherVersionAsync(NewViewModel().LauncherVersion, "stable")).Item1!.UpdateAvailable);
        api.SetBearer((await api.LoginAsync("steve", "creeper")).Item1!.Tokens!.Access);
        var manifest = (await api.GetServerManifestAsync(1)).Item1!;
        var gameDir = Directory.CreateTempSubdirectory().FullName;
        // If the manifest lists this file, its wrong contents fail the hash check and force a
        // download.
        File.WriteAllText(Path.Combine(gameDir, "options.txt"), "changed");
        await new BuildSyncService().SyncAsync(gameDir, manifest);
        foreach (var file in manifest.Files!)
            Assert.Equal(File.ReadAllText("files/survival/" + file.Path), File.ReadAllText(Path.Combine(gameDir, file.Path)));
        var server = manifest.Server!;
        ClientLockConfigWriter.Write(gameDir, server.Host!, server.Port, server.Title!, "");
        // The lock file has no slug, and its message field is ignored when read back into
        // ManifestServerDto.
        Assert.Equal(server with { Slug = null }, JsonSerializer.Deserialize<ManifestServerDto>(
            File.ReadAllText(gameDir + "/config/renletec-lock.json"), JsonSerializerOptions.Web));
    }

    [Fact]
    public async Task ConnectInstallsForgeAndStartsGameAtServer()
    {
        var gameDir = Directory.CreateTempSubdirectory().FullName;
        // An existing installer file skips the Forge download, and the test then relies on the
        // java found on PATH.
        File.WriteAllText(gameDir + "/forge-1.20.1-47.2.0-installer.jar", "");
        await new GameLaunchService().LaunchForgeAsync(gameDir, "1.20.1", "47.2.0", "Steve", 4096, "127.0.0.1", 25565, ["-XX:+UseG1GC"]);
        var launched = Path.Combine(gameDir, "launched.txt");
        // LaunchForgeAsync does not wait for the game, so the test polls for launched.txt for up
        // to 10 seconds.
        SpinWait.SpinUntil(() => File.Exists(launched) && new FileInfo(launched).Length > 0, 10000);
        // The temp path is replaced by ~ so the expected strings stay fixed.
        var args = string.Join(" ", File.ReadAllLines(launched)).Replace(gameDir, "~");
        Assert.StartsWith("-Xmx4096M -XX:+UseG1GC -Djava.library.path=~/versions/1.20.1-forge-47.2.0/natives -cp " +
            "~/libraries/forge.jar:~/libraries/logging.jar:~/versions/1.20.1/1.20.1.jar -D", args);
        Assert.Contains(".BootstrapLauncher --username Steve --version 1.20.1-forge-47.2.0 --gameDir ~ ", args);
        Assert.Contains(" --uuid 5627dd98e6be3c21b8a8e92344183641 ", args);
        Assert.EndsWith(" --server 127.0.0.1 --port 25565", args);
        // No ${...} placeholder may remain unexpanded, and neither "--demo" nor "mac" may appear.
        Assert.DoesNotMatch(@"\$\{|--demo|mac", args);
    }
}
