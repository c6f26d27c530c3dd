using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenveNex.Desktop.Services.MacOS;

/// <summary>
/// Blocos do Objective-C, que é a forma como o LocalAuthentication devolve o resultado. Constrói-se um bloco
/// de stack à mão; o descritor fica vivo durante todo o processo e cada bloco é libertado quando a chamada
/// termina.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class ReplyBlock
{
    private const int HasSignature = 1 << 30;

    private static readonly nint StackBlockClass = NativeLibrary.GetExport(
        NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteStackBlock");

    private static readonly nint Descriptor = CreateDescriptor();

    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
        public nint Signature;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Literal
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
        public nint Context;
    }

    public static unsafe void Free(nint block)
    {
        NativeMemory.Free((void*)block);
    }

    private static unsafe nint CreateDescriptor()
    {
        /* O BOOL do Objective-C é bool (B) em ARM64 e signed char (c) em x86-64. */
        string signature = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "v@?B@" : "v@?c@";
        var descriptor = (BlockDescriptor*)NativeMemory.AllocZeroed((nuint)sizeof(BlockDescriptor));
        descriptor->Size = (nuint)sizeof(Literal);
        descriptor->Signature = Marshal.StringToCoTaskMemUTF8(signature);
        return (nint)descriptor;
    }
}
