/*
 * Talks the DevTools protocol with a CEF browser host and matches replies to their calls by id.
 * CallAsync takes the next id, parks a TaskCompletionSource in _pending, sends the JSON message
 * {id, method, params} and waits with a timeout. The Observer registered in the constructor
 * completes that wait with the parsed result or an error, and passes protocol events to
 * EventReceived. CallAsync's finally removes the entry whatever the outcome. Dispose drops the
 * observer registration and cancels every wait still pending.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// O protocolo do DevTools de um browser CEF: métodos com resposta (<see cref="CallAsync"/>) e os
/// eventos que a página manda (<see cref="EventReceived"/>).
/// </summary>
public sealed class DevToolsSession : IDisposable
{
    /// <summary>
    /// Used when CallAsync is given no timeout.
    /// </summary>
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    readonly CefBrowserHost _host;
    readonly CefRegistration _registration;
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Incremented with Interlocked, so concurrent calls get distinct ids, the first being 1.
    /// </summary>
    int _lastId;

    internal DevToolsSession(CefBrowserHost host)
    {
        _host = host;
        _registration = host.AddDevToolsMessageObserver(new Observer(this));
    }

    public bool IsDisposed { get; private set; }

    /// <summary>Cada evento do protocolo: o método e os parâmetros.</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>Chama um método do protocolo e devolve o <c>result</c> da resposta.</summary>
    public async Task<JsonElement> CallAsync(string method, object? parameters = null, TimeSpan? timeout = null)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var id = Interlocked.Increment(ref _lastId);
        // Continuations run asynchronously, so the caller's code does not run inline inside the
        // observer's TrySetResult.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so that a quick reply already finds its entry.
        _pending[id] = answer;
        try
        {
            // A null parameters value becomes an empty object. For example,
            // CallAsync("Page.reload") as the first call sends
            // {"id":1,"method":"Page.reload","params":{}}.
            var message = JsonSerializer.Serialize(new { id, method, @params = parameters ?? new { } });
            if (!_host.SendDevToolsMessage(message))
                throw new InvalidOperationException($"{method}: o DevTools não aceitou a mensagem.");
            // On timeout WaitAsync throws TimeoutException. The id is then removed, so a late
            // reply finds no entry and is dropped.
            return await answer.Task.WaitAsync(timeout ?? DefaultTimeout);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    public void Dispose()
    {
        if (IsDisposed)
            return;
        IsDisposed = true;
        _registration.Dispose();
        // Cancelling makes each awaiting CallAsync throw TaskCanceledException.
        foreach (var pending in _pending.Values)
            pending.TrySetCanceled();
    }

    static JsonElement Parse(nint data, int size)
    {
        // A null pointer or a size of zero or less yields a default JsonElement, whose ValueKind
        // is Undefined.
        if (data == 0 || size <= 0)
            return default;
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        using var document = JsonDocument.Parse(bytes);
        // Cloned because the JsonDocument is disposed when this method returns.
        return document.RootElement.Clone();
    }

    sealed class Observer(DevToolsSession owner) : CefDevToolsMessageObserver
    {
        protected override void OnDevToolsMethodResult(CefBrowser browser, int messageId, bool success, nint result,
            int resultSize)
        {
            // Replies whose id is not pending, such as calls that timed out or were removed, are
            // ignored.
            if (!owner._pending.TryGetValue(messageId, out var answer))
                return;
            var value = Parse(result, resultSize);
            // On failure the error text comes from the reply's "message" property when it has one,
            // otherwise from a fixed message.
            if (success)
                answer.TrySetResult(value);
            else
                answer.TrySetException(new InvalidOperationException(
                    value.ValueKind == JsonValueKind.Object && value.TryGetProperty("message", out var text)
                        ? text.GetString() : "O DevTools respondeu com um erro."));
        }

        protected override void OnDevToolsEvent(CefBrowser browser, string method, nint parameters, int parametersSize)
            => owner.EventReceived?.Invoke(method, Parse(parameters, parametersSize));
    }
}
