/*
 * Named failure categories, from network errors to server errors; members carry implicit values
 * counting from zero.
 */
namespace RenveNex.Core.Gestao360;

public enum Gestao360Failure
{
    Network,
    BadCredentials,
    AccountBlocked,
    TwoFactorRequired,
    SessionExpired,
    WrongPin,
    Forbidden,
    Server
}
