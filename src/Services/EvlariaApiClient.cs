using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenleTec.Launcher.App.Models;

namespace RenleTec.Launcher.App.Services;

public class EvlariaApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public EvlariaApiClient(string baseUrl) => _http = new HttpClient { BaseAddress = new Uri(baseUrl) };

    public void SetBearer(string? token) =>
        _http.DefaultRequestHeaders.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);

    public Task<(LoginDataDto?, string?)> LoginAsync(string username, string password) =>
        SendAsync<LoginDataDto>(HttpMethod.Post, "api/auth/login", new { username, password });

    public Task<(UserDto?, string?)> MeAsync(string accessToken)
    {
        SetBearer(accessToken);
        return SendAsync<UserDto>(HttpMethod.Get, "api/auth/me");
    }

    public Task<(TokenPairDto?, string?)> RefreshAsync(string refresh) =>
        SendAsync<TokenPairDto>(HttpMethod.Post, "api/auth/refresh", new { refresh });

    public Task<(object?, string?)> LogoutAsync(string accessToken, string refresh)
    {
        SetBearer(accessToken);
        return SendAsync<object>(HttpMethod.Post, "api/auth/logout", new { refresh });
    }

    public Task<(LauncherVersionDto?, string?)> GetLauncherVersionAsync(string version, string channel) =>
        SendAsync<LauncherVersionDto>(HttpMethod.Get,
            $"api/launcher/version?version={Uri.EscapeDataString(version)}&channel={Uri.EscapeDataString(channel)}");

    public async Task<(List<LauncherServerDto>, string?)> GetServersAsync()
    {
        var (list, err) = await SendAsync<List<LauncherServerDto>>(HttpMethod.Get, "api/launcher/servers");
        return (list ?? new List<LauncherServerDto>(), err);
    }

    public Task<(ManifestDataDto?, string?)> GetServerManifestAsync(int serverId) =>
        SendAsync<ManifestDataDto>(HttpMethod.Get, $"api/launcher/servers/{serverId}/manifest");

    private async Task<(T?, string?)> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = JsonContent.Create(body, options: Json);
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return (text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json), null);
            try
            {
                return (default, JsonNode.Parse(text)!["message"]!.GetValue<string>());
            }
            catch (Exception)
            {
                return (default, $"Ошибка сервера ({(int)response.StatusCode}).");
            }
        }
        catch (Exception ex)
        {
            return (default, "Сервер недоступен: " + ex.Message);
        }
    }
}
