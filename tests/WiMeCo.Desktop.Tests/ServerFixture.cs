using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Networking;
using WiMeCo.Desktop.Services;
using Xunit;

namespace WiMeCo.Desktop.Tests;

/// <summary>
/// The settings are static and discovery uses a fixed port, so every test runs in this one
/// collection, one at a time.
/// </summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// Builds and joins the services and the host as MainWindow.Window_Loaded does.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public AudioService Audio { get; } = new();
    public HybridMediaService Media { get; } = new();
    public SystemActionService Actions { get; } = new();
    public ConnectionServerHost Host { get; private set; } = null!;
    public int Port { get; private set; }

    public async Task InitializeAsync()
    {
        AppSettingsService.Current.Port = NetworkAdapterHelper.FindAvailablePort(AppSettingsService.Current.Port);
        AppSettingsService.Save();
        Port = AppSettingsService.Current.Port;
        await Media.InitializeAsync();
        Host = new ConnectionServerHost(Media, Audio, Actions);
        Host.Start();
    }

    public Task DisposeAsync()
    {
        Host.Dispose();
        Audio.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a WebSocket as the phone does. The query carries the current PIN unless pin is given.
    /// </summary>
    public async Task<Phone> ConnectAsync(string? pin = null, string extraQuery = "")
    {
        var phone = new Phone();
        phone.Socket.Options.CollectHttpResponseDetails = true;
        var uri = new Uri($"ws://127.0.0.1:{Port}/?p={pin ?? AppSettingsService.Current.PairingCode.ToString()}&n=Test%20Phone{extraQuery}");
        await phone.Socket.ConnectAsync(uri, Phone.Timeout());
        return phone;
    }
}

public sealed class Phone : IDisposable
{
    public ClientWebSocket Socket { get; } = new();

    public static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public Task SendAsync(string text) =>
        Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, Timeout());

    public Task SendCommandAsync(string mode, string data = "") =>
        SendAsync(JsonSerializer.Serialize(new ClientRequestModel { Mode = mode, Data = data }));

    public async Task<PlayerStatePayload> ReceiveStateAsync()
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await Socket.ReceiveAsync(buffer, Timeout());
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        Assert.Equal(WebSocketMessageType.Text, result.MessageType);
        return JsonSerializer.Deserialize<PlayerStatePayload>(ms.ToArray())!;
    }

    public void Dispose() => Socket.Dispose();
}
