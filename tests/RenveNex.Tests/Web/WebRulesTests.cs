/*
 * Checks the helpers behind web connections by calling them with fixed inputs. WebSearch turns
 * typed text into an address or a Google search and recognises Google hosts. WebAddress accepts
 * only http and https addresses. RequestPolicy decides which requests to cancel and when to send
 * no-cache headers. QuickTabConnection turns a tab address into a connection draft.
 */
using RenveNex.Core.Model;
using RenveNex.Core.Web;
using RenveNex.Desktop.Connections.Web;

namespace RenveNex.Tests.Web;

public class WebRulesTests
{
    /// <summary>
    /// An address with a port gets http, and a dotted name gets https after trimming. Text with
    /// spaces or without a dot becomes a search, with spaces escaped as %20. Another scheme,
    /// embedded credentials or blank input give null.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:8000/index.html", "http://127.0.0.1:8000/index.html")]
    [InlineData(" intranet.teste.pt/login ", "https://intranet.teste.pt/login")]
    [InlineData("como ligar o router", "https://www.google.com/search?q=como%20ligar%20o%20router")]
    [InlineData("router", "https://www.google.com/search?q=router")]
    [InlineData("ftp://x", null)]
    [InlineData("admin:segredo@router", null)]
    [InlineData("   ", null)]
    public void Resolve_opens_an_address_searches_a_phrase_and_refuses_what_it_cannot_open(string input, string? url)
        => Assert.Equal(url, WebSearch.Resolve(input));

    [Fact]
    public void IsGoogle_knows_google_sites_and_nothing_that_only_looks_like_one()
    {
        // Other country domains and a bare google.pt count as Google.
        Assert.All(["https://www.google.com/search?q=x", "https://accounts.google.co.uk/", "http://google.pt"],
            url => Assert.True(WebSearch.IsGoogle(url)));
        // Names that merely contain google, a google subdomain of another domain, the app's own
        // scheme and null do not.
        Assert.All(["https://mygoogle.com/", "https://google.intranet.teste.pt/", "renvenex://nova-tab/", null],
            url => Assert.False(WebSearch.IsGoogle(url)));
    }

    [Fact]
    public void The_editor_takes_only_http_and_https_as_a_web_address()
    {
        // Normalise runs before parsing, so the scheme-less address parses with port 8000, while
        // the ftp address keeps its scheme and is refused.
        Assert.False(WebAddress.TryParse(WebAddress.Normalise("ftp://x"), out _));
        Assert.True(WebAddress.TryParse(WebAddress.Normalise("127.0.0.1:8000"), out var uri));
        Assert.Equal(8000, uri.Port);
    }

    [Fact]
    public void Requests_are_cancelled_and_marked_no_cache_as_the_options_say()
    {
        var options = new CacheOptions();
        // Default options cancel prefetch and service-worker requests but keep documents, and
        // BlockPrefetch = false lifts the prefetch block.
        Assert.True(RequestPolicy.ShouldCancel(RequestKind.Prefetch, options));
        Assert.True(RequestPolicy.ShouldCancel(RequestKind.ServiceWorker, options));
        Assert.False(RequestPolicy.ShouldCancel(RequestKind.Document, options));
        Assert.False(RequestPolicy.ShouldCancel(RequestKind.Prefetch, new CacheOptions { BlockPrefetch = false }));

        const string page = "http://127.0.0.1:8000/app.js";
        // With the boolean set, or with an origin matching the page's, headers are sent. A
        // different origin gets none, and NoCacheHeaders = false turns them off even with the
        // boolean set.
        Assert.True(RequestPolicy.SendsNoCacheHeaders(options, true, page, null));
        Assert.True(RequestPolicy.SendsNoCacheHeaders(options, false, page, "http://127.0.0.1:8000"));
        Assert.False(RequestPolicy.SendsNoCacheHeaders(options, false, page, "https://outro.teste.pt"));
        Assert.False(RequestPolicy.SendsNoCacheHeaders(new CacheOptions { NoCacheHeaders = false }, true, page, null));

        var headers = RequestPolicy.ApplyHeaders(new Dictionary<string, string> { ["cache-control"] = "max-age=0", ["Accept"] = "*/*" }, options);
        Assert.Equal(("no-cache", "no-cache", "*/*", 3), (headers["Cache-Control"], headers["Pragma"], headers["Accept"], headers.Count));
    }

    [Fact]
    public void A_quick_tab_address_becomes_a_connection_that_opens_the_same_page()
    {
        var options = new CacheOptions { CacheBuster = false };
        // The _nc parameter is dropped from the rebuilt URL while a=1 survives, and the host
        // becomes the connection name.
        var draft = QuickTabConnection.FromAddress("http://127.0.0.1:8000/index.html?a=1&_nc=1765000000000", options)!;

        Assert.Equal((ConnectionProtocol.Http, "127.0.0.1", 8000), (draft.Protocol, draft.Name, draft.Port));
        Assert.Equal("http://127.0.0.1:8000/index.html?a=1", WebAddress.BuildUrl(draft));
        Assert.False(draft.Web.Cache.CacheBuster);
        // The draft holds its own CacheOptions object, not the one passed in, and CacheBuster is
        // still false.
        Assert.NotSame(options, draft.Web.Cache);
        // An address on the app's own scheme yields no draft.
        Assert.Null(QuickTabConnection.FromAddress("renvenex://nova-tab/", options));
    }
}
