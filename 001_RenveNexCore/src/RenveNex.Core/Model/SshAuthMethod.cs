/*
 * SSH authentication methods: password or private key, with Password as zero.
 */
namespace RenveNex.Core.Model;

public enum SshAuthMethod
{
    Password,
    PrivateKey
}
