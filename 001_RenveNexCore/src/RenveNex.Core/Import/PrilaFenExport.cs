/*
 * Writes a vault document's groups, connections and snippets as an XML export, and reads such a
 * file back, with every field value encrypted separately under a key derived from a password with
 * Argon2id. Writing makes a fresh salt and records it with the Argon2id cost in a Key element. It
 * then seals a known check text and seals each field with associated data that names its kind,
 * record id and field. Reading checks the root and version, then derives the key from the stored
 * cost, which must stay within fixed limits. It opens the Check to tell a wrong password apart
 * from damage, and only then decrypts the fields into model objects. Failures come out as
 * PrilaFenExportException carrying a failure kind, and the derived key and plaintext buffers are
 * zeroed once used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;

namespace RenveNex.Core.Import;

/// <summary>
/// Lê um ficheiro de «Exportar dados» da CYMENEX Connect e grava-o no mesmo formato.
/// </summary>
/// <remarks>
/// Um ficheiro malfeito ou malicioso chega a esta função através de «Abrir ficheiro». Daí os
/// <see cref="XmlReaderSettings"/> sem resolver, e a verificação do <c>Check</c> antes de se tocar num campo.
///
/// As pontas largas (data do ficheiro, <c>product</c>) são propositadamente ignoradas na leitura.
/// </remarks>
public static partial class PrilaFenExport
{
    /// <summary>Versão do formato escrito aqui. Um leitor não deve importar versões mais recentes que a sua.</summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// LooksLikeExport and Read both compare the document element's local name against this.
    /// </summary>
    private const string RootName = "PrilaFenExport";
    /// <summary>
    /// Known plaintext sealed under the Check element; Read opens and compares it before any data
    /// field, so a wrong key is caught first.
    /// </summary>
    private const string CheckText = "CYMENEX Connect";

    /// <summary>
    /// Limites da dificuldade que um ficheiro pode pedir ao Argon2id.
    /// </summary>
    /// <remarks>
    /// A dificuldade vem do ficheiro, por isso tem limites contra um ficheiro que peça memória ou tempo sem fim.
    /// </remarks>
    private const int MaximumMemoryKib = 1024 * 1024;
    /// <summary>
    /// 1024 × 1024 KiB is 1 GiB. ReadKey accepts each value from 1 up to its maximum inclusive, so
    /// a file asking for 33 iterations is rejected as corrupted before any derivation runs.
    /// </summary>
    private const int MaximumIterations = 32;
    private const int MaximumParallelism = 16;

    /// <summary>
    /// As opções dos campos guardados em JSON: as predefinições da Web, com nomes em camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sem DTD nem resolvedor: um ficheiro alheio não leva o leitor a ir buscar entidades externas.
    /// </summary>
    internal static readonly XmlReaderSettings SafeReading = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
    };

    /// <summary>Selar num ficheiro, atomicamente: um <c>.tmp</c> e um <c>File.Move</c>.</summary>
    public static void WriteFile(
        RenveNex.Core.Model.VaultDocument document,
        string password,
        string path,
        Argon2Parameters? parameters = null,
        string? product = null)
    {
        // The temporary file sits beside the target, in the same directory, so the final move only
        // replaces one name with another.
        var temporary = path + ".tmp";
        try
        {
            // The using block disposes the exclusively opened stream before the move, so the
            // finished file is closed when it is renamed.
            using (var file = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                Write(document, password, file, parameters, product);

            // Reached only when Write returned without throwing, so the target is never replaced
            // by a partial export.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after a failure the
            // partial file is removed and the target is left as it was.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Escreve a exportação num fluxo, com cada campo selado pela chave derivada da palavra-passe.
    /// </summary>
    public static void Write(
        RenveNex.Core.Model.VaultDocument document,
        string password,
        Stream output,
        Argon2Parameters? parameters = null,
        string? product = null)
    {
        // Both checks run before the costly key derivation.
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A exportação precisa de uma palavra-passe.", nameof(password));

        parameters ??= Argon2Parameters.Default;
        // A new salt on each write gives two exports made with the same password different keys.
        var salt = KeyDerivation.NewSalt();
        // The key is zeroed in the finally below, so the try starts right after it is derived.
        var key = KeyDerivation.DeriveKey(password, salt, parameters);
        try
        {
            // The created timestamp uses the round-trip "o" format in UTC, and Read never looks at
            // it.
            var root = new XElement(RootName,
                new XAttribute("version", FormatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("created", DateTimeOffset.UtcNow.ToString(
                    "o", System.Globalization.CultureInfo.InvariantCulture)));

            if (product != null)
                root.Add(new XAttribute("product", product));

            // Key holds everything except the password that Read needs to derive the key again.
            // Numbers are written with the invariant culture so ReadKey can parse them with
            // NumberStyles.None.
            root.Add(new XElement("Key",
                new XAttribute("kdf", "argon2id"),
                new XAttribute("memoryKib",
                    parameters.MemoryKib.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("iterations",
                    parameters.Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("parallelism",
                    parameters.Parallelism.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("salt", Convert.ToBase64String(salt))));

            // Sealed with kind "check" and Guid.Empty, the same values Read passes to Open.
            root.Add(new XElement("Check",
                Seal(key, "check", Guid.Empty, "Check",
                    Encoding.UTF8.GetBytes(CheckText))));

            var groups = new XElement("Groups");
            foreach (var group in document.Groups)
            {
                // Ids stay in clear text as attributes because Read needs them to build the
                // associated data for each field. The parent attribute is added only when a parent
                // is set.
                var element = new XElement("Group", new XAttribute("id", group.Id.ToString("D")));
                if (group.ParentId is { } parent)
                    element.Add(new XAttribute("parent", parent.ToString("D")));
                element.Add(Field(key, "group", group.Id, "Name", group.Name));
                groups.Add(element);
            }
            root.Add(groups);

            var connections = new XElement("Connections");
            foreach (var connection in document.Connections)
                connections.Add(WriteConnection(key, connection));
            root.Add(connections);

            var snippets = new XElement("Snippets");
            foreach (var snippet in document.Snippets)
            {
                // Each snippet field is sealed under kind "snippet" with the snippet's own id.
                snippets.Add(new XElement("Snippet",
                    new XAttribute("id", snippet.Id.ToString("D")),
                    Field(key, "snippet", snippet.Id, "Name", snippet.Name),
                    Field(key, "snippet", snippet.Id, "Group", snippet.Group),
                    Field(key, "snippet", snippet.Id, "Command", snippet.Command)));
            }
            root.Add(snippets);

            // No byte order mark is written. Disposing the writer at the end of the try flushes
            // the XML into output before the key is zeroed.
            using var writer = XmlWriter.Create(output, new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            });
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer);
        }
        finally
        {
            // Runs on success and on failure, so the key bytes never outlive the call.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Se o ficheiro é mesmo uma exportação, para não discutir a palavra-passe com quem escolheu o CSV.</summary>
    public static bool LooksLikeExport(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            // With SafeReading a DTD makes the reader throw XmlException, which the catch below
            // turns into false.
            using var reader = XmlReader.Create(path, SafeReading);
            // Only the first element's name is checked and nothing is decrypted, so a file with
            // the right root but damaged content still returns true and fails later in Read.
            return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == RootName;
        }
        // Um ficheiro que não é XML faz o XmlReader lançar; aqui isso quer dizer que não é uma exportação.
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the file and hands it to the stream overload; failures to open it are reported as
    /// NotAnExport.
    /// </summary>
    public static ExportedVault Read(string path, string password)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Read(stream, password);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PrilaFenExportException(
                PrilaFenExportFailure.NotAnExport, "Não consegui abrir o ficheiro.", exception);
        }
    }

    /// <summary>
    /// Checks run from cheapest to costliest: XML parsing, root name and version, empty password,
    /// key derivation, the Check, then every field.
    /// </summary>
    public static ExportedVault Read(Stream input, string password)
    {
        XElement root;
        try
        {
            using var reader = XmlReader.Create(input, SafeReading);
            // An empty document is raised as an XmlException so it takes the same NotAnExport path
            // as text that is not XML.
            root = XDocument.Load(reader).Root ?? throw new XmlException("vazio");
        }
        catch (XmlException exception)
        {
            throw new PrilaFenExportException(
                PrilaFenExportFailure.NotAnExport,
                "O ficheiro não é uma exportação da CYMENEX Connect.", exception);
        }

        if (root.Name.LocalName != RootName)
            throw new PrilaFenExportException(PrilaFenExportFailure.NotAnExport,
                "O ficheiro não é uma exportação da CYMENEX Connect.");

        // The version is compared as exact text: "1" passes, while a missing attribute or any
        // other text, such as "2" or "01", is rejected.
        if ((string?)root.Attribute("version") != FormatVersion.ToString(
                System.Globalization.CultureInfo.InvariantCulture))
        {
            throw new PrilaFenExportException(PrilaFenExportFailure.UnsupportedVersion,
                "Esta exportação foi feita por uma versão mais recente da CYMENEX Connect. "
                + "Atualize esta antes de a importar.");
        }

        // Coming after the root and version checks, a file that is not an export is reported as
        // such before the password is judged. An empty password fails without running Argon2id.
        if (string.IsNullOrEmpty(password))
            throw new PrilaFenExportException(
                PrilaFenExportFailure.WrongPassword, "Palavra-passe incorreta.");

        // ReadKey enforces the cost limits, so a hostile file cannot make this derivation
        // unbounded.
        var (salt, parameters) = ReadKey(root.Element("Key"));
        var key = KeyDerivation.DeriveKey(password, salt, parameters);
        try
        {
            try
            {
                // A missing or empty Check makes Open throw the Corrupted exception, which passes
                // through both catches below.
                var check = Open(key, "check", Guid.Empty, "Check",
                    (string?)root.Element("Check"));
                // The Check opened but does not hold the known text: the key matched, so this
                // counts as damage, not a wrong password.
                if (Encoding.UTF8.GetString(check) != CheckText)
                    throw Corrupted();
            }
            catch (VaultException exception) when (exception.Failure == VaultFailure.WrongPassword)
            {
                // O AeadBox não distingue chave errada de dado alterado; no Check conta como palavra-passe
                // errada, e só essa falha: um Check em falta continua a ser um ficheiro danificado.
                throw new PrilaFenExportException(
                    PrilaFenExportFailure.WrongPassword, "Palavra-passe incorreta.", exception);
            }
            catch (FormatException exception)
            {
                // Raised when the Check holds text that is not valid base64.
                throw new PrilaFenExportException(PrilaFenExportFailure.Corrupted,
                    "O ficheiro foi alterado ou está danificado.", exception);
            }

            try
            {
                // ToList forces each Select to run inside this try while the key is still live. A
                // lazy query would decrypt only after the catch and the zeroing.
                var groups = (root.Element("Groups")?.Elements("Group")
                    ?? Enumerable.Empty<XElement>())
                    .Select(element =>
                    {
                        // A group whose id attribute is missing or is not a GUID cannot have its
                        // fields opened.
                        var id = Id(element, "id") ?? throw Corrupted();
                        return new ConnectionGroup
                        {
                            Id = id,
                            ParentId = Id(element, "parent"),
                            Name = Text(key, "group", id, element, "Name"),
                        };
                    })
                    .ToList();

                var connections = new List<Connection>();
                // Counts connections that ReadConnection declines because of their protocol; the
                // count is returned in ExportedVault.
                var skipped = 0;
                foreach (var element in root.Element("Connections")?.Elements("Connection")
                         ?? Enumerable.Empty<XElement>())
                {
                    var connection = ReadConnection(key, element);
                    if (connection is not null) connections.Add(connection);
                    else skipped++;
                }

                var snippets = (root.Element("Snippets")?.Elements("Snippet")
                    ?? Enumerable.Empty<XElement>())
                    .Select(element =>
                    {
                        var id = Id(element, "id") ?? throw Corrupted();
                        return new Snippet
                        {
                            Id = id,
                            Name = Text(key, "snippet", id, element, "Name"),
                            Group = Text(key, "snippet", id, element, "Group"),
                            Command = Text(key, "snippet", id, element, "Command"),
                        };
                    })
                    .ToList();

                return new ExportedVault(groups, connections, skipped) { Snippets = snippets };
            }
            catch (Exception exception) when (exception is VaultException
                                               or JsonException
                                               or FormatException or ArgumentException)
            {
                // O chamador ramifica no tipo da falha, não na mensagem.
                throw new PrilaFenExportException(PrilaFenExportFailure.Corrupted,
                    "O ficheiro foi alterado ou está danificado: um dos campos não se lê com esta palavra-passe.",
                    exception);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Every connection field is sealed under kind "connection" with the connection's id. The group
    /// attribute appears only when the connection belongs to a group.
    /// </summary>
    private static XElement WriteConnection(byte[] key, Connection connection)
    {
        var id = connection.Id;
        var element = new XElement("Connection",
            new XAttribute("id", id.ToString("D")));
        if (connection.GroupId is { } group)
            element.Add(new XAttribute("group", group.ToString("D")));

        // Protocol is written as the enum name, which ReadConnection parses back by name.
        element.Add(
            Field(key, "connection", id, "Name", connection.Name),
            Field(key, "connection", id, "Protocol", connection.Protocol.ToString()),
            Field(key, "connection", id, "Host", connection.Host),
            Field(key, "connection", id, "Port",
                connection.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Field(key, "connection", id, "Username", connection.Username));

        // The Password element is written only when a secret is set. Its UTF-8 bytes are zeroed
        // right after sealing.
        if (connection.Password is { } password)
        {
            var bytes = password.RevealUtf8();
            try
            {
                element.Add(new XElement("Password",
                    Seal(key, "connection", id, "Password", bytes)));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // Tags and the per-protocol settings are serialized to JSON and then sealed like the text
        // fields.
        element.Add(
            Field(key, "connection", id, "Favourite", connection.Favourite ? "true" : "false"),
            Field(key, "connection", id, "Notes", connection.Notes),
            JsonField(key, id, "Tags", connection.Tags),
            JsonField(key, id, "Rdp", connection.Rdp),
            JsonField(key, id, "Ssh", connection.Ssh),
            JsonField(key, id, "Vnc", connection.Vnc),
            JsonField(key, id, "Telnet", connection.Telnet),
            JsonField(key, id, "Web", connection.Web),
            JsonField(key, id, "Ftp", connection.Ftp));
        return element;
    }

    /// <returns>Nulo para uma ligação de outro protocolo: melhor calá-la do que inventar ligação.</returns>
    private static Connection? ReadConnection(byte[] key, XElement element)
    {
        var id = Id(element, "id") ?? throw Corrupted();
        // Protocol is opened first so that a connection with an unknown protocol is declined
        // before its other fields are decrypted.
        var protocol = Text(key, "connection", id, element, "Protocol");
        // A numeric text such as "2" could parse and pass IsDefined, so any digit in the text
        // makes the connection be declined as well.
        if (!Enum.TryParse(protocol, ignoreCase: false, out ConnectionProtocol parsed)
            || !Enum.IsDefined(parsed)
            || protocol.Any(char.IsDigit)) // Enum.TryParse aceitaria também um número
            return null;

        var connection = new Connection
        {
            Id = id,
            GroupId = Id(element, "group"),
            Name = Text(key, "connection", id, element, "Name"),
            Protocol = parsed,
            Host = Text(key, "connection", id, element, "Host"),
            Port = int.Parse(Text(key, "connection", id, element, "Port"),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture),
            Username = Text(key, "connection", id, element, "Username"),
            Favourite = Text(key, "connection", id, element, "Favourite") == "true",
            Notes = Text(key, "connection", id, element, "Notes"),
            Tags = JsonValue<List<string>>(key, id, element, "Tags") ?? [],
            Rdp = JsonValue<RdpSettings>(key, id, element, "Rdp") ?? new(),
            Ssh = JsonValue<SshSettings>(key, id, element, "Ssh") ?? new(),
            Vnc = JsonValue<VncSettings>(key, id, element, "Vnc") ?? new(),
            Telnet = JsonValue<TelnetSettings>(key, id, element, "Telnet") ?? new(),
            Web = JsonValue<WebSettings>(key, id, element, "Web") ?? new(),
            Ftp = JsonValue<FtpSettings>(key, id, element, "Ftp") ?? new(),
        };

        // The Password element is optional, matching WriteConnection. The decrypted bytes are
        // zeroed once copied into the ProtectedSecret.
        if (element.Element("Password") is { } passwordElement)
        {
            var bytes = Open(key, "connection", id, "Password", passwordElement.Value);
            try
            {
                connection.Password = ProtectedSecret.FromUtf8(bytes);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
        return connection;
    }

    /// <summary>
    /// The name serves both as the element name and as the field part of the associated data.
    /// </summary>
    private static XElement Field(byte[] key, string kind, Guid id, string name, string value) =>
        new(name, Seal(key, kind, id, name, Encoding.UTF8.GetBytes(value)));

    private static XElement JsonField<T>(byte[] key, Guid id, string name, T value)
    {
        // The JSON bytes hold plaintext such as settings, so they are zeroed once sealed.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        try
        {
            return new XElement(name, Seal(key, "connection", id, name, bytes));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static string Text(byte[] key, string kind, Guid id, XElement owner, string name)
    {
        // Unlike JsonValue, a missing text element is treated as damage.
        var element = owner.Element(name) ?? throw Corrupted();
        return Encoding.UTF8.GetString(Open(key, kind, id, name, element.Value));
    }

    /// <summary>Um campo em falta devolve nulo, não uma exceção; quem chama põe o valor por omissão.</summary>
    private static T? JsonValue<T>(byte[] key, Guid id, XElement owner, string name)
        where T : class
    {
        // A missing element gives null, and so does a stored JSON literal null; either way the
        // caller's default applies.
        var element = owner.Element(name);
        if (element is null) return default;
        var bytes = Open(key, "connection", id, name, element.Value);
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Json);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Sela um campo com o tipo, o id e o nome do campo como dados associados: um campo selado copiado para
    /// outro sítio do ficheiro deixa de abrir.
    /// </summary>
    private static string Seal(byte[] key, string kind, Guid id, string field, ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(AeadBox.Seal(key, value, AssociatedData(kind, id, field)));

    private static byte[] Open(byte[] key, string kind, Guid id, string field, string? base64)
    {
        // A missing or empty value is reported as Corrupted. Text that is not base64 throws
        // FormatException from Convert, which the callers in Read map to Corrupted.
        if (string.IsNullOrEmpty(base64)) throw Corrupted();
        return AeadBox.Open(key, Convert.FromBase64String(base64), AssociatedData(kind, id, field));
    }

    /// <summary>
    /// The result is a fixed prefix, then the format version, kind, id and field joined by "|". For
    /// the Check this gives kind "check", the all-zero GUID and field "Check". Changing any part
    /// stops fields that were sealed earlier from opening.
    /// </summary>
    private static byte[] AssociatedData(string kind, Guid id, string field) =>
        Encoding.UTF8.GetBytes("cymenex-connect-export/"
            + FormatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
            + kind + "|" + id.ToString("D") + "|" + field);

    /// <summary>
    /// A missing or malformed attribute gives null. Required ids then throw Corrupted, while
    /// optional parent and group links stay null.
    /// </summary>
    private static Guid? Id(XElement element, string attribute) =>
        Guid.TryParse((string?)element.Attribute(attribute), out var id) ? id : null;

    /// <summary>O sal e a dificuldade do Argon2id guardados no elemento <c>Key</c>, dentro dos limites.</summary>
    private static (byte[] Salt, Argon2Parameters Parameters) ReadKey(XElement? element)
    {
        // Any key derivation other than exactly "argon2id" is rejected.
        if (element is null || (string?)element.Attribute("kdf") != "argon2id")
            throw Corrupted();

        // For example, memoryKib "65536" lies within 1..1048576 and is returned. "0", "-5" or "+5"
        // fail the parse or the range and throw Corrupted.
        int Number(string name, int maximum) =>
            int.TryParse((string?)element.Attribute(name), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= 1 && value <= maximum
                ? value
                : throw Corrupted();

        var parameters = new Argon2Parameters(
            Number("memoryKib", MaximumMemoryKib),
            Number("iterations", MaximumIterations),
            Number("parallelism", MaximumParallelism));

        byte[] salt;
        try
        {
            // A missing salt attribute is not an error at this point; the length check below
            // rejects it.
            salt = Convert.FromBase64String((string?)element.Attribute("salt") ?? "");
        }
        catch (FormatException)
        {
            throw Corrupted();
        }
        // Salts shorter than 8 bytes are refused.
        if (salt.Length < 8) throw Corrupted();
        return (salt, parameters);
    }

    /// <summary>
    /// Returns the exception instead of throwing it so callers can write it in expressions such as
    /// "?? throw Corrupted()".
    /// </summary>
    private static PrilaFenExportException Corrupted() =>
        new(PrilaFenExportFailure.Corrupted,
            "O ficheiro foi alterado ou está danificado.");
}
