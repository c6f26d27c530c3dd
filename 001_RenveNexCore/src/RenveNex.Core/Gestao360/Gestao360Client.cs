using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenveNex.Core.Gestao360;

/// <summary>
/// The Gestão 360 <c>CoreAPI</c> client: sign-in, the per-PIN device that keeps sessions alive,
/// the PIN-encrypted handshake and cofres retrieval.
/// </summary>
public sealed class Gestao360Client : IDisposable
{
    public const string ProductionBaseUrl = "https://coreapi.gestao360.pt";

    private readonly HttpClient _http;

    private readonly bool _ownsHttp = true;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="baseUrl">API origin. Defaults to the hosted service
    /// (<c>https://coreapi.gestao360.pt</c>); override to point at another install.</param>
    /// <param name="handler">
    /// Transport handler, injectable so tests can drive the client without a network and so
    /// certificate policy can be set explicitly. The handler itself is never disposed by the client.
    /// </param>
    public Gestao360Client(string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(baseUrl ?? ProductionBaseUrl);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.Add("X-Client", "renvenex");
    }

    /// <summary>JWT minted by sign-in. Empty until <see cref="LoginAsync"/> succeeds.</summary>
    public string? Token { get; set; }
    /// <summary>
    /// Context of the signed-in account — sent as <c>X-Group-Id</c> / <c>X-Entity-Id</c> on
    /// every authenticated request.
    /// </summary>
    public int GroupId { get; set; }
    public int EntityId { get; set; }

    /// <summary>
    /// Per-PIN device for silent token renewal. Without it an expired JWT makes every
    /// authenticated call fail until the user signs in again.
    /// </summary>
    public string? DeviceId { get; set; }
    public string? DeviceSecret { get; set; }
    /// <summary>Whether a device is bound. Without one, an expired JWT can only surface as an error.</summary>
    public bool HasDevice => !string.IsNullOrEmpty(DeviceId) && !string.IsNullOrEmpty(DeviceSecret);

    /// <summary>Raised when the token or the device pair changes, so the connector can re-arm its check clock.</summary>
    public event Action? TokenRenewed;

