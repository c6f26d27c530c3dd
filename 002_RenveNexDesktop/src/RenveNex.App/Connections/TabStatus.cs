/*
 * Pairs a tab's state with a message in one value-equal record.
 */
namespace RenveNex.App.Connections;

public sealed record TabStatus(TabState State, string Message);
