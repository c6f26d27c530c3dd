using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using RenveNex.Core.Model;

namespace RenveNex.Desktop.Connections.Telnet;

/// <summary>a telnet session, one per tab, drawn by <see cref="TerminalControl"/>. What the server
/// sends goes through <see cref="TelnetNegotiator"/> first and the output is decoded as UTF‑8;
/// what is typed is encoded and, when the box is ticked, sends CRLF instead of CR.</summary>
public partial class TelnetTab : UserControl, IConnectionTab, ITerminalSession
{
    /// <summary>the connection this tab shows.</summary>
    private readonly Connection _connection;

    /// <summary>the telnet negotiation parser for this connection.</summary>
    private readonly TelnetNegotiator _negotiator;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _reading;

    /// <summary>decodes the remote end's bytes, carrying a UTF‑8 sequence that spans two
    /// reads over to the next instead of turning both halves into replacement characters.</summary>
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

    public TelnetTab(Connection connection)
    {
        InitializeComponent();
        _connection = connection;
        _negotiator = new TelnetNegotiator(connection.Telnet.TerminalType);

        Terminal.DataEntered += OnDataEntered;
        // Once connected, every change of the terminal's size is passed on to the server.
        Terminal.GridChanged += OnGridChanged;

        Loaded += (_, _) => { if (!_started) { _started = true; ConnectAsync(); } };
    }

    /// <summary>raised whenever this tab's state changes; the tool window keeps a
    /// count of what is live for the "sessions running" prompt on close.</summary>
    public event Action<TabStatus>? StatusChanged;

    /// <summary>ask the tool window to close this tab.</summary>
    public event Action? CloseRequested;

    /// <summary>the server closed the session.</summary>
    public event Action? Ended;

    private bool _started;

    /// <summary>this tab's caption.</summary>
    public string Title => _connection.Name;

    public string Protocol => "Telnet";

    /// <summary>what is happening with it.</summary>
    public TabStatus Status { get; private set; } = new(TabState.Connecting, "A ligar");

    private void SetStatus(TabState state, string message)
    {
        Status = new TabStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    private async Task ConnectAsync()
    {
        int port = _connection.Port <= 0 ? 23 : _connection.Port;

        try
        {
            (int columns, int rows) = Terminal.CharacterGrid();
            _negotiator.Resize(columns, rows);

            _client = new TcpClient();
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _client.ConnectAsync(_connection.Host, port, timeout.Token);
            _stream = _client.GetStream();

            StartReading();

            Terminal.AppendOutput($"Ligado a {_connection.Host}:{port}.\r\n");
            SetStatus(TabState.Connected, $"Ligado a {_connection.Host}:{port}");
        }
        catch (OperationCanceledException)
        {
            ShowBanner($"{_connection.Host}:{port} não respondeu dentro de 20 segundos.");
        }
        catch (SocketException exception)
        {
            // The reason a socket gave is a number; the operator is told what it means.
            ShowBanner("Falha na ligação: " + Describe(exception));
        }
        catch (Exception ex)
        {
            ShowBanner("Falha na ligação: " + ex.Message);
        }
    }

    private static string Describe(SocketException exception)
    {
        return exception.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => "o servidor recusou a ligação — o serviço Telnet pode estar desligado.",
            SocketError.HostNotFound => "o nome não foi encontrado.",
            SocketError.TimedOut => "o servidor não respondeu.",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable => "a máquina não está acessível a partir daqui.",
            _ => exception.Message,
        };
    }

    private void StartReading()
    {
        _reading = new CancellationTokenSource();
        var token = _reading.Token;

        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            while (!token.IsCancellationRequested && _stream is not null)
            {
                try
                {
                    int read = await _stream.ReadAsync(buffer, token);
                    if (read <= 0)
                    {
                        Dispatcher.UIThread.Post(OnRemoteClosed);
                        break;
                    }

                    (byte[] output, byte[] reply) = _negotiator.Consume(buffer.AsSpan(0, read));

                    if (reply.Length > 0)
                    {
                        await _stream.WriteAsync(reply, token);
                        await _stream.FlushAsync(token);
                    }

                    if (output.Length > 0)
                    {
                        // The decoder carries a character that a read ended in the middle of
                        // over to the next, so a multi-byte accent cannot be turned into a
                        // replacement character by being decoded twice on its own.
                        char[] characters = new char[_decoder.GetCharCount(output, 0, output.Length, flush: false)];
                        int written = _decoder.GetChars(output, 0, output.Length, characters, 0, flush: false);
                        if (written > 0) Terminal.AppendOutput(new string(characters, 0, written));
                    }
                }
                catch (Exception)
                {
                    Dispatcher.UIThread.Post(OnRemoteClosed);
                    break;
                }
            }
        }, token);
    }

    private void OnDataEntered(string data)
    {
        if (_stream is null) return;

        string text = _connection.Telnet.SendCrLf ? data.Replace("\r", "\r\n") : data;

        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }
        catch (Exception) { /* the socket is gone; the reader will say so */ }
    }

    private void OnGridChanged(int columns, int rows)
    {
        if (columns <= 0 || rows <= 0 || _stream is null) return;
        try
        {
            byte[] message = _negotiator.Resize(columns, rows);
            if (message.Length > 0) { _stream.Write(message, 0, message.Length); _stream.Flush(); }
        }
        catch (Exception) { /* the window size is sent once agreed to; a closed socket ends the session */ }
    }

    private void OnRemoteClosed()
    {
        if (Status.State != TabState.Connected) return;
        Close();
        Ended?.Invoke();
    }

    private void ShowBanner(string message)
    {
        Banner.IsVisible = true;
        BannerText.Text = message;
        SetStatus(TabState.Failed, message);
    }

    // ------------------------------------------------------ terminal (ITerminalSession)

    /// <summary>reads all the terminal's text.</summary>
    public string ReadTerminalText() => Terminal.SnapshotText();

    /// <summary>types <paramref name="text"/> into the terminal as keystrokes.</summary>
    public void Type(string text) => Terminal.Type(text);

    /// <inheritdoc />
    public void Close()
    {
        _reading?.Cancel();
        try { _stream?.Dispose(); _client?.Dispose(); } catch (Exception) { }
        SetStatus(TabState.Closed, "Fechado");
        CloseRequested?.Invoke();
    }
}
