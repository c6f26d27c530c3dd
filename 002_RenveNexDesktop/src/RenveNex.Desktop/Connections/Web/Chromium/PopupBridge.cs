/*
 * Lets an extension popup page call into ExtensionHostBridge through the DevTools protocol.
 * InstallAsync tracks each execution context's origin, adds a runtime binding and injects Script
 * into documents; the script builds a promise-based renvenex object and a small CefSharp
 * look-alike that send JSON calls through the binding. Calls from the extension's origin go to
 * AnswerAsync, which parses them, dispatches through CallAsync and evaluates the reply in the
 * calling context.
 */
using Avalonia.Threading;
using System.Text.Json;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public static class PopupBridge
{
    // Expõe à página da extensão, no browser do popup, o objeto "renvenex" e um
    // CefSharp mínimo; as chamadas voltam pelo DevTools ao ExtensionHostBridge.
    public static async Task InstallAsync(
        DevToolsSession devTools,
        ExtensionHostBridge bridge,
        string extensionId,
        string bindingName)
    {
        var origin = "chrome-extension://" + extensionId;
        // Context id to origin, kept current by the events below so each binding call can be
        // checked against its context's origin.
        var contexts = new Dictionary<int, string>();

        // Subscribed before Runtime.enable so the executionContextCreated events it sends for
        // existing contexts are recorded.
        devTools.EventReceived += (method, parameters) =>
        {
            switch (method)
            {
                case "Runtime.executionContextCreated" when parameters.TryGetProperty("context", out var context):
                    contexts[context.GetProperty("id").GetInt32()] =
                        context.TryGetProperty("origin", out var o) ? o.GetString() ?? "" : "";
                    break;

                case "Runtime.executionContextDestroyed" when parameters.TryGetProperty("executionContextId", out var id):
                    contexts.Remove(id.GetInt32());
                    break;

                case "Runtime.executionContextsCleared":
                    contexts.Clear();
                    break;

                case "Runtime.bindingCalled"
                    when parameters.TryGetProperty("name", out var name) && name.GetString() == bindingName &&
                          parameters.TryGetProperty("executionContextId", out var id) &&
                          contexts.TryGetValue(id.GetInt32(), out var pageOrigin) &&
                          string.Equals(pageOrigin, origin, StringComparison.OrdinalIgnoreCase):
                    _ = AnswerAsync(devTools, bridge, id.GetInt32(), parameters.GetProperty("payload").GetString());
                    break;
            }
        };

        await devTools.CallAsync("Runtime.enable");
        await devTools.CallAsync("Page.enable");
        await devTools.CallAsync("Runtime.addBinding", new { name = bindingName });
        // runImmediately also runs the script in the document already loaded.
        await devTools.CallAsync("Page.addScriptToEvaluateOnNewDocument",
            new { source = Script(origin, bindingName), runImmediately = true });
    }

    public static string Script(string origin, string bindingName)
    {
        // JSON serialization yields quoted, escaped string literals to splice into the script.
        var name = JsonSerializer.Serialize(bindingName);
        var allowed = JsonSerializer.Serialize(origin);

        // The script quits on another origin, a missing binding or an existing CefSharp; each call
        // takes the next id in pending until __renvenexReply settles it. Methods exist in
        // camelCase and PascalCase, and with ?renvenex=ext, BindObjectAsync() binds ext.
        return $$"""
(() => {
  if (location.origin !== {{allowed}}) return;
  const send = globalThis[{{name}}];
  if (typeof send !== "function" || globalThis.CefSharp) return;
  const pending = new Map();
  let next = 0;
  Object.defineProperty(globalThis, "__renvenexReply", {
    value: (id, ok, value) => {
      const call = pending.get(id);
      if (!call) return;
      pending.delete(id);
      ok ? call.resolve(value) : call.reject(new Error(value));
    },
  });
  const call = (method, args) => new Promise((resolve, reject) => {
    const id = ++next;
    pending.set(id, { resolve, reject });
    send(JSON.stringify({ id, method, args }));
  });
  const methods = {
    activePage: () => call("ActivePage", []),
    fill: (host, origin, source, username, password) => call("Fill", [host, origin, source, username, password]),
    takeCapture: () => call("TakeCapture", []),
    openTab: url => call("OpenTab", [url]),
  };
  for (const [name, method] of Object.entries(methods)) {
    methods[name[0].toUpperCase() + name.slice(1)] = method;
  }
  const bridge = Object.freeze(methods);
  const named = new URLSearchParams(location.search).get("renvenex") || "renvenex";
  const bound = new Set();
  const bindObjectAsync = async (...names) => {
    const wanted = names.length > 0 ? names : [named];
    let count = 0;
    for (const name of wanted) {
      if (name === named || name === "renvenex") {
        globalThis[name] = bridge;
        bound.add(name);
        count++;
      }
    }
    return { Success: count > 0, Count: count, Message: count > 0 ? "OK" : "Unknown object" };
  };
  const api = {
    BindObjectAsync: bindObjectAsync,
    IsObjectCached: name => bound.has(name),
    DeleteBoundObject: name => bound.delete(name) && delete globalThis[name],
    RemoveObjectFromCache: name => bound.delete(name),
    PostMessage: () => {},
  };
  for (const [name, method] of Object.entries(api)) {
    api[name[0].toLowerCase() + name.slice(1)] = method;
  }
  Object.defineProperty(globalThis, "CefSharp", { value: Object.freeze(api) });
  Object.defineProperty(globalThis, "cefSharp", { value: globalThis.CefSharp });
})();
""";
    }

    private static async Task AnswerAsync(
        DevToolsSession devTools,
        ExtensionHostBridge bridge,
        int contextId,
        string? payload)
    {
        int id;
        string method;
        JsonElement args;
        try
        {
            using var document = JsonDocument.Parse(payload ?? "");
            var root = document.RootElement;
            id = root.GetProperty("id").GetInt32();
            method = root.GetProperty("method").GetString() ?? "";
            // Clone keeps args usable after the document is disposed at the end of this block.
            args = root.TryGetProperty("args", out var a) ? a.Clone() : default;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            // Malformed payloads get no reply, so the page's promise stays pending.
            return;
        }

        bool ok;
        object? value;
        try
        {
            value = await CallAsync(bridge, method, args);
            ok = true;
        }
        catch (Exception ex)
        {
            // The page rejects the call with Error(message).
            value = ex.Message;
            ok = false;
        }

        if (devTools.IsDisposed)
            return;

        // For id 3 and value "x" this yields globalThis.__renvenexReply?.(3, true, "x"); the ?.
        // makes it a no-op where the script never installed.
        var expression = $$"""
globalThis.__renvenexReply?.({{id}}, {{(ok ? "true" : "false")}}, {{JsonSerializer.Serialize(value)}})
""";
        try
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                devTools.CallAsync("Runtime.evaluate", new { expression, contextId, awaitPromise = true }));
        }
        catch (Exception)
        {
        }
    }

    public static async Task<object?> CallAsync(ExtensionHostBridge bridge, string method, JsonElement args)
    {
        // Missing or non-string arguments become empty strings, so Fill with two arguments passes
        // "" for the last three.
        string Arg(int index) => args.ValueKind == JsonValueKind.Array &&
                                 index < args.GetArrayLength() &&
                                 args[index].ValueKind == JsonValueKind.String
            ? args[index].GetString()!
            : "";

        // Unknown names throw, which AnswerAsync turns into a rejection reading the method name
        // followed by não existe.
        return method switch
        {
            "ActivePage" => bridge.ActivePage(),
            "Fill" => await bridge.Fill(Arg(0), Arg(1), Arg(2), Arg(3), Arg(4)),
            "TakeCapture" => bridge.TakeCapture(),
            "OpenTab" => await bridge.OpenTab(Arg(0)),
            _ => throw new InvalidOperationException(method + ": não existe"),
        };
    }
}
