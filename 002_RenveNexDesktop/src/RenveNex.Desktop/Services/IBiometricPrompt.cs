namespace RenveNex.Desktop.Services;

/// <summary>O pedido da impressão digital que o <see cref="TouchIdUnlock"/> usa.</summary>
internal interface IBiometricPrompt
{
    BiometricProbe Probe();

    Task<BiometricApproval?> AuthenticateAsync(string reason, bool allowPasscode);
}
