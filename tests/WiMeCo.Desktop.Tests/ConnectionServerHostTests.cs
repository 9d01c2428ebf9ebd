/*
 * Integration tests that act as phones against the running server fixture, connecting over
 * WebSocket with the PIN in the query string. They cover refusal and acceptance of the handshake,
 * state pushes after commands, moving to a free port, UDP discovery, broadcast to several phones,
 * paywall requests and the checking of pro tokens. All tests share the static
 * AppSettingsService.Current and the fixture's host, so any test that changes settings, pro state
 * or event handlers undoes it in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Networking;
using WiMeCo.Desktop.Services;
using Xunit;

namespace WiMeCo.Desktop.Tests;

/// <summary>
/// Tests in one xUnit collection share the fixture and never run in parallel, which keeps the
/// shared settings from changing under another test.
/// </summary>
[Collection("Server")]
public class ConnectionServerHostTests
{
    private readonly ServerFixture _server;

    public ConnectionServerHostTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task WrongPinIsRefusedWith403()
    {
        // Chooses a PIN that always differs from the configured one: 4321 when the code is 1234,
        // otherwise 1234.
        string wrongPin = AppSettingsService.Current.PairingCode == 1234 ? "4321" : "1234";
        using var phone = new Phone();
        // Without this flag, ClientWebSocket does not keep HttpStatusCode after a failed
        // handshake, and the 403 check below would have nothing to read.
        phone.Socket.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAnyAsync<Exception>(() => phone.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port}/?p={wrongPin}"), Phone.Timeout()));
        Assert.Equal(HttpStatusCode.Forbidden, phone.Socket.HttpStatusCode);
        // Shows that a refused phone is never added to the connected list.
        Assert.Empty(_server.Host.ConnectedClients);
    }

    [Fact]
    public async Task RightPinUpgradesSendsStateAndAnswersCommands()
    {
        using var phone = await _server.ConnectAsync();
        // ClientWebSocket itself checks Sec-WebSocket-Accept, so a connect proves the hash.
        Assert.Equal(HttpStatusCode.SwitchingProtocols, phone.Socket.HttpStatusCode);

        // The server pushes state without being asked as soon as the upgrade succeeds.
        var state = await phone.ReceiveStateAsync();
        Assert.Equal("No Media Available", state.Title);
        var client = Assert.Single(_server.Host.ConnectedClients);
        Assert.Equal("Test Phone", client.DeviceName);
        Assert.Equal("Wi-Fi", client.Transport);

        await phone.SendCommandAsync(ProtocolCommands.VOL_SET, "30");
        // Compares against the audio service's actual reading rather than 30, so the test still
        // holds if the device changes the value it was given.
        Assert.Equal(_server.Audio.GetVolumePercentage(), (await phone.ReceiveStateAsync()).Volume);
    }

    [Fact]
    public async Task StartOnABusyPortServesOnAFreeOne()
    {
        using var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        // Points the settings at a port that is known to be occupied, so Start has to choose
        // another one and write it back.
        AppSettingsService.Current.Port = ((IPEndPoint)busy.LocalEndpoint).Port;
        try
        {
            _server.Host.Start();
            Assert.NotEqual(((IPEndPoint)busy.LocalEndpoint).Port, AppSettingsService.Current.Port);
            using var phone = new Phone();
            // Connecting on the rewritten port proves the server really listens there.
            await phone.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{AppSettingsService.Current.Port}/?p={AppSettingsService.Current.PairingCode}"), Phone.Timeout());
            await phone.ReceiveStateAsync();
        }
        finally
        {
            // Restores the fixture's port and restarts the host so that later tests in the
            // collection can still connect.
            AppSettingsService.Current.Port = _server.Port;
            _server.Host.Start();
        }
    }

    [Fact]
    public async Task DiscoveryAnswersWithTheServerPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var request = Encoding.UTF8.GetBytes("WIMECO_DISCOVER");
        await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Loopback, ConnectionServerHost.DiscoveryUdpPort));
        // The receive times out, so a server that does not answer fails the test instead of
        // hanging it.
        var reply = await udp.ReceiveAsync(Phone.Timeout());

        var response = JsonSerializer.Deserialize<DiscoveryResponseModel>(reply.Buffer)!;
        Assert.Equal("WIMECO_PC", response.Type);
        Assert.Equal(_server.Port, response.Port);
        Assert.False(string.IsNullOrEmpty(response.Ip));
    }

    [Fact]
    public async Task CommandFromOnePhoneIsBroadcastToEveryPhone()
    {
        using var first = await _server.ConnectAsync();
        using var second = await _server.ConnectAsync();
        await first.ReceiveStateAsync();
        await second.ReceiveStateAsync();

        await first.SendCommandAsync(ProtocolCommands.PLAY_PAUSE);
        // Both phones must get a state after a command sent from only the first one, which shows
        // that the update is broadcast.
        await first.ReceiveStateAsync();
        await second.ReceiveStateAsync();

        await first.SendCommandAsync(ProtocolCommands.PLAY_NEXT);
        await first.ReceiveStateAsync();
        Assert.Equal(WebSocketState.Open, first.Socket.State);
    }

    [Fact]
    public async Task PaywallRequestReachesThePhone()
    {
        using var phone = await _server.ConnectAsync();
        // A normal state push carries an empty ServerAction, so the later check proves that the
        // request set it.
        Assert.Equal("", (await phone.ReceiveStateAsync()).ServerAction);

        await _server.Host.RequestConnectedPhoneToOpenPaywallAsync();
        Assert.Equal(ProtocolCommands.OPEN_PAYWALL, (await phone.ReceiveStateAsync()).ServerAction);
    }

    [Fact]
    public async Task ForgedProHandshakeCommandLeavesProLocked()
    {
        int updates = 0;
        // Interlocked, because the event can be raised on the server's connection thread while the
        // test thread reads the count.
        Action onUpdate = () => Interlocked.Increment(ref updates);
        _server.Host.ProStatusUpdated += onUpdate;
        try
        {
            using var phone = await _server.ConnectAsync();
            await phone.ReceiveStateAsync();
            await phone.SendCommandAsync(ProtocolCommands.PRO_HANDSHAKE, CryptoServiceTests.ForgeToken(AppSettingsService.Current.PairingCode.ToString()));

            Assert.False((await phone.ReceiveStateAsync()).IsProUnlocked);
            // Exactly one status update, even though the token was rejected.
            Assert.Equal(1, updates);
        }
        finally { _server.Host.ProStatusUpdated -= onUpdate; }
    }

    [Fact]
    public async Task ConnectionWithForgedTokenRevokesPro()
    {
        // Pro starts unlocked, so the test can show that a forged token revokes it, not merely
        // that it fails to grant it.
        AppSettingsService.SetProUnlocked(true);
        int updates = 0;
        Action onUpdate = () => Interlocked.Increment(ref updates);
        _server.Host.ProStatusUpdated += onUpdate;
        try
        {
            // Base64 can contain '+', '/' and '=', which would be changed in a query string unless
            // escaped.
            string token = Uri.EscapeDataString(CryptoServiceTests.ForgeToken(AppSettingsService.Current.PairingCode.ToString()));
            using var phone = await _server.ConnectAsync(extraQuery: $"&pr=1&pt={token}");

            Assert.False((await phone.ReceiveStateAsync()).IsProUnlocked);
            // Checks the stored setting as well as the pushed payload, so the revocation is shown
            // to last beyond this connection.
            Assert.False(AppSettingsService.IsProActive);
            Assert.Equal(1, updates);
        }
        finally
        {
            _server.Host.ProStatusUpdated -= onUpdate;
            AppSettingsService.SetProUnlocked(false);
        }
    }
}
