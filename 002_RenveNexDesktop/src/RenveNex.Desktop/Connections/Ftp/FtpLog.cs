using System.Linq;
using System.Text.RegularExpressions;
using FluentFTP;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>Uma linha do registo de mensagens da ligação FTP.</summary>
public sealed record LogLine(long Sequence, DateTime Time, LogKind Kind, string Text)
{
    /// <summary>Rótulo visível tal como no registo de mensagens da FileZilla.</summary>
    public string KindLabel => FtpSessionLog.Label(Kind);

    /// <summary>Hora de registo, <c>HH:mm:ss</c>.</summary>
    public string TimeText => Time.ToString("HH:mm:ss");

    public bool IsCommand => Kind == LogKind.Command;
    public bool IsResponse => Kind == LogKind.Response;
    public bool IsWarning => Kind == LogKind.Warning;
    public bool IsError => Kind == LogKind.Error;
}

/// <summary>
/// Registo de mensagens da ligação FTP, tal como no FileZilla: cada comando ao servidor,
/// cada resposta, os eventos da ligação e os avisos.
/// <para>
/// Alimentado pelos eventos de rastreio da biblioteca FluentFTP, o que dá as respostas do
/// servidor e o detalhe de cada operação.
/// </para>
/// <para>
/// Limite em 10 000 linhas: uma transferência grande gera muito tráfego e o registo não pode
/// crescer sem fim. Quando se passa o limite, o mais antigo é descartado.
/// </para>
/// </summary>
public sealed class FtpSessionLog
{
    /// <summary>Quantas linhas se guardam. As mais antigas saem quando se passa.</summary>
    public const int Capacity = 10_000;

    private readonly Queue<LogLine> _lines = new();
    private readonly Lock _gate = new();
    private long _sequence;

    /// <summary>Disparado depois de qualquer alteração, na thread que alterou.</summary>
    public event Action? Changed;

    /// <summary>Retrato das linhas, por ordem de chegada. Nova lista a cada leitura.</summary>
    public IReadOnlyList<LogLine> Lines
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _lines.ToArray();
        }
    }

    /// <summary>Acrescenta uma linha; descarta a mais antiga se já se chegou ao limite.</summary>
    public void Append(LogKind kind, string text)
    {
        using (_gate.EnterScope())
        {
            _lines.Enqueue(new LogLine(++_sequence, DateTime.Now, kind, text));
            while (_lines.Count > Capacity)
            {
                _lines.Dequeue();
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Linhas chegadas depois de <paramref name="sequence"/>, para copiar o que é novo.</summary>
    public IReadOnlyList<LogLine> Since(long sequence)
    {
        using (_gate.EnterScope())
        {
            var all = _lines.ToArray();
            var first = all.Length;
            while (first > 0 && all[first - 1].Sequence > sequence)
            {
                first--;
            }

            return all[first..];
        }
    }

    /// <summary>Esvazia o registo.</summary>
    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _lines.Clear();
        }

        Changed?.Invoke();
    }

    /// <summary>Rótulo visível de uma linha: exactamente o do FileZilla.</summary>
    public static string Label(LogKind kind) => kind switch
    {
        LogKind.Command => "Comando:",
        LogKind.Response => "Resposta:",
        LogKind.Warning => "Aviso:",
        LogKind.Error => "Erro:",
        _ => "Estado:",
    };

    /// <summary>Uma linha como texto, para copiar.</summary>
    public static string Format(LogLine line) =>
        $"{line.Time:HH:mm:ss}  {line.KindLabel,-10}{line.Text}";

    /// <summary>Várias linhas como texto, uma por linha, para copiar.</summary>
    public static string Format(IEnumerable<LogLine> lines) =>
        string.Join(Environment.NewLine, lines.Select(Format));

    /// <summary>
    /// Sentido e texto de uma linha vinda do rastreio da biblioteca. O prefixo que a biblioteca
    /// põe na mensagem indica o sentido; ruído interno da biblioteca sem prefixo, em nível
    /// informativo ou detalhado, é descartado.
    /// </summary>
    public static (LogKind Kind, string Text)? Classify(FtpTraceLevel severity, string message, Exception? exception)
    {
        var text = message.Trim();
        var kind = LogKind.Status;

        foreach (var (prefix, prefixed) in Prefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                kind = prefixed;
                text = text[prefix.Length..].TrimStart();
                break;
            }
        }

        if (kind == LogKind.Status && severity is FtpTraceLevel.Info or FtpTraceLevel.Verbose &&
            Housekeeping.Any(noise => text.StartsWith(noise, StringComparison.Ordinal)))
        {
            return null;
        }

        text = WithoutLibraryNames(text);
        kind = severity switch
        {
            FtpTraceLevel.Warn => LogKind.Warning,
            FtpTraceLevel.Error => LogKind.Error,
            _ => kind,
        };

        return (kind, exception is null ? text : $"{text} — {exception.Message}");
    }

    /// <summary>
    /// Mensagens da biblioteca sobre a negociação TLS trazem detalhe técnico que o FileZilla não
    /// mostraria ao utilizador. Resumem-se, ficando a cifra negociada quando se conhece.
    /// </summary>
    private static string WithoutLibraryNames(string text)
    {
        if (text.StartsWith("FTPS authentication successful", StringComparison.OrdinalIgnoreCase))
        {
            var cipher = CipherSuite.Match(text);

            return cipher.Success ? $"Ligação TLS estabelecida ({cipher.Groups[1].Value.Trim()})" : "Ligação TLS estabelecida";
        }

        if (text.StartsWith("FTPS authentication failed", StringComparison.OrdinalIgnoreCase))
        {
            return "Falha na negociação TLS";
        }

        // O resto pode arrastar um segmento “, lib=…”, que se tira.
        return LibrarySegment.Replace(text, "");
    }

    private static readonly (string, LogKind)[] Prefixes =
    [
        ("Command:", LogKind.Command),
        ("Response:", LogKind.Response),
        ("Status:", LogKind.Status),
        ("Warning:", LogKind.Warning),
        ("Error:", LogKind.Error),
    ];

    private static readonly string[] Housekeeping = [">", "FluentFTP ", "GnuTLS:", "Connecting(sync)", "Connecting(async)"];
    private static readonly Regex CipherSuite = new(@"cipher suite\s*=\s*([^,]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LibrarySegment = new(@",\s*lib\s*=\s*[^,]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
