using CefSharp;
using CefSharp.Handler;
using RenveNex.App.Connections.Web.NewTab;
using RenveNex.App.Services;
using RenveNex.Core.Model;
using RenveNex.Core.Storage;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;

namespace RenveNex.App.Connections.Web;

// Um perfil do browser por ligação: contexto de pedidos próprio, proxy local com as regras de host
// e cache em disco ou efémera.
public sealed class SiteProfile : IAsyncDisposable
{
    public SiteProfile(Connection connection, ProfilePaths paths)
    {
        Connection = connection;
        Proxy = new ResolverProxy(new HostOverrideSet(connection.Web.Overrides));
        try { Proxy.Start(); }
        catch (System.Net.Sockets.SocketException ex) { ProxyError = ex.Message; }

        var settings = new RequestContextSettings
        {
            // Sem caminho de cache quando a ligação esquece tudo ao fechar.
            CachePath = connection.Web.Cache.ForgetOnClose ? "" : paths.For(connection.Id),
            PersistSessionCookies = true,
            AcceptLanguageList = "pt-PT,pt,en",
        };
        Context = new RequestContext(settings, new ContextHandler(this));
    }

    public Connection Connection { get; }
    public IRequestContext Context { get; }
    public ResolverProxy Proxy { get; }

    // Motivo pelo qual o proxy local não arrancou.
    public string? ProxyError { get; }

    public bool ForgetOnClose => Connection.Web.Cache.ForgetOnClose;

    public string? PasskeyError { get; private set; }

    public event Action<string>? PasskeyRefused;

    // Troca as regras do proxy sem recriar o perfil.
    public void UseRules(IEnumerable<HostOverride> rules) => Proxy.Overrides = new HostOverrideSet(rules);

    public async ValueTask DisposeAsync()
    {
        Context.Dispose();
        await Proxy.DisposeAsync();
    }

    // Aplica as preferências do perfil quando o contexto fica pronto.
    private sealed class ContextHandler : RequestContextHandler
    {
        private const string DeveloperModePreference = "extensions.ui.developer_mode";

        private SiteProfile _owner;

        public ContextHandler(SiteProfile owner) => _owner = owner;

        protected override void OnRequestContextInitialized(IRequestContext requestContext)
        {
            if (_owner.ProxyError == null)
            {
                Dictionary<string, object?> value = new()
                {
                    ["mode"] = "fixed_servers",
                    ["server"] = $"http://127.0.0.1:{_owner.Proxy.Port}",
                    ["bypass_list"] = "<-loopback>",
                };
                requestContext.SetPreference("proxy", value, out _);
            }
            requestContext.SetPreference("net.network_prediction_options", 2, out _);

            // Desliga o modo de programador das extensões se vier ligado.
            if (requestContext.GetPreference(DeveloperModePreference) is true)
                requestContext.SetPreference(DeveloperModePreference, false, out _);
            if (!requestContext.SetPreference("webauthn.allow_with_broken_certs", true, out var passkeyReason))
            {
                _owner.PasskeyError = string.IsNullOrEmpty(passkeyReason) ? "preferência recusada" : passkeyReason;
                _owner.PasskeyRefused?.Invoke(_owner.PasskeyError);
            }

            requestContext.RegisterSchemeHandlerFactory(
                "renvenex",
                "nova-tab",
                new NewTabSchemeHandlerFactory());

            GoogleConsentKeeper.Restore(requestContext);
        }
    }
}
