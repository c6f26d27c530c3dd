/*
 * Unit tests for TelnetNegotiator's byte handling. Consume splits incoming bytes into plain data
 * and a reply of negotiation bytes, Resize produces window-size subnegotiations, and TerminalType
 * reports the name sent when the server asks.
 */
using RenveNex.Desktop.Connections.Telnet;

namespace RenveNex.Tests.Telnet;

public class TelnetNegotiatorTests
{
    /// <summary>
    /// Telnet command bytes. The option numbers are written inline in the tests.
    /// </summary>
    const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251, Sb = 250, Se = 240;

    [Fact]
    public void Echo_and_go_ahead_are_accepted_and_everything_else_refused()
    {
        var negotiator = new TelnetNegotiator("vt100");
        // From the expected reply, WILL for options 1 and 3 gets DO and other WILLs get DONT. DO 3
        // and DO 24 get WILL, and DO 39 gets WONT. The refusals DONT 1 and WONT 1 are acknowledged
        // with WONT 1 and DONT 1.
        var (data, reply) = negotiator.Consume([Iac, Will, 1, Iac, Will, 3, Iac, Will, 5, Iac, Do, 3, Iac, Do, 24, Iac, Do, 39, Iac, Dont, 1, Iac, Wont, 1]);
        Assert.Empty(data);
        Assert.Equal(new byte[] { Iac, Do, 1, Iac, Do, 3, Iac, Dont, 5, Iac, Will, 3, Iac, Will, 24, Iac, Wont, 39, Iac, Wont, 1, Iac, Dont, 1 }, reply);
    }

    [Fact]
    public void The_terminal_type_is_answered_even_across_reads_and_an_empty_setting_is_xterm()
    {
        var negotiator = new TelnetNegotiator("vt220");
        // A subnegotiation cut off after its option byte gives no reply yet. The rest arrives in
        // the next read and completes it.
        Assert.Empty(negotiator.Consume([Iac, Sb, 24]).Reply);
        var (data, reply) = negotiator.Consume([1, Iac, Se, (byte)'o', (byte)'k']);
        Assert.Equal("ok"u8.ToArray(), data);
        // The reply is IAC SB 24, then 0 (IS), the type name and IAC SE.
        Assert.Equal([Iac, Sb, 24, 0, .. "vt220"u8.ToArray(), Iac, Se], reply);
        Assert.Equal("xterm-256color", new TelnetNegotiator("").TerminalType);
    }

    [Fact]
    public void The_window_size_goes_once_agreed_and_again_on_every_resize_with_255_doubled()
    {
        var negotiator = new TelnetNegotiator("xterm");
        // Before the server has sent DO 31, Resize sends nothing. The size is kept and goes out
        // with WILL 31 once DO arrives.
        Assert.Empty(negotiator.Resize(120, 40));
        var reply = negotiator.Consume([Iac, Do, 31]).Reply;
        Assert.Equal(new byte[] { Iac, Will, 31, Iac, Sb, 31, 0, 120, 0, 40, Iac, Se }, reply);
        // Sizes are 16-bit big-endian. So 255 becomes 0,255 with the 255 doubled as an escaped
        // IAC, and 256 becomes 1,0.
        Assert.Equal(new byte[] { Iac, Sb, 31, 0, 255, 255, 1, 0, Iac, Se }, negotiator.Resize(255, 256));
    }

    [Fact]
    public void A_doubled_iac_is_one_255_in_the_data_and_single_commands_vanish()
    {
        // Byte 241 after IAC is a single-byte command. It is dropped and gets no reply.
        var (data, reply) = new TelnetNegotiator("xterm").Consume([(byte)'a', Iac, Iac, (byte)'b', Iac, 241, (byte)'c']);
        Assert.Equal(new byte[] { (byte)'a', 255, (byte)'b', (byte)'c' }, data);
        Assert.Empty(reply);
    }
}
