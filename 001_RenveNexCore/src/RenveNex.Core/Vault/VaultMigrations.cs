using RenveNex.Core.Model;

namespace RenveNex.Core.Vault;

// Migrações de dados do cofre (além do formato cifrado). Correm sempre depois de abrir a chave.
//
// Versão 2: nas ligações de cofres anteriores, o navegador de ficheiros SSH fica desligado.
public static class VaultMigrations
{
    public const int CurrentSchema = 2;

    public static VaultDocument Apply(VaultDocument document)
    {
        if (document.SchemaVersion < 2)
            foreach (var c in document.Connections) c.Ssh.FileBrowser = false;
        document.SchemaVersion = CurrentSchema;
        return document;
    }
}
