namespace RenveNex.Core.Web.Proxy;

/// <summary>
/// Uma ligação que passou pelo proxy: o anfitrião pedido, o destino escolhido, se foi uma regra a
/// escolhê-lo, e o endereço a que se ligou de facto (ou o erro, quando não ligou).
/// </summary>
public sealed record ProxyConnection(
    string Host,
    int Port,
    string Target,
    int TargetPort,
    bool Overridden,
    string? Error,
    string? RemoteAddress)
{
    public string Endpoint => $"{RemoteAddress ?? Target}:{TargetPort}";
}
