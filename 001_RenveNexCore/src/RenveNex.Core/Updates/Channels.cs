using System.Runtime.InteropServices;

namespace RenveNex.Core.Updates;

/// <summary>
/// Estes nomes entram no <c>latest.json</c>. Trocar um deles renomeia o canal que o Connect
/// já instalado consulta, e a atualização automática para em silêncio em versões antigas.
/// Os arquivos de um canal ficam acessíveis pelo prefixo, logo o publicado não se retira,
/// corrige-se com uma versão nova.
/// </summary>
public static class Channels
{
    public const string Stable = "estavel";
    public const string Test = "teste";

    public static readonly IReadOnlyList<string> All = [Stable, Test];

    /// <summary>
    /// Null returns false instead of throwing. The match is ordinal and case-sensitive, so
    /// "Estavel" or "estavel " is not a channel.
    /// </summary>
    public static bool IsValid(string channel) => channel is not null && All.Contains(channel);
}

/// <summary>
/// Plataforma do pacote instalador. Mesma regra de nomes do <see cref="Channels"/>; a
/// extensão diz que tipo de instalador a plataforma recebe, <c>.msi</c> no Windows e
/// <c>.pkg</c> no Mac.
/// </summary>
public static class Platforms
{
    public const string WindowsX64 = "windows-x64";

    /// <summary>Apple Silicon (M-series).</summary>
    public const string MacArm64 = "macos-arm64";

    /// <summary>Intel.</summary>
    public const string MacX64 = "macos-x64";

    public static readonly IReadOnlyList<string> All = [WindowsX64, MacArm64, MacX64];

    /// <summary>
    /// Same rule as Channels.IsValid: an exact, case-sensitive match, with null giving false.
    /// </summary>
    public static bool IsValid(string platform) => platform is not null && All.Contains(platform);

    /// <summary>
    /// Extensão do instalador de <paramref name="platform"/>, ou <c>null</c> para um
    /// desconhecido.
    /// </summary>
    public static string? InstallerExtension(string platform) => platform switch
    {
        WindowsX64 => ".msi",
        MacArm64 or MacX64 => ".pkg",
        _ => null,
    };

    /// <summary>
    /// A plataforma do <i>processo</i> que o consulta. O Windows 64 bits é o único alvo de
    /// Windows. <c>null</c> onde o produto não roda.
    /// </summary>
    public static string? Current
    {
        get
        {
            // This checks the process architecture, not the machine's. An x64 build running under
            // emulation on Apple Silicon reports macos-x64, so the result follows the running
            // binary rather than the hardware.
            if (OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64)
                return WindowsX64;
            if (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                return MacArm64;
            if (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.X64)
                return MacX64;

            // 32-bit or Arm64 Windows processes, and every other OS, end up here.
            return null;
        }
    }
}
