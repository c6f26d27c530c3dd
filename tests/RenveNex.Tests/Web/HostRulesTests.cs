/*
 * Drives the host-rules editor end to end. A rule typed into its text boxes is read back and
 * resolved by a HostOverrideSet, and a non-numeric port is rejected. The same rules are then set
 * on a running ResolverProxy, and an HttpClient that uses that proxy reaches the local test server
 * by a name only the rule maps.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RenveNex.Core.Web;
using RenveNex.Core.Web.Proxy;
using RenveNex.Desktop.Connections.Web;

namespace RenveNex.Tests.Web;

public class HostRulesTests
{
    [AvaloniaFact]
    public async Task A_rule_from_the_editor_maps_the_host_and_the_resolver_proxy_takes_real_traffic_there()
    {
        var editor = new HostRulesEditor();
        new Window { Content = editor }.Show();
        editor.AddRule();
        // The first three boxes are taken as the new rule's host pattern, target and port, in that
        // order.
        var boxes = editor.GetLogicalDescendants().OfType<TextBox>().ToList();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text) = ("*.teste.pt", "127.0.0.1", TestServers.Http.ToString());

        var (rules, error, _) = editor.Read();
        Assert.Null(error);
        // The request asks for port 80, yet the rule answers with the port from the third box, and
        // the wildcard matches the www subdomain.
        var rule = new HostOverrideSet(rules).Resolve("www.teste.pt", 80);
        Assert.Equal(("127.0.0.1", TestServers.Http), (rule?.Target, rule?.Port));

        boxes[2].Text = "abc";
        var (_, portError, field) = editor.Read();
        Assert.Equal("Porta inválida: entre 1 e 65535.", portError);
        // Read returns the box that failed as its third value, beside the message.
        Assert.Same(boxes[2], field);

        // As a site profile does: the proxy the engine talks to, with the rules the editor gave.
        await using var proxy = new ResolverProxy(new HostOverrideSet([]));
        proxy.Start();
        // Overrides is replaced after Start, so the rules take effect on a proxy that is already
        // running.
        proxy.Overrides = new HostOverrideSet(rules);
        ProxyConnection? served = null;
        // The handler is attached before the request so the connection record is captured.
        proxy.Connected += connection => served = connection;
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{proxy.Port}") });

        var response = await http.GetAsync("http://www.teste.pt/index.html", TestContext.Current.CancellationToken);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Overridden and Endpoint show the proxy connected to the rule's target, not to the
        // requested host and port.
        Assert.Equal(("www.teste.pt", true, $"127.0.0.1:{TestServers.Http}"), (served?.Host, served?.Overridden, served?.Endpoint));
    }
}
