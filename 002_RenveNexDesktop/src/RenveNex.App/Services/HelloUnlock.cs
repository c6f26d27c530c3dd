using System.IO;
using System.Security.Cryptography;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;

namespace RenveNex.App.Services;

/// <summary>
/// Alternativa ao FIDO2: destravar o cofre com o <b>Windows Hello</b>, sem chave de
/// hardware.
///
/// <para>Por baixo é uma chave guardada pelo <c>KeyCredentialManager</c>. O Windows
/// não entrega a chave privada, mas assina com ela o nosso desafio. Dessa assinatura
/// deriva-se (HKDF) a chave que embrulha a chave mestra, por isso a mesma chave e o
/// mesmo desafio têm de dar sempre a mesma assinatura.</para>
/// </summary>
public static class HelloUnlock
{
    private const string CredentialName = "RENVENEX";
    private static readonly byte[] WrapAad = "RENVENEX-HELLO-v1"u8.ToArray();

    private const byte FormatVersion = 1;

    /// <summary>
    /// Texto mostrado quando o Windows corre numa sessão remota: o <c>KeyCredentialManager</c>
    /// deixa de ver o agente de Hello da máquina onde a aplicação está.
    /// </summary>
    public const string RemoteSessionMessage =
        "O Windows Hello não está disponível numa sessão de ambiente de trabalho remoto. " +
        "Entre com a palavra-passe mestra, ou use o Hello na própria máquina.";

    private const int RemoteSessionMetric = 0x1000; // SM_REMOTESESSION

    /// <summary>
    /// Existe um registo do Windows Hello para desencriptar neste computador.
    /// </summary>
    public static bool IsEnrolled => File.Exists(AppPaths.HelloFile);

