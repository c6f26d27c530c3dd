using System;
using System.Collections.Generic;

namespace RenveNex.Desktop.Connections.Telnet;

/// <summary>
/// the option parts of RFC 854.
///
/// This bit is deliberately pure — no socket, no thread, no renderer — so that what it
/// decides is testable: what goes back to the wire, what is data, and how the negotiation
/// ends.
///
/// <para>What we do, for a client that has nothing to say and wants to see what the
/// server says: the server's echo is accepted, and go-ahead suppression is accepted in
/// both directions; terminal type is answered when asked, with the type the operator set;
/// window size is answered when asked, and reported whenever it changes afterwards,
/// because a connection opened while the terminal was still its default shape has to
/// learn the real one; everything else is refused — a WILL with a DON'T, a DO with a
/// WON'T — which is the refusal RFC 1143 asks for.</para>
/// </summary>
public sealed class TelnetNegotiator
{
    private const byte Iac  = 255;
    private const byte Dont = 254;
    private const byte Do   = 253;
    private const byte Wont = 252;
    private const byte Will = 251;
    private const byte SubBegin = 250;
    private const byte SubEnd   = 240;

    private const byte OptionEcho            = 1;
    private const byte OptionSuppressGoAhead = 3;
    private const byte OptionTerminalType    = 24;
    private const byte OptionWindowSize      = 31;

    private enum State
    {
        Data,
        Command,        // an IAC; the next byte decides
        Option,         // a WILL/WONT/DO/DONT; the next byte is the option
        Subnegotiation, // IAC SB ... IAC SE
        SubnegotiationIac, // seen IAC inside a subnegotiation
    }

    private State _state = State.Data;
    private byte _command;
    private readonly List<byte> _data = new();
    private readonly List<byte> _reply = new();
    private readonly List<byte> _subnegotiation = new();

    /// <param name="terminalType">the answer to a TERMINAL-TYPE request.</param>
    public TelnetNegotiator(string terminalType)
    {
        TerminalType = terminalType.Length > 0 ? terminalType : "xterm-256color";
    }

    /// <summary>what is answered when the server asks; an empty setting falls back to xterm-256color.</summary>
    public string TerminalType { get; }

    /// <summary>was window size agreed, and so is it sendable.</summary>
    public bool WindowSizeAgreed { get; private set; }

    /// <summary>The last width that was agreed to be sent, defaulting to an 80-column, 24-row window.</summary>
    public int Columns { get; private set; } = 80;

    /// <summary>The last height that was agreed to be sent, defaulting to an 80-column, 24-row window.</summary>
    public int Rows { get; private set; } = 24;

    /// <summary>
    /// Parses bytes that came off the socket.
    /// </summary>
    /// <param name="incoming">the bytes, in the order they arrived.</param>
    /// <returns>the bytes that are the remote end's — to be decoded and rendered — and the bytes this end sends back.</returns>
    public (byte[] Data, byte[] Reply) Consume(ReadOnlySpan<byte> incoming)
    {
        _data.Clear();
        _reply.Clear();

        foreach (byte b in incoming) Step(b);

        return (_data.ToArray(), _reply.ToArray());
    }

    /// <summary>
    /// A message in answer to the operator resizing the terminal; empty until the server has
    /// asked for the size or has agreed to be told. The size is remembered either way, so the
    /// answer given when the server asks uses the shape the terminal is in now.
    /// <para>
    /// Dropping the report left the server wrapping at 80 columns on a terminal that is much
    /// wider.
    /// </para>
    /// </summary>
    public byte[] Resize(int columns, int rows)
    {
        Columns = Math.Max(columns, 1);
        Rows    = Math.Max(rows, 1);
        if (!WindowSizeAgreed) return Array.Empty<byte>();
        return WindowSizeMessage();
    }

    private void Step(byte b)
    {
        switch (_state)
        {
            case State.Data:
                if (b == Iac) _state = State.Command;
                else _data.Add(b);
                break;

            case State.Command:
                switch (b)
                {
                    case Iac:         // doubled; a single IAC in the data.
                        _data.Add(Iac);
                        _state = State.Data;
                        break;
                    case Will: case Wont: case Do: case Dont:
                        _command = b;
                        _state = State.Option;
                        break;
                    case SubBegin:
                        _subnegotiation.Clear();
                        _state = State.Subnegotiation;
                        break;
                    default:
                        // NOP, GA, AYT and the other single-byte commands carry nothing we render.
                        _state = State.Data;
                        break;
                }
                break;

            case State.Option:
                Answer(_command, b);
                _state = State.Data;
                break;

            case State.Subnegotiation:
                if (b == Iac) _state = State.SubnegotiationIac;
                else _subnegotiation.Add(b);
                break;

            case State.SubnegotiationIac:
                if (b == SubEnd)
                {
                    FinishSubnegotiation();
                    _state = State.Data;
                }
                else
                {
                    // IAC IAC inside a subnegotiation is a doubled 255, which is data.
                    _subnegotiation.Add(b);
                    _state = State.Subnegotiation;
                }
                break;
        }
    }

    private void Answer(byte command, byte option)
    {
        switch (command)
        {
            case Do:
                // These are the options we are actually willing to turn on when the server asks us to.
                // Everything else is a WON'T, which is the refusal RFC 1143 asks for.
                if (option == OptionSuppressGoAhead || option == OptionTerminalType
                    || option == OptionWindowSize)
                {
                    _reply.AddRange(new[] { Iac, Will, option });
                    if (option == OptionWindowSize)
                    {
                        WindowSizeAgreed = true;
                        _reply.AddRange(WindowSizeMessage());
                    }
                }
                else
                {
                    _reply.AddRange(new[] { Iac, Wont, option });
                }
                break;

            case Dont:
                _reply.AddRange(new[] { Iac, Wont, option });
                break;

            case Will:
                if (option == OptionEcho || option == OptionSuppressGoAhead)
                    _reply.AddRange(new[] { Iac, Do, option });
                else
                    _reply.AddRange(new[] { Iac, Dont, option });
                break;

            case Wont:
                _reply.AddRange(new[] { Iac, Dont, option });
                break;
        }
    }

    private void FinishSubnegotiation()
    {
        // "send the terminal type" — a sub-option of 1.
        if (_subnegotiation.Count >= 2 && _subnegotiation[0] == OptionTerminalType
            && _subnegotiation[1] == 1)
        {
            _reply.AddRange(new[] { Iac, SubBegin, OptionTerminalType, /* IS */ (byte)0 });
            foreach (char c in TerminalType) _reply.Add((byte)c);
            _reply.AddRange(new[] { Iac, SubEnd });
        }

        _subnegotiation.Clear();
    }

    private byte[] WindowSizeMessage()
    {
        // NAWS is two bytes per dimension and a doubled 255 is a 255 in the data; a size that
        // did not double it would corrupt the rest of what the server reads.
        static void AddEscaped(List<byte> into, byte value)
        {
            into.Add(value);
            if (value == Iac) into.Add(Iac);
        }

        var message = new List<byte> { Iac, SubBegin, OptionWindowSize };
        AddEscaped(message, (byte)(Columns >> 8));
        AddEscaped(message, (byte)(Columns & 0xFF));
        AddEscaped(message, (byte)(Rows >> 8));
        AddEscaped(message, (byte)(Rows & 0xFF));
        message.AddRange(new[] { Iac, SubEnd });
        return message.ToArray();
    }
}
