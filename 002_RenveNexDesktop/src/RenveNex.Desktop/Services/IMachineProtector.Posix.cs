namespace RenveNex.Desktop.Services;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RenveNex.Desktop.Services.MacOS;

/// <summary>
/// A chave desta máquina no Chaveiro de Acesso, por serviço e por conta.
/// </summary>
public sealed class KeychainMachineKeyStore : IMachineKeyStore
{
    private const int KeyBytes = 32;

    /// <summary>O serviço do Chaveiro usado pela aplicação.</summary>
    public const string ProductionService = "com.cymenex.renvenex";

    private readonly Keychain _keychain;
    private readonly string _label;

    public KeychainMachineKeyStore(string service, string account, string label = "CYMENEX Connect")
    {
        _keychain = new Keychain(service);
        Account = account;
        _label = label;
    }

    public string Account { get; }

    /// <summary>O Chaveiro do ambiente corrente.</summary>
    /// <remarks>
    /// Sem <c>MCRD_DATA_DIR</c> é a conta de produção. Com ela — um ambiente isolado,
    /// sobretudo os testes — a conta leva o diretório no nome, uma chave limpa em vez
    /// da de produção. O serviço não muda.
    ///
    /// O diretório vai num resumo SHA-256, o que liberta a conta dos carateres do
    /// caminho (os dois-pontos, sobretudo).
    /// </remarks>
    public static KeychainMachineKeyStore ForCurrentProfile()
    {
        var dataDir = Environment.GetEnvironmentVariable("MCRD_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dataDir))
        {
            // Without a data directory every profile shares this one fixed account.
            return new KeychainMachineKeyStore(ProductionService, "machine-key", "CYMENEX Connect");
        }
        var resolved = Path.GetFullPath(dataDir);
        // Only the first 16 hex characters (8 bytes of the hash) are kept, giving "machine-key@"
        // plus 16 hex characters. GetFullPath makes relative and absolute spellings of one
        // directory map to the same key.
        var tag = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(resolved)))[..16];
        return new KeychainMachineKeyStore(ProductionService, $"machine-key@{tag}", $"CYMENEX Connect ({resolved})");
    }

    public byte[]? Read() => _keychain.Read(Account);

    public byte[] ReadOrCreate() => _keychain.ReadOrCreateRandom(Account, KeyBytes, _label);

    public void Delete() => _keychain.Delete(Account);
}

/// <summary>
/// A chave desta máquina num ficheiro único.
///
/// Fica sob o estado do utilizador (<c>~/.local/state/RenveNex/machine.key</c>).
///
/// <see cref="Path"/> é o que os testes redirecionam.
/// </summary>
public sealed class FileMachineKeyStore : IMachineKeyStore
{
    private const int KeyBytes = 32;
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    public FileMachineKeyStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static string DefaultPath
    {
        get
        {
            var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            if (string.IsNullOrWhiteSpace(state))
            {
                state = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "state");
            }
            return System.IO.Path.Combine(state, "RenveNex", "machine.key");
        }
    }

    public byte[]? Read()
    {
        // Null means no key yet, which is what makes ReadOrCreate generate one.
        if (!File.Exists(Path))
        {
            return null;
        }
        // Ficheiro com permissões alargadas: a leitura não depende da permissão, mas
        // re-chmodar aqui corrige a situação. No Windows a permissão Unix não se aplica.
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(Path) & ~OwnerOnly) != 0)
        {
            File.SetUnixFileMode(Path, OwnerOnly);
        }
        var key = File.ReadAllBytes(Path);
        // Exactly 32 bytes or nothing: a shorter or longer file is zeroed and refused instead of
        // being used as a key.
        if (key.Length != KeyBytes)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new IOException($"A chave desta máquina em {Path} está danificada.");
        }
        return key;
    }

    public byte[] ReadOrCreate()
    {
        var existing = Read();
        if (existing is not null)
        {
            return existing;
        }
        var directory = System.IO.Path.GetDirectoryName(Path)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            // On Unix a new directory is created as 0700.
            Directory.CreateDirectory(directory,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        var key = RandomNumberGenerator.GetBytes(KeyBytes);
        try
        {
            // CreateNew fails if another process created the file after Read. The catch below then
            // adopts that key, so both processes end up with the same one.
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
            };
            if (!OperatingSystem.IsWindows())
            {
                // The file is created as 0600, so it never exists with wider permissions.
                options.UnixCreateMode = OwnerOnly;
            }
            using (var stream = new FileStream(Path, options))
            {
                stream.Write(key);
            }
            return key;
        }
        catch (IOException) when (File.Exists(Path))
        {
            CryptographicOperations.ZeroMemory(key);
            // The other writer's file goes through the same permission and length checks in Read.
            return Read() ?? throw new IOException($"A chave desta máquina em {Path} desapareceu.");
        }
    }

    public void Delete()
    {
        try
        {
            File.Delete(Path);
        }
        catch (IOException)
        {
            // já não existia
        }
    }
}