    /// <summary>Sessão remota (RDP), em que o Hello deste computador não está disponível.</summary>
    public static bool IsRemoteSession
    {
        get
        {
            try
            {
                return GetSystemMetrics(RemoteSessionMetric) != 0;
            }
            catch (Exception)
            {
                // Sem user32.dll: assume sessão local.
                return false;
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static async Task<bool> IsSupportedAsync()
    {
        // A remote session reports unsupported without asking KeyCredentialManager.
        if (IsRemoteSession)
            return false;
        try
        {
            return await KeyCredentialManager.IsSupportedAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Apaga o registo do Hello desta máquina e, em segundo plano, a chave de plataforma.
    /// </summary>
    public static void Disable()
    {
        try { File.Delete(AppPaths.HelloFile); }
        catch (IOException) { }
        // Fire-and-forget: uma falha ao apagar a chave é ignorada.
        _ = Task.Run(async () =>
        {
            try { await KeyCredentialManager.DeleteAsync(CredentialName); } catch (Exception) { }
        });
    }

    /// <summary>
    /// Cria (ou substitui) a chave desta máquina, pede assinatura e guarda o embrulho
    /// selado pelo protetor da máquina. O prompt pede o PIN do Windows Hello.
    /// </summary>
    public static async Task EnrolAsync(byte[] masterKey, IMachineProtector protector)
    {
        ForegroundPrompt.PrepareForCredentialPrompt();
        var result = await KeyCredentialManager.RequestCreateAsync(
            CredentialName, KeyCredentialCreationOption.ReplaceExisting);
        // ReplaceExisting makes a new key pair. Any older file becomes unusable, and the file
        // written below overwrites it.
        ThrowIfFailed(result.Status);

        // A new random challenge is made on each enrolment. It is stored beside the wrapped key
        // because unlocking must sign exactly the same bytes again.
        var challenge = RandomNumberGenerator.GetBytes(32);
        var wrapping = await DeriveWrappingKeyAsync(result.Credential, challenge);
        byte[] blob;
        try
        {
            var wrapped = AeadBox.Seal(wrapping, masterKey, WrapAad);
            // Layout is one version byte, then the 32-byte challenge, then the sealed master key.
            // A sealed part of 60 bytes gives 1 + 32 + 60 = 93 bytes.
            blob = new byte[1 + challenge.Length + wrapped.Length];
            blob[0] = FormatVersion;
            challenge.CopyTo(blob, 1);
            wrapped.CopyTo(blob, 1 + challenge.Length);
        }
        finally
        {
            // The wrapping key is cleared even when Seal throws.
            CryptographicOperations.ZeroMemory(wrapping);
        }

        var sealedBlob = protector.Protect(blob);
        // The unsealed blob holds the challenge and the wrapped key, so it is cleared once the
        // protected copy exists.
        CryptographicOperations.ZeroMemory(blob);
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.HelloFile)!);
        File.WriteAllBytes(AppPaths.HelloFile, sealedBlob);
    }

    /// <summary>
    /// Abre a chave e recupera a chave mestra. Devolve <c>null</c> se o utilizador
    /// cancelar o prompt; <see cref="InvalidOperationException"/> se a chave
    /// desapareceu (o Windows Hello da conta mudou ou foi reposto).
    /// </summary>
    public static async Task<byte[]?> UnlockAsync(IMachineProtector protector)
    {
        // This is checked before OpenAsync, so a remote session gets RemoteSessionMessage instead
        // of a platform error.
        if (IsRemoteSession)
            throw new InvalidOperationException(RemoteSessionMessage);
        var opened = await KeyCredentialManager.OpenAsync(CredentialName);
        if (opened.Status == KeyCredentialStatus.UserCanceled)
            return null;
        if (opened.Status == KeyCredentialStatus.NotFound)
        {
            // Removing the file makes IsEnrolled false, so a record whose key is gone is not
            // offered again.
            Disable();
            throw new InvalidOperationException(
                "A chave do Windows Hello desapareceu. Entre com a palavra-passe e volte a activar o Hello nas Definições.");
        }
        ThrowIfFailed(opened.Status);

        var blob = protector.Unprotect(File.ReadAllBytes(AppPaths.HelloFile));
        try
        {
            // A valid blob has at least 33 bytes, the version byte plus the challenge. Anything
            // else is rejected before slicing.
            if (blob.Length < 1 + 32 || blob[0] != FormatVersion)
                throw new InvalidOperationException("O registo do Windows Hello está danificado.");
            var challenge = blob.AsSpan(1, 32).ToArray();
            var wrapped = blob.AsSpan(1 + 32).ToArray();

            byte[]? wrapping = null;
            try
            {
                wrapping = await DeriveWrappingKeyAsync(opened.Credential, challenge);
                return AeadBox.Open(wrapping, wrapped, WrapAad);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                // Wrapping stays null when signing failed, so there is nothing to clear.
                if (wrapping != null)
                    CryptographicOperations.ZeroMemory(wrapping);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(blob);
        }
    }

    private static async Task<byte[]> DeriveWrappingKeyAsync(KeyCredential credential, byte[] challenge)
    {
        // This runs before every call that may show a Hello prompt, both at enrolment and at
        // unlock.
        ForegroundPrompt.PrepareForCredentialPrompt();
        var signed = await credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(challenge));
        if (signed.Status == KeyCredentialStatus.UserCanceled)
            throw new OperationCanceledException();
        ThrowIfFailed(signed.Status);

        CryptographicBuffer.CopyToByteArray(signed.Result, out var signature);
        try
        {
            // The wrapping key depends on the signature, with the challenge as salt and WrapAad as
            // info, giving 32 bytes. If the same key signed the same challenge differently, the
            // derived key would change and AeadBox.Open would fail.
            return HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA256,
                signature, 32, challenge, WrapAad);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    private static void ThrowIfFailed(KeyCredentialStatus status)
    {
        if (status == KeyCredentialStatus.Success)
            return;
        var message = status switch
        {
            KeyCredentialStatus.UserCanceled => "Cancelado.",
            KeyCredentialStatus.NotFound => "Não existe nenhuma chave do Windows Hello para esta app.",
            KeyCredentialStatus.UserPrefersPassword => "O Windows Hello não está configurado para esta conta.",
            KeyCredentialStatus.CredentialAlreadyExists => "Já existe uma chave do Windows Hello para esta app.",
            KeyCredentialStatus.SecurityDeviceLocked => "O dispositivo de segurança está bloqueado. Tente mais tarde.",
            _ => $"O Windows Hello devolveu um erro ({status}).",
        };
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Texto do erro para o utilizador; quando não é uma das nossas mensagens, junta
    /// o tipo e o HRESULT (o Windows às vezes dá uma mensagem em branco).
    /// </summary>
    public static string Describe(Exception exception)
    {
        // The HRESULT is printed as eight hex digits, so -2147024891 shows as 0x80070005.
        var diagnostics = $"{exception.GetType().Name}, 0x{exception.HResult:X8}";

        return exception switch
        {
            // Cancelado não é avaria.
            OperationCanceledException =>
                "O Windows Hello cancelou a confirmação da chave, depois do PIN.",
            // KeyCredentialStatus = as mensagens que lá pusemos.
            InvalidOperationException ex => ex.Message,
            _ => $"{(string.IsNullOrWhiteSpace(exception.Message) ? "Erro do Windows Hello" : exception.Message)} ({diagnostics})",
        };
    }
}
