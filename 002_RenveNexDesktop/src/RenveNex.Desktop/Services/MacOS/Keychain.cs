using System.Security.Cryptography;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>The macOS Keychain, reached directly through <c>Security.framework</c> rather than by shelling out to <c>/usr/bin/security</c>, so the secret never becomes a process argument.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class Keychain(string service)
{
    /// <summary>The exact string given at construction.</summary>
    public string Service { get; } = service;

    /// <param name="account">The account whose item to fetch.</param>
    public byte[]? Read(string account)
    {
        using var query = this.Query(account);
        CoreFoundation.Set(query, Security.ReturnData, CoreFoundation.True);
        CoreFoundation.Set(query, Security.MatchLimit, Security.MatchLimitOne);

        var status = Security.SecItemCopyMatching(query.Handle, out var value);
        using var result = new CFObject(value);
        if (status == Security.ItemNotFound)
        {
            return null;
        }

        ThrowIfFailed(status, "ler");

        return CoreFoundation.Bytes(result.Handle);
    }

    /// <param name="account">The account under which to store.</param>
    /// <param name="secret">The bytes to store; <c>SecItemAdd</c> and <c>SecItemUpdate</c> copy them in.</param>
    /// <param name="label">The Keychain entry's human-readable name.</param>
    public void Write(string account, ReadOnlySpan<byte> secret, string label)
    {
        using var value = CoreFoundation.Data(secret);
        var status = Add(account, value, label);

        // The item already exists (-25299): replace its secret and keep its other attributes.
        if (status == Security.DuplicateItem)
        {
            using var lookup = this.Query(account);
            using var replacement = CoreFoundation.MutableDictionary();
            CoreFoundation.Set(replacement, Security.ValueData, value.Handle);
            status = Security.SecItemUpdate(lookup.Handle, replacement.Handle);
        }

        ThrowIfFailed(status, "gravar");
    }

    public bool Delete(string account)
    {
        using var query = this.Query(account);

        var status = Security.SecItemDelete(query.Handle);
        if (status == Security.ItemNotFound)
        {
            return false;
        }

        ThrowIfFailed(status, "apagar");
        return true;
    }

    /// <summary>
    /// Finds a generic password, or generates one from a cryptographic random source and stores it.
    /// The read-then-add is not atomic: when another writer's add wins (-25299), its key is read
    /// back and returned instead.
    /// </summary>
    public byte[] ReadOrCreateRandom(string account, int size, string label)
    {
        var existing = this.Read(account);
        if (existing is not null)
        {
            return existing;
        }

        var mine = RandomNumberGenerator.GetBytes(size);
        int status;
        using (var value = CoreFoundation.Data(mine))
        {
            status = this.Add(account, value, label);
        }

        if (status == Security.DuplicateItem)
        {
            CryptographicOperations.ZeroMemory(mine);
            return this.Read(account) ?? throw new KeychainException(
                Security.ItemNotFound,
                "O Porta-chaves perdeu a chave acabada de criar.",
                KeychainException.OSStatusDomain);
        }

        // Anything but success must leave no copy of the key behind.
        if (status != Security.Success)
        {
            CryptographicOperations.ZeroMemory(mine);
        }

        ThrowIfFailed(status, "gravar");
        return mine;
    }

    /// <summary>The shape <c>SecItemAdd</c> requires; every string is a <c>CFString</c>.</summary>
    private int Add(string account, CFObject value, string label)
    {
        using var attributes = this.Query(account);
        using var text = CoreFoundation.String(label);
        CoreFoundation.Set(attributes, Security.AttrLabel, text.Handle);
        CoreFoundation.Set(attributes, Security.ValueData, value.Handle);
        return Security.SecItemAdd(attributes.Handle, IntPtr.Zero);
    }

    private CFObject Query(string account)
    {
        var query = CoreFoundation.MutableDictionary();

        using var service = CoreFoundation.String(this.Service);
        using var name = CoreFoundation.String(account);
        CoreFoundation.Set(query, Security.Class, Security.ClassGenericPassword);
        CoreFoundation.Set(query, Security.AttrService, service.Handle);
        CoreFoundation.Set(query, Security.AttrAccount, name.Handle);

        return query;
    }

    private static void ThrowIfFailed(int status, string verb)
    {
        if (status != Security.Success)
        {
            throw new KeychainException(
                status,
                "Não foi possível " + verb + " a chave no Porta-chaves: " + Security.Describe(status),
                KeychainException.OSStatusDomain);
        }
    }
}
