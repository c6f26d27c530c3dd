/*
 * Wraps a native LAContext object for fingerprint checks. The constructor allocates it, the
 * setters and getters message it directly, and Dispose invalidates and releases it. EvaluateAsync
 * turns the callback-style evaluatePolicy call into a task: it passes a reply block whose context
 * leads back to a TaskCompletionSource, and OnReply completes that source on whatever thread the
 * framework calls back on. DomainState reads the enrolment hash so that callers can notice when
 * fingerprints change.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>Touch ID. A biometria nunca transporta segredos: só autoriza o Secure Enclave por baixo.</summary>
[SupportedOSPlatform("macos")]
internal sealed partial class LAContext : IDisposable
{
    public const nint PolicyBiometrics = 1;
    /// <summary>
    /// These are the error codes read from the NSError in OnReply; they belong to the
    /// com.apple.LocalAuthentication domain, not to OSStatus.
    /// </summary>
    public const long AuthenticationFailed = -1, UserCancel = -2, UserFallback = -3, SystemCancel = -4,
                      PasscodeNotSet = -5, BiometryNotAvailable = -6, BiometryNotEnrolled = -7, BiometryLockout = -8,
                      AppCancel = -9, NotInteractive = -1004;
    public const long BiometryTypeNone = 0;

    private static readonly nint Framework = NativeLibrary.Load(
        "/System/Library/Frameworks/LocalAuthentication.framework/LocalAuthentication");

    /// <summary>
    /// Static initializers run in textual order, so the framework is loaded before this class
    /// lookup, which depends on the framework being present in the process.
    /// </summary>
    private static readonly nint ContextClass = Framework != nint.Zero ? ObjectiveC.Class("LAContext") : nint.Zero;

    public LAContext()
    {
        // In Objective-C, a message sent to a zero receiver returns zero, so a missing class ends
        // in the exception below rather than a crash.
        Handle = ObjectiveC.Send(ObjectiveC.Send(ContextClass, ObjectiveC.Selector("alloc")),
                                 ObjectiveC.Selector("init"));
        if (Handle == nint.Zero)
        {
            throw new InvalidOperationException("Não foi possível criar o contexto do Touch ID.");
        }
    }

    public nint Handle { get; private set; }

    public string? FallbackTitle
    {
        set
        {
            using CFObject text = CoreFoundation.String(value);
            ObjectiveC.SendVoid(Handle, ObjectiveC.Selector("setLocalizedFallbackTitle:"), text.Handle);
        }
    }

    public bool InteractionNotAllowed
    {
        // An Objective-C BOOL travels as a single byte, 1 or 0.
        set => ObjectiveC.SendVoidByte(Handle, ObjectiveC.Selector("setInteractionNotAllowed:"),
                                       (byte)(value ? 1 : 0));
    }

    public long BiometryType => ObjectiveC.SendInteger(Handle, ObjectiveC.Selector("biometryType"));

    /// <summary>Identidade do conjunto actual de impressões digitais (stateHash). Muda sempre que se acrescenta,
    /// remove ou altera uma.</summary>
    public byte[]? DomainState
    {
        get
        {
            nint pool = ObjectiveC.Push();
            try
            {
                nint data;
                // Newer systems answer evaluatedPolicyDomainState directly; otherwise the hash is
                // reached through domainState, then biometry, then stateHash, and a zero at any
                // step yields null.
                if (ObjectiveC.RespondsTo(Handle, "evaluatedPolicyDomainState"))
                {
                    data = ObjectiveC.Send(Handle, ObjectiveC.Selector("evaluatedPolicyDomainState"));
                }
                else
                {
                    nint state = ObjectiveC.Send(Handle, ObjectiveC.Selector("domainState"));
                    nint biometry = state == nint.Zero ? nint.Zero : ObjectiveC.Send(state, ObjectiveC.Selector("biometry"));
                    data = biometry == nint.Zero ? nint.Zero : ObjectiveC.Send(biometry, ObjectiveC.Selector("stateHash"));
                }
                // The bytes are copied out here, inside the Push/Pop bracket, before Pop runs in
                // finally.
                return data == nint.Zero ? null : CoreFoundation.Bytes(data);
            }
            finally { ObjectiveC.Pop(pool); }
        }
    }

    public async Task<LAResult> EvaluateAsync(string reason)
    {
        // Asynchronous continuations keep the awaiting code from running inside OnReply on the
        // framework's callback thread.
        var source = new TaskCompletionSource<LAResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        nint block = NewReplyBlock(source);
        try
        {
            using CFObject text = CoreFoundation.String(reason);
            ObjectiveC.SendEvaluate(Handle, ObjectiveC.Selector("evaluatePolicy:localizedReason:reply:"),
                                    PolicyBiometrics, text.Handle, block);
            return await source.Task;
        }
        finally
        {
            // The block is freed only after the awaited reply has been delivered, or when the send
            // itself throws.
            ReplyBlock.Free(block);
        }
    }

    /// <summary>
    /// Exceptions must not escape a method called from native code, so every failure is caught
    /// below and routed into the task.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnReply(nint block, byte success, nint error)
    {
        nint pool = ObjectiveC.Push();
        TaskCompletionSource<LAResult>? source = null;
        try
        {
            GCHandle handle = GCHandle.FromIntPtr(ReplyBlock.Context(block));
            source = (TaskCompletionSource<LAResult>)handle.Target!;
            // The GCHandle that NewReplyBlock stored in the block is freed here, once per reply,
            // which lets the source be collected.
            handle.Free();

            long code = 0;
            string message = "";
            // A zero error, as on success, leaves code 0 and an empty message.
            if (error != nint.Zero)
            {
                code = ObjectiveC.SendInteger(error, ObjectiveC.Selector("code"));
                message = CoreFoundation.Text(ObjectiveC.Send(error, ObjectiveC.Selector("localizedDescription"))) ?? "";
            }
            source.TrySetResult(new LAResult(success != 0, code, message));
        }
        catch (Exception failure)
        {
            // source is still null if the failure happened before the cast, and in that case no
            // task is completed.
            source?.TrySetException(failure);
        }
        finally
        {
            ObjectiveC.Pop(pool);
        }
    }

    public void Dispose()
    {
        // Handle is set to zero after release, so a second Dispose returns here.
        if (Handle == nint.Zero)
        {
            return;
        }
        ObjectiveC.Send(Handle, ObjectiveC.Selector("invalidate"));
        ObjectiveC.Send(Handle, ObjectiveC.Selector("release"));
        Handle = nint.Zero;
    }
}
