/*
 * Runs the desktop side of a phone remote. It accepts WebSocket clients over TCP, answers UDP
 * discovery broadcasts, and advertises a Bluetooth RFCOMM service whose clients exchange
 * newline-terminated text. Each accepted link becomes a ConnectedClientSession in one shared
 * concurrent dictionary, with SendAsync and Disconnect delegates for its transport, so the rest of
 * the class sends state without knowing which transport is in use. Messages from either transport
 * go through HandleIncomingCommandAsync, which calls the media, audio and system-action services
 * and then broadcasts fresh state to every client. Start opens the listeners, and Stop cancels
 * them all and drops every session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Services;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace WiMeCo.Desktop.Networking
{
    public sealed class ConnectionServerHost : IDisposable
    {
        /// <summary>
        /// Fixed UDP port where discovery probes arrive. Unlike the TCP port chosen in Start, it is
        /// never moved when busy, so if it is taken StartDiscoveryUdp fails silently and discovery
        /// is off while Wi-Fi still works.
        /// </summary>
        public const int DiscoveryUdpPort = 8931;
        /// <summary>
        /// Service id advertised over RFCOMM; a phone must look up this same UUID to reach the
        /// Bluetooth listener.
        /// </summary>
        public static readonly Guid BluetoothServiceUuid = new Guid("edf05569-7d63-4d51-92c7-0aa7757c5ddd");

        private readonly HybridMediaService mediaService;
        private readonly AudioService audioService;
        private readonly SystemActionService systemActions;
        /// <summary>
        /// Keyed by the remote endpoint text for Wi-Fi and by "BT-" plus a GUID for Bluetooth.
        /// Handler tasks and callers of ConnectedClients touch it concurrently, which is why a
        /// concurrent dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConnectedClientSession> connectedClients = new ConcurrentDictionary<string, ConnectedClientSession>();

        private TcpListener? wifiListener;
        private UdpClient? udpClient;
        private RfcommServiceProvider? rfcommProvider;
        private StreamSocketListener? bluetoothListener;
        /// <summary>
        /// One token source per Start. Every accept loop, receive loop and per-client handler
        /// observes its token, so cancelling it in Stop ends them all.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Set only after the RFCOMM listener is bound and advertising. It can still read false
        /// just after Start returns, because Bluetooth setup is not awaited.
        /// </summary>
        public bool IsBluetoothActive { get; private set; }

        public event Action<ConnectedClientSession>? ClientConnected;
        public event Action<ConnectedClientSession>? ClientDisconnected;
        /// <summary>
        /// Raised when a handshake sets the pro state, so views can refresh; it may fire on a
        /// thread-pool thread.
        /// </summary>
        public event Action? ProStatusUpdated;

        public ConnectionServerHost(HybridMediaService mediaService, AudioService audioService, SystemActionService systemActions) { this.mediaService = mediaService; this.audioService = audioService; this.systemActions = systemActions; }

        /// <summary>
        /// Returns a snapshot list, so callers can enumerate while sessions are being added or
        /// removed.
        /// </summary>
        public IReadOnlyCollection<ConnectedClientSession> ConnectedClients => connectedClients.Values.ToList();

        public void Start()
        {
            // Stop runs first to release listeners from an earlier Start, so calling Start again
            // rebinds the ports instead of failing on ones still held.
            Stop();
            cts = new CancellationTokenSource();
            // A port taken since it was settled is replaced by a free one, as at load.
            int activePort = AppSettingsService.Current.Port = NetworkAdapterHelper.FindAvailablePort(AppSettingsService.Current.Port);
            
            // The firewall rule is requested without awaiting, so the listeners start at once and
            // any failure in that task is not observed here.
            _ = NetworkAdapterHelper.EnsureFirewallRuleAsync(activePort);

            StartWifiServer(activePort, cts.Token);
            StartDiscoveryUdp(activePort, cts.Token);
            // Bluetooth setup is not awaited. Start returns before it finishes, and a failure only
            // shows as IsBluetoothActive staying false.
            _ = StartBluetoothRfcommAsync(cts.Token);
        }

        public void Stop()
        {
            // Each resource is closed in its own try, so one failure does not leave the rest open.
            // Cancelling first lets the loops exit through OperationCanceledException.
            try { cts?.Cancel(); } catch { }
            try { wifiListener?.Stop(); } catch { }
            try { udpClient?.Close(); } catch { }
            try { rfcommProvider?.StopAdvertising(); bluetoothListener?.Dispose(); } catch { }
            // Disconnect closes each socket, which ends the handler's pending read. Because the
            // Clear below normally runs before those handlers reach their finally blocks,
            // TryRemove then finds nothing and ClientDisconnected is not raised for sessions ended
            // by Stop.
            foreach (var client in connectedClients.Values) { try { client.Disconnect?.Invoke(); } catch { } }
            connectedClients.Clear();
            IsBluetoothActive = false;
        }

        private void StartWifiServer(int port, CancellationToken token)
        {
            try
            {
                wifiListener = new TcpListener(IPAddress.Any, port);
                // ReuseAddress lets a restart rebind the port while the previous socket is still
                // closing.
                wifiListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                wifiListener.Start();

                // The accept loop runs on the thread pool. Each accepted client gets its own
                // handler task, which is not awaited, so one slow client does not hold up later
                // accepts.
                _ = Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        try { var client = await wifiListener.AcceptTcpClientAsync(token); _ = HandleWifiClientAsync(client, token); }
                        catch (OperationCanceledException) { break; }
                        catch { }
                    }
                }, token);
            }
            catch { }
        }

        /// <summary>
        /// Performs a minimal HTTP-to-WebSocket upgrade on the raw stream and checks the pairing
        /// code from the query string. It then registers the session and reads frames until the
        /// peer closes, the stream ends or the token is cancelled.
        /// </summary>
        private async Task HandleWifiClientAsync(TcpClient tcpClient, CancellationToken token)
        {
            // The id is the remote "ip:port" text, with a new GUID as the fallback when no
            // endpoint is available.
            var clientId = tcpClient.Client.RemoteEndPoint?.ToString() ?? Guid.NewGuid().ToString();
            ConnectedClientSession? session = null;
            try
            {
                tcpClient.NoDelay = true;
                using var stream = tcpClient.GetStream();

                var buffer = new byte[4096];
                // Only this one read, at most 4096 bytes, is parsed as the request. The upgrade
                // request has to arrive within it, or the key header may not be seen.
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                if (bytesRead <= 0) return;

                string requestHeader = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                var lines = requestHeader.Split("\r\n", StringSplitOptions.None);
                if (lines.Length == 0 || !lines[0].StartsWith("GET ")) return;

                // For "GET /?p=1234&n=Phone HTTP/1.1" the second space-separated token is
                // "/?p=1234&n=Phone".
                string getUrl = lines[0].Split(' ')[1];
                string? wsKey = null;
                foreach (var line in lines) { if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) { wsKey = line.Substring("Sec-WebSocket-Key:".Length).Trim(); break; } }
                if (string.IsNullOrWhiteSpace(wsKey)) return;

                // ParseQueryString accepts a leading "?", so the substring from "?" yields p, n,
                // pr and pt. With no "?", the empty string gives an empty collection and every
                // lookup below falls back to its default.
                var queryString = HttpUtility.ParseQueryString(getUrl.Contains('?') ? getUrl.Substring(getUrl.IndexOf('?')) : "");
                
                // NUL characters are stripped and whitespace trimmed so padded values still
                // compare equal.
                string verifyCode = (queryString["p"] ?? "").Replace("\0", "").Trim();
                string deviceName = (queryString["n"] ?? "Android Device").Replace("\0", "").Trim();
                string legacyMachinePro = (queryString["pr"] ?? "0").Replace("\0", "").Trim();
                string cryptoToken = (queryString["pt"] ?? "").Replace("\0", "").Trim();
                
                int selectedPairingCode = AppSettingsService.Current.PairingCode;
                string currentCodeStr = selectedPairingCode.ToString();

                // The comparison is textual against the integer's decimal form, so "0042" does not
                // match a pairing code of 42.
                if (verifyCode != currentCodeStr)
                {
                    // On a mismatch the client gets a 403 and the finally block closes the
                    // connection; no session is ever created.
                    var forbidden = Encoding.UTF8.GetBytes("HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(forbidden, 0, forbidden.Length, token);
                    return;
                }

                // Each accepted Wi-Fi connection overwrites the stored pro state with this result,
                // and ProStatusUpdated fires only when the state changes.
                bool nativePro = CryptoService.VerifyProHandshake(legacyMachinePro, cryptoToken, currentCodeStr);
                if (nativePro != AppSettingsService.IsProActive)
                {
                    AppSettingsService.SetProUnlocked(nativePro);
                    ProStatusUpdated?.Invoke();
                }

                string acceptKey = ComputeWebSocketKeyHash(wsKey);
                // The empty line ending the headers is required. After these bytes the stream
                // carries only WebSocket frames.
                string handshakeResp = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";
                var respBytes = Encoding.UTF8.GetBytes(handshakeResp);
                await stream.WriteAsync(respBytes, 0, respBytes.Length, token);

                // One semaphore per session serialises SendAsync. Broadcasts from other clients
                // and this handler's own replies can write at the same time, and interleaved
                // frames would corrupt the stream.
                var writeSemaphore = new SemaphoreSlim(1, 1);
                session = new ConnectedClientSession
                {
                    Id = clientId,
                    DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Android Device" : deviceName,
                    Transport = "Wi-Fi",
                    SendAsync = async json =>
                    {
                        // The wait observes the server token, so after Stop a pending send throws
                        // instead of blocking; SendCurrentStateToClientAsync swallows that
                        // exception.
                        await writeSemaphore.WaitAsync(token);
                        try
                        {
                            byte[] frame = CreateWebSocketTextFrame(json);
                            await stream.WriteAsync(frame, 0, frame.Length, token);
                            await stream.FlushAsync(token);
                        }
                        finally { writeSemaphore.Release(); }
                    },
                    Disconnect = () => { try { tcpClient.Close(); } catch { } }
                };
                // A client is registered only after the handshake succeeds, so refused or broken
                // upgrades never appear in ConnectedClients.
                connectedClients[clientId] = session;
                ClientConnected?.Invoke(session);
                // The new client receives the full state immediately, before it sends any command.
                await SendCurrentStateToClientAsync(session);

                // tcpClient.Connected only reflects the last socket operation. In practice the
                // loop ends when ReadWebSocketMessageAsync returns null on a close frame, end of
                // stream or an oversized frame.
                while (!token.IsCancellationRequested && tcpClient.Connected)
                {
                    string? incomingJson = await ReadWebSocketMessageAsync(stream, token);
                    if (incomingJson == null) break;
                    // Commands are handled strictly in order. The next frame is not read until the
                    // current command and its broadcast have finished.
                    await HandleIncomingCommandAsync(session, incomingJson);
                }
            }
            catch { }
            finally
            {
                // TryRemove makes ClientDisconnected fire at most once per removal. It is skipped
                // entirely when the connection never got a session.
                if (session != null && connectedClients.TryRemove(clientId, out var removed)) ClientDisconnected?.Invoke(removed);
                try { tcpClient.Close(); } catch { }
            }
        }

        /// <summary>
        /// Builds the Sec-WebSocket-Accept value: the client key joined with the fixed GUID the
        /// WebSocket protocol defines, hashed with SHA-1 and Base64-encoded. The client rejects the
        /// upgrade if this value does not match.
        /// </summary>
        private static string ComputeWebSocketKeyHash(string key)
        {
            string responseKey = key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            return Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(responseKey)));
        }

        /// <summary>
        /// Builds one complete text frame from server to client. Server frames are sent unmasked,
        /// so no mask key is written.
        /// </summary>
        private static byte[] CreateWebSocketTextFrame(string text)
        {
            byte[] msgBytes = Encoding.UTF8.GetBytes(text);
            using var ms = new MemoryStream();
            ms.WriteByte(0x81); // FIN + Text Frame Opcode
            // The shortest length form is used. Up to 125 bytes fit in the second byte. Up to
            // 65535 uses marker 126 plus two big-endian bytes, so 300 becomes 126, 0x01, 0x2C.
            // Larger payloads use 127 plus eight bytes.
            if (msgBytes.Length <= 125) ms.WriteByte((byte)msgBytes.Length);
            else if (msgBytes.Length <= 65535) { ms.WriteByte(126); ms.WriteByte((byte)((msgBytes.Length >> 8) & 255)); ms.WriteByte((byte)(msgBytes.Length & 255)); }
            else { ms.WriteByte(127); ulong len = (ulong)msgBytes.Length; for (int i = 7; i >= 0; i--) ms.WriteByte((byte)((len >> (i * 8)) & 255)); }
            ms.Write(msgBytes, 0, msgBytes.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads a single frame and returns its text. It returns null to end the connection and ""
        /// for a ping, which HandleIncomingCommandAsync ignores. Each frame is returned on its own,
        /// with no joining of fragments.
        /// </summary>
        private static async Task<string?> ReadWebSocketMessageAsync(Stream stream, CancellationToken token)
        {
            byte[] headerBuf = new byte[2];
            if (!await ReadExactBytesAsync(stream, headerBuf, 2, token)) return null;
            // The low four bits of the first byte are the opcode: 0x8 is close and 0x9 is ping.
            int opCode = headerBuf[0] & 0x0F;
            if (opCode == 0x8) return null; // Close

            bool isMasked = (headerBuf[1] & 0x80) != 0;
            // The high bit of the second byte marks masking. The low seven bits are either the
            // length or the marker 126 or 127 for an extended length, which is then read
            // big-endian.
            long length = headerBuf[1] & 0x7F;
            if (length == 126) { byte[] l = new byte[2]; if (!await ReadExactBytesAsync(stream, l, 2, token)) return null; length = (l[0] << 8) | l[1]; }
            else if (length == 127) { byte[] l = new byte[8]; if (!await ReadExactBytesAsync(stream, l, 8, token)) return null; length = 0; for (int i = 0; i < 8; i++) length = (length << 8) | l[i]; }

            byte[] mask = new byte[4];
            if (isMasked && !await ReadExactBytesAsync(stream, mask, 4, token)) return null;
            // Frames larger than 2 MiB end the connection instead of being allocated, which also
            // keeps the int cast below in range.
            if (length > 2 * 1024 * 1024) return null;

            byte[] payload = new byte[length];
            if (length > 0 && !await ReadExactBytesAsync(stream, payload, (int)length, token)) return null;
            // Each payload byte is XORed with mask byte i mod 4, so byte 5 uses mask[1].
            if (isMasked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            return opCode == 0x9 ? "" : Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// Loops because a single stream read may return fewer bytes than requested. Returns false
        /// if the stream ends before count bytes have arrived.
        /// </summary>
        private static async Task<bool> ReadExactBytesAsync(Stream stream, byte[] buffer, int count, CancellationToken token)
        {
            int read = 0;
            while (read < count) { int n = await stream.ReadAsync(buffer, read, count - read, token); if (n <= 0) return false; read += n; }
            return true;
        }

        /// <summary>
        /// Listens on DiscoveryUdpPort for probes starting with the discovery keyword. It answers
        /// the sender directly with JSON that gives the machine name, the preferred IP, all LAN IPs
        /// and the TCP port chosen in Start, so a phone learns where to open the WebSocket.
        /// </summary>
        private void StartDiscoveryUdp(int port, CancellationToken token)
        {
            try
            {
                udpClient = new UdpClient(DiscoveryUdpPort) { EnableBroadcast = true };
                _ = Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            var result = await udpClient.ReceiveAsync(token);
                            // Matching ignores case and surrounding whitespace, and any text after
                            // the keyword is accepted.
                            if (Encoding.UTF8.GetString(result.Buffer).Trim().StartsWith("WIMECO_DISCOVER", StringComparison.OrdinalIgnoreCase))
                            {
                                var endpoints = NetworkAdapterHelper.GetAvailableLanEndpoints();
                                // Endpoints are looked up for each probe, so the reply reflects
                                // the network adapters present at that moment.
                                var response = new DiscoveryResponseModel { MachineName = Environment.MachineName, Ip = NetworkAdapterHelper.GetPrimaryIpAddress(AppSettingsService.Current.PreferredNetworkIp), AllIps = endpoints.Select(e => e.IpAddress).ToList(), Port = port };
                                byte[] respBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response));
                                await udpClient.SendAsync(respBytes, respBytes.Length, result.RemoteEndPoint);
                            }
                        }
                        catch (OperationCanceledException) { break; }
                        catch { }
                    }
                }, token);
            }
            catch { }
        }

        /// <summary>
        /// Creates the RFCOMM service, binds a socket listener to its service name with encryption
        /// and authentication required, and starts advertising. Any failure leaves Bluetooth off
        /// without affecting Wi-Fi.
        /// </summary>
        private async Task StartBluetoothRfcommAsync(CancellationToken token)
        {
            try
            {
                rfcommProvider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(BluetoothServiceUuid));
                if (rfcommProvider != null)
                {
                    bluetoothListener = new StreamSocketListener();
                    bluetoothListener.ConnectionReceived += OnBluetoothConnectionReceived;
                    await bluetoothListener.BindServiceNameAsync(rfcommProvider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionWithAuthentication);
                    // The true argument also makes the radio discoverable, so unpaired phones can
                    // find the service.
                    rfcommProvider.StartAdvertising(bluetoothListener, true);
                    IsBluetoothActive = true;
                }
            }
            catch { IsBluetoothActive = false; }
        }

        /// <summary>
        /// This is async void because it is an event handler, so every exception is caught inside;
        /// one escaping would not reach any caller. Bluetooth clients send newline-terminated text
        /// instead of WebSocket frames.
        /// </summary>
        private async void OnBluetoothConnectionReceived(StreamSocketListener listener, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            string clientId = "BT-" + Guid.NewGuid().ToString("N");
            ConnectedClientSession? session = null;
            try
            {
                using var reader = new StreamReader(args.Socket.InputStream.AsStreamForRead(), Encoding.UTF8);
                // UTF8Encoding(false) writes no byte-order mark, so the first line the phone
                // receives starts directly with JSON. AutoFlush sends each line immediately.
                using var writer = new StreamWriter(args.Socket.OutputStream.AsStreamForWrite(), new UTF8Encoding(false)) { AutoFlush = true };
                var writeSemaphore = new SemaphoreSlim(1, 1);

                session = new ConnectedClientSession
                {
                    Id = clientId,
                    DeviceName = "Bluetooth Phone",
                    Transport = "Bluetooth",
                    SendAsync = async json =>
                    {
                        // Serialises writes so that concurrent broadcasts keep each JSON line
                        // whole.
                        await writeSemaphore.WaitAsync();
                        try { await writer.WriteLineAsync(json); }
                        finally { writeSemaphore.Release(); }
                    },
                    Disconnect = () => { try { args.Socket.Dispose(); } catch { } }
                };
                connectedClients[clientId] = session;
                ClientConnected?.Invoke(session);
                await SendCurrentStateToClientAsync(session);

                var charBuf = new char[4096];
                var sb = new StringBuilder();
                while (true)
                {
                    int read = await reader.ReadAsync(charBuf, 0, charBuf.Length);
                    if (read <= 0) break;
                    // A read of exactly one character from 'd' to 'k', with nothing buffered, is
                    // taken as a single-byte command. For example, a lone 'e' skips to the next
                    // track, and the new state is then sent to this client only, with no
                    // broadcast.
                    if (read == 1 && sb.Length == 0 && charBuf[0] >= 'd' && charBuf[0] <= 'k') { await HandleSingleByteCommandAsync((byte)charBuf[0]); await SendCurrentStateToClientAsync(session); continue; }
                    sb.Append(charBuf, 0, read);
                    string fragment = sb.ToString();
                    int nlIndex;
                    // Every complete line is handled in order, and the text after the last newline
                    // stays in the builder for the next read. For example, a buffer of "x\ny"
                    // handles "x" and keeps "y".
                    while ((nlIndex = fragment.IndexOf('\n')) >= 0)
                    {
                        string cmd = fragment.Substring(0, nlIndex).Trim();
                        fragment = fragment.Substring(nlIndex + 1);
                        if (string.IsNullOrWhiteSpace(cmd)) continue;
                        await HandleIncomingCommandAsync(session, cmd);
                    }
                    sb.Clear();
                    sb.Append(fragment);
                }
            }
            catch { }
            finally
            {
                if (session != null && connectedClients.TryRemove(clientId, out var removed)) ClientDisconnected?.Invoke(removed);
                try { args.Socket.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Maps the single-byte codes to actions. 'j' and any other value match no case and do
        /// nothing.
        /// </summary>
        private async Task HandleSingleByteCommandAsync(byte command)
        {
            switch (command)
            {
                case (byte)'d': await mediaService.PlayPauseAsync(); break;
                case (byte)'e': await mediaService.NextAsync(); break;
                case (byte)'f': await mediaService.PrevAsync(); break;
                case (byte)'g': audioService.VolumeUp(); break;
                case (byte)'h': audioService.VolumeDown(); break;
                case (byte)'i': audioService.ToggleMute(); break;
                case (byte)'k': systemActions.StartDefaultPlayer(); break;
            }
        }

        /// <summary>
        /// Builds state for one client, passing in the art hash that client last reported. The
        /// stored hash is updated only when the payload actually carries image data, so a payload
        /// without art keeps the earlier hash.
        /// </summary>
        public async Task SendCurrentStateToClientAsync(ConnectedClientSession client, string customServerAction = "")
        {
            if (client == null || client.SendAsync == null) return;
            try
            {
                bool isBluetoothClient = string.Equals(client.Transport, "Bluetooth", StringComparison.OrdinalIgnoreCase);
                
                var payload = await mediaService.BuildStatePayloadAsync(audioService, systemActions, client.LastArtHash, isBluetoothClient);
                payload.ServerAction = customServerAction;
                if (!string.IsNullOrWhiteSpace(payload.ImgBase64) && !string.IsNullOrWhiteSpace(payload.ArtHash)) client.LastArtHash = payload.ArtHash;

                string json = JsonSerializer.Serialize(payload);
                await client.SendAsync(json);
            }
            catch { }
        }

        /// <summary>
        /// Plain "stream:" and "share:" prefixes bypass JSON and pass along the rest of the text.
        /// Anything else must deserialize to ClientRequestModel with case-insensitive property
        /// names. Cases ending in break are followed by a broadcast to all clients; those ending in
        /// return, such as mouse moves and typed text, send no state.
        /// </summary>
        private async Task HandleIncomingCommandAsync(ConnectedClientSession client, string messageText)
        {
            if (string.IsNullOrWhiteSpace(messageText)) return;
            try
            {
                // "stream:" is seven characters and "share:" is six, so "share: abc" passes "abc".
                if (messageText.StartsWith("stream:", StringComparison.OrdinalIgnoreCase)) { systemActions.HandleReceivedClipboardOrUrl(messageText.Substring(7).Trim()); return; }
                if (messageText.StartsWith("share:", StringComparison.OrdinalIgnoreCase)) { systemActions.HandleReceivedClipboardOrUrl(messageText.Substring(6).Trim()); return; }

                var request = JsonSerializer.Deserialize<ClientRequestModel>(messageText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (request == null) return;

                // A client can report the art hash it already holds, and the next payload built
                // for it uses that hash.
                if (!string.IsNullOrWhiteSpace(request.LastArtHash)) client.LastArtHash = request.LastArtHash;

                switch (request.Mode)
                {
                    case ProtocolCommands.PLAY_PAUSE: await mediaService.PlayPauseAsync(); break;
                    case ProtocolCommands.PLAY_NEXT: await mediaService.NextAsync(); break;
                    case ProtocolCommands.PLAY_PREV: await mediaService.PrevAsync(); break;
                    case ProtocolCommands.VOL_UP: audioService.VolumeUp(); break;
                    case ProtocolCommands.VOL_DOWN: audioService.VolumeDown(); break;
                    // Non-numeric Data is ignored, but the broadcast below still runs.
                    case ProtocolCommands.VOL_SET: if (int.TryParse(request.Data, out int setVol)) audioService.SetVolumePercentage(setVol); break;
                    case ProtocolCommands.MUTE_UNMUTE: audioService.ToggleMute(); break;
                    case ProtocolCommands.PLAYER_START: systemActions.StartDefaultPlayer(); return;
                    case ProtocolCommands.CLIPBOARD: systemActions.HandleReceivedClipboardOrUrl(request.Data); return;
                    // Gated commands check IsProActive at the moment they are handled. When it is
                    // false they do nothing, though those ending in break still trigger the
                    // broadcast.
                    case ProtocolCommands.SEEK_TO: if (AppSettingsService.IsProActive && int.TryParse(request.Data, out int secs)) await mediaService.SeekToSecondsAsync(secs); break;
                    // Fast forward and rewind move by a fixed 10 seconds and are not gated.
                    case ProtocolCommands.FAST_FORWARD: await mediaService.SeekRelativeSecondsAsync(10); break;
                    case ProtocolCommands.FAST_REWIND: await mediaService.SeekRelativeSecondsAsync(-10); break;
                    case ProtocolCommands.TOGGLE_FULLSCREEN: systemActions.ExecutePlayerHotkey("fullscreen"); return;
                    case ProtocolCommands.PLAYER_HOTKEY: if (AppSettingsService.IsProActive) systemActions.ExecutePlayerHotkey(request.Data); return;
                    case ProtocolCommands.MOUSE_MOVE:
                        // Data has the form "dx|dy", for example "12|-5" for a move of dx 12 and
                        // dy -5. Anything other than exactly two integers is ignored.
                        if (AppSettingsService.IsProActive && !string.IsNullOrWhiteSpace(request.Data)) { var parts = request.Data.Split('|'); if (parts.Length == 2 && int.TryParse(parts[0], out int dx) && int.TryParse(parts[1], out int dy)) systemActions.MoveMouseRelative(dx, dy); }
                        return;
                    case ProtocolCommands.MOUSE_CLICK: if (AppSettingsService.IsProActive) systemActions.PerformMouseClickOrScroll(request.Data); return;
                    case ProtocolCommands.KEYBOARD_TEXT: if (AppSettingsService.IsProActive) systemActions.HandleKeyboardTextOrSearch(request.Data); return;
                    case ProtocolCommands.SELECT_SESSION: if (AppSettingsService.IsProActive) mediaService.SelectSession(request.Data); break;
                    case ProtocolCommands.SLEEP_TIMER:
                        // Data has the form "minutes|action", for example "30|shutdown". Without
                        // an action part "sleep" is used, and a non-numeric minutes value is
                        // ignored.
                        if (AppSettingsService.IsProActive && !string.IsNullOrWhiteSpace(request.Data)) { var parts = request.Data.Split('|'); if (int.TryParse(parts[0], out int mins)) systemActions.SetSleepTimer(mins, parts.Length > 1 ? parts[1] : "sleep"); }
                        break;
                    case ProtocolCommands.POWER_ACTION: if (AppSettingsService.IsProActive) systemActions.ExecutePowerAction(request.Data); return;
                    case ProtocolCommands.PRO_HANDSHAKE:
                        // The result overwrites the stored pro state, and ProStatusUpdated fires
                        // even when nothing changed, unlike the check made at Wi-Fi connect.
                        bool verified = CryptoService.VerifyProHandshake(request.Data, request.Data, AppSettingsService.Current.PairingCode.ToString());
                        AppSettingsService.SetProUnlocked(verified); ProStatusUpdated?.Invoke(); break;
                }
                // Every client receives the broadcast, so other phones see changes made from this
                // one.
                await BroadcastStateToAllClientsAsync();
            }
            catch { }
        }

        public async Task BroadcastStateToAllClientsAsync(string customServerAction = "")
        {
            // ToList takes a snapshot so that sessions added or removed during the awaits do not
            // break enumeration. Clients are served one after another, so a slow client delays the
            // rest.
            foreach (var client in connectedClients.Values.ToList()) await SendCurrentStateToClientAsync(client, customServerAction);
        }

        /// <summary>
        /// The paywall request travels as the ServerAction of an ordinary state broadcast, so every
        /// connected client receives it.
        /// </summary>
        public async Task RequestConnectedPhoneToOpenPaywallAsync() { await BroadcastStateToAllClientsAsync(ProtocolCommands.OPEN_PAYWALL); }
        /// <summary>
        /// Dispose only calls Stop, so the host can still be started again afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }
}
