using System.Buffers.Binary;
using System.Security.Cryptography;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services.MacOS;
using static RenveNex.Desktop.Services.MacOS.Security;

namespace RenveNex.Desktop.Services;

/// <param name="IsAvailable">Se o utilizador pode ligar o Touch ID agora.</param>
/// <param name="Message">O que mostrar: o aviso quando falta alguma coisa, ou a explicação de quando está disponível.</param>
public sealed record TouchIdAvailability(bool IsAvailable, string Message);

/// <summary>Falha ao refazer o registo do Touch ID; a mensagem é a de <see cref="TouchIdUnlock.Describe"/>.</summary>
public sealed class TouchIdRewrapException : Exception
{
    public TouchIdRewrapException(Exception inner)
        : base(TouchIdUnlock.Describe(inner), inner)
    {
    }
}

/// <summary>
/// Desbloqueio do cofre com a impressão digital. A chave mestra é cifrada com uma chave do Secure Enclave; o registo fica num ficheiro ao lado do cofre, protegido também pela chave da máquina.
/// </summary>
public sealed class TouchIdUnlock
{
    /// <summary>Nome do ficheiro do registo, ao lado do cofre.</summary>
    public const string FileName = "touchid.bin";

    /// <summary>Motivo apresentado na confirmação de ativação.</summary>
    internal const string EnrolReason = "activar o desbloqueio com Touch ID";

    /// <summary>Mensagem quando o Touch ID está disponível.</summary>
    public const string AvailableHint = "Abre o cofre com a impressão digital nesta máquina. A palavra-passe mestra continua a funcionar.";
    /// <summary>Motivo mostrado na confirmação de abertura do cofre.</summary>
    internal const string UnlockReason = "desbloquear o cofre";
    /// <summary>Mensagem quando a chave do Touch ID deixou de existir na máquina.</summary>
    public const string KeyGoneMessage = "A chave do Touch ID desapareceu. Entre com a palavra-passe e volte a activar o Touch ID nas Definições.";
    /// <summary>Mensagem depois de o macOS invalidar as impressões digitais registadas.</summary>
    public const string FingerprintsChangedMessage = "As impressões digitais do Touch ID mudaram desde que foi activado. Entre com a palavra-passe e volte a activar o Touch ID nas Definições.";
    /// <summary>Mensagem quando o registo local já não pode ser interpretado.</summary>
    public const string DamagedMessage = "O registo do Touch ID está danificado.";
    /// <summary>Versão do formato binário. Seguem-se três secções, cada uma com um prefixo de tamanho, e a chave cifrada.</summary>
    private const byte FormatVersion = 1;
    /// <summary>Flags de acesso da chave criada no Secure Enclave.</summary>
    private readonly AccessControlFlags _keyFlags;
    private readonly IMachineProtector _protector;
    private readonly IBiometricPrompt _prompt;
    internal TouchIdUnlock(string recordPath, IMachineProtector protector, IBiometricPrompt prompt, AccessControlFlags keyFlags)
        => (RecordPath, _protector, _prompt, _keyFlags) = (recordPath, protector, prompt, keyFlags);

    /// <summary>O pedido do macOS onde existe; nos restantes sistemas, nenhum.</summary>
    public TouchIdUnlock(string recordPath, IMachineProtector protector)
        : this(recordPath, protector, OperatingSystem.IsMacOS() ? new TouchIdPrompt() : new NoBiometricPrompt(),
               AccessControlFlags.PrivateKeyUsage | AccessControlFlags.BiometryCurrentSet)
    {
    }

    /// <summary>Se o processo corre no macOS.</summary>
    public static bool IsPlatformSupported => OperatingSystem.IsMacOS();

    /// <summary>Caminho do registo protegido do Touch ID do cofre aberto.</summary>
    public string RecordPath { get; }

    /// <summary>Se o Touch ID está ativado neste cofre.</summary>
    public bool IsEnrolled => IsPlatformSupported && File.Exists(RecordPath);

    /// <summary>Diz se o Touch ID pode ser ativado agora e, se não, porquê.</summary>
    public TouchIdAvailability CheckAvailability()
    {
        if (!IsPlatformSupported)
        {
            return new(false, "O Touch ID só existe no macOS.");
        }

        try
        {
            if (!SecureEnclave.IsSupported)
            {
                return new(false, "Esta versão do macOS não deixa o CYMENEX Connect usar o Secure Enclave.");
            }

            BiometricProbe probe = _prompt.Probe();
            return probe.Available ? new(true, AvailableHint) : new(false, Explain(probe.Code, probe.HasSensor, ""));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            return new(false, "O Touch ID não está disponível: " + exception.Message);
        }
    }

