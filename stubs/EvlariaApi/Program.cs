// Stand-in for the Evlaria API: accounts, in-memory tokens, servers, builds from files/<slug>/ and a release.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var files = Path.Combine(AppContext.BaseDirectory, "files");
var users = new Dictionary<string, (string Password, User User)>
{
    ["steve"] = ("creeper", new("steve", "steve@renletec.ru", "Steve", false)),
    ["griefer"] = ("tnt", new("griefer", "griefer@renletec.ru", "Griefer", true)),
};
Server[] servers = [new(2, "magic", "Магия", false, "На обслуживании."), new(1, "survival", "Выживание", true)];
var tokens = new ConcurrentDictionary<string, string>();
var refused = Results.Json(new { message = "Войдите снова." }, statusCode: 401);
string Issue(string kind, string user)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[kind + token] = user;
    return token;
}
string Bearer(HttpRequest r) => "access" + r.Headers.Authorization.ToString().Replace("Bearer ", "");
string FileUrl(HttpRequest r, string path) => $"{r.Scheme}://{r.Host}/files/{path}";

app.MapPost("/api/auth/login", (Body body) =>
    users.TryGetValue(body.Username, out var user) && user.Password == body.Password
        ? Results.Json(new { user.User, tokens = new { access = Issue("access", body.Username), refresh = Issue("refresh", body.Username) } })
        : Results.Json(new { message = "Неверный логин или пароль." }, statusCode: 401));
app.MapGet("/api/auth/me", (HttpRequest r) => tokens.TryGetValue(Bearer(r), out var name) ? Results.Json(users[name].User) : refused);
app.MapPost("/api/auth/refresh", (Body body) =>
    tokens.TryGetValue("refresh" + body.Refresh, out var name) ? Results.Json(new { access = Issue("access", name) }) : refused);
app.MapPost("/api/auth/logout", (HttpRequest r, Body body) =>
{
    tokens.TryRemove(Bearer(r), out _);
    tokens.TryRemove("refresh" + body.Refresh, out _);
    return Results.NoContent();
});
app.MapGet("/api/launcher/version", (HttpRequest r, string version) => new
{
    updateAvailable = Version.Parse(version) < new Version(0, 1, 0),
    release = new { version = "0.1.0", url = FileUrl(r, "releases/RenleTecLauncherSetup-0.1.0.exe") },
});
app.MapGet("/api/launcher/servers", (HttpRequest r) => tokens.ContainsKey(Bearer(r)) ? Results.Json(servers) : refused);
app.MapGet("/api/launcher/servers/{id}/manifest", (HttpRequest r, int id) =>
{
    var server = servers.First(s => s.Id == id);
    var dir = Path.Combine(files, server.Slug);
    return tokens.ContainsKey(Bearer(r)) ? Results.Json(new
    {
        server = new { server.Slug, server.Title, host = "127.0.0.1", port = 25565 },
        build = new { mcVersion = "1.20.1", forgeVersion = "47.2.0" },
        java = new { minRamMb = 2048, maxRamMb = 8192, args = new[] { "-XX:+UseG1GC" } },
        files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => new
        {
            path = Path.GetRelativePath(dir, f),
            url = FileUrl(r, Path.GetRelativePath(files, f)),
            sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(f))),
        }),
    }) : refused;
});
app.MapGet("/files/{**path}", (string path) => Results.File(Path.Combine(files, path)));
app.Run();

record User(string Username, string Email, string Nickname, bool IsBlocked);
record Server(int Id, string Slug, string Title, bool IsAvailable, string StatusMessage = "");
record Body(string Username, string Password, string Refresh);
