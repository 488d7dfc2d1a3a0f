/*
 * Drives a launcher window: it logs in against an API or restores stored tokens, lists game
 * servers, prepares the chosen server, and then starts a Forge client for it. Preparing a server
 * checks for a launcher update, fetches the server's manifest, syncs build files and adjusts RAM
 * to the manifest's range. A successful prepare stores the manifest in _selectedManifest and sets
 * CanConnect, which ConnectAsync requires. Any change of SelectedServer clears both, so prepare
 * must run again. Progress events from the sync and game services are moved onto the UI thread and
 * appended to a capped log.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenleTec.Launcher.App.Models;
using RenleTec.Launcher.App.Services;

namespace RenleTec.Launcher.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly LauncherSettings _settings;
    private readonly EvlariaApiClient _api;
    /// <summary>
    /// These services are built here rather than passed in, while _api is built in the constructor
    /// because it needs the base URL from settings.
    /// </summary>
    private readonly GameLaunchService _game = new();
    private readonly BuildSyncService _sync = new();
    private readonly LauncherUpdateService _updater = new();

    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _statusMessage = "Войдите в аккаунт RenleTec.";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _email = "";
    /// <summary>
    /// The 4096 default is replaced in the constructor by the stored preference, and
    /// PrepareServerAsync later clamps it to the manifest's RAM range.
    /// </summary>
    [ObservableProperty] private int _ramMb = 4096;
    [ObservableProperty] private string _apiBaseUrl = "";
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private bool _canConnect;
    [ObservableProperty] private string _launchLog = "";
    [ObservableProperty] private string _connectButtonText = "Подготовьте сервер";

    [ObservableProperty]
    private LauncherServerDto? _selectedServer;

    public ObservableCollection<string> LogLines { get; } = new();
    public ObservableCollection<LauncherServerDto> Servers { get; } = new();
    public string LauncherVersion { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>
    /// A null _tokens means no session. _selectedManifest is set only by a successful
    /// PrepareServerAsync and is cleared by logout or a server change.
    /// </summary>
    private StoredTokens? _tokens;
    private UserDto? _user;
    private ManifestDataDto? _selectedManifest;

    public MainViewModel(LauncherSettings settings)
    {
        _settings = settings;
        _api = new EvlariaApiClient(settings.ApiBaseUrl);
        ApiBaseUrl = settings.ApiBaseUrl;
        RamMb = UserPreferencesStore.Load(settings).RamMb;

        // The services may raise these events off the UI thread, so the bound log is updated
        // through the dispatcher. If Application.Current is null, the message is dropped.
        _game.ProgressChanged += (_, msg) =>
            Application.Current?.Dispatcher.Invoke(() => AppendLaunchLog(msg));
        _sync.ProgressChanged += (_, msg) =>
            Application.Current?.Dispatcher.Invoke(() => AppendLaunchLog(msg));
    }

    /// <summary>
    /// Tries the stored access token first, then one refresh, and clears stored tokens only when
    /// both attempts fail.
    /// </summary>
    public async Task TryRestoreSessionAsync()
    {
        _tokens = TokenStorage.Load();
        if (_tokens == null || string.IsNullOrEmpty(_tokens.AccessToken))
        {
            StatusMessage = "Нет сохранённого входа.";
            return;
        }

        var (user, err) = await _api.MeAsync(_tokens.AccessToken).ConfigureAwait(true);
        if (user != null)
        {
            ApplyUser(user);
            await LoadServersAsync().ConfigureAwait(true);
            return;
        }

        // Only the access token is replaced on refresh, and the stored refresh token is kept. If
        // the refresh itself fails, err still holds the first profile error, and that error
        // becomes the final message.
        if (!string.IsNullOrEmpty(_tokens.RefreshToken))
        {
            var (refreshed, refreshErr) = await _api.RefreshAsync(_tokens.RefreshToken!).ConfigureAwait(true);
            if (refreshed?.Access != null)
            {
                _tokens.AccessToken = refreshed.Access;
                TokenStorage.Save(_tokens);
                _api.SetBearer(_tokens.AccessToken);
                (user, err) = await _api.MeAsync(_tokens.AccessToken).ConfigureAwait(true);
                if (user != null)
                {
                    ApplyUser(user);
                    await LoadServersAsync().ConfigureAwait(true);
                    return;
                }
            }
        }

        // Clearing storage here means the next startup reports no saved login instead of retrying
        // expired tokens.
        TokenStorage.Clear();
        _tokens = null;
        StatusMessage = string.IsNullOrEmpty(err) ? "Сессия устарела. Войдите снова." : err!;
    }

    /// <summary>
    /// A blocked user still counts as logged in, so the window shows their profile.
    /// PrepareServerAsync is what refuses to go further for them.
    /// </summary>
    private void ApplyUser(UserDto user)
    {
        _user = user;
        DisplayName = user.Username ?? "?";
        Email = user.Email ?? "";
        IsLoggedIn = true;
        if (user.IsBlocked)
        {
            StatusMessage = "Аккаунт заблокирован.";
            return;
        }

        StatusMessage = $"Добро пожаловать, {DisplayName}!";
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            StatusMessage = "Введите логин и пароль.";
            return;
        }

        StatusMessage = "Вход…";
        var (data, err) = await _api.LoginAsync(Username.Trim(), Password).ConfigureAwait(true);
        // Both tokens are required, so a response with an access token but no refresh token is
        // treated as a failed login.
        if (data?.Tokens?.Access == null || data.Tokens.Refresh == null)
        {
            StatusMessage = err ?? "Ошибка входа.";
            return;
        }

        var stored = new StoredTokens { AccessToken = data.Tokens.Access, RefreshToken = data.Tokens.Refresh };
        TokenStorage.Save(stored);
        _tokens = stored;
        _api.SetBearer(stored.AccessToken);

        // A blocked user returns here before the password is cleared and before servers load. If
        // the profile fetch fails, execution continues, and LoadServersAsync then overwrites that
        // status message.
        if (data.User != null)
        {
            ApplyUser(data.User);
            if (data.User.IsBlocked)
                return;
        }
        else
        {
            var (profile, profileErr) = await _api.MeAsync(stored.AccessToken!).ConfigureAwait(true);
            if (profile != null)
                ApplyUser(profile);
            else
            {
                StatusMessage = profileErr ?? "Не удалось получить профиль.";
            }
        }

        Password = "";
        await LoadServersAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // The server-side logout is attempted only when both tokens are known. Local cleanup below
        // runs whatever that call returns.
        if (_tokens != null && !string.IsNullOrEmpty(_tokens.AccessToken) && !string.IsNullOrEmpty(_tokens.RefreshToken))
            await _api.LogoutAsync(_tokens.AccessToken!, _tokens.RefreshToken!).ConfigureAwait(true);

        TokenStorage.Clear();
        _tokens = null;
        _user = null;
        _api.SetBearer(null);
        IsLoggedIn = false;
        CanConnect = false;
        // Setting this to null also fires OnSelectedServerChanged, which resets the button text.
        SelectedServer = null;
        _selectedManifest = null;
        Servers.Clear();
        StatusMessage = "Вы вышли.";
    }

    [RelayCommand]
    private void SaveRam()
    {
        // Only the RAM value is persisted, as currently entered and with no range check here.
        UserPreferencesStore.Save(new UserPreferences { RamMb = RamMb });
        StatusMessage = "Настройки ОЗУ сохранены.";
    }

    [RelayCommand]
    private async Task RefreshServersAsync()
    {
        if (!IsLoggedIn)
        {
            StatusMessage = "Сначала войдите в аккаунт.";
            return;
        }

        await LoadServersAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PrepareServerAsync()
    {
        if (_user == null || string.IsNullOrWhiteSpace(_user.Username))
        {
            StatusMessage = "Сначала войдите в аккаунт.";
            return;
        }

        if (_user.IsBlocked)
        {
            StatusMessage = "Аккаунт заблокирован.";
            return;
        }

        if (SelectedServer == null)
        {
            StatusMessage = "Выберите сервер.";
            return;
        }

        if (!SelectedServer.IsAvailable)
        {
            StatusMessage = string.IsNullOrWhiteSpace(SelectedServer.StatusMessage)
                ? "Сервер сейчас недоступен."
                : SelectedServer.StatusMessage!;
            return;
        }

        // State is reset before the try block, and the finally block restores IsSyncing and the
        // button text whenever preparation does not reach CanConnect = true.
        IsSyncing = true;
        CanConnect = false;
        ConnectButtonText = "Подготовка...";
        LaunchLog = "";
        LogLines.Clear();
        StatusMessage = "Проверка обновлений лаунчера…";

        try
        {
            var channel = string.IsNullOrWhiteSpace(_settings.LauncherChannel) ? "stable" : _settings.LauncherChannel;
            var (versionInfo, versionErr) = await _api.GetLauncherVersionAsync(LauncherVersion, channel).ConfigureAwait(true);
            // A version-check error is only logged and preparation continues. An update is
            // attempted only when the check succeeded. If the updater starts, the app shuts down
            // and the finally block still runs.
            if (!string.IsNullOrWhiteSpace(versionErr))
                AppendLaunchLog("Version check warning: " + versionErr);

            else if (versionInfo?.UpdateAvailable == true && versionInfo.Release != null)
            {
                var (updateStarted, updateMessage) = await _updater.TryStartUpdateAsync(versionInfo.Release).ConfigureAwait(true);
                if (updateStarted)
                {
                    StatusMessage = "Запущено обновление лаунчера. Он перезапустится автоматически.";
                    Application.Current?.Shutdown();
                    return;
                }

                AppendLaunchLog("Updater: " + updateMessage);
            }

            StatusMessage = $"Загрузка манифеста: {SelectedServer.Title}";
            var (manifest, manifestErr) = await _api.GetServerManifestAsync(SelectedServer.Id).ConfigureAwait(true);
            if (manifest == null)
            {
                StatusMessage = manifestErr ?? "Не удалось получить манифест.";
                return;
            }

            _selectedManifest = manifest;
            // The folder name comes from the manifest's slug, then the list entry's slug, then
            // "default".
            var gameDir = LauncherPaths.ServerDir(manifest.Server?.Slug ?? SelectedServer.Slug ?? "default");
            Directory.CreateDirectory(gameDir);

            StatusMessage = "Синхронизация файлов сборки…";
            await _sync.SyncAsync(gameDir, manifest).ConfigureAwait(true);

            // The client lock config is written only when the manifest names a host.
            if (!string.IsNullOrWhiteSpace(manifest.Server?.Host))
                ClientLockConfigWriter.Write(
                    gameDir,
                    manifest.Server.Host,
                    manifest.Server.Port,
                    manifest.Server.Title ?? "RenleTec",
                    SelectedServer.StatusMessage ?? "");

            // Example: with a manifest range of 2048–8192, a RamMb of 16000 becomes 8192 and 1024
            // becomes 2048. Without Java data, both bounds equal DefaultRamMb, so RamMb is forced
            // to it. Math.Min keeps the lower bound at or below maxRam, because Math.Clamp throws
            // when min exceeds max.
            var minRam = manifest.Java?.MinRamMb ?? _settings.DefaultRamMb;
            var maxRam = manifest.Java?.MaxRamMb ?? Math.Max(minRam, _settings.DefaultRamMb);
            RamMb = Math.Clamp(RamMb, Math.Min(minRam, maxRam), maxRam);

            StatusMessage = $"Сервер {SelectedServer.Title} готов. Нажмите «Подключиться».";
            ConnectButtonText = "Подключиться";
            CanConnect = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка подготовки: " + ex.Message;
            AppendLaunchLog(ex.ToString());
        }
        finally
        {
            IsSyncing = false;
            if (!CanConnect)
                ConnectButtonText = "Подготовьте сервер";
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // CanConnect alone is not trusted, so the user and manifest are checked as well.
        if (!CanConnect || _user == null || _selectedManifest == null)
        {
            StatusMessage = "Сначала подготовьте сборку.";
            return;
        }

        try
        {
            // The Minecraft version falls back to settings, but the Forge version has no fallback
            // and must come from the manifest.
            var mc = _selectedManifest.Build?.McVersion ?? _settings.DefaultMcVersion;
            var forge = _selectedManifest.Build?.ForgeVersion;
            if (string.IsNullOrWhiteSpace(forge))
            {
                StatusMessage = "В манифесте нет версии Forge.";
                return;
            }

            var server = _selectedManifest.Server;
            if (server == null || string.IsNullOrWhiteSpace(server.Host))
            {
                StatusMessage = "В манифесте отсутствует адрес сервера.";
                return;
            }

            var gameDir = LauncherPaths.ServerDir(server.Slug ?? "default");

            // This handler is attached only for this launch, so the status line mirrors launch
            // progress. It is detached in finally so repeated connects do not stack handlers. The
            // constructor's handler keeps writing to the log as well.
            _game.ProgressChanged += OnGameProgress;
            try
            {
                StatusMessage = "Установка Forge и запуск…";
                await _game.LaunchForgeAsync(
                    gameDir,
                    mc,
                    forge,
                    _user.Nickname ?? _user.Username ?? "Player",
                    RamMb,
                    server.Host!,
                    server.Port,
                    _selectedManifest.Java?.Args).ConfigureAwait(true);

                StatusMessage = "Клиент запущен и подключается к серверу.";
            }
            finally
            {
                _game.ProgressChanged -= OnGameProgress;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка запуска: " + ex.Message;
            AppendLaunchLog(ex.ToString());
        }
    }

    private async Task LoadServersAsync()
    {
        // Without an access token nothing is loaded and the current list stays as it is.
        if (_tokens?.AccessToken == null)
            return;

        StatusMessage = "Загрузка доступных серверов…";
        var (list, err) = await _api.GetServersAsync().ConfigureAwait(true);
        // On an error the previous server list and selection are kept.
        if (!string.IsNullOrWhiteSpace(err))
        {
            StatusMessage = err;
            return;
        }

        Servers.Clear();
        foreach (var s in list.OrderBy(s => s.Title))
            Servers.Add(s);

        // The first available server by title is preselected, otherwise the first listed one. An
        // empty list leaves the selection null.
        SelectedServer = Servers.FirstOrDefault(s => s.IsAvailable)
                         ?? Servers.FirstOrDefault();

        StatusMessage = Servers.Count == 0
            ? "Нет доступных серверов."
            : "Выберите сервер и нажмите «Подготовить сервер».";
    }

    /// <summary>
    /// The toolkit calls this only when the value actually changes. Any new selection invalidates
    /// the previous preparation.
    /// </summary>
    partial void OnSelectedServerChanged(LauncherServerDto? value)
    {
        CanConnect = false;
        _selectedManifest = null;
        ConnectButtonText = value == null ? "Подготовьте сервер" : $"Подготовить {value.Title}";
    }

    private void OnGameProgress(object? sender, string msg)
    {
        StatusMessage = msg;
    }

    private void AppendLaunchLog(string line)
    {
        LogLines.Add(line);
        if (LogLines.Count > 200)
            LogLines.RemoveAt(0);
        LaunchLog = string.Join(Environment.NewLine, LogLines);
    }
}