    /// <summary>
    /// Ativa o desbloqueio: cria a chave no Secure Enclave, cifra a chave mestra, pede a impressão digital e prova que sabe decifrar o que acabou de cifrar antes de gravar o registo.
    /// <para>
    /// O registo fica ligado ao estado das impressões digitais neste momento; se esse estado mudar, <see cref="UnlockAsync"/> remove o registo e avisa.
    /// </para>
    /// </summary>
    public async Task EnrolAsync(byte[] masterKey)
    {
        BiometricProbe probe = _prompt.Probe();
        if (!probe.Available)
        {
            throw new InvalidOperationException(Explain(probe.Code, probe.HasSensor, ""));
        }

        (byte[] token, byte[] publicKey) = SecureEnclave.CreateKey(_keyFlags);
        byte[] wrapped = SecureEnclave.Encrypt(publicKey, masterKey);
        BiometricApproval approval = await _prompt.AuthenticateAsync(EnrolReason, allowPasscode: false)
            ?? throw new OperationCanceledException();
        byte[]? domainState;
        using (approval)
        {
            byte[] roundTrip = await Task.Run(() => SecureEnclave.Decrypt(token, wrapped, approval.Context));
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(roundTrip, masterKey))
                {
                    throw new InvalidOperationException("O Secure Enclave devolveu uma chave diferente da que guardou.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(roundTrip);
            }

            domainState = approval.DomainState ?? probe.DomainState;
        }

        Write(new(domainState ?? [], token, publicKey, wrapped));
    }

    /// <summary>
    /// Abre o cofre. <c>null</c> = o utilizador cancelou a impressão digital, ficando com a opção de usar a palavra-passe; uma chave que já não está lá ou um registo danificado lança uma exceção com a mensagem a mostrar.
    /// </summary>
    public async Task<byte[]?> UnlockAsync()
    {
        Record record = Read();
        BiometricProbe probe = _prompt.Probe();
        if (!probe.Available)
        {
            if (probe.Code == BiometricErrorCode.BiometryNotEnrolled)
            {
                Disable();
                throw new InvalidOperationException(FingerprintsChangedMessage);
            }

            throw new InvalidOperationException(Explain(probe.Code, probe.HasSensor, ""));
        }

        using BiometricApproval? approval = await _prompt.AuthenticateAsync(UnlockReason, allowPasscode: true);
        if (approval is null)
        {
            return null;
        }

        // O registo é ligado ao estado das impressões digitais no dia da ativação. Um estado
        // vazio, no registo ou no pedido, não é comparado.
        if (record.DomainState.Length > 0 &&
            approval.DomainState is { Length: > 0 } domain &&
            !record.DomainState.AsSpan().SequenceEqual(domain))
        {
            Disable();
            throw new InvalidOperationException(FingerprintsChangedMessage);
        }

        try
        {
            return await Task.Run(() => SecureEnclave.Decrypt(record.Token, record.Wrapped, approval.Context));
        }
        catch (KeychainException exception) when (IsCancellation(exception))
        {
            return null;
        }
        catch (KeychainException exception) when (exception.Domain == KeychainException.CryptoTokenKitDomain)
        {
            // A chave deixou de estar no Secure Enclave desta máquina; a palavra-passe continua a abrir o cofre.
            Disable();
            throw new InvalidOperationException(KeyGoneMessage, exception);
        }
        catch (KeychainException exception) when (exception.Domain == KeychainException.OSStatusDomain && exception.Code == KeychainStatus.InvalidParameter)
        {
            throw new InvalidOperationException(DamagedMessage, exception);
        }
    }

    /// <summary>
    /// Refaz a cifra da chave mestra sem pedir a impressão digital, com a chave pública guardada no registo (por exemplo ao mudar a palavra-passe mestra). Se algo falhar a meio, o registo anterior mantém-se.
    /// </summary>
    public void Rewrap(byte[] masterKey)
    {
        Record record = Read();
        Write(record with { Wrapped = SecureEnclave.Encrypt(record.PublicKey, masterKey) });
    }

