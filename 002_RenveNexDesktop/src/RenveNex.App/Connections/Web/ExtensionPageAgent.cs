using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Page;
using CefSharp.DevTools.Runtime;
using CefSharp.Wpf;

namespace RenveNex.App.Connections.Web;

/// <summary>Works on the page a browser displays through its devtools client. It fills sign-in
/// forms and hears the logins the capture script reports. Both run in an isolated world of their
/// own.</summary>
public sealed class ExtensionPageAgent : IDisposable
{
    public const string CaptureScriptName = "host-capture.js";
    const string WorldName = "CYMENEX Connect extension";
    const string CaptureBinding = "renvenexCapture";
    const string FillFailed = "Não foi possível preencher nesta página.";
    static readonly TimeSpan DevToolsTimeout = TimeSpan.FromSeconds(5);

    readonly ChromiumWebBrowser _browser;
    readonly string _captureScript;
    readonly CaptureHold _captures = new(TimeProvider.System);
    readonly HashSet<int> _worlds = [];
    readonly object _gate = new();
    DevToolsClient? _devTools;
    Task? _installing;
    bool _installed;

    public ExtensionPageAgent(ChromiumWebBrowser browser, string extensionFolder)
    {
        _browser       = browser;
        _captureScript = Path.Combine(extensionFolder, CaptureScriptName);
    }

