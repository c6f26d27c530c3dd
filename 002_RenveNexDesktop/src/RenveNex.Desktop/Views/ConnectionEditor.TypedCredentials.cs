/*
 * Lets the user pick a private key file with the platform file picker and writes its local path
 * into the key path box. The picker starts in the folder of the key already entered if that file
 * exists, otherwise in the .ssh folder under the user profile.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Views;

/// <summary>Credenciais tipadas devolvidas pela janela de edição de conexão.</summary>
public sealed record TypedCredentials(
    string Username,
    string Domain,
    ProtectedSecret Password,
    bool Save);

/// <summary>Janela de edição de um perfil de conexão.</summary>
public partial class ConnectionEditor : Window
{
#pragma warning disable AVLN1000 // Event handler must be public
    private async void BrowseKey_Click(object? s, RoutedEventArgs e)
    {
        // Início na pasta da chave atual; fallback para ~/.ssh
        IStorageFolder? startFolder = null;

        if (!string.IsNullOrWhiteSpace(KeyPathBox.Text) &&
            File.Exists(KeyPathBox.Text))
        {
            var dir = Path.GetDirectoryName(KeyPathBox.Text);
            // If this folder cannot be resolved, startFolder stays null and the .ssh fallback
            // below is tried.
            startFolder = await StorageProvider.TryGetFolderFromPathAsync(dir!);
        }

        if (startFolder == null)
        {
            var sshDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            startFolder = await StorageProvider.TryGetFolderFromPathAsync(sshDir);
        }

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title             = "Escolher chave privada",
            AllowMultiple     = false,
            SuggestedStartLocation = startFolder
        });

        // An empty result means the user cancelled, so the text box keeps its current value.
        if (result.Count > 0)
        {
            var path = result[0].TryGetLocalPath();
            // A picked file with no local path is ignored, leaving the previous path in place.
            if (path is not null) KeyPathBox.Text = path;
        }
    }
#pragma warning restore AVLN1000
}