    /// <summary>Apaga o registo e o temporário; um ficheiro que falta ou que não se consegue apagar é ignorado.</summary>
    public void Disable()
    {
        foreach (string path in (string[])[RecordPath, RecordPath + ".tmp"])
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    // --- Mensagens ---

    /// <summary>
    /// O texto a apresentar para um erro desta feature: as nossas mensagens e as do sistema tal como estão, o cancelamento como “Cancelado.”, e tudo o mais com o tipo e o código, para que um utilizador que reporte um problema dê o mais importante.
    /// </summary>
    public static string Describe(Exception exception) => exception switch
    {
        InvalidOperationException or KeychainException or VaultException => exception.Message,
        OperationCanceledException => "Cancelado.",
        _ => $"{(string.IsNullOrWhiteSpace(exception.Message) ? "Erro do Touch ID" : exception.Message)} ({exception.GetType().Name}, 0x{exception.HResult:X8})",
    };

    /// <summary>Traduz o código da enquadernação num texto legível; o resto aparece com o número e a mensagem original do sistema.</summary>
    internal static string Explain(long code, bool hasSensor, string systemMessage) => code switch
    {
        BiometricErrorCode.Busy => "O Touch ID não pode mostrar o pedido neste momento.",
        BiometricErrorCode.BiometryNotAvailable => hasSensor
            ? "O Touch ID não está disponível neste momento, por exemplo com a tampa do portátil fechada. Entre com a palavra-passe mestra."
            : "Este Mac não tem Touch ID.",
        BiometricErrorCode.BiometryNotEnrolled => "O Touch ID não está configurado nesta conta do macOS.",
        BiometricErrorCode.PasscodeNotSet => "O Touch ID não está configurado nesta conta do macOS.",
        BiometricErrorCode.BiometryLockout => "O Touch ID está bloqueado depois de demasiadas tentativas. Desbloqueie o Mac com a palavra-passe da sessão e tente de novo.",
        BiometricErrorCode.AuthenticationFailed => "A impressão digital não foi reconhecida.",
        _ => string.IsNullOrWhiteSpace(systemMessage) ? $"O Touch ID devolveu um erro ({code})." : $"O Touch ID devolveu um erro ({code}): {systemMessage}",
    };

    private static bool IsCancellation(KeychainException ex)
        => (ex.Domain == KeychainException.LocalAuthenticationDomain && ex.Code is BiometricErrorCode.UserCanceled or BiometricErrorCode.SystemCanceled or BiometricErrorCode.UserFallback or BiometricErrorCode.AppCanceled)
           || (ex.Domain == KeychainException.OSStatusDomain && ex.Code == KeychainStatus.UserCanceled);

    // --- Registo ---

    /// <summary>Lê e decifra o registo; um ficheiro que falta quer dizer que a chave desapareceu.</summary>
    private Record Read()
    {
        byte[] stored;
        try
        {
            stored = File.ReadAllBytes(RecordPath);
        }
        catch (FileNotFoundException exception)
        {
            throw new InvalidOperationException(KeyGoneMessage, exception);
        }

        byte[] plain;
        try
        {
            plain = _protector.Unprotect(stored);
        }
        catch (VaultException exception) when (exception.InnerException is KeychainException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Não foi possível ler o registo do Touch ID: " + exception.Message, exception);
        }

        try
        {
            return Parse(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Cifra e grava o registo num temporário, que depois substitui o anterior.</summary>
    private void Write(Record record)
    {
        byte[] plain = Serialize(record);
        try
        {
            byte[] protectedBytes = _protector.Protect(plain);
            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
            string temporaryPath = RecordPath + ".tmp";
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, RecordPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] Serialize(Record record)
    {
        int size = 1
            + 2 + record.DomainState.Length
            + 2 + record.Token.Length
            + 2 + record.PublicKey.Length
            + record.Wrapped.Length;
        byte[] blob = new byte[size];
        blob[0] = FormatVersion;
        int offset = 1;
        foreach (byte[] section in (byte[][])[record.DomainState, record.Token, record.PublicKey])
        {
            BinaryPrimitives.WriteUInt16BigEndian(blob.AsSpan(offset), checked((ushort)section.Length));
            section.CopyTo(blob, offset + 2);
            offset += 2 + section.Length;
        }

        record.Wrapped.CopyTo(blob, offset);
        return blob;
    }

    private static Record Parse(byte[] blob)
    {
        if (blob.Length < 1 || blob[0] != FormatVersion)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        int offset = 1;
        byte[][] sections = new byte[3][];
        for (int index = 0; index < sections.Length; index++)
        {
            if (offset + 2 > blob.Length)
            {
                throw new InvalidOperationException(DamagedMessage);
            }

            int length = BinaryPrimitives.ReadUInt16BigEndian(blob.AsSpan(offset));
            if (offset + 2 + length > blob.Length)
            {
                throw new InvalidOperationException(DamagedMessage);
            }

            sections[index] = blob.AsSpan(offset + 2, length).ToArray();
            offset += 2 + length;
        }

        if (sections[1].Length == 0 || sections[2].Length == 0 || offset >= blob.Length)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        return new Record(sections[0], sections[1], sections[2], blob.AsSpan(offset).ToArray());
    }

    /// <summary>Conteúdo do registo: estado das impressões digitais, token e chave pública da chave do Secure Enclave, e a chave mestra cifrada.</summary>
    private sealed record Record(byte[] DomainState, byte[] Token, byte[] PublicKey, byte[] Wrapped);

    /// <summary>Códigos LAError do <c>LocalAuthentication.framework</c> usados por esta feature.</summary>
    private static class BiometricErrorCode
    {
        public const long AuthenticationFailed = -1L, UserCanceled = -2L, UserFallback = -3L, SystemCanceled = -4L;
        public const long PasscodeNotSet = -5L, BiometryNotAvailable = -6L, BiometryNotEnrolled = -7L, BiometryLockout = -8L;
        public const long AppCanceled = -9L, Busy = -1004L;
    }

    /// <summary>Códigos OSStatus da Security.framework.</summary>
    private static class KeychainStatus
    {
        public const long UserCanceled = -128L;
        public const long InvalidParameter = -50L;
    }
}

internal sealed record BiometricProbe(bool Available, long Code, bool HasSensor, byte[]? DomainState);

internal sealed class BiometricApproval : IDisposable
{
    private Action? _release;

    public BiometricApproval(nint context, byte[]? domainState, Action? release = null)
    {
        _release = release;
        Context = context;
        DomainState = domainState;
    }

    public nint Context { get; }

    public byte[]? DomainState { get; }

    public void Dispose() => _release?.Invoke();
}
