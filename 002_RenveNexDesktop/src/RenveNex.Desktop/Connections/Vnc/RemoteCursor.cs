namespace RenveNex.Desktop.Connections.Vnc;

/// <summary>O cursor que o servidor entrega: ponto activo, dimensões e pixels.</summary>
public sealed record RemoteCursor(int HotX, int HotY, int Width, int Height, byte[] Pixels);
