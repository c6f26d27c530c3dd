using System;
using System.IO;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Turns a saved connection into the arguments SSH.NET expects. Nothing here knows about the
/// user interface, so the logic can be tested on its own.
/// </summary>
public static class SftpLogin
{
    /// <summary>
    /// Password or key passphrase, routed through the app's protected-string handling. The
    /// decrypted password bytes are added to <paramref name="revealed"/> so the caller can zero
    /// them once the connection has opened.
    /// </summary>
    public static ConnectionInfo Build(
        Connection connection,
        ProtectedSecret? password,
        List<byte[]> revealed)
    {
        var port = connection.Port <= 0 ? 22 : connection.Port;
        var username = string.IsNullOrWhiteSpace(connection.Username)
            ? Environment.UserName
            : connection.Username;
        var keyPath = ExpandHome(connection.Ssh.PrivateKeyPath);

        AuthenticationMethod method;
        if (connection.Ssh.AuthMethod == SshAuthMethod.PrivateKey
            && File.Exists(keyPath))
        {
            var keyFile = LoadPrivateKey(keyPath,
                connection.Ssh.KeyPassphrase);
            method = new PrivateKeyAuthenticationMethod(username, keyFile);
        }
        else
        {
            var secret = password?.RevealUtf8() ?? [];
            revealed.Add(secret);
            method = new PasswordAuthenticationMethod(username, secret);
        }

        return new ConnectionInfo(connection.Host, port, username, method)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// SSH.NET's key reader takes the passphrase as a string, so it only exists transiently
    /// while the key file is read.
    /// </summary>
    private static PrivateKeyFile LoadPrivateKey(string path, ProtectedSecret? passphrase)
    {
        if (passphrase is null)
        {
            return new PrivateKeyFile(path);
        }
        return passphrase.UseChars(characters =>
        {
            PrivateKeyFile? keyFile = null;
            TransientString.Use(characters, secret => keyFile = new PrivateKeyFile(path, secret));
            return keyFile!;
        });
    }

    public static string ExpandHome(string path)
    {
        if (!path.StartsWith("~/", StringComparison.Ordinal))
        {
            return path;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            path[2..]);
    }

    /// <summary>
    /// Messages from SSH.NET are awkward to act on directly, so common cases are
    /// translated. Anything not recognised is passed on to the session's own description.
    /// </summary>
    public static string Describe(Exception exception)
    {
        var message = exception.Message ?? "";
        if (message.Contains("encrypted but passphrase is empty", StringComparison.OrdinalIgnoreCase))
        {
            return "A chave privada está cifrada. Preencha a frase-passe da chave na ligação.";
        }
        if (message.Contains("random check bytes", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Invalid passphrase", StringComparison.OrdinalIgnoreCase))
        {
            return "Não foi possível decifrar a chave privada. Confirme a frase-passe; "
                + "se estiver correcta, a chave pode usar uma cifra que este cliente não suporta.";
        }
        if (message.Contains("Host key could not be verified", StringComparison.OrdinalIgnoreCase))
        {
            return "A chave do servidor não foi aceite. Se mudou, confirme com quem administra "
                + "o servidor antes de confiar na nova.";
        }
        if (exception is SshAuthenticationException)
        {
            return "Autenticação recusada. Verifique o utilizador e, conforme o método, a palavra-passe "
                + "ou se a chave pública está autorizada no servidor.";
        }
        return SftpSession.Describe(exception);
    }

    /// <summary>
    /// A host key that has not been seen before is accepted and remembered, so the first
    /// connection does not fail. A different key for a known host is refused.
    /// </summary>
    public static Func<string, bool> TrustOnFirstUse(KnownHosts knownHosts, string host)
    {
        return fingerprint =>
        {
            switch (knownHosts.Evaluate(host, fingerprint))
            {
                case KnownHostDecision.Known:
                    return true;
                case KnownHostDecision.Unknown:
                    knownHosts.Trust(host, fingerprint);
                    return true;
                default:
                    return false;
            }
        };
    }
}
