/*
 * Failure categories for reading an export, from wrong format to corrupted data.
 */
namespace RenveNex.Core.Import;

public enum PrilaFenExportFailure
{
    NotAnExport,
    UnsupportedVersion,
    WrongPassword,
    Corrupted
}
