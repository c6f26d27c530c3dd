/*
 * Records a fingerprint per host in a JSON file and classifies a presented fingerprint against
 * that record. The constructor reads the file once into memory. Evaluate consults only that
 * in-memory copy, while Trust updates it and rewrites the whole file.
 */
using System.IO;
using System.Text.Json;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Connections;

namespace RenveNex.App.Connections;

public sealed class KnownHosts
{
    private readonly string _path;
    private readonly Dictionary<string, string> _entries;

    public KnownHosts(string path)
    {
        _path = path;
        _entries = Load(path);
    }

    public static KnownHosts Default() => new(AppPaths.KnownHostsFile);

    // Certificates, recorded on first use. Kept apart from `Default`, which
    // holds SSH host keys.
    public static KnownHosts Certificates() => new(AppPaths.KnownCertificatesFile);

    /// <summary>
    /// A host with no entry is Unknown. Otherwise the fingerprints are compared ignoring case, so a
    /// recorded "ab:cd" matches a presented "AB:CD" and gives Known; any other value gives Changed.
    /// </summary>
    public KnownHostDecision Evaluate(string host, string fingerprint)
    {
        if (!_entries.TryGetValue(host, out var recorded))
            return KnownHostDecision.Unknown;

        return string.Equals(recorded, fingerprint, StringComparison.OrdinalIgnoreCase)
            ? KnownHostDecision.Known
            : KnownHostDecision.Changed;
    }

    public void Trust(string host, string fingerprint)
    {
        // Replaces any earlier fingerprint for the host, so trusting a Changed result makes it
        // Known from then on.
        _entries[host] = fingerprint;
        File.WriteAllText(_path, JsonSerializer.Serialize(_entries, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            // A missing file is the normal first-run case and yields an empty store.
            if (!File.Exists(path))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                   ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt file must not lock the user out of connecting; they
            // will be asked about each host afresh.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
