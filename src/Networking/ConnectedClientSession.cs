using System;
using System.Threading.Tasks;

namespace WiMeCo.Desktop.Networking;

/// <summary>
/// One connected phone, over Wi-Fi or Bluetooth. The transport sets SendAsync and Disconnect.
/// </summary>
public sealed class ConnectedClientSession
{
    public string Id { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Transport { get; set; } = "";
    /// <summary>
    /// Hash of the album art last sent to this client, so the same art is not sent twice.
    /// </summary>
    public string LastArtHash { get; set; } = "";
    public Func<string, Task>? SendAsync { get; set; }
    public Action? Disconnect { get; set; }
}
