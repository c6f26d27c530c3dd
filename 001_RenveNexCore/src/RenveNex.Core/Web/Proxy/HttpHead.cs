using System.Globalization;
using System.Text;

namespace RenveNex.Core.Web.Proxy;

/// <summary>Lê a cabeça de um pedido HTTP até à linha em branco.</summary>
internal static class HeadReader
{
    private static readonly byte[] End = "\r\n\r\n"u8.ToArray();

    /// <summary>
    /// A cabeça (com a linha em branco) e o que já chegou do corpo; <c>null</c> quando a
    /// ligação acaba antes, ou a cabeça passa de <paramref name="max"/> bytes.
    /// </summary>
    public static async Task<(byte[] Head, byte[] Body)?> ReadAsync(Stream stream, int max, CancellationToken cancellationToken)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) return null;
            buffer.Write(chunk, 0, read);
            var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
            var end = bytes.IndexOf(End);
            if (end >= 0)
            {
                var headLength = end + End.Length;
                if (headLength > max) return null;
                return (bytes[..headLength].ToArray(), bytes[headLength..].ToArray());
            }
            if (buffer.Length > max) return null;
        }
    }
}

/// <summary>A linha do pedido e os cabeçalhos de um pedido HTTP/1.x.</summary>
internal sealed class HttpHead
{
    private HttpHead(string method, string target, string version, List<(string Name, string Value)> headers)
    {
        Method = method;
        Target = target;
        Version = version;
        Headers = headers;
    }

    public string Method { get; }
    public string Target { get; }
    public string Version { get; }
    public IReadOnlyList<(string Name, string Value)> Headers { get; }

    public bool IsConnect => string.Equals(Method, "CONNECT", StringComparison.OrdinalIgnoreCase);

    /// <summary>A cabeça lida; <c>null</c> quando está malformada.</summary>
    public static HttpHead? Parse(byte[] head)
    {
        var lines = Encoding.Latin1.GetString(head).Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0].Length == 0 || request[1].Length == 0
            || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            return null;
        }

        var headers = new List<(string, string)>();
        foreach (var line in lines.Skip(1).TakeWhile(line => line.Length > 0))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) return null;
            headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        return new HttpHead(request[0], request[1], request[2], headers);
    }

    /// <summary>
    /// O anfitrião e a porta do pedido: o alvo de um CONNECT, o de um URI absoluto, ou o cabeçalho Host.
    /// </summary>
    public (string Host, int Port) Authority(int defaultPort)
    {
        if (IsConnect) return Split(Target, defaultPort);
        if (Uri.TryCreate(Target, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            return (uri.IdnHost, uri.Port);
        var host = Headers.FirstOrDefault(h => h.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)).Value;
        return Split(host ?? "", defaultPort);
    }

    /// <summary>O pedido em forma de origem (só o caminho), sem os cabeçalhos Proxy-*.</summary>
    public byte[] ToOriginForm()
    {
        var target = Target;
        if (Uri.TryCreate(Target, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            target = uri.PathAndQuery;

        var text = new StringBuilder();
        text.Append(Method).Append(' ').Append(target).Append(' ').Append(Version).Append("\r\n");
        foreach (var (name, value) in Headers)
        {
            if (name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)) continue;
            text.Append(name).Append(": ").Append(value).Append("\r\n");
        }
        text.Append("\r\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    private static (string Host, int Port) Split(string authority, int defaultPort)
    {
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            if (close > 0)
            {
                var rest = authority[(close + 1)..];
                return (authority[1..close],
                    rest.StartsWith(':') && int.TryParse(rest[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var bracketedPort) ? bracketedPort : defaultPort);
            }
        }
        var colon = authority.LastIndexOf(':');
        if (colon > 0 && int.TryParse(authority[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            return (authority[..colon], port);
        return (authority, defaultPort);
    }
}
