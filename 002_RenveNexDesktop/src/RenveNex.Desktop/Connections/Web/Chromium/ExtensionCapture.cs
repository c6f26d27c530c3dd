/*
 * Installs a capture script into a named isolated world of the embedded Chromium page and fills
 * login forms from that world, talking to the page over a DevTools session. InstallAsync
 * subscribes to session events, enables the Runtime and Page domains, registers a binding and
 * injects the script into every new document and the current one. OnEvent tracks which execution
 * contexts belong to the named world, so OnBindingCalled accepts captures only from them and only
 * when their origin matches the current page. FillAsync checks the page address before and after
 * building a fresh world, runs the fill function there and tells the capture store about complete
 * fills.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenveNex.Core.Storage;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Helper instalado dentro da própria página por isolated world e binding.
/// </summary>
public sealed class ExtensionPageAgent : IExtensionPage, IDisposable
{
    public const string CaptureScriptName = "host-capture.js";

    /// <summary>
    /// The same name labels the binding, the injected script and every created world, and OnEvent
    /// recognises our contexts only by it.
    /// </summary>
    private const string WorldName = "CYMENEX Connect extension";
    private const string CaptureBinding = "renvenexCapture";
    private const string FillFailed = "Não foi possível preencher nesta página.";

    private readonly ChromiumView _browser;
    private readonly string _captureScript;
    private readonly CaptureHold _captures = new(TimeProvider.System);
    /// <summary>
    /// Execution context ids of our named world, read and changed only under _gate.
    /// </summary>
    private readonly HashSet<int> _worlds = [];
    private readonly object _gate = new();
    private DevToolsSession? _devTools;
    /// <summary>
    /// The running install task, so callers arriving meanwhile await the same work instead of
    /// starting another.
    /// </summary>
    private Task? _installing;
    private bool _installed;

    public ExtensionPageAgent(ChromiumView browser, string extensionFolder)
    {
        _browser = browser;
        _captureScript = Path.Combine(extensionFolder, CaptureScriptName);
    }

    public string? CurrentUrl
    {
        get
        {
            // Any failure reading the frame becomes null, which Refusal treats as a changed
            // address.
            try { return _browser.Browser?.GetMainFrame()?.Url; }
            catch (Exception) { return null; }
        }
    }

    public Task InstallAsync()
    {
        if (_installed) return Task.CompletedTask;
        var active = _installing;
        // A completed task here with _installed still false means the last attempt failed, so a
        // new one starts.
        return active is null || active.IsCompleted ? _installing = InstallCoreAsync() : active;
    }

    /// <summary>Leitura atómica da captura por guardar. Sem evento pendente devolve null.</summary>
    public CapturedLogin? TakeCapture() => _captures.Take();

    /// <summary>
    /// Always returns a FillOutcome as JSON; every exception ends in the generic failure message.
    /// </summary>
    public async Task<string> FillAsync(string host, string origin, string source,
        string username, string password)
    {
        // Asked before anything is done, and again once the world is made: the page may move meanwhile.
        string? Refusal(string? current)
        {
            // Hosts are compared with plain string equality, so a null or different current host
            // refuses.
            var currentHost = SiteAddress.HostOf(current);
            if (currentHost is null || currentHost != host)
                return new FillOutcome(false, false,
                    "A página mudou de endereço. Volte a abrir o popup.").ToJson();
            // An HTTPS origin whose current page is no longer HTTPS is refused, but an HTTP origin
            // is never refused on this ground.
            if (SiteAddress.IsHttps(origin) && !SiteAddress.IsHttps(current))
                return new FillOutcome(false, false,
                    "Esta página deixou de estar em HTTPS; a password não foi preenchida.").ToJson();
            return null;
        }

        if (Refusal(CurrentUrl) is { } refused) return refused;
        try
        {
            await InstallAsync();
            var session = _devTools;
            if (session is null || session.IsDisposed) return new FillOutcome(false, false, FillFailed).ToJson();
            // Each fill gets a new world, separate from the one holding the capture script.
            var world = await CreateWorldAsync(session);
            if (Refusal(CurrentUrl) is { } moved) return moved;
            // Username and password are passed as JSON string literals, so a quote in a password,
            // such as a"b, becomes "a\"b" and cannot end the literal; stringifying the result lets
            // returnByValue return one string.
            var expression = $"JSON.stringify(({source})({JsonSerializer.Serialize(username)}, {JsonSerializer.Serialize(password)}))";
            var response = await session.CallAsync("Runtime.evaluate", new
            {
                expression,
                returnByValue = true,
                contextId = world,
                awaitPromise = true,
                userGesture = true,
            });
            // A thrown script error or a result that FillOutcome.Parse rejects both count as
            // failure.
            FillOutcome? outcome =
                response.TryGetProperty("exceptionDetails", out _) ||
                FillOutcome.Parse(StringValue(response)) is not { } value
                    ? null
                    : value;
            if (outcome is null)
                return new FillOutcome(false, false, FillFailed).ToJson();
            // Only a complete fill is reported to the capture store; partial fills are returned
            // without it.
            if (outcome.Filled && !outcome.Partial)
                _captures.Filled(host);
            return outcome.ToJson();
        }
        catch (Exception) { return new FillOutcome(false, false, FillFailed).ToJson(); }
    }

    public void Dispose()
    {
        // Dispose only detaches the handler and drops the session; _installed keeps its value.
        var session = _devTools;
        if (session is null) return;
        _devTools = null;
        session.EventReceived -= OnEvent;
    }

    private async Task InstallCoreAsync()
    {
        try
        {
            // Se a instalação falhar, a próxima tentativa volta a criar tudo aqui.
            if (_browser.DevTools is not { } session) return;
            _devTools = session;
            // Removing first keeps repeated installs from subscribing the handler twice.
            session.EventReceived -= OnEvent;
            session.EventReceived += OnEvent;
            await session.CallAsync("Runtime.enable");
            await session.CallAsync("Page.enable");
            // Without the script file the install is still marked done, but no binding or capture
            // script exists.
            if (File.Exists(_captureScript))
            {
                var source = await File.ReadAllTextAsync(_captureScript);
                await session.CallAsync("Runtime.addBinding", new
                {
                    name = CaptureBinding,
                    executionContextName = WorldName,
                });
                // The registered script covers later documents; evaluating it in a new world
                // covers the page already loaded.
                await session.CallAsync("Page.addScriptToEvaluateOnNewDocument", new
                {
                    source,
                    worldName = WorldName,
                });
                var world = await CreateWorldAsync(session);
                await session.CallAsync("Runtime.evaluate", new
                {
                    expression = source,
                    returnByValue = true,
                    contextId = world,
                });
            }
            _installed = true;
        }
        catch (Exception)
        {
            // _installed stays false, so the next InstallAsync retries from the start.
            Dispose();
        }
    }

    private static async Task<int> CreateWorldAsync(DevToolsSession devTools)
    {
        var tree = await devTools.CallAsync("Page.getFrameTree");
        // The root of the frame tree is the main frame, so worlds are created only there.
        var frame = tree.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
        var response = await devTools.CallAsync("Page.createIsolatedWorld", new
        {
            frameId = frame,
            worldName = WorldName,
        });
        return response.GetProperty("executionContextId").GetInt32();
    }

    private void OnEvent(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "Runtime.executionContextCreated" when
                parameters.TryGetProperty("context", out var context) &&
                context.TryGetProperty("name", out var name) &&
                name.GetString() == WorldName:
                lock (_gate) _worlds.Add(context.GetProperty("id").GetInt32());
                break;
            case "Runtime.executionContextDestroyed" when
                parameters.TryGetProperty("executionContextId", out var destroyed):
                lock (_gate) _worlds.Remove(destroyed.GetInt32());
                break;
            // Clearing every context also forgets all of our world ids.
            case "Runtime.executionContextsCleared":
                lock (_gate) _worlds.Clear();
                break;
            case "Runtime.bindingCalled":
                OnBindingCalled(parameters);
                break;
        }
    }

    private void OnBindingCalled(JsonElement parameters)
    {
        bool ourWorld;
        lock (_gate)
            ourWorld = parameters.TryGetProperty("executionContextId", out var id) &&
                _worlds.Contains(id.GetInt32());
        var name = parameters.TryGetProperty("name", out var bindingName) ? bindingName.GetString() : null;
        var payload = parameters.TryGetProperty("payload", out var bindingPayload) ? bindingPayload.GetString() : null;
        // A call is used only when the name matches, the context is one of ours and the payload
        // parses.
        if (name != CaptureBinding || !ourWorld ||
            CapturedLogin.Parse(payload) is not { } capture)
            return;
        // Origins are compared case-insensitively, so a capture whose scheme or host differs from
        // the current page's is dropped.
        if (!string.Equals(SiteAddress.OriginOf(capture.Origin), SiteAddress.OriginOf(CurrentUrl),
            StringComparison.OrdinalIgnoreCase))
            return;
        _captures.Offer(capture);
    }

    /// <summary>
    /// Gives the evaluated value only when it is a string, otherwise null.
    /// </summary>
    internal static string? StringValue(JsonElement response) =>
        response.TryGetProperty("result", out var result) &&
        result.TryGetProperty("value", out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
