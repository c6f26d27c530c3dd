/*
 * Keeps accepted host key fingerprints in a JSON file mapping host to fingerprint, alongside the
 * status record and interface that connection tabs share. KnownHosts reads the file once when
 * built and answers lookups from memory. Trust updates memory and then rewrites the whole file.
 */
using System.Text.Json;
using RenveNex.Core.Storage;

namespace RenveNex.Desktop.Connections;

public sealed record TabStatus(
    TabState State,
    string Message);

public interface IConnectionTab
{
    string Title { get; }

    TabStatus Status { get; }

    event Action<TabStatus> StatusChanged;

    event Action Ended;

    void Close();

    /// <summary>
    /// The empty accessors let a tab that never asks to close skip this event; handlers added
    /// through this default are dropped and never called.
    /// </summary>
    public event Action CloseRequested { add { } remove { } }
}

/// <summary>Host key fingerprints the user has accepted, kept as JSON.</summary>
public sealed class KnownHosts
{
    private readonly string _path;
    private readonly Dictionary<string, string> _entries;

    public KnownHosts(string path)
    {
        _path = path;
        _entries = Load(path);
    }

    public static KnownHosts Default()
    {
        return new KnownHosts(AppPaths.KnownHostsFile);
    }

    /// <summary>
    /// An entry "AB:CD" checked against "ab:cd" gives Known, against any other value Changed, and a
    /// host with no entry gives Unknown.
    /// </summary>
    public KnownHostDecision Evaluate(string host, string fingerprint)
    {
        if (!_entries.TryGetValue(host, out var known))
        {
            return KnownHostDecision.Unknown;
        }

        if (!string.Equals(known, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return KnownHostDecision.Changed;
        }

        return KnownHostDecision.Known;
    }

    public void Trust(string host, string fingerprint)
    {
        _entries[host] = fingerprint;
        // Each call replaces the file with every entry; an IOException here reaches the caller.
        File.WriteAllText(_path, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            // Entries are copied into a case-insensitive dictionary, so hosts that differ only by
            // case collapse to the last one read.
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (loaded is not null)
            {
                foreach (var (host, fingerprint) in loaded)
                {
                    entries[host] = fingerprint;
                }
            }
            return entries;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // A malformed or unreadable file starts empty, and the next Trust overwrites it.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
