/*
 * Serves the renvenex scheme. Create reduces the request URL to its path without leading slashes,
 * and Respond maps that name to a response. An empty name renders the page anew on each request.
 * Other names are looked up in NewTabAssets and served with their stored content type, and unknown
 * names get a 404.
 */
using System.IO;
using System.Net;
using System.Text;
using CefSharp;

namespace RenveNex.App.Connections.Web.NewTab;

/// <summary>Serve o montado da página interior.</summary>
public sealed class NewTabSchemeHandlerFactory : CefSharp.ISchemeHandlerFactory
{
    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        // AbsolutePath excludes the query. An unparseable URL becomes an empty name and so returns
        // the page.
        var path = Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
            ? uri.AbsolutePath.TrimStart('/')
            : string.Empty;
        return Respond(path);
    }

    /// <summary>
    /// Um nome vazio devolve a própria página; um nome inexistente responde 404.
    /// </summary>
    public static IResourceHandler Respond(string name)
    {
        if (name.Length == 0)
        {
            return ResourceHandler.FromString(NewTabPage.RenderCurrent(), Encoding.UTF8, false, "text/html");
        }
        if (NewTabAssets.Find(name) is not var (bytes, type))
        {
            return ResourceHandler.ForErrorMessage("Não encontrado.", HttpStatusCode.NotFound);
        }
        // A charset is only declared for text/ content types.
        var charSet = type.StartsWith("text/", StringComparison.Ordinal) ? "utf-8" : null;
        return ResourceHandler.FromStream(new MemoryStream(bytes), type, true, charSet);
    }
}
