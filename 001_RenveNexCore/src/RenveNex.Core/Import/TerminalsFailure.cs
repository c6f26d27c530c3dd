/*
 * Failure categories for a terminals import: missing data, wrong password, unreadable content.
 */
namespace RenveNex.Core.Import;

public enum TerminalsFailure
{
    DataNotFound,
    WrongPassword,
    Unreadable
}
