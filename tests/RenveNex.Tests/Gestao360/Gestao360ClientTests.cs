/*
 * Exercises the Core vault client over HTTP against the test server at TestServers.Gestao360. It
 * covers login, device registration with a PIN, record search, a transport handshake and opening a
 * record's sealed password. The tests call LoginAsync first, then RegisterDeviceAsync or
 * HandshakeAsync, and pass the handshake's transport to RecordPasswordAsync. Refusals surface as
 * Gestao360Exception, whose Failure value and message are checked. Token renewal is observed by
 * counting the TokenRenewed event.
 */
using RenveNex.Core.Gestao360;

namespace RenveNex.Tests.Gestao360;

/// <summary>The Core client against the Gestão 360 stand-in that tests/servers.sh starts.</summary>
public class Gestao360ClientTests
{
    /// <summary>
    /// Each test builds its own client and disposes it through using.
    /// </summary>
    private static Gestao360Client Client() => new(TestServers.Gestao360);

    [Fact]
    public async Task Signs_in_finds_a_record_and_opens_its_sealed_password()
    {
        using var client = Client();
        var account = await client.LoginAsync(TestServers.Gestao360User, TestServers.Gestao360Password);
        await client.RegisterDeviceAsync(TestServers.Gestao360Pin);

        // Assert.Single requires exactly one record to match "servidor web".
        var record = Assert.Single(await client.SearchAsync("servidor web"));
        // The handshake returns a disposable transport, which RecordPasswordAsync needs in order
        // to open the password.
        using var transport = await client.HandshakeAsync();

        Assert.Equal(TestServers.Gestao360User, account.Username);
        Assert.True(client.HasDevice);
        Assert.Equal("Clientes / Alfa", record.Trail);
        Assert.Equal("segredo-teste1", await client.RecordPasswordAsync(transport, record.Id, TestServers.Gestao360Pin));
    }

    [Theory]
    [InlineData(TestServers.Gestao360User, "errada", Gestao360Failure.BadCredentials)]
    [InlineData("bloqueado", TestServers.Gestao360Password, Gestao360Failure.AccountBlocked)]
    [InlineData("doispassos", TestServers.Gestao360Password, Gestao360Failure.TwoFactorRequired)]
    public async Task Sign_in_refusals_map_to_their_failure(string user, string password, Gestao360Failure failure)
    {
        using var client = Client();
        // Each refused login must throw, and the Failure value tells the refusals apart.
        var error = await Assert.ThrowsAsync<Gestao360Exception>(() => client.LoginAsync(user, password));
        Assert.Equal(failure, error.Failure);
    }

    [Fact]
    public async Task A_server_that_does_not_answer_is_a_network_failure()
    {
        // Nothing answers at this address, so the client must report Network with a fixed message
        // instead of a raw socket error.
        using var client = new Gestao360Client("http://127.0.0.1:9");
        var error = await Assert.ThrowsAsync<Gestao360Exception>(() => client.LoginAsync("a", "b"));
        Assert.Equal(Gestao360Failure.Network, error.Failure);
        Assert.Equal("Não foi possível contactar o Gestão 360.", error.Message);
    }

    [Fact]
    public async Task A_wrong_pin_gives_the_servers_message()
    {
        using var client = Client();
        await client.LoginAsync(TestServers.Gestao360User, TestServers.Gestao360Password);
        using var transport = await client.HandshakeAsync();

        // Before any device is registered, a wrong PIN on record 101 maps to WrongPin and carries
        // the server's text.
        var error = await Assert.ThrowsAsync<Gestao360Exception>(() => client.RecordPasswordAsync(transport, 101, "000000"));
        Assert.Equal(Gestao360Failure.WrongPin, error.Failure);
        Assert.Equal("PIN incorrecto.", error.Message);

        // With a device bound, the wrong PIN's 401 is not taken for an expired token: it is sent once, and
        // four mistakes in a row still leave the right PIN its turn before the lock at five.
        await client.RegisterDeviceAsync(TestServers.Gestao360Pin);
        var renewed = 0;
        client.TokenRenewed += () => renewed++;
        // Four wrong attempts in a row, then the fifth call with the right PIN must succeed. The
        // renewal count must stay at zero throughout.
        for (var i = 0; i < 4; i++)
            await Assert.ThrowsAsync<Gestao360Exception>(() => client.RecordPasswordAsync(transport, 101, "000000"));
        Assert.Equal(0, renewed);
        Assert.Equal("segredo-teste1", await client.RecordPasswordAsync(transport, 101, TestServers.Gestao360Pin));
    }

    [Fact]
    public async Task An_expired_token_is_renewed_through_the_device_and_the_call_repeated()
    {
        using var client = Client();
        await client.LoginAsync("curto", TestServers.Gestao360Password);   // its tokens last one second
        await client.RegisterDeviceAsync(TestServers.Gestao360Pin);
        var first = client.Token;
        var renewed = 0;
        client.TokenRenewed += () => renewed++;

        // 1500 ms outlasts the one-second token, so the search runs into an expired token.
        await Task.Delay(1500);
        Assert.NotEmpty(await client.SearchAsync("router"));

        // The search succeeds with a new token, and renewal happened exactly once.
        Assert.NotEqual(first, client.Token);
        Assert.Equal(1, renewed);
    }
}
