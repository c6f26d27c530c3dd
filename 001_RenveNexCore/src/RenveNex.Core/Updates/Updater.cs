using System.Globalization;
using System.Security.Cryptography;

namespace RenveNex.Core.Updates;

/// <summary>
/// Procura a versão do canal, guarda a oferta que passou na verificação, descarrega o instalador
/// e lê o histórico. Sem janelas: quem mostra é o <c>UpdateCoordinator</c>.
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly Uri _feed;
    private readonly string _platform;
    private readonly IReadOnlyList<string> _keys;

    public Updater(HttpClient http, Uri feed, string platform, string channel, Version installed, string folder)
        : this(http, feed, platform, channel, installed, folder, UpdateFeed.ReleaseKeys)
    {
    }

    /// <summary>Com outras chaves que as do produto: só para os testes.</summary>
    internal Updater(HttpClient http, Uri feed, string platform, string channel, Version installed, string folder,
        IReadOnlyList<string> keys)
    {
        _http = http;
        _feed = feed;
        _platform = platform;
        Channel = channel;
        Installed = ReleaseCheck.Normalise(installed);
        Folder = folder;
        _keys = keys;
    }

    public string Channel { get; }
    public Version Installed { get; }

    /// <summary>A pasta para onde se descarrega.</summary>
    public string Folder { get; }

    /// <summary>A versão mais nova que a última verificação aceitou; null sem oferta.</summary>
    public ReleaseEntry? Available { get; private set; }

    /// <summary>A entrada e a assinatura de <see cref="Available"/> como o servidor as deu.</summary>
    public SignedRelease? Signed { get; private set; }

    public async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        SignedRelease? signed;
        try
        {
            using var response = await _http.GetAsync(UpdateFeed.Latest(_feed, Channel, _platform), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(CheckStatus.NoConnection, null, "O servidor de atualizações respondeu "
                    + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".");
            signed = ServiceProtocol.Read<SignedRelease>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception exception) when (Unreachable(exception, ct))
        {
            return new(CheckStatus.NoConnection, null, null);
        }

        Available = null;
        Signed = null;
        if (signed?.Entry is null || signed.Signature is null)
            return new(CheckStatus.Rejected, null, "latest.json ilegível");

        var validation = ReleaseCheck.Validate(signed.Entry, signed.Signature, Channel, _platform, Installed, _keys);
        switch (validation.Status)
        {
            case ReleaseStatus.Newer:
                Available = validation.Entry;
                Signed = signed;
                return new(CheckStatus.Available, validation.Entry, null);
            case ReleaseStatus.UpToDate:
                return new(CheckStatus.UpToDate, validation.Entry, null);
            default:
                return new(CheckStatus.Rejected, validation.Entry, validation.Reason);
        }
    }

    /// <summary>O histórico assinado do canal; null se não chegou ou não se verifica.</summary>
    public async Task<ReleaseHistoryDocument?> HistoryAsync(CancellationToken ct = default)
    {
        var address = UpdateFeed.History(_feed, Channel);
        try
        {
            var text = await _http.GetStringAsync(address, ct).ConfigureAwait(false);
            var signature = await _http.GetStringAsync(new Uri(address.AbsoluteUri + ".sig"), ct).ConfigureAwait(false);
            return ReleaseHistoryDocument.Verified(text, signature.Trim(), Channel, _keys);
        }
        catch (Exception exception) when (Unreachable(exception, ct))
        {
            return null;
        }
    }

    /// <summary>Descarrega o instalador de <see cref="Available"/> para <see cref="Folder"/>.</summary>
    /// <returns>O caminho do ficheiro; quem o vai correr confere-o com <see cref="MatchesAsync"/>.</returns>
    public async Task<string> DownloadAsync(IProgress<double>? progress, CancellationToken ct)
    {
        var entry = Available ?? throw new UpdateException("Não há nenhuma versão para descarregar.");
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, entry.File);
        var partial = path + ".parcial";
        try
        {
            using var response = await _http.GetAsync(UpdateFeed.Installer(_feed, Channel, _platform, entry.File),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None,
                             80 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[80 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    done += read;
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    progress?.Report((double)done / entry.Size);
                }
            }
            File.Move(partial, path, overwrite: true);
            return path;
        }
        catch (Exception exception) when (Unreachable(exception, ct))
        {
            UpdateLog.Write("atualizações: a descarga falhou — " + UpdateLog.Describe(exception));
            throw new UpdateException("Não foi possível descarregar a atualização.");
        }
        finally
        {
            File.Delete(partial);
        }
    }

    /// <summary>Se o ficheiro tem o tamanho e o SHA-256 da entrada assinada.</summary>
    public static async Task<bool> MatchesAsync(string path, ReleaseEntry entry, CancellationToken ct = default)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != entry.Size) return false;
        await using var stream = file.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash) == entry.Sha256;
    }

    /// <summary>A rede falhou ou o pedido expirou, sem ter sido o chamador a cancelar.</summary>
    private static bool Unreachable(Exception exception, CancellationToken ct)
        => exception is HttpRequestException or IOException or OperationCanceledException && !ct.IsCancellationRequested;
}
