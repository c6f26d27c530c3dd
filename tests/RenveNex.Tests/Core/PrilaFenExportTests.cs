/*
 * Round-trips a vault document through PrilaFenExport. Exported writes one group, one SSH
 * connection with a password and one snippet as XML under the password "exportar", then parses the
 * result so tests can edit it. Read serialises that XML back into a stream and decrypts it.
 * Failure catches the PrilaFenExportException and returns its kind, so the tests can check that a
 * wrong password, a foreign file and tampered content are told apart.
 */
using System.Text;
using System.Xml.Linq;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Tests.Core;

public class PrilaFenExportTests
{
    private static XDocument Exported()
    {
        var group = new ConnectionGroup { Name = "Clientes" };
        var connection = new Connection
        {
            Name = "Servidor", GroupId = group.Id, Protocol = ConnectionProtocol.Ssh, Host = "10.1.1.1", Port = 22,
            Username = "root", Password = ProtectedSecret.FromChars("p@ss")!, Ssh = { FileBrowser = true },
        };
        var document = new VaultDocument
        {
            Groups = [group], Connections = [connection],
            Snippets = [new Snippet { Name = "Espaço", Group = "Disco", Command = "df -h" }],
        };
        using var stream = new MemoryStream();
        // VaultStoreTests.Fast keeps the Argon2 cost small, so rebuilding the export in every test
        // stays cheap.
        PrilaFenExport.Write(document, "exportar", stream, VaultStoreTests.Fast);
        return XDocument.Parse(Encoding.UTF8.GetString(stream.ToArray()));
    }

    private static ExportedVault Read(XDocument xml, string password = "exportar") =>
        PrilaFenExport.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml.ToString())), password);

    private static PrilaFenExportFailure Failure(Func<ExportedVault> read) =>
        Assert.Throws<PrilaFenExportException>(() => read()).Failure;

    [Fact]
    public void An_export_reads_back_with_its_groups_connections_and_snippets()
    {
        var read = Read(Exported());

        var group = Assert.Single(read.Groups);
        var connection = Assert.Single(read.Connections);
        // The group's id must survive the trip and still link the connection to its group.
        Assert.Equal(("Clientes", group.Id), (group.Name, connection.GroupId!.Value));
        Assert.Equal(("Servidor", ConnectionProtocol.Ssh, "10.1.1.1", 22, "root", true),
            (connection.Name, connection.Protocol, connection.Host, connection.Port, connection.Username, connection.Ssh.FileBrowser));
        // The password comes back as UTF-8 bytes, so it is compared with the bytes of "p@ss".
        Assert.Equal("p@ss"u8.ToArray(), connection.Password.RevealUtf8());
        var snippet = Assert.Single(read.Snippets);
        Assert.Equal(("Espaço", "Disco", "df -h"), (snippet.Name, snippet.Group, snippet.Command));
    }

    [Fact]
    public void Wrong_password_and_foreign_files_are_refused_by_kind()
    {
        Assert.Equal(PrilaFenExportFailure.WrongPassword, Failure(() => Read(Exported(), "outra")));
        // Both a well-formed XML file with another root and a plain semicolon-separated text count
        // as NotAnExport, not as Corrupted.
        Assert.Equal(PrilaFenExportFailure.NotAnExport, Failure(() => Read(XDocument.Parse("<Terminals />"))));
        Assert.Equal(PrilaFenExportFailure.NotAnExport,
            Failure(() => PrilaFenExport.Read(new MemoryStream("nome;host\r\na;b"u8.ToArray()), "exportar")));
    }

    [Fact]
    public void A_field_moved_to_another_place_is_reported_as_damage()
    {
        var xml = Exported();
        var connection = xml.Root!.Element("Connections")!.Element("Connection")!;
        // Copying the name into the host keeps the XML well formed. The read must still refuse it
        // as Corrupted rather than return swapped values.
        connection.Element("Host")!.Value = connection.Element("Name")!.Value;

        Assert.Equal(PrilaFenExportFailure.Corrupted, Failure(() => Read(xml)));
    }

    /// <summary>
    /// Each row changes one attribute of the Key element: an unknown kdf, a memory cost of 2000000
    /// KiB, zero iterations, a parallelism written with a plus sign, or a short salt. Each must be
    /// refused as Corrupted rather than used.
    /// </summary>
    [Theory]
    [InlineData("kdf", "scrypt")]
    [InlineData("memoryKib", "2000000")]
    [InlineData("iterations", "0")]
    [InlineData("parallelism", "+2")]
    [InlineData("salt", "AAAA")]
    public void A_key_outside_the_limits_is_reported_as_damage(string attribute, string value)
    {
        var xml = Exported();
        xml.Root!.Element("Key")!.SetAttributeValue(attribute, value);

        Assert.Equal(PrilaFenExportFailure.Corrupted, Failure(() => Read(xml)));
    }
}
