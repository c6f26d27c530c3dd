using Avalonia.Controls;
using Avalonia.Input;
using RenveNex.Core.Model;
using RenveNex.Core.Web.Proxy;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>O motor que mostra o site de uma <see cref="BrowserTab"/>: a vista, a navegação e o que a página conta.</summary>
public interface ISiteEngine : IDisposable
{
    Control View { get; }
    bool IsReady { get; }
    string? Address { get; }
    string? Title { get; }
    /// <summary>Porque o resolvedor local não arrancou, ou null.</summary>
    string? ProxyError { get; }
    /// <summary>Porque a preferência das passkeys foi recusada, ou null.</summary>
    string? PasskeyError { get; }
    /// <summary>A página vista pela extensão, ou null sem extensão.</summary>
    IExtensionPage? Page { get; }

    event Action? Ready;
    event Action<string>? AddressChanged;
    event Action? TitleChanged;
    event Action<bool, bool, bool>? LoadingStateChanged;
    event Action<string, string>? LoadFailed;
    event Action<DocumentResponse>? DocumentLoaded;
    event Action<ProxyConnection>? Connected;
    event Action<string>? PasskeyRefused;
    event Action<byte[]>? FaviconLoaded;
    event Action<string>? PopupRequested;
    event Action<Guid>? OpenConnectionRequested;
    /// <summary>Uma tecla da página, e se o foco estava num campo de texto.</summary>
    event Action<KeyEventArgs, bool>? KeyPressed;
    event Action? PageFocused;

    void Load(string url);
    void Reload(bool ignoreCache);
    void Back();
    void Forward();
    void ShowDevTools();
    void FocusPage();
    Task ApplyCacheOptionsAsync(CacheOptions options);
    Task ClearStorageAsync(string? url);
    void UseRules(IEnumerable<HostOverride> rules);
    Task CloseAllConnectionsAsync();
}

/// <summary>A página aberta, do lado da extensão: o endereço, o preenchimento e a captura de um login.</summary>
public interface IExtensionPage
{
    string? CurrentUrl { get; }
    Task<string> FillAsync(string host, string origin, string source, string username, string password);
    CapturedLogin? TakeCapture();
}

/// <summary>O popup da extensão, preso a um botão.</summary>
public interface IExtensionPopover : IDisposable
{
    bool IsOpen { get; }
    void Open();
    void Close();
    void ShowDevTools();
}

/// <summary>De que lado do botão o popup abre.</summary>
public enum PopoverPlacement
{
    Below,
    Above,
}

/// <summary>O que um atalho do browser pede (<see cref="BrowserShortcuts.Map"/>).</summary>
public enum BrowserCommand
{
    None,
    FocusAddress,
    Reload,
    HardReload,
    DevTools,
    ClearAll,
    Back,
    Forward,
}
