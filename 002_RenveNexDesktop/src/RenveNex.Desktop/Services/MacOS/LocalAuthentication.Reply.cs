/*
 * Asks the LAContext whether its biometric policy can be evaluated, inside an ObjectiveC.Push/Pop
 * pair, and builds the native reply block that completes an authentication task. NewReplyBlock
 * allocates a GCHandle for the TaskCompletionSource and stores its pointer as the block context,
 * with OnReply as the invoke pointer. ReplyBlock.Context reads that pointer back from a block.
 */
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Services.MacOS;

internal sealed partial class LAContext
{
    /// <summary><c>canEvaluatePolicy:error:</c>; o código é o do erro devolvido, ou zero.</summary>
    public (bool Ok, long Code) CanEvaluate()
    {
        nint pool = ObjectiveC.Push();
        try
        {
            bool ok = ObjectiveC.SendByte(Handle, ObjectiveC.Selector("canEvaluatePolicy:error:"), PolicyBiometrics, out nint error) != 0;
            // The code message is sent only when an error object came back. Otherwise the code is
            // 0.
            return (ok, error == nint.Zero ? 0 : ObjectiveC.SendInteger(error, ObjectiveC.Selector("code")));
        }
        finally { ObjectiveC.Pop(pool); }
    }

    /// <summary>O bloco de resposta que chama <see cref="OnReply"/> e completa <paramref name="source"/>.</summary>
    private static unsafe nint NewReplyBlock(TaskCompletionSource<LAResult> source)
        => ReplyBlock.Create((nint)(delegate* unmanaged<nint, byte, nint, void>)&OnReply,
                             GCHandle.ToIntPtr(GCHandle.Alloc(source)));
}

internal static partial class ReplyBlock
{
    public static unsafe nint Create(nint invoke, nint context)
    {
        // Zeroed native memory, so fields not set below stay zero.
        var block = (Literal*)NativeMemory.AllocZeroed((nuint)sizeof(Literal));
        block->Isa = StackBlockClass;
        block->Flags = HasSignature;
        block->Invoke = invoke;
        block->Descriptor = Descriptor;
        // For blocks made by NewReplyBlock, this holds the GCHandle pointer of the
        // TaskCompletionSource.
        block->Context = context;
        return (nint)block;
    }

    /// <summary>
    /// Returns the context pointer that Create stored in the block.
    /// </summary>
    public static unsafe nint Context(nint block) => ((Literal*)block)->Context;
}
