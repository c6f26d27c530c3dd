using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// The FTP session's log in readable form: commands sent, responses received,
/// status notes, warnings and errors. It keeps at most <see cref="Capacity"/>
/// lines, dropping the oldest first.
/// </summary>
public sealed class FtpSessionLog
{
    public const int Capacity = 10000;

    private readonly Queue<LogLine> _lines = new();
    private readonly Lock _gate = new();
    private long _sequence;

    public event Action? Changed;

    /// <summary>Everything still held, oldest first.</summary>
    public IReadOnlyList<LogLine> Lines
    {
        get
        {
            lock (_gate)
                return [.. _lines];
        }
    }

    // ── Recording ───────────────────────────────────────────────────────
    public void Append(LogKind kind, string text)
    {
        lock (_gate)
        {
            // The number is taken under the lock, so sequences rise strictly from the front of the
            // queue to the back; Since depends on that order.
            _lines.Enqueue(new LogLine(++_sequence, DateTime.Now, kind, text));
            // Only one line is added per call, so this drops at most one line, the oldest.
            while (_lines.Count > Capacity)
                _lines.Dequeue();
        }

        // Raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
    }

    /// <summary>What has arrived since this sequence number (0 for everything).</summary>
    public IReadOnlyList<LogLine> Since(long sequence)
    {
        lock (_gate)
        {
            var all = _lines.ToArray();
            var start = all.Length;
            while (start > 0 && all[start - 1].Sequence > sequence)
                start--;
            return all[start..];
        }
    }

    public void Clear()
    {
        lock (_gate)
            _lines.Clear();

        Changed?.Invoke();
    }

    // ── Classification ──────────────────────────────────────────────────

    private static readonly (string Prefix, LogKind Kind)[] Prefixes =
    [
        ("Command:", LogKind.Command),
        ("Response:", LogKind.Response),
        ("Status:", LogKind.Status),
        ("Warning:", LogKind.Warning),
        ("Error:", LogKind.Error),
    ];

    // Low-level trace lines that tell the user nothing; dropped when they come
    // as plain status at verbose or info level.
    private static readonly string[] Housekeeping =
    [
        ">", "FluentFTP ", "GnuTLS:",
        "Connecting(sync)", "Connecting(async)",
    ];

    private static readonly Regex CipherSuite = new(@"cipher suite\s*=\s*([^,]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LibrarySegment = new(@",\s*lib\s*=\s*[^,]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Turns a FluentFTP trace entry into a log line: the kind comes from the
    /// prefix the message leads with, overridden by a warning or error
    /// severity. Housekeeping lines are dropped (null), the TLS notices are
    /// reworded, and an exception's message is appended.
    /// </summary>
    public static (LogKind Kind, string Text)? Classify(FluentFTP.FtpTraceLevel severity, string message, Exception? exception)
    {
        var text = message.Trim();
        var kind = LogKind.Status;

        // The first matching prefix wins, matched without regard to case. The prefix and the
        // spaces after it are removed from the text.
        foreach (var (prefix, prefixed) in Prefixes)
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                kind = prefixed;
                text = text[prefix.Length..].TrimStart();
                break;
            }

        // Only unprefixed status lines at Info or Verbose are dropped. The match is ordinal and
        // case-sensitive, against the text after the prefix step.
        if (kind == LogKind.Status && severity is FluentFTP.FtpTraceLevel.Info or FluentFTP.FtpTraceLevel.Verbose
            && Housekeeping.Any(noise => text.StartsWith(noise, StringComparison.Ordinal)))
            return null;

        // Applied to every kind, before the severity override.
        text = WithoutLibraryNames(text);

        // A Warn or Error severity outranks the prefix. Any other severity keeps the kind the
        // prefix gave.
        kind = severity switch
        {
            FluentFTP.FtpTraceLevel.Warn => LogKind.Warning,
            FluentFTP.FtpTraceLevel.Error => LogKind.Error,
            _ => kind,
        };

        return (kind, exception is null ? text : $"{text} — {exception.Message}");
    }

    /// <summary>
    /// Rewords the TLS authentication notices in the user's language, naming
    /// the negotiated cipher suite where the notice gives it, and strips the
    /// "lib = ..." segment from any other line.
    /// </summary>
    private static string WithoutLibraryNames(string text)
    {
        if (text.StartsWith("FTPS authentication successful", StringComparison.OrdinalIgnoreCase))
        {
            var cipher = CipherSuite.Match(text);
            // The cipher name stops at the next comma, e.g. "cipher suite = AES, x = y" gives
            // "(AES)".
            return cipher.Success ? $"Ligação TLS estabelecida ({cipher.Groups[1].Value.Trim()})" : "Ligação TLS estabelecida";
        }

        if (text.StartsWith("FTPS authentication failed", StringComparison.OrdinalIgnoreCase))
            return "Falha na negociação TLS";

        // The leading comma goes too, e.g. "a, lib = x, b" becomes "a, b".
        return LibrarySegment.Replace(text, "");
    }

    // ── Presentation ────────────────────────────────────────────────────

    /// <summary>The label a line's kind is shown with.</summary>
    public static string Label(LogKind kind) => kind switch
    {
        LogKind.Command => "Comando:",
        LogKind.Response => "Resposta:",
        LogKind.Warning => "Aviso:",
        LogKind.Error => "Erro:",
        _ => "Estado:",
    };

    /// <summary>
    /// The longest label, "Resposta:", has 9 characters, so padding to 10 always leaves at least
    /// one space before the text.
    /// </summary>
    public static string Format(LogLine line) => $"{line.Time:HH:mm:ss}  {line.KindLabel,-10}{line.Text}";

    public static string Format(IEnumerable<LogLine> lines) =>
        string.Join(Environment.NewLine, lines.Select(Format));
}

/// <summary>One thing that happened on the link.</summary>
public sealed record LogLine(long Sequence, DateTime Time, LogKind Kind, string Text)
{
    public string KindLabel => FtpSessionLog.Label(Kind);
}
