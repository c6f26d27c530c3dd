/*
 * Carries a success flag, a numeric code and a message together as one immutable value.
 */
namespace RenveNex.Desktop.Services.MacOS;

internal readonly record struct LAResult(bool Success, long Code, string Message);
