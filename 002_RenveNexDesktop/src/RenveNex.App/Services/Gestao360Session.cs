using System.IO;
using System.Text.Json;
using RenveNex.Core.Gestao360;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.App.Services;

/// <summary>
/// Sessão da conta RENVENEX Gestão360 da máquina.
///
/// A sessão fica selada nesta máquina pelo protetor da máquina. Não é segredo do
/// cofre: é a identidade da máquina.
/// </summary>
public sealed class Gestao360Session
{
    public Gestao360Client Client { get; } = new();

    private readonly IMachineProtector _protector;
    public string? Username { get; private set; }

    public bool IsSignedIn => !string.IsNullOrEmpty(Client.Token) && Client.GroupId > 0 && Client.HasDevice;

    public event Action? Changed;

    public Gestao360Session(IMachineProtector protector)
    {
        _protector = protector;
        Load();
        Client.TokenRenewed += Save;
    }

    /// <summary>
    /// Entra como o técnico e regista a máquina sob essa conta.
    /// </summary>
    public async Task SignInAsync(string username, string password, string pin)
    {
        var account = await Client.LoginAsync(username, password);
        Username = account.Username;
        try
        {
            await Client.RegisterDeviceAsync(pin);
        }
        catch (Gestao360Exception)
        {
            // Cai a sessão toda: token, id e segredo da máquina. Se o token ficasse,
            // a coluna diria que a conta está ligada com a máquina sem registo.
            SignOut();
            throw;
        }

        Save();
        Changed?.Invoke();
    }

    public void SignOut()
    {
        Client.Token = null;
        Client.DeviceId = null;
        Client.DeviceSecret = null;
        Username = null;
        try { File.Delete(AppPaths.Gestao360File); } catch (IOException) { }
        Changed?.Invoke();
    }

    /// <summary>O serviço recusou o token: a sessão ligada é terminada.</summary>
    public void Invalidate()
    {
        if (IsSignedIn)
            SignOut();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Gestao360File))
                return;

            var plaintext = _protector.Unprotect(File.ReadAllBytes(AppPaths.Gestao360File));
            try
            {
                var stored = JsonSerializer.Deserialize<Stored>(System.Text.Encoding.UTF8.GetString(plaintext));
                Client.Token = stored?.Token;
                Client.GroupId = stored?.GroupId ?? 0;
                Client.EntityId = stored?.EntityId ?? 0;
                Client.DeviceId = stored?.DeviceId;
                Client.DeviceSecret = stored?.DeviceSecret;
                Username = stored?.Username;
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or VaultException)
        {
            Client.Token = null;
            Username = null;
        }
    }

    private sealed record Stored(string? Token, string? Username, int GroupId, int EntityId, string? DeviceId, string? DeviceSecret);

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(new Stored(Client.Token, Username, Client.GroupId, Client.EntityId, Client.DeviceId, Client.DeviceSecret));
            var plaintext = System.Text.Encoding.UTF8.GetBytes(json);
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.Gestao360File)!);
            File.WriteAllBytes(AppPaths.Gestao360File, _protector.Protect(plaintext));
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
        catch (IOException)
        {
            // Sem gravar: a sessão dura até fechar a app.
        }
    }
}
