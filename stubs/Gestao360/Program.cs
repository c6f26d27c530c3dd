// Stand-in for the Gestão 360 CoreAPI, the remote password-vault service that the program signs in
// to from Settings and reads passwords from in the connection editor ("Do cofre"). The real service
// can't be had here, so this small server does the same work from the client's calls
// (001_RenveNexCore/src/RenveNex.Core/Gestao360/Gestao360Client.cs): sign-in, the per-PIN device
// and its token renewal, the P-256 handshake, search, and the password sealed with Core's
// VaultEnvelope for the session. Users, PINs and records come from a small JSON file.
//
//   dotnet run --project stubs/Gestao360 -- --urls http://127.0.0.1:5360 [--data <file>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenveNex.Core.Gestao360;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

var tokens = new ConcurrentDictionary<string, (User User, DateTimeOffset Expires)>();
var devices = new ConcurrentDictionary<string, (User User, string Secret)>();
var sessions = new ConcurrentDictionary<string, (User User, byte[] Key)>();
var wrongPins = new ConcurrentDictionary<string, int>();

string Mint(User user)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = (user, DateTimeOffset.UtcNow.AddSeconds(user.TokenSeconds ?? data.TokenSeconds));
    return token;
}

object LoginBody(User user) => new { token = Mint(user), username = user.Username, groupId = user.GroupId, entityId = user.EntityId };

User? Caller(HttpContext http)
{
    var header = http.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
           && tokens.TryGetValue(header["Bearer ".Length..], out var entry)
           && entry.Expires > DateTimeOffset.UtcNow
        ? entry.User
        : null;
}

// A wrong PIN counts against the user; five in a row lock the device enrolment (423).
IResult? CheckPin(User user, string? pin)
{
    if (wrongPins.GetValueOrDefault(user.Username) >= 5)
        return Results.Json(new { message = "PIN bloqueado." }, statusCode: 423);
    if (pin == user.Pin)
    {
        wrongPins[user.Username] = 0;
        return null;
    }
    wrongPins.AddOrUpdate(user.Username, 1, (_, n) => n + 1);
    return Results.Json(new { message = "PIN incorrecto." }, statusCode: 401);
}

app.MapPost("/api/Auth/login", (LoginRequest request) =>
{
    var user = data.Users.FirstOrDefault(u => u.Username == request.Username && u.Password == request.Password);
    if (user is null) return Results.Unauthorized();
    if (user.Blocked) return Results.Json(new { message = "Conta bloqueada. Contacte o administrador." }, statusCode: 403);
    if (user.TwoFactor) return Results.StatusCode(428);
    return Results.Ok(LoginBody(user));
});

app.MapPost("/V1/VaultPin/Device", (HttpContext http, PinRequest request) =>
{
    if (Caller(http) is not { } user) return Results.Unauthorized();
    if (CheckPin(user, request.Pin) is { } refused) return refused;
    var id = Guid.NewGuid().ToString("N");
    var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    devices[id] = (user, secret);
    return Results.Ok(new { deviceId = id, deviceSecret = secret });
});

app.MapPost("/V1/VaultPin/Renew", (RenewRequest request) =>
    request.DeviceId is not null && devices.TryGetValue(request.DeviceId, out var device)
        && device.Secret == request.DeviceSecret && device.User.GroupId == request.GroupId
        ? Results.Ok(LoginBody(device.User))
        : Results.Unauthorized());

app.MapPost("/V1/Cofres/Session/Handshake", (HttpContext http, HandshakeRequest request) =>
{
    if (Caller(http) is not { } user) return Results.Unauthorized();
    var client = Convert.FromBase64String(request.PublicKey ?? "");
    if (client.Length != 65 || client[0] != 4) return Results.BadRequest(new { message = "Chave pública inválida." });

    using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    using var peer = ECDiffieHellman.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = client[1..33], Y = client[33..] },
    });
    var salt = RandomNumberGenerator.GetBytes(16);
    var shared = server.DeriveRawSecretAgreement(peer.PublicKey);
    var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, Encoding.UTF8.GetBytes("authcore-vault-v1"));
    var q = server.ExportParameters(false).Q;
    var sessionId = Guid.NewGuid().ToString("N");
    sessions[sessionId] = (user, key);
    return Results.Ok(new
    {
        sessionId,
        serverPublicKey = Convert.ToBase64String([4, .. q.X!, .. q.Y!]),
        salt = Convert.ToBase64String(salt),
        expiresInSeconds = 300,
    });
});

app.MapGet("/V1/Cofres/Search", (HttpContext http, string? q) =>
{
    if (Caller(http) is not { } user) return Results.Unauthorized();
    var words = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var hits = data.Records
        .Where(r => r.GroupId == user.GroupId)
        .Where(r => words.All(w => $"{r.Titulo} {r.Name} {r.Url}".Contains(w, StringComparison.OrdinalIgnoreCase)))
        .Select(r => new
        {
            record = new { r.Id, r.Titulo, r.Name, r.Url, hasPassword = r.Password is not null, hasNotas = r.Notas is not null, r.IdToolsSafe },
            safeId = r.IdToolsSafe,
            rootId = r.Trail.FirstOrDefault()?.Id ?? r.IdToolsSafe,
            canWrite = false,
            canDelete = false,
            safeTrail = r.Trail,
        });
    return Results.Ok(new { records = hits });
});

app.MapPost("/V1/Cofres/RecordSecret/{id:int}", (HttpContext http, int id, SecretRequest request) =>
{
    if (Caller(http) is not { } user) return Results.Unauthorized();
    if (request.SessionId is null || !sessions.TryGetValue(request.SessionId, out var session) || session.User != user)
        return Results.Conflict();
    if (CheckPin(user, request.Hash) is { } refused) return refused;
    if (data.Records.FirstOrDefault(r => r.Id == id) is not { } record) return Results.NotFound();
    if (record.GroupId != user.GroupId) return Results.StatusCode(403);
    return Results.Ok(new
    {
        id,
        password = record.Password is null ? null : VaultEnvelope.Seal(session.Key, request.SessionId, record.Password, id, "password"),
        notas = record.Notas is null ? null : VaultEnvelope.Seal(session.Key, request.SessionId, record.Notas, id, "notas"),
    });
});

app.Run();

sealed record Data(int TokenSeconds, User[] Users, Record[] Records);
sealed record User(string Username, string Password, string Pin, int GroupId, int EntityId, bool Blocked, bool TwoFactor, int? TokenSeconds);
sealed record TrailNode(int Id, string Name);
sealed record Record(int Id, string Titulo, string Name, string? Url, string? Password, string? Notas, int IdToolsSafe, int GroupId, TrailNode[] Trail);
sealed record LoginRequest(string? Username, string? Password);
sealed record PinRequest(string? Pin);
sealed record RenewRequest(int GroupId, string? DeviceId, string? DeviceSecret);
sealed record HandshakeRequest(string? PublicKey);
sealed record SecretRequest(string? SessionId, string? Hash);

