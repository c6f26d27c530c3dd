using RenveNex.Desktop.Services.MacOS;

namespace RenveNex.Desktop.Services;

/// <summary>The macOS biometric prompt: a <c>LocalAuthentication</c> policy evaluation.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class TouchIdPrompt : IBiometricPrompt
{
    public BiometricProbe Probe()
    {
        using var context = new LAContext();
        var (ok, code) = context.CanEvaluate();

        // DomainState is read only when evaluation is possible; otherwise the probe carries null.
        return new BiometricProbe(ok, code, context.BiometryType != LAContext.BiometryTypeNone, ok ? context.DomainState : null);
    }

    public async Task<BiometricApproval?> AuthenticateAsync(string reason, bool offerPassword)
    {
        // An empty fallback title hides the password button, so only the biometric is offered.
        var context = new LAContext { FallbackTitle = offerPassword ? "Usar a palavra-passe mestra" : "" };
        try
        {
            var result = await context.EvaluateAsync(reason);
            // Success hands the context on; every other path lets the finally dispose it.
            if (result.Success)
            {
                // Nulling context keeps the finally from disposing it; the approval's Dispose
                // callback now owns the release.
                var kept = context; context = null;
                return new BiometricApproval(kept.Handle, kept.DomainState, kept.Dispose);
            }

            // Cancelled by the app, the system or the person, or the fallback button was chosen: not an error.
            if (result.Code is LAContext.AppCancel or LAContext.SystemCancel or LAContext.UserFallback or LAContext.UserCancel)
            {
                return null;
            }

            // Everything else must name itself.
            throw new InvalidOperationException(TouchIdUnlock.Explain(result.Code, true, result.Message));
        }
        finally
        {
            context?.Dispose();
        }
    }
}

/// <summary>Outside macOS there is no biometric prompt — this is a stub, not a fallback.</summary>
internal sealed class NoBiometricPrompt : IBiometricPrompt
{
    /// <summary>
    /// Always reports no biometry and no domain state.
    /// </summary>
    public BiometricProbe Probe() => new(false, -6, false, null);

    public Task<BiometricApproval?> AuthenticateAsync(string reason, bool offerPassword) => Task.FromResult<BiometricApproval?>(null);
}
