// Stand-in for the game portal and its download server (not rebuilt here): the sign-in routes of
// both services over data/users.json, the browser code sign-in page, the server list from
// data/servers.json, the launcher and client file lists computed from data/launcher and
// data/client, those files with Range requests, and the game traffic relay at /relay, which sends
// back each binary frame it gets.
// Settings: --urls, --data (the data folder), --tokenSeconds (access token lifetime),
// --bytesPerSecond (slows file downloads so that one can be paused by hand; 0 = full speed).
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriveRen.Stubs.Portal;

/// <summary>
/// Builds one web application whose handlers share in-memory state created on each Create call.
/// That state holds issued tokens keyed by their hex string with user, grant type and expiry;
/// failed password counts per email, ignoring case; and browser codes. The users file is read again
/// on every lookup, so edits to it apply without a restart. A token is accepted only for the grant
/// type it was issued with, and only before its expiry. After three failed password logins for one
/// email, password logins for it are refused until a successful login or a browser approval clears
/// the count. A code gives tokens only after the sign-in form approves it, and fetching them
/// removes the code. New codes are limited to one every three seconds across all callers. When
/// bytesPerSecond is positive, responses under /files are written in chunks of a tenth of that
/// rate, with a 100 ms pause after each chunk; for example, 1000 gives 100 bytes every 100 ms.
/// </summary>
public record User(long Id, string Email, string Password, string UserName, string Ticket, string BanReason);

public record Credentials(string Email, string Username, string Password, string Token);

public record TokenDto(string Token, string GrantType, DateTimeOffset ExpiresAt);

