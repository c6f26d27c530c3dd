using System.Text;

namespace RenveNex.Desktop.Connections.Web.NewTab;

/// <summary>Turns a request's answer into what the scheme carries back.</summary>
public static class NewTabResponder
{
    private const string TextEncoding = "utf-8";

    /// <summary>The address's name, which is a file under the start page's own root.</summary>
    public static string NameOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.AbsolutePath.TrimStart('/') : "";

    /// <summary>What the scheme serves for a name: the page drawn now, or one of its files.</summary>
    public static NewTabResponse Respond(string name)
    {
        if (name.Length == 0)
        {
            return new NewTabResponse(200, "text/html", TextEncoding, Encoding.UTF8.GetBytes(NewTabPage.RenderCurrent()));
        }

        if (NewTabAssets.Find(name) is not (var body, var mimeType))
        {
            return new NewTabResponse(404, "text/html", TextEncoding, Encoding.UTF8.GetBytes("Não encontrado."));
        }

        // Text is named with its charset; a font has none.
        string? charset = mimeType.StartsWith("text/", StringComparison.Ordinal) ? TextEncoding : null;
        return new NewTabResponse(200, mimeType, charset, body);
    }
}

/// <summary>A response under the new tab's own scheme.</summary>
public sealed record NewTabResponse(int Status, string MimeType, string? Charset, byte[] Body);