    /// <summary>The address of the page currently displayed, or null when there is none.</summary>
    public string? CurrentUrl
    {
        get
        {
            try { return _browser.BrowserCore?.MainFrame?.Url; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Attaches the devtools client and installs the capture script, once. A call made
    /// while an install is in flight gets that install.</summary>
    public Task InstallAsync()
    {
        if (_installed) return Task.CompletedTask;
        return _installing is { IsCompleted: false } current ? current : _installing = InstallCoreAsync();
    }

    /// <summary>The login the page captured, taken once, while it is within
    /// <see cref="CaptureHold.Lifetime"/>.</summary>
    public CapturedLogin? TakeCapture() => _captures.Take();

    /// <summary>Fills the displayed sign-in form by running <paramref name="source"/> in the
    /// isolated world. The user name and password are passed to it as JSON string
    /// literals.</summary>
    public async Task<string> FillAsync(string host, string origin, string source,
                                        string username, string password)
    {
        // Asked before anything is done, and again once the world is made: the page may move meanwhile.
        string? Refusal(string? page)
        {
            var current = SiteAddress.HostOf(page);
            // A page that has moved to another host since the popup opened is not filled.
            if (current is null || current != host)
                return new FillOutcome(false, false, "A página mudou de endereço. Volte a abrir o popup.").ToJson();
            // A login for an HTTPS origin is not filled into a page that is no longer HTTPS.
            if (SiteAddress.IsHttps(origin) && !SiteAddress.IsHttps(page))
                return new FillOutcome(false, false, "Esta página deixou de estar em HTTPS; a password não foi preenchida.").ToJson();
            return null;
        }

        if (Refusal(CurrentUrl) is { } refused) return refused;

        try
        {
            await InstallAsync();
            if (_devTools is not { } devTools) return new FillOutcome(false, false, FillFailed).ToJson();

            var world = await CreateWorldAsync(devTools);
            if (Refusal(CurrentUrl) is { } moved) return moved;
            var expression = $"JSON.stringify(({source})("
                           + $"{JsonSerializer.Serialize(username)}, {JsonSerializer.Serialize(password)}))";
            var reply = await devTools.Runtime
                .EvaluateAsync(expression, silent: true, contextId: world, returnByValue: true)
                .WaitAsync(DevToolsTimeout);
            if (reply.ExceptionDetails is not null
                || FillOutcome.Parse(TextOf(reply.Result?.Value)) is not { } outcome)
                return new FillOutcome(false, false, FillFailed).ToJson();
            if (outcome.Filled && !outcome.Partial) _captures.Filled(host);
            return outcome.ToJson();
        }
        catch (Exception)
        {
            return new FillOutcome(false, false, FillFailed).ToJson();
        }
    }

    public void Dispose()
    {
        if (_devTools is not { } client) return;
        _devTools = null;
        client.Runtime.ExecutionContextCreated   -= OnContextCreated;
        client.Runtime.ExecutionContextDestroyed -= OnContextDestroyed;
        client.Runtime.ExecutionContextsCleared  -= OnContextsCleared;
        client.Runtime.BindingCalled             -= OnBindingCalled;
        client.Dispose();
    }

    async Task InstallCoreAsync()
    {
        try
        {
            var devTools = _browser.GetDevToolsClient();
            _devTools = devTools;
            // Roster maintenance first, so no world that exists at all can be missed.
            devTools.Runtime.ExecutionContextCreated   += OnContextCreated;
            devTools.Runtime.ExecutionContextDestroyed += OnContextDestroyed;
            devTools.Runtime.ExecutionContextsCleared  += OnContextsCleared;
            devTools.Runtime.BindingCalled             += OnBindingCalled;
            await devTools.Runtime.EnableAsync().WaitAsync(DevToolsTimeout);

            if (File.Exists(_captureScript))
            {
                var source = await File.ReadAllTextAsync(_captureScript);
                // Expose first, so the script finds the binding when it runs.
                await devTools.Runtime.AddBindingAsync(CaptureBinding, executionContextName: WorldName)
                    .WaitAsync(DevToolsTimeout);
                await devTools.Page
                    .AddScriptToEvaluateOnNewDocumentAsync(source, worldName: WorldName)
                    .WaitAsync(DevToolsTimeout);

                // The page already open gets no new-document script, so the source also runs
                // once in a world made on it now.
                var world = await CreateWorldAsync(devTools);
                await devTools.Runtime.EvaluateAsync(
                        source, silent: true, contextId: world)
                    .WaitAsync(DevToolsTimeout);
            }

            _installed = true;
        }
        catch (Exception)
        {
            // A browser the operator closed mid-setup is not an error anyone should be shown.
            Dispose();
        }
    }

    /// <summary>Makes an isolated world on the main frame and returns its execution context
    /// id.</summary>
    static async Task<int> CreateWorldAsync(DevToolsClient devTools)
    {
        var frames = await devTools.Page.GetFrameTreeAsync().WaitAsync(DevToolsTimeout);
        var world  = await devTools.Page.CreateIsolatedWorldAsync(
                frames.FrameTree.Frame.Id, worldName: WorldName)
            .WaitAsync(DevToolsTimeout);
        return world.ExecutionContextId;
    }

    void OnContextCreated(object? sender, ExecutionContextCreatedEventArgs e)
    {
        if (e.Context.Name == WorldName)
            lock (_gate) _worlds.Add(e.Context.Id);
    }

    void OnContextDestroyed(object? sender, ExecutionContextDestroyedEventArgs e)
    {
        lock (_gate) _worlds.Remove(e.ExecutionContextId);
    }

    void OnContextsCleared(object? sender, EventArgs e)
    {
        lock (_gate) _worlds.Clear();
    }

    void OnBindingCalled(object? sender, BindingCalledEventArgs e)
    {
        bool ours;
        lock (_gate) ours = _worlds.Contains(e.ExecutionContextId);
        if (e.Name != CaptureBinding || !ours
            || CapturedLogin.Parse(e.Payload) is not { } login) return;
        // A capture from a page other than the one displayed is not offered to anyone.
        if (!string.Equals(SiteAddress.OriginOf(login.Origin), SiteAddress.OriginOf(CurrentUrl),
                StringComparison.OrdinalIgnoreCase)) return;
        _captures.Offer(login);
    }

    static string? TextOf(object? value) => value switch
    {
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        _ => null,
    };
}
