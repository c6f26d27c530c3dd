/*
 * Unit tests for three importers. The first reads an encrypted export and merges it into a target
 * vault document. The second reads a Favorites.xml data folder, with or without a master password.
 * The third reads a sitemanager.xml file. Each test instance gets its own temp folder, which
 * Dispose deletes. Fast and WriteTerminalsFolder are internal so that ImportWindowTests can build
 * the same inputs.
 */
using System.Security.Cryptography;
using System.Text;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Tests.Import;

public class ImportersTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("renvenex-import-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Passed to PrilaFenExport.WriteFile. Read is given only the file and the password, so the
    /// parameters must travel inside the file.
    /// </summary>
    internal static readonly Argon2Parameters Fast = new(8 * 1024, 1, 1);

    /// <summary>
    /// A null secret reads as the empty string. Otherwise its UTF-8 bytes are decoded.
    /// </summary>
    internal static string Reveal(ProtectedSecret? secret) => secret is null ? "" : Encoding.UTF8.GetString(secret.RevealUtf8());

    [Fact]
    public void PrilaFen_import_recreates_the_folders_under_the_target_and_skips_what_is_already_there()
    {
        var source = new VaultDocument();
        // Two nested folders, Servidores then Lisboa, plus one connection at the root, test both
        // the folder rebuild and placement at the root.
        var servers = new ConnectionGroup { Name = "Servidores" };
        var lisboa = new ConnectionGroup { Name = "Lisboa", ParentId = servers.Id };
        source.Groups.AddRange([servers, lisboa]);
        source.Connections.Add(new Connection { Name = "web1", Protocol = ConnectionProtocol.Ssh, Host = "10.0.0.1", Port = 22, GroupId = lisboa.Id });
        source.Connections.Add(new Connection { Name = "raiz", Protocol = ConnectionProtocol.Rdp, Host = "10.0.0.2" });
        source.Snippets.Add(new Snippet { Name = "espaço", Group = "Disco", Command = "df -h" });
        var file = Path.Combine(_dir, "export.xml");
        PrilaFenExport.WriteFile(source, "segredo", file, Fast);

        var target = new VaultDocument();
        var imports = new ConnectionGroup { Name = "Importadas" };
        target.Groups.Add(imports);

        var export = PrilaFenExport.Read(file, "segredo");
        // PathOf climbs from web1's group through its parents and returns the names root first.
        Assert.Equal(["Servidores", "Lisboa"], PrilaFenImport.PathOf(export, export.Connections.Single(c => c.Name == "web1").GroupId));
        // Both connections are imported under the target folder, giving 2, and the one snippet
        // gives 1.
        Assert.Equal(2, PrilaFenImport.Apply(target, export, export.Connections, imports.Id));
        Assert.Equal(1, PrilaFenImport.ApplySnippets(target, export));

        // A second read of the same file yields a separate export to test duplicates against what
        // the target now holds.
        var again = PrilaFenExport.Read(file, "segredo");
        Assert.All(again.Connections, c => Assert.True(PrilaFenImport.IsDuplicate(target, again, c, imports.Id)));
        // Duplicates are judged within the target folder: the same connection with no target
        // folder does not count as one.
        Assert.False(PrilaFenImport.IsDuplicate(target, again, again.Connections[0], null));
        Assert.Equal(0, PrilaFenImport.Apply(target, again, again.Connections, imports.Id));
        // Nothing is added the second time, for connections or snippets.
        Assert.Equal(0, PrilaFenImport.ApplySnippets(target, again));

        // Three groups means Importadas plus the recreated Servidores and Lisboa. The second apply
        // made no new folders.
        Assert.Equal(3, target.Groups.Count);
        var web1 = target.Connections.Single(c => c.Name == "web1");
        var parent = target.Groups.Single(g => g.Id == web1.GroupId);
        Assert.Equal("Lisboa", parent.Name);
        Assert.Equal("Servidores", target.Groups.Single(g => g.Id == parent.ParentId).Name);
        // The top recreated folder hangs under the target, and a connection without a folder lands
        // directly in it.
        Assert.Equal(imports.Id, target.Groups.Single(g => g.Name == "Servidores").ParentId);
        Assert.Equal(imports.Id, target.Connections.Single(c => c.Name == "raiz").GroupId);
    }

    [Fact]
    public void PrilaFen_path_of_a_folder_cycle_ends()
    {
        var a = new ConnectionGroup { Name = "a" };
        var b = new ConnectionGroup { Name = "b", ParentId = a.Id };
        a.ParentId = b.Id;
        // a and b are each other's parent. PathOf stops once both have been seen, returning two
        // names instead of looping forever.
        Assert.Equal(2, PrilaFenImport.PathOf(new ExportedVault([a, b], []), a.Id).Count);
    }

    // --- Terminals -------------------------------------------------------------------------

    /// <summary>The data folder the way Terminals 2.0+ writes it.</summary>
    internal static string WriteTerminalsFolder(string dir, string? master, params (string Name, string Protocol, int Port, string Host, string User, string Domain, string Password)[] favourites)
    {
        // With no master password the key stays null, and every non-empty secret becomes 40 random
        // bytes that the importer cannot open.
        byte[]? key = null;
        if (master is not null)
        {
            byte[] masterSalt = RandomNumberGenerator.GetBytes(16), validationSalt = RandomNumberGenerator.GetBytes(16);
            // The stored value is masterSalt (16 bytes), then validationSalt (16), then the
            // 32-byte hash of the master under validationSalt: 64 bytes, written as base64.
            var stored = masterSalt.Concat(validationSalt).Concat(Derive(master, validationSalt)).ToArray();
            File.WriteAllText(Path.Combine(dir, "Terminals.config"),
                $"<?xml version=\"1.0\"?><configuration><settings terminalsPassword=\"{Convert.ToBase64String(stored)}\" /></configuration>");
            // The encryption key comes from the same master under the other salt, so it differs
            // from the stored check value.
            key = Derive(master, masterSalt);
        }

        string Seal(string text)
        {
            // An empty field stays empty whether or not there is a key, so an empty secret is
            // never unreadable.
            if (text.Length == 0) return "";
            if (key is null) return Convert.ToBase64String(RandomNumberGenerator.GetBytes(40)); // DPAPI blob
            // AES-CBC with the default PKCS7 padding over UTF-16LE text, with the 16-byte IV in
            // front. For example, "p@ss" is 8 bytes, padded to 16, giving 32 bytes with the IV.
            using var aes = Aes.Create();
            aes.Key = key;
            var iv = RandomNumberGenerator.GetBytes(16);
            return Convert.ToBase64String(iv.Concat(aes.EncryptCbc(Encoding.Unicode.GetBytes(text), iv)).ToArray());
        }

        var xml = new StringBuilder("<?xml version=\"1.0\"?><FavoritesFile FileVerion=\"2.0\" xmlns=\"http://Terminals.codeplex.com\"><Favorites>");
        foreach (var f in favourites)
            xml.Append($"<Favorite id=\"{Guid.NewGuid()}\"><Name>{f.Name}</Name><Protocol>{f.Protocol}</Protocol><Port>{f.Port}</Port>" +
                       $"<ServerName>{f.Host}</ServerName><Security><EncryptedUserName>{Seal(f.User)}</EncryptedUserName>" +
                       $"<EncryptedDomain>{Seal(f.Domain)}</EncryptedDomain><EncryptedPassword>{Seal(f.Password)}</EncryptedPassword></Security></Favorite>");
        File.WriteAllText(Path.Combine(dir, "Favorites.xml"), xml.Append("</Favorites></FavoritesFile>").ToString());
        return dir;

        // PBKDF2 with SHA-1 and 2121 iterations, producing 32 bytes: an AES-256 key.
        static byte[] Derive(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 2121, HashAlgorithmName.SHA1, 32);
    }

    [Fact]
    public void Terminals_with_a_master_password_opens_the_secrets_and_maps_the_protocols()
    {
        // DC fills every secret. The second favourite has all three secrets empty and a protocol
        // that is not importable.
        WriteTerminalsFolder(_dir, "mestra",
            ("DC", "RDP", 3390, "dc.local", "admin", "EMPRESA", "p@ss"),
            ("Citrix", "ICA Citrix", 1494, "ctx.local", "", "", ""));

        Assert.True(TerminalsImport.RequiresMasterPassword(_dir));
        // The wrong master fails the check against the stored hash and maps to WrongPassword.
        Assert.Equal(TerminalsFailure.WrongPassword,
            Assert.Throws<TerminalsException>(() => TerminalsImport.Read(_dir, "errada")).Failure);

        var favourites = TerminalsImport.Read(_dir, "mestra");
        var dc = favourites.Single(f => f.Name == "DC");
        // With the right master, every secret of DC decrypts, so nothing is unreadable and the row
        // can be imported.
        Assert.Equal(("dc.local", 3390, "admin", "EMPRESA", "p@ss", false, true),
            (dc.Host, dc.Port, dc.Username, dc.Domain, Reveal(dc.Password), dc.SecretsUnreadable, dc.CanImport));
        Assert.False(favourites.Single(f => f.Name == "Citrix").CanImport);

        var group = Guid.NewGuid();
        var connection = TerminalsImport.ToConnection(dc, group);
        // The domain moves into the RDP settings, and the given group becomes the connection's
        // GroupId.
        Assert.Equal((ConnectionProtocol.Rdp, "EMPRESA", group, "p@ss"),
            (connection.Protocol, connection.Rdp.Domain, connection.GroupId, Reveal(connection.Password)));
    }

    [Fact]
    public void Terminals_without_a_master_password_leaves_the_windows_bound_secrets_out()
    {
        // Without a master, srv's non-empty user and password become random blobs. Every secret of
        // web is empty.
        WriteTerminalsFolder(_dir, null, ("srv", "SSH", 22, "srv.local", "root", "", "x"), ("web", "HTTP", 80, "intranet", "", "", ""));

        Assert.False(TerminalsImport.RequiresMasterPassword(_dir));
        var favourites = TerminalsImport.Read(_dir, "");
        var srv = favourites.Single(f => f.Name == "srv");
        // srv's secrets cannot be opened, so its password is null. web has only empty secrets, so
        // nothing of it is unreadable.
        Assert.True(srv.SecretsUnreadable);
        Assert.Null(srv.Password);
        Assert.False(favourites.Single(f => f.Name == "web").SecretsUnreadable);
        // A null group is accepted and the protocol is still mapped.
        Assert.Equal(ConnectionProtocol.Ssh, TerminalsImport.ToConnection(srv, null).Protocol);
    }

    [Fact]
    public void Terminals_folder_without_favorites_is_not_found()
    {
        // An empty folder does not look like a data folder, and reading it fails with
        // DataNotFound.
        Assert.False(TerminalsImport.LooksLikeDataDirectory(_dir));
        Assert.Equal(TerminalsFailure.DataNotFound,
            Assert.Throws<TerminalsException>(() => TerminalsImport.Read(_dir, "")).Failure);
    }

    // --- FileZilla -------------------------------------------------------------------------

    [Fact]
    public void FileZilla_reads_folders_and_passwords_and_maps_the_protocols()
    {
        var file = Path.Combine(_dir, "sitemanager.xml");
        // The sites cover protocol codes 0, 1, 3 and 8, a base64 password, a key file, an
        // encrypted password and a missing port, all inside nested folders.
        File.WriteAllText(file, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <FileZilla3 version="3.66.0" platform="*nix">
              <Servers>
                <Server><Host>ftp.pt</Host><Port>21</Port><Protocol>0</Protocol><User>ana</User>
                  <Pass encoding="base64">{Convert.ToBase64String(Encoding.UTF8.GetBytes("olá"))}</Pass><Name>Loja</Name></Server>
                <Folder expanded="1">Clientes
                  <Folder>Norte
                    <Server><Host>sftp.pt</Host><Port>2200</Port><Protocol>1</Protocol><User>rui</User>
                      <Keyfile>/home/rui/.ssh/id_ed25519</Keyfile><Name>Porto</Name></Server>
                  </Folder>
                  <Server><Host>ftps.pt</Host><Protocol>3</Protocol><Pass encoding="crypt" pubkey="x">abc</Pass><Name>Seguro</Name></Server>
                  <Server><Host>s3.amazonaws.com</Host><Protocol>8</Protocol><Name>Balde</Name></Server>
                </Folder>
              </Servers>
            </FileZilla3>
            """);

        var sites = FileZillaImport.Read(file);
        // Sites come back in document order, whatever their folder depth.
        Assert.Equal(["Loja", "Porto", "Seguro", "Balde"], sites.Select(s => s.Name));
        // The folder path joins the nested names with '/', and a site at the root has the empty
        // string.
        Assert.Equal(["", "Clientes/Norte", "Clientes", "Clientes"], sites.Select(s => s.Folder));
        Assert.Equal([true, true, true, false], sites.Select(s => s.CanImport));
        // Seguro's password is encoded as "crypt", so it cannot be read.
        Assert.True(sites[2].PasswordUnreadable);

        var group = Guid.NewGuid();
        var ftp = FileZillaImport.ToConnection(sites[0], group);
        // Code 0 maps to FTP with Auto security, and the base64 password decodes as UTF-8 to
        // "olá".
        Assert.Equal((ConnectionProtocol.Ftp, FtpSecurity.Auto, 21, "ana", "olá", group),
            (ftp.Protocol, ftp.Ftp.Security, ftp.Port, ftp.Username, Reveal(ftp.Password), ftp.GroupId!.Value));
        var sftp = FileZillaImport.ToConnection(sites[1], group);
        // Code 1 maps to SSH. The key file selects private-key authentication, and the file
        // browser is on.
        Assert.Equal((ConnectionProtocol.Ssh, 2200, SshAuthMethod.PrivateKey, true),
            (sftp.Protocol, sftp.Port, sftp.Ssh.AuthMethod, sftp.Ssh.FileBrowser));
        var ftps = FileZillaImport.ToConnection(sites[2], group);
        // Code 3 maps to implicit TLS. With no Port in the file, 990 comes from that security
        // mode.
        Assert.Equal((FtpSecurity.Implicit, 990), (ftps.Ftp.Security, ftps.Port));
        // The password that could not be read is left null instead of being imported.
        Assert.Null(ftps.Password);
    }
}
