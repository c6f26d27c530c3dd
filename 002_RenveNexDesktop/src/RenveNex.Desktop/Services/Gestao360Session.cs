using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RenveNex.Core.Gestao360;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Services;

/// <summary>
/// A sessão com o Gestão360: o utilizador, o cliente HTTP e o token do emissor,
/// guardados protegidos pela chave da máquina — como o resto do que é pessoal.
///
/// Quando o cliente renova o token, esta classe volta a guardá-lo.
/// </summary>
public sealed class Gestao360Session
{
    public const string FileName = "gestao360.bin";

    private readonly IMachineProtector _protector;
    private readonly string _path;

    public Gestao360Session(IMachineProtector protector, string? path = null, Gestao360Client? client = null)
    {
        _protector = protector;
        _path = path ?? AppPaths.Gestao360File;
        Client = client ?? new Gestao360Client();
        Load();
        // Subscribed after Load, so each later renewal rewrites the whole file with the current
        // session fields.
        Client.TokenRenewed += Save;
    }

    public Gestao360Client Client { get; }

    /// <summary>O utilizador do gestão360, ou null sem sessão guardada.</summary>
    public string? Username { get; private set; }

    /// <summary>Há sessão, um grupo e um dispositivo registado.</summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(Client.Token) && Client.GroupId > 0 && Client.HasDevice;

    public event Action? Changed;

    /// <summary>Inicia sessão e regista este dispositivo com a PIN do telemóvel.
    /// Se o registo falhar, a sessão é terminada.</summary>
    public async Task SignInAsync(string username, string password, string pin)
    {
        var account = await Client.LoginAsync(username, password);
        // Set before pairing. If pairing fails, SignOut clears it again.
        Username = account.Username;
        try
        {
            await Client.RegisterDeviceAsync(pin);
        }
        catch (Gestao360Exception)
        {
            // sem o emparelhamento não há leitura de senhas: a sessão não foi feita
            SignOut();
            // The caller still gets the pairing error, after the file is deleted and Changed has
            // fired.
            throw;
        }
        // Saved only once both login and pairing succeed, so the file never holds a session
        // without a device.
        Save();
        Changed?.Invoke();
    }

    public void SignOut()
    {
        Client.Token = null;
        Client.DeviceId = null;
        Client.DeviceSecret = null;
        Username = null;
        // An IOException here is ignored because the in-memory fields are already cleared and the
        // session counts as ended.
        try { File.Delete(_path); } catch (IOException) { }
        Changed?.Invoke();
    }

    /// <summary>
    /// A PIN ou o token deixaram de servir: a sessão acaba e quem a quiser volta a
    /// iniciar.
    /// </summary>
    public void Invalidate()
    {
        // Guarded so repeated invalidations delete the file and raise Changed only once.
        if (IsSignedIn) SignOut();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // The unprotected bytes hold the session JSON, including the device secret, and are
            // zeroed once parsed.
            var bytes = _protector.Unprotect(File.ReadAllBytes(_path));
            try
            {
                var stored = JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(bytes));
                Client.Token = stored?.Token;
                // Null JSON leaves GroupId at 0, which keeps IsSignedIn false.
                Client.GroupId = stored?.GroupId ?? 0;
                Client.EntityId = stored?.EntityId ?? 0;
                Client.DeviceId = stored?.DeviceId;
                Client.DeviceSecret = stored?.DeviceSecret;
                Username = stored?.Username;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (ex is IOException or JsonException or VaultException)
        {
            // um ficheiro ilegível é tratado como sessão inexistente: pede-se a senha outra vez
            Client.Token = null;
            Username = null;
        }
    }

    private void Save()
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new Stored(Client.Token, Username, Client.GroupId, Client.EntityId, Client.DeviceId, Client.DeviceSecret)));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The plaintext JSON is zeroed in the finally block whether or not the write
                // succeeds.
                File.WriteAllBytes(_path, _protector.Protect(bytes));
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (ex is IOException or VaultException)
        {
            // perder a sessão não é perder dados: inicia-se sessão outra vez
        }
    }

    private sealed record Stored(string? Token, string? Username, int GroupId, int EntityId,
        string? DeviceId, string? DeviceSecret);
}
