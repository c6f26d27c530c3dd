using System.Threading.Tasks;
using Avalonia.Controls;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Services;

/// <summary>
/// A origem de senhas do Gestão360: uma janela que percorre grupo → cliente →
/// entidade → registo. Em vez da chave-folha da hierarquia do KeePass,
/// escolhe-se o registo.
/// </summary>
public sealed class Gestao360PasswordSource : IPasswordSource
{
    private readonly Gestao360Session _session;

    public Gestao360PasswordSource(Gestao360Session session) => _session = session;

    public bool IsAvailable => _session.IsSignedIn;

    public async Task<PickedPassword?> PickAsync(Window owner)
    {
        if (!_session.IsSignedIn) return null;
        var picker = new VaultPickerWindow(_session);
        // A cancelled dialog gives null, the same as a confirmed one without a password.
        return await picker.ShowDialog<bool>(owner) ? From(picker) : null;
    }

    /// <summary>
    /// Origin falls back to an empty string because PickedPassword.Origin is non-nullable.
    /// </summary>
    internal static PickedPassword? From(VaultPickerWindow picker)
        => picker.Password is null
            ? null
            : new PickedPassword(picker.Password, picker.PlainPassword, picker.RecordTitle,
                picker.Username, picker.Host, picker.Port, picker.Origin ?? "");
}
