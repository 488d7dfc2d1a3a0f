/*
 * Thin HTTP client for the launcher API. Every call goes through SendAsync, which sends a GET when
 * there is no body and a JSON POST otherwise. It returns a pair of parsed data and error message
 * instead of throwing. The bearer header lives on the one HttpClient, so once SetBearer or a call
 * with an access token sets it, later requests send it too.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public class EvlariaApiClient(string baseUrl)
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl) };

    public void SetBearer(string? token) =>
        _http.DefaultRequestHeaders.Authorization = token == null ? null : new("Bearer", token);

    public Task<(LoginDataDto?, string?)> LoginAsync(string username, string password) =>
        SendAsync<LoginDataDto>("api/auth/login", new { username, password });

    public Task<(UserDto?, string?)> MeAsync(string accessToken) => SendAsync<UserDto>("api/auth/me", null, accessToken);

    public Task<(TokenPairDto?, string?)> RefreshAsync(string refresh) =>
        SendAsync<TokenPairDto>("api/auth/refresh", new { refresh });

    public Task<(object?, string?)> LogoutAsync(string accessToken, string refresh) =>
        SendAsync<object>("api/auth/logout", new { refresh }, accessToken);

    public Task<(LauncherVersionDto?, string?)> GetLauncherVersionAsync(string version, string channel) =>
        SendAsync<LauncherVersionDto>($"api/launcher/version?version={version}&channel={channel}");

    public async Task<(LauncherServerDto[], string?)> GetServersAsync()
    {
        var (list, err) = await SendAsync<LauncherServerDto[]>("api/launcher/servers");
        // A failed or empty response gives an empty array, never null.
        return (list ?? [], err);
    }

    public Task<(ManifestDataDto?, string?)> GetServerManifestAsync(int serverId) =>
        SendAsync<ManifestDataDto>($"api/launcher/servers/{serverId}/manifest");

    private async Task<(T?, string?)> SendAsync<T>(string path, object? body = null, string? bearer = null)
    {
        try
        {
            if (bearer != null)
                SetBearer(bearer);
            using var response = body == null ? await _http.GetAsync(path) : await _http.PostAsJsonAsync(path, body);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return (text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Web), null);
            // On failure the error is the body's message field, or "Ошибка" plus the status code
            // (e.g. 401) when the body is empty. A JSON body without message returns null for both
            // values, and a non-JSON body throws into the catch.
            return (default, text.Length > 0 ? (string?)JsonNode.Parse(text)!["message"] : $"Ошибка {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            // Network failures and parse errors alike come back as an error string.
            return (default, "Сервер недоступен: " + ex.Message);
        }
    }
}
