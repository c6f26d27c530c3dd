/*
 * Defines a queue line as a label paired with a status text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Being a record, lines with equal label and status compare equal.
/// </summary>
public sealed record QueueLine(string Label, string Status);