    /// <summary>Signs in with the Gestão-360 operator credentials. Saves the JWT on success.</summary>
    public async Task<Gestao360Account> LoginAsync(string username, string password, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/Auth/login",
            new { username, password }, authenticated: false, token);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new Gestao360Exception(Gestao360Failure.BadCredentials, "Utilizador ou palavra-passe incorrectos.");
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            var reason = await MessageAsync(response, token);
            throw new Gestao360Exception(Gestao360Failure.AccountBlocked,
                reason ?? "Conta bloqueada. Contacte o administrador.");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.PreconditionRequired)
            throw new Gestao360Exception(Gestao360Failure.TwoFactorRequired,
                "Esta conta exige autenticação em dois passos, que o CYMENEX Connect ainda não suporta.");
        await EnsureOkAsync(response, token);

        var body = await ReadAsync<LoginBody>(response, token);
        Token = body.Token;
        GroupId = body.GroupId;
        EntityId = body.EntityId;
        return new Gestao360Account(body.Token, body.Username, body.GroupId, body.EntityId);
    }

    /// <summary>
    /// Negotiates a PIN-encrypted transport: sends this side's public key and establishes the
    /// transport with the session, server key and salt the API returns.
    /// </summary>
    public async Task<VaultTransport> HandshakeAsync(CancellationToken token = default)
    {
        var transport = new VaultTransport();
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "/V1/Cofres/Session/Handshake",
                new { publicKey = transport.PublicKeyBase64 }, authenticated: true, token);
            await EnsureOkAsync(response, token);

            var body = await ReadAsync<HandshakeBody>(response, token);
            transport.Establish(body.SessionId, body.ServerPublicKey, body.Salt);
            return transport;
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Finds cofres by title. <c>secrets=none</c> keeps the password and note off the wire.
    /// </summary>
    public async Task<IReadOnlyList<VaultRecord>> SearchAsync(string query, CancellationToken token = default)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"/V1/Cofres/Search?q={Uri.EscapeDataString(query)}&secrets=none", body: null, authenticated: true, token);
        await EnsureOkAsync(response, token);

        var body = await ReadAsync<SearchBody>(response, token);
        return [.. body.Records.Select(hit => new VaultRecord(
            hit.Record.Id,
            hit.Record.Titulo,
            hit.Record.Name,
            hit.Record.Url,
            hit.Record.HasPassword,
            hit.Record.HasNotas,
            hit.Record.IdToolsSafe,
            Trail: string.Join(" / ", hit.SafeTrail.Select(node => node.Name))))];
    }

    /// <summary>
    /// Reads a cofre's password, sealed to the given transport session.
    /// </summary>
    public async Task<string> RecordPasswordAsync(VaultTransport transport, int recordId, string pin,
        CancellationToken token = default)
    {
        if (!transport.IsEstablished)
            throw new Gestao360Exception(Gestao360Failure.SessionExpired, "A sessão de transporte não está estabelecida.");

        using var response = await SendOnceAsync(HttpMethod.Post, $"/V1/Cofres/RecordSecret/{recordId}",
            new { sessionId = transport.SessionId, hash = pin }, authenticated: true, token);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            var reason = await MessageAsync(response, token);
            throw new Gestao360Exception(Gestao360Failure.WrongPin, reason ?? "PIN incorrecto.");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new Gestao360Exception(Gestao360Failure.Forbidden, "Sem permissão para ler este registo.");
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw new Gestao360Exception(Gestao360Failure.SessionExpired, "A sessão expirou. Tente novamente.");
        await EnsureOkAsync(response, token);

        var body = await ReadAsync<SecretBody>(response, token);
        return transport.Open(body.Password, recordId, "password");
    }

    /// <summary>
    /// Sends a request with the common headers and turns transport failure into one typed
    /// exception. On a 401 from an authenticated request it renews the JWT silently and repeats
    /// once — every operation lands here, so this is the single point that keeps a long session
    /// alive. The request is rebuilt per attempt: an <see cref="HttpRequestMessage"/> can't be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body,
        bool authenticated, CancellationToken token)
    {
        var response = await SendOnceAsync(method, path, body, authenticated, token);

        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || !authenticated || !HasDevice)
            return response;

        response.Dispose();
        if (!await TryRenewAsync(token))
            return await SendOnceAsync(method, path, body, authenticated, token);

        return await SendOnceAsync(method, path, body, authenticated, token);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body,
        bool authenticated, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        if (authenticated)
        {
            if (string.IsNullOrEmpty(Token))
                throw new Gestao360Exception(Gestao360Failure.SessionExpired, "Sem sessão no Gestão 360.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            request.Headers.Add("X-Group-Id", GroupId.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-Entity-Id", EntityId.ToString(CultureInfo.InvariantCulture));
        }

        try
        {
            return await _http.SendAsync(request, token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new Gestao360Exception(Gestao360Failure.Network, "Não foi possível contactar o Gestão 360.", ex);
        }
    }

    /// <summary>
    /// Enrols this gateway as the per-PIN device and keeps the <c>deviceId</c> /
    /// <c>deviceSecret</c> pair the server returns for later renewals. Too many wrong PINs
    /// lock the device (<c>423</c>).
    /// </summary>
    public async Task RegisterDeviceAsync(string pin, CancellationToken token = default)
    {
        using var response = await SendOnceAsync(HttpMethod.Post, "/V1/VaultPin/Device",
            new { pin }, authenticated: true, token);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            var reason = await MessageAsync(response, token);
            throw new Gestao360Exception(Gestao360Failure.WrongPin, reason ?? "PIN incorrecto.");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Locked)
            throw new Gestao360Exception(Gestao360Failure.WrongPin,
                "Demasiadas tentativas com o PIN. Espere uns minutos e tente de novo.");
        await EnsureOkAsync(response, token);

        var body = await ReadAsync<DeviceBody>(response, token);
        DeviceId = body.DeviceId;
        DeviceSecret = body.DeviceSecret;
        TokenRenewed?.Invoke();
    }

    /// <summary>
    /// Mints a fresh JWT from the device credentials. Unauthenticated on purpose: when the
    /// JWT has already expired there's nothing valid to authenticate with, and it's the device
    /// pair that proves identity here.
    /// </summary>
    private async Task<bool> TryRenewAsync(CancellationToken token)
    {
        try
        {
            using var response = await SendOnceAsync(HttpMethod.Post, "/V1/VaultPin/Renew",
                new { groupId = GroupId, deviceId = DeviceId, deviceSecret = DeviceSecret },
                authenticated: false, token);

            // A 401 means the device pair is no longer accepted — clear it so a later
            // sign-in can re-register cleanly.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                DeviceId = null;
                DeviceSecret = null;
                TokenRenewed?.Invoke();
                return false;
            }
            if (!response.IsSuccessStatusCode)
                return false;

            var body = await ReadAsync<LoginBody>(response, token);
            Token = body.Token;
            GroupId = body.GroupId;
            EntityId = body.EntityId;
            TokenRenewed?.Invoke();
            return true;
        }
        catch (Gestao360Exception)
        {
            return false;
        }
    }

    private static async Task EnsureOkAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
            return;

        var message = await MessageAsync(response, token);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new Gestao360Exception(Gestao360Failure.SessionExpired, message ?? "A sessão terminou. Volte a entrar nas Definições.");

        throw new Gestao360Exception(Gestao360Failure.Server,
            message ?? $"O Gestão 360 respondeu {(int)response.StatusCode}.");
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        var body = await response.Content.ReadFromJsonAsync<T>(Json, token);
        if (body is null)
            throw new Gestao360Exception(Gestao360Failure.Server, "Resposta vazia do Gestão 360.");
        return body;
    }

    /// <summary>Some error responses carry a JSON body with a message; others answer empty.</summary>
    private static async Task<string?> MessageAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, token);
            return string.IsNullOrWhiteSpace(error?.Message) ? null : error.Message;
        }
        catch (Exception)
        {
            return null;   // body wasn't JSON — keep the status code, not a parse error
        }
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    // ----- wire shapes (camelCase on the wire, hence Web defaults) -----

    sealed record ErrorBody([property: JsonPropertyName("message")] string? Message);
    sealed record LoginBody(string Token, string Username, int GroupId, int EntityId);
    sealed record DeviceBody(string DeviceId, string DeviceSecret);
    /// <summary>
    /// `expiresInSeconds` arrives in the body too; it is read but not used.
    /// </summary>
    sealed record HandshakeBody(string SessionId, string ServerPublicKey, string Salt, int ExpiresInSeconds);
    sealed record SecretBody(int Id, string? Password, string? Notas);

    /// <summary>One link of a cofre's path.</summary>
    sealed record TrailNode(int Id, string Name);

    /// <summary>
    /// A cofre's fields, as far as this client needs them.
    /// </summary>
    sealed record RecordBody(int Id, string? Titulo, string? Name, string? Url,
        bool HasPassword, bool HasNotas, int IdToolsSafe);

    /// <summary>Per-hit authorization (<c>CanWrite</c>/<c>CanDelete</c>) isn't read here.</summary>
    sealed record SearchHit(RecordBody Record, int SafeId, int RootId,
        bool CanWrite, bool CanDelete, TrailNode[] SafeTrail);

    sealed record SearchBody(SearchHit[] Records);
}