public static class PortalApp
{
    private record Token(User User, string GrantType, DateTimeOffset ExpiresAt);

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
        var accessLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("tokenSeconds", 60));
        var bytesPerSecond = app.Configuration.GetValue("bytesPerSecond", 0);
        var tokens = new ConcurrentDictionary<string, Token>();
        var failedLogins = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Browser sign-in codes: 0 while pending, then the id of the user who approved it.
        var codes = new ConcurrentDictionary<string, long>();
        var lastCode = DateTimeOffset.MinValue;

        User[] Users() => JsonSerializer.Deserialize<User[]>(File.ReadAllText(Path.Combine(data, "users.json")), WebJson);

        User FindUser(string email, string password) =>
            Users().FirstOrDefault(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase) && (password is null || user.Password == password));

        TokenDto NewToken(User user, string grantType, TimeSpan lifetime)
        {
            var token = new TokenDto(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), grantType, DateTimeOffset.UtcNow + lifetime);
            tokens[token.Token] = new Token(user, grantType, token.ExpiresAt);
            return token;
        }

        TokenDto[] NewTokens(User user) => [NewToken(user, "AccessToken", accessLifetime), NewToken(user, "RefreshToken", TimeSpan.FromDays(30))];

        User TokenUser(string token, string grantType) =>
            token != null && tokens.TryGetValue(token, out var found) && found.GrantType == grantType && found.ExpiresAt > DateTimeOffset.UtcNow ? found.User : null;

        User BearerUser(HttpRequest request, string grantType) =>
            TokenUser(request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : null, grantType);

        object TeraAccount(User user, string token) =>
            new { token, displayName = user.UserName, accountName = user.Id.ToString(), ticket = user.Ticket, banReason = user.BanReason };

        IResult ServerList() => Results.Text(File.ReadAllText(Path.Combine(data, "servers.json")), "application/json");

        app.UseWebSockets();
        if (bytesPerSecond > 0)
            app.Use((context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/files"))
                    context.Response.Body = new ThrottledStream(context.Response.Body, bytesPerSecond);
                return next();
            });

        // The portal's API: BaseResponse {code, message}, with result on success.
        app.MapPost("/api/auth/login", (Credentials credentials) =>
        {
            if (string.IsNullOrEmpty(credentials.Email) || string.IsNullOrEmpty(credentials.Password))
                return Error(400, "ValidationError", "Please enter your email and password");
            if (failedLogins.GetValueOrDefault(credentials.Email) >= 3)
                return Error(403, "CaptchaRequired", "Too many failed logins, please sign in through the browser");
            var user = FindUser(credentials.Email, credentials.Password);
            if (user is null)
            {
                failedLogins.AddOrUpdate(credentials.Email, 1, (_, count) => count + 1);
                return Error(403, "InvalidCredentials", "Wrong email or password");
            }
            failedLogins.TryRemove(credentials.Email, out _);
            return Success(NewTokens(user));
        });
        app.MapPost("/api/auth/refresh", (Credentials request) =>
            TokenUser(request.Token, "RefreshToken") is { } user
                ? Success(NewToken(user, "AccessToken", accessLifetime))
                : Error(403, "InvalidToken", "The refresh token is not valid"));
        app.MapGet("/api/account/me", (HttpRequest request) =>
            BearerUser(request, "AccessToken") is { } user
                ? Success(new
                {
                    id = user.Id, userName = user.UserName, authToken = user.Ticket,
                    status = user.BanReason is null ? "Active" : "Banned",
                    ban = user.BanReason is null ? null : new { description = user.BanReason }
                })
                : Error(403, "TokenExpired", "The access token has expired"));
        app.MapPost("/api/auth/code", () =>
        {
            if (DateTimeOffset.UtcNow - lastCode < TimeSpan.FromSeconds(3))
                return Error(429, "TooManyRequests", "Please wait before asking for a new code");
            lastCode = DateTimeOffset.UtcNow;
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            codes[code] = 0;
            return Success(code);
        });
        app.MapGet("/api/auth/code/{code}", (string code) =>
            codes.TryGetValue(code, out var userId) && userId != 0 && codes.TryRemove(code, out _)
                ? Success(NewTokens(Users().First(user => user.Id == userId)))
                : Error(404, "CodePending", "The code has not been approved"));
        app.MapGet("/Login/Launcher/{code}", (string code) => SignInPage(codes.ContainsKey(code) ? "Sign in to approve the launcher's code " + code : "Unknown code"));
        app.MapPost("/Login/Launcher/{code}", async (string code, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var user = FindUser(form["email"], form["password"].ToString());
            if (!codes.ContainsKey(code) || user is null)
                return SignInPage("Wrong email or password, or unknown code");
            failedLogins.TryRemove(user.Email, out _);
            codes[code] = user.Id;
            return SignInPage("Approved: the launcher signs in now, this page can be closed");
        });
        app.MapGet("/api/sls", ServerList);

        // The second service's routes: its own token, 401 {message} when refused.
        app.MapPost("/api/tera/login", (Credentials credentials) =>
            FindUser(credentials.Username ?? "", credentials.Password ?? "") is { } user
                ? Results.Json(TeraAccount(user, NewToken(user, "TeraToken", TimeSpan.FromDays(30)).Token))
                : Results.Json(new { message = "Wrong username or password" }, statusCode: 401));
        app.MapGet("/api/tera/account", (HttpRequest request) =>
            BearerUser(request, "TeraToken") is { } user
                ? Results.Json(TeraAccount(user, request.Headers.Authorization.ToString()[7..]))
                : Results.Json(new { message = "Not signed in" }, statusCode: 401));
        app.MapGet("/api/tera/servers", ServerList);

        // File lists and files.
        app.MapGet("/api/launcher", (HttpRequest request) => FileList(request, data, "launcher"));
        app.MapGet("/api/download/clientfiles", (HttpRequest request) => FileList(request, data, "client"));
        app.MapGet("/files/{name}/{**path}", (string name, string path) =>
        {
            var root = Path.Combine(data, name) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(root, path));
            return name is "launcher" or "client" && file.StartsWith(root) && File.Exists(file)
                ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound();
        });

        app.Map("/relay", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[65536];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                await socket.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, CancellationToken.None);
            }
        });
        return app;
    }

    private static IResult Success(object result) => Results.Json(new { code = "Ok", message = "", result });

    private static IResult Error(int statusCode, string code, string message) => Results.Json(new { code, message }, statusCode: statusCode);

    private static IResult SignInPage(string message) => Results.Content(
        $"<!DOCTYPE html><html><body><h1>Launcher sign-in</h1><p>{WebUtility.HtmlEncode(message)}</p>" +
        "<form method=\"post\"><input name=\"email\" placeholder=\"Email\"> <input name=\"password\" type=\"password\" placeholder=\"Password\"> " +
        "<button>Sign in</button></form></body></html>", "text/html");

    // Version and hashes come from the files on disk, so a changed file gives a new version.
    private static IResult FileList(HttpRequest request, string data, string name)
    {
        var root = Path.Combine(data, name);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => new { Path = Path.GetRelativePath(root, file).Replace('\\', '/'), Hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))), Size = new FileInfo(file).Length })
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList();
        var version = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(file => file.Path + ":" + file.Hash)))))[..16];
        return Results.Json(new { Version = version, Files = files, Servers = new[] { $"{request.Scheme}://{request.Host}/files/{name}/" } }, new JsonSerializerOptions());
    }

    private class ThrottledStream(Stream inner, int bytesPerSecond) : Stream
    {
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            for (var chunk = Math.Max(bytesPerSecond / 10, 1); buffer.Length > 0; buffer = buffer[Math.Min(chunk, buffer.Length)..])
            {
                await inner.WriteAsync(buffer[..Math.Min(chunk, buffer.Length)], cancellationToken);
                await inner.FlushAsync(cancellationToken);
                await Task.Delay(100, cancellationToken);
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).Wait();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
