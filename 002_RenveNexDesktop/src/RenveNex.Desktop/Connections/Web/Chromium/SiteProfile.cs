using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

/// <summary>
/// Um perfil CEF por ligação: cache em disco (ou nenhuma), cookies de sessão, proxy próprio
/// e as preferências que o contexto recebe quando é inicializado.
/// </summary>
public sealed class SiteProfile : IAsyncDisposable
{
    public SiteProfile(Connection connection, ProfilePaths paths)
    {
        Connection = connection;

        // The proxy starts before the context is created, because the context handler reads
        // ProxyError and Port when it initializes.
        Proxy = new ResolverProxy(new HostOverrideSet(connection.Web.Overrides));
        try { Proxy.Start(); }
        // Sem proxy a ligação faz-se na mesma, pela rede de base; as regras deixam é de
        // valer e o motivo fica em `ProxyError`.
        catch (SocketException e) { ProxyError = e.Message; }

        Context = CefRequestContext.CreateContext(new CefRequestContextSettings
        {
            AcceptLanguageList = "pt-PT,pt,en",
            CachePath = connection.Web.Cache.ForgetOnClose ? "" : paths.For(connection.Id),
            PersistSessionCookies = true,
        }, new ContextHandler(this));
    }

    public Connection Connection { get; }
    public CefRequestContext Context { get; }
    public ResolverProxy Proxy { get; }

    /// Motivo de o proxy não ter arrancado, ou `null` quando arrancou.
    public string? ProxyError { get; }

    /// Esta ligação não deixa rasto no disco.
    public bool ForgetOnClose => Connection.Web.Cache.ForgetOnClose;

    /// Motivo de a preferência de WebAuthn não ter pego, ou `null` quando pegou.
    public string? PasskeyError { get; private set; }

    /// Fala quando a preferência de WebAuthn é recusada.
    public event Action<string>? PasskeyRefused;

    /// As regras em vigor, sem fechar o proxy em que as ligações correm: intervêm as
    /// que se lhe seguirem, e só elas.
    public void UseRules(IEnumerable<HostOverride> rules) => Proxy.Overrides = new HostOverrideSet(rules);

    public async ValueTask DisposeAsync()
    {
        Context.Dispose();
        await Proxy.DisposeAsync();
    }

    /// <summary>
    /// Only bool, int, string and string-to-string dictionaries convert; any other type throws
    /// ArgumentException. Each dictionary is copied into a new CEF dictionary.
    /// </summary>
    internal static CefValue Value(object value)
    {
        var v = CefValue.Create();
        switch (value)
        {
            case bool b: v.SetBool(b); break;
            case int i: v.SetInt(i); break;
            case string s: v.SetString(s); break;
            case IReadOnlyDictionary<string, string> d:
                var dict = CefDictionaryValue.Create();
                foreach (var (k, val) in d) dict.SetString(k, val);
                v.SetDictionary(dict);
                break;
            default: throw new ArgumentException($"no CEF value for {value.GetType().Name}", nameof(value));
        }
        return v;
    }

    private sealed class ContextHandler(SiteProfile owner) : CefRequestContextHandler
    {
        /// Modo de programador das extensões: se o perfil o tiver ligado, é desligado.
        private const string DeveloperModePreference = "extensions.ui.developer_mode";

        protected override void OnRequestContextInitialized(CefRequestContext requestContext)
        {
            // With no started proxy the preference is left unset, so requests take the base
            // network and Port is never used.
            if (owner.ProxyError is null)
            {
                // "<-loopback>" removes Chromium's implicit loopback bypass, so local addresses
                // also go through the proxy and its rules.
                var proxy = new Dictionary<string, string>
                {
                    ["mode"] = "fixed_servers",
                    ["server"] = $"http://127.0.0.1:{owner.Proxy.Port}",
                    ["bypass_list"] = "<-loopback>",
                };
                // Failures of this and the next preferences are ignored; only the WebAuthn one is
                // reported.
                requestContext.SetPreference("proxy", Value(proxy), out _);
            }

            // O valor 2 é "nunca prever": o Chromium deixa de pré-resolver e pré-ligar.
            requestContext.SetPreference("net.network_prediction_options", Value(2), out _);

            var developerMode = requestContext.GetPreference(DeveloperModePreference);
            // The preference may be missing or not a bool, and it is only rewritten when it is
            // true.
            if (developerMode is not null && developerMode.GetValueType() == CefValueType.Bool && developerMode.GetBool())
                requestContext.SetPreference(DeveloperModePreference, Value(false), out _);

            if (!requestContext.SetPreference("webauthn.allow_with_broken_certs", Value(true), out var error))
            {
                // CEF can refuse with no message, so a fixed text keeps PasskeyError non-empty
                // whenever a refusal happened.
                owner.PasskeyError = string.IsNullOrEmpty(error) ? "preferência recusada" : error;
                owner.PasskeyRefused?.Invoke(owner.PasskeyError);
            }

            requestContext.RegisterSchemeHandlerFactory("renvenex", "nova-tab", new NewTabSchemeHandlerFactory());
            GoogleConsentCookies.Restore(requestContext);
        }

        /// <summary>
        /// Null leaves every request to CEF's default handling.
        /// </summary>
        protected override CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
            CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => null;
    }
}
