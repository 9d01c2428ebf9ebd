/*
 * Drives the main dashboard window: it polls the media, audio and sleep-timer state once a second,
 * draws it, and pushes the same state to connected phones through ConnectionServerHost whenever
 * something changes. Window_Loaded wires everything in a fixed order: it saves a free port,
 * initializes media, subscribes to service events, starts the server host, builds the mini player,
 * then fills the network list before drawing the pairing QR code. Refreshes all run through
 * RefreshLocalMediaStateAsync, which builds one state payload and hands it to both this window and
 * the mini player. A tray icon created in the constructor lets the window hide instead of closing,
 * and several controls are gated behind the Pro check in RequireProFeature.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Networking;
using WiMeCo.Desktop.Services;
using QRCoder;
using System.IO;

namespace WiMeCo.Desktop.Views {
    public partial class MainWindow : Window {
        /// <summary>
        /// Services created with the window and shared with the server host and mini player, so all
        /// three act on the same media, audio and system state.
        /// </summary>
        private readonly AudioService _audioService = new();
        private readonly HybridMediaService _mediaService = new();
        private readonly SystemActionService _systemActions = new();
        /// <summary>
        /// Null until Window_Loaded assigns it; methods reachable before that point check for null.
        /// </summary>
        private ConnectionServerHost _serverHost = null!;
        private MiniPlayerWindow _miniPlayer = null!;
        /// <summary>
        /// Created in the constructor, before Window_Loaded, so the tray menu exists even while
        /// loading is still awaiting.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon = null!;

        private DispatcherTimer _uiRefreshTimer = null!;
        /// <summary>
        /// Set while code writes the volume slider so SliderVolume_ValueChanged does not treat that
        /// write as a user change and send it back to the audio service.
        /// </summary>
        private bool _isUpdatingVolumeSlider = false;
        /// <summary>
        /// True between mouse-down and mouse-up on the timeline, so the one-second refresh does not
        /// move the thumb out from under the user.
        /// </summary>
        private bool _isDraggingTimeline = false;
        /// <summary>
        /// Suppresses CmbMediaSessions_SelectionChanged while the refresh rebinds the session list.
        /// </summary>
        private bool _isUpdatingSessionCombo = false;
        /// <summary>
        /// Hash of the album art currently shown; art is decoded again only when the state reports
        /// a different non-empty hash.
        /// </summary>
        private string _lastDisplayedArtHash = "";
        /// <summary>
        /// Last decoded art, handed to the mini player on every refresh even when nothing new was
        /// decoded.
        /// </summary>
        private System.Windows.Media.ImageSource? _currentArtImageSource;
        /// <summary>
        /// Set only by the tray Exit item, so Window_Closing really shuts down instead of hiding to
        /// the tray.
        /// </summary>
        private bool _isExplicitExit = false;

        public MainWindow() {
            InitializeComponent();
            InitializeSystemTrayIcon();
        }

        /// <summary>
        /// The settings port is replaced by one FindAvailablePort accepts, starting from the saved
        /// value, and saved before the server host starts listening on it.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            var settings = AppSettingsService.Current;
            settings.Port = NetworkAdapterHelper.FindAvailablePort(settings.Port);
            AppSettingsService.Save();

            await _mediaService.InitializeAsync();
            _mediaService.MediaStateChanged += OnMediaOrAudioStateChanged;
            _audioService.VolumeChanged += (vol, muted) => OnMediaOrAudioStateChanged();
            _systemActions.NotificationRequested += ShowTrayNotification;
            _systemActions.SleepTimerChanged += OnMediaOrAudioStateChanged;
            // Pausing requested by the sleep timer refreshes and broadcasts right away so phones
            // see the pause.
            _systemActions.PauseMediaRequested += async () => {
                await _mediaService.PauseOnlyAsync();
                await RefreshAndBroadcastAsync();
            };

            // Events subscribed above can fire before this point; RefreshAndBroadcastAsync then
            // skips the broadcast because _serverHost is still null.
            _serverHost = new ConnectionServerHost(_mediaService, _audioService, _systemActions);
            _serverHost.ClientConnected += OnClientConnected;
            _serverHost.ClientDisconnected += OnClientDisconnected;
            // Server events may come from another thread, so UI updates are marshalled onto the
            // dispatcher.
            _serverHost.ProStatusUpdated += () => Dispatcher.Invoke(UpdateProStatusUi);
            _serverHost.Start();

            // The mini player gets RefreshAndBroadcastAsync so its own controls can push state the
            // same way this window does.
            _miniPlayer = new MiniPlayerWindow(_mediaService, _audioService, RefreshAndBroadcastAsync);

            // Must run after the server host exists, because it reads IsBluetoothActive, and
            // before the QR update, which reads the selected network entry.
            PopulateNetworkInterfaces();
            UpdatePairingAndQrUi();
            UpdateProStatusUi();
            
            await RefreshAndBroadcastAsync();

            // When addresses change, the server is started again and the network list and QR code
            // are rebuilt against the new adapters.
            NetworkChange.NetworkAddressChanged += (_, _) => Dispatcher.Invoke(() => {
                _serverHost.Start();
                PopulateNetworkInterfaces();
                UpdatePairingAndQrUi();
            });

            // The tick only refreshes this window and the mini player; it does not broadcast, so
            // phones are updated only on explicit changes.
            _uiRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _uiRefreshTimer.Tick += async (_, _) => await RefreshLocalMediaStateAsync();
            _uiRefreshTimer.Start();

            if (settings.StartMinimized) HideToSystemTray();
        }

        /// <summary>
        /// Loading the icon resource is allowed to fail silently; the tray entry then keeps no
        /// icon.
        /// </summary>
        private void InitializeSystemTrayIcon() {
            _notifyIcon = new System.Windows.Forms.NotifyIcon {
                Text = "WiMeCo — Universal Media Controller",
                Visible = true
            };
            try {
                var iconUri = new Uri("pack://application:,,,/Resources/WiMiCoIcon.ico");
                var iconResource = System.Windows.Application.GetResourceStream(iconUri);
                if (iconResource != null) {
                    _notifyIcon.Icon = new System.Drawing.Icon(iconResource.Stream);
                }
            }
            catch { }

            var trayMenu = new System.Windows.Forms.ContextMenuStrip();
            // Tray menu handlers run on the Windows Forms side, so window operations go through
            // Dispatcher.Invoke.
            trayMenu.Items.Add("Open WiMeCo Dashboard", null, (_, _) => Dispatcher.Invoke(RestoreFromSystemTray));
            trayMenu.Items.Add("Show Mini Player (Pro)", null, (_, _) => Dispatcher.Invoke(ShowMiniPlayerIfAllowed));
            // These call the media service directly without a broadcast; the local UI catches up
            // at the latest on the next timer tick.
            trayMenu.Items.Add("Play / Pause", null, async (_, _) => await _mediaService.PlayPauseAsync());
            trayMenu.Items.Add("Next Track", null, async (_, _) => await _mediaService.NextAsync());
            trayMenu.Items.Add("Previous Track", null, async (_, _) => await _mediaService.PrevAsync());
            trayMenu.Items.Add("-");
            trayMenu.Items.Add("Exit WiMeCo", null, (_, _) => {
                _isExplicitExit = true;
                Dispatcher.Invoke(Close);
            });

            _notifyIcon.ContextMenuStrip = trayMenu;
            _notifyIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromSystemTray);
            // A left click toggles the mini player only when the ShowMiniPlayer setting is on and
            // Pro is active; otherwise the click does nothing and shows no prompt.
            _notifyIcon.MouseClick += (_, args) => {
                if (args.Button == System.Windows.Forms.MouseButtons.Left && AppSettingsService.Current.ShowMiniPlayer && AppSettingsService.IsProActive) {
                    Dispatcher.Invoke(() => {
                        if (_miniPlayer.IsVisible) _miniPlayer.Hide();
                        else { _miniPlayer.PositionNearTray(); _miniPlayer.Show(); }
                    });
                }
            };
        }

        private void ShowTrayNotification(string message) {
            // Shows a balloon for 2500 ms; any failure to show it is ignored.
            try { _notifyIcon?.ShowBalloonTip(2500, "WiMeCo", message, System.Windows.Forms.ToolTipIcon.Info); } catch { }
        }

        /// <summary>
        /// Binds the LAN endpoints and selects the one matching the saved preferred address, else
        /// the first; with an empty list nothing is selected and the QR code falls back to
        /// GetPrimaryIpAddress.
        /// </summary>
        private void PopulateNetworkInterfaces() {
            var endpoints = NetworkAdapterHelper.GetAvailableLanEndpoints();
            CmbNetworkInterfaces.ItemsSource = endpoints;
            CmbNetworkInterfaces.DisplayMemberPath = "DisplayLabel";

            var preferredIp = AppSettingsService.Current.PreferredNetworkIp;
            var selectedEp = endpoints.FirstOrDefault(x => x.IpAddress == preferredIp) ?? endpoints.FirstOrDefault();
            if (selectedEp != null) CmbNetworkInterfaces.SelectedItem = selectedEp;

            LblBluetoothStatus.Text = _serverHost.IsBluetoothActive ? "🦷 BT Ready" : "🦷 BT Off";
            LblBluetoothStatus.Foreground = new System.Windows.Media.SolidColorBrush(_serverHost.IsBluetoothActive ? System.Windows.Media.Color.FromRgb(16, 185, 129) : System.Windows.Media.Color.FromRgb(148, 163, 184));
        }

        private void UpdatePairingAndQrUi() {
            int pin = AppSettingsService.Current.PairingCode;
            int port = AppSettingsService.Current.Port;
            var selectedEp = CmbNetworkInterfaces.SelectedItem as NetworkEndpointInfo;
            string ip = selectedEp?.IpAddress ?? NetworkAdapterHelper.GetPrimaryIpAddress(AppSettingsService.Current.PreferredNetworkIp);

            LblPairingCode.Text = pin.ToString();
            var wsUrl = $"ws://{ip}:{port}/?p={pin}&n=";
            var encryptedPayload = CryptoService.EncryptQrPayload(wsUrl);

            using var qrGenerator = new QRCodeGenerator();
            // Error correction level Q trades some density for the ability to read a partly
            // damaged code.
            using var qrCodeData = qrGenerator.CreateQrCode(encryptedPayload, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            // 16 pixels per module, with the quiet zone drawn around the code.
            byte[] qrBytes = qrCode.GetGraphic(16, new byte[] { 24, 27, 40 }, new byte[] { 255, 255, 255 }, true);
            using var ms = new System.IO.MemoryStream(qrBytes);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad decodes the image immediately, so the stream can be disposed when the method
            // ends; Freeze makes the bitmap read-only.
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); bmp.Freeze();
            ImgQrCode.Source = bmp;
        }

        /// <summary>
        /// Re-run on load, on each client connection and when the server reports a Pro status
        /// change, because Pro is unlocked by a connected phone.
        /// </summary>
        private void UpdateProStatusUi() {
            if (AppSettingsService.IsProActive) {
                LblProBadge.Text = "PRO UNLOCKED ✓";
                LblProBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                BadgeProStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 16, 185, 129));
                BadgeProStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                LblProBannerTitle.Text = "WiMeCo Pro Ecosystem Active ✓";
                LblProBannerTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                LblProBannerDesc.Text = "All desktop Pro features (Floating Mini Player, Remote Touchpad, Seek Bar, App Switcher & Smart Timers) are unlocked!";
                BtnUnlockOnPhone.Visibility = Visibility.Collapsed;
            } else {
                LblProBadge.Text = "FREE MODE";
                LblProBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                BadgeProStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 245, 158, 11));
                BadgeProStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                LblProBannerTitle.Text = "Unlock WiMeCo Pro Features";
                LblProBannerTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                LblProBannerDesc.Text = "Subscribe on the Android app to unlock Mini Player, Remote Touchpad, Seek Bar, App Switcher & Smart Timers.";
                BtnUnlockOnPhone.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A newly connected phone may carry Pro status, so the badge is refreshed along with the
        /// connection pill.
        /// </summary>
        private void OnClientConnected(ConnectedClientSession client) {
            Dispatcher.Invoke(() => {
                UpdateConnectionStatusPill();
                UpdateProStatusUi();
            });
        }

        private void OnClientDisconnected(ConnectedClientSession client) {
            Dispatcher.Invoke(UpdateConnectionStatusPill);
        }

        /// <summary>
        /// Only the first client is named, even when several are connected.
        /// </summary>
        private void UpdateConnectionStatusPill() {
            var clients = _serverHost.ConnectedClients;
            if (clients.Count > 0) {
                var first = clients.First();
                LblConnectionStatus.Text = $"Connected: {first.DeviceName} ({first.Transport})";
                DotConnection.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                BorderConnectionStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 16, 185, 129));
                BorderConnectionStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            } else {
                LblConnectionStatus.Text = "Waiting for Android Phone...";
                DotConnection.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                BorderConnectionStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 239, 68, 68));
                BorderConnectionStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
        }

        /// <summary>
        /// Single handler for media, volume and sleep-timer events, so each of them leads to a
        /// refresh plus a broadcast.
        /// </summary>
        private async void OnMediaOrAudioStateChanged() => await RefreshAndBroadcastAsync();

        /// <summary>
        /// Local UI first, then the broadcast, so this window and the phones show the same moment.
        /// </summary>
        private async Task RefreshAndBroadcastAsync() {
            await RefreshLocalMediaStateAsync();
            if (_serverHost != null) await _serverHost.BroadcastStateToAllClientsAsync();
        }

        /// <summary>
        /// Builds the state once, then applies it on the dispatcher, so this works whether it is
        /// called from the UI thread or from a service event.
        /// </summary>
        private async Task RefreshLocalMediaStateAsync() {
            var state = await _mediaService.BuildStatePayloadAsync(_audioService, _systemActions);
            await Dispatcher.InvokeAsync(() => {
                LblActiveAppName.Text = string.IsNullOrWhiteSpace(state.AppName) ? "No Active Player" : state.AppName;
                LblTrackTitle.Text = state.Title;
                LblTrackArtist.Text = state.Artist;
                BtnPlayPause.Content = state.IsPlaying ? "⏸ Pause" : "▶ Play";

                // Update System Tray Icon Tooltip with current track info
                string trayText = $"{state.Artist} - {state.Title}".Trim(' ', '-');
                // Trim removes the separator when one part is empty, so an empty artist with title
                // Song gives Song, and both empty gives an empty string that falls back to the
                // default text.
                if (string.IsNullOrWhiteSpace(trayText)) trayText = "WiMeCo — Universal Media Controller";
                // Long text is cut to 60 characters plus an ellipsis, so a 75-character line shows
                // as 63 characters.
                _notifyIcon.Text = trayText.Length > 60 ? trayText.Substring(0, 60) + "..." : trayText;

                // The flag brackets the slider write so the ValueChanged handler ignores it.
                _isUpdatingVolumeSlider = true;
                SliderVolume.Value = state.Volume;
                LblVolumePercent.Text = state.IsMuted ? "MUTE" : $"{state.Volume}%";
                BtnMute.Content = state.IsMuted ? "🔇" : "🔊";
                _isUpdatingVolumeSlider = false;

                if (!_isDraggingTimeline) {
                    // With no known duration the maximum is 100, and the position is clamped so it
                    // never exceeds the maximum.
                    SliderTimeline.Maximum = state.DurationSeconds > 0 ? state.DurationSeconds : 100;
                    SliderTimeline.Value = Math.Min(state.PositionSeconds, SliderTimeline.Maximum);
                    // Media of an hour or more shows hours too, so 3725 s shows as 1:02:05.
                    string timeFormat = state.DurationSeconds >= 3600 || state.PositionSeconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss";
                    LblTimeCurrent.Text = TimeSpan.FromSeconds(state.PositionSeconds).ToString(timeFormat);
                    LblTimeTotal.Text = TimeSpan.FromSeconds(state.DurationSeconds).ToString(timeFormat);
                }

                if (state.SleepTimerRemainingMinutes > 0) {
                    // The pausemedia action gets a readable label; any other action is shown
                    // upper-cased, so a 15-minute shutdown reads (SHUTDOWN in 15m).
                    string act = state.SleepTimerAction == "pausemedia" ? "PAUSE MEDIA" : state.SleepTimerAction.ToUpperInvariant();
                    LblSleepTimerStatus.Text = $" ({act} in {state.SleepTimerRemainingMinutes}m)";
                } else LblSleepTimerStatus.Text = " (Inactive)";

                _isUpdatingSessionCombo = true;
                // The session list is rebound every refresh; if no session matches
                // ActiveSessionId, the selection becomes null.
                CmbMediaSessions.ItemsSource = state.Sessions;
                CmbMediaSessions.DisplayMemberPath = "AppName";
                var activeSess = state.Sessions.FirstOrDefault(s => s.Id == state.ActiveSessionId);
                CmbMediaSessions.SelectedItem = activeSess;
                _isUpdatingSessionCombo = false;

                // A failed decode leaves the previous art and hash in place, so the same image is
                // tried again on the next tick.
                if (!string.IsNullOrWhiteSpace(state.ArtHash) && state.ArtHash != _lastDisplayedArtHash && !string.IsNullOrWhiteSpace(state.ImgBase64)) {
                    try {
                        var imgBytes = Convert.FromBase64String(state.ImgBase64);
                        using var ms = new System.IO.MemoryStream(imgBytes);
                        var bmp = new BitmapImage();
                        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); bmp.Freeze();
                        _currentArtImageSource = bmp;
                        ImgAlbumArt.Source = bmp;
                        _lastDisplayedArtHash = state.ArtHash;
                    } catch { }
                }
                _miniPlayer?.UpdateDisplay(state, _currentArtImageSource);
            });
        }

        /// <summary>
        /// Each transport button acts first, then refreshes and broadcasts, so phones see the
        /// change without waiting for a service event.
        /// </summary>
        private async void BtnPlayPause_Click(object sender, RoutedEventArgs e) { await _mediaService.PlayPauseAsync(); await RefreshAndBroadcastAsync(); }
        private async void BtnNext_Click(object sender, RoutedEventArgs e) { await _mediaService.NextAsync(); await RefreshAndBroadcastAsync(); }
        private async void BtnPrev_Click(object sender, RoutedEventArgs e) { await _mediaService.PrevAsync(); await RefreshAndBroadcastAsync(); }
        private async void BtnRewind10_Click(object sender, RoutedEventArgs e) { await _mediaService.SeekRelativeSecondsAsync(-10); await RefreshAndBroadcastAsync(); }
        private async void BtnForward10_Click(object sender, RoutedEventArgs e) { await _mediaService.SeekRelativeSecondsAsync(10); await RefreshAndBroadcastAsync(); }
        /// <summary>
        /// Only sends the player hotkey; no refresh follows.
        /// </summary>
        private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => _systemActions.ExecutePlayerHotkey("fullscreen");
        private async void BtnMute_Click(object sender, RoutedEventArgs e) { _audioService.ToggleMute(); await RefreshAndBroadcastAsync(); }

        /// <summary>
        /// IsLoaded keeps the initial slider value set during loading from being sent to the audio
        /// service.
        /// </summary>
        private async void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_isUpdatingVolumeSlider || !IsLoaded) return;
            // Rounded to a whole percent, so 42.6 sets 43.
            int percent = (int)Math.Round(e.NewValue);
            _audioService.SetVolumePercentage(percent);
            LblVolumePercent.Text = $"{percent}%";

            // Instant broadcast to all connected devices upon dragging slider
            if (_serverHost != null) {
                // Broadcasts without a local refresh because the label was just updated here.
                await _serverHost.BroadcastStateToAllClientsAsync();
            }
        }

        private void SliderTimeline_MouseDown(object sender, MouseButtonEventArgs e) => _isDraggingTimeline = true;
        /// <summary>
        /// The drag flag is cleared before the Pro check, so the timer resumes updating the slider
        /// even when the seek is refused.
        /// </summary>
        private async void SliderTimeline_MouseUp(object sender, MouseButtonEventArgs e) {
            _isDraggingTimeline = false;
            if (!RequireProFeature("Media Timeline Seek")) return;
            // The position is truncated to whole seconds, so 93.8 seeks to 93.
            await _mediaService.SeekToSecondsAsync((int)SliderTimeline.Value);
            await RefreshAndBroadcastAsync();
        }

        private async void CmbMediaSessions_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_isUpdatingSessionCombo || !IsLoaded) return;
            if (CmbMediaSessions.SelectedItem is MediaSessionItem item) {
                // If Pro is refused, the combo keeps the user's pick only until the next refresh
                // reselects the active session.
                if (!RequireProFeature("Multi-App Session Switcher")) return;
                _mediaService.SelectSession(item.Id);
                await RefreshAndBroadcastAsync();
            }
        }

        private void BtnStartDefaultPlayer_Click(object sender, RoutedEventArgs e) => _systemActions.StartDefaultPlayer();
        private void BtnSleep15_Click(object sender, RoutedEventArgs e) => SetSleepTimerFromUi(15);
        private void BtnSleep30_Click(object sender, RoutedEventArgs e) => SetSleepTimerFromUi(30);
        private void BtnSleep60_Click(object sender, RoutedEventArgs e) => SetSleepTimerFromUi(60);
        /// <summary>
        /// Cancelling a timer is not gated behind Pro, unlike setting one.
        /// </summary>
        private void BtnSleepCancel_Click(object sender, RoutedEventArgs e) => _systemActions.SetSleepTimer(0, "cancel");

        private void SetSleepTimerFromUi(int minutes) {
            if (!RequireProFeature("Smart Media & PC Timer")) return;
            // The action comes from the Tag of the selected power-action item, with pausemedia
            // used when nothing is selected or it has no tag.
            string action = (CmbPowerAction.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "pausemedia";
            _systemActions.SetSleepTimer(minutes, action);
        }

        /// <summary>
        /// Returns true at once when Pro is active; otherwise it shows a Yes/No prompt and always
        /// returns false, even after Yes.
        /// </summary>
        private bool RequireProFeature(string featureName) {
            if (AppSettingsService.IsProActive) return true;
            var result = MessageBox.Show(
                $"{featureName} is a WiMeCo Pro feature.\n\nSubscribe to WiMeCo Pro on the Android app and connect your phone to unlock all Pro features on Windows automatically.\n\nWould you like to open the Pro Upgrade screen on your connected phone now?",
                "WiMeCo Pro Feature",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes && _serverHost != null) {
                // Fire-and-forget: the paywall request is not awaited so the caller can return
                // immediately.
                _ = _serverHost.RequestConnectedPhoneToOpenPaywallAsync();
            }
            return false;
        }

        private void BtnOpenMiniPlayer_Click(object sender, RoutedEventArgs e) => ShowMiniPlayerIfAllowed();
        private void ShowMiniPlayerIfAllowed() {
            if (!RequireProFeature("Floating Mini Player")) return;
            // Layout is applied before showing so the window opens in the current mode.
            _miniPlayer.ApplyModeLayout();
            _miniPlayer.Show();
            _miniPlayer.Activate();
        }

        private void BtnOpenSettings_Click(object sender, RoutedEventArgs e) {
            var settingsWin = new SettingsWindow { Owner = this };
            // Only a confirmed dialog reapplies the mini player layout, since settings may have
            // changed its mode.
            if (settingsWin.ShowDialog() == true) {
                _miniPlayer?.ApplyModeLayout();
            }
        }

        private void BtnRegeneratePin_Click(object sender, RoutedEventArgs e) {
            // The upper bound is exclusive, so the code is 1000 to 9998 and always four digits.
            AppSettingsService.Current.PairingCode = RandomNumberGenerator.GetInt32(1000, 9999);
            AppSettingsService.Save();
            UpdatePairingAndQrUi();
            // Start is called again after the new code is saved and drawn, as the network-change
            // handler also does.
            _serverHost.Start();
            UpdateConnectionStatusPill();
        }

        /// <summary>
        /// Persists the chosen adapter address as preferred, so it is selected again on the next
        /// start or network change, and redraws the QR code for it.
        /// </summary>
        private void CmbNetworkInterfaces_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!IsLoaded) return;
            if (CmbNetworkInterfaces.SelectedItem is NetworkEndpointInfo selectedEp) {
                AppSettingsService.Current.PreferredNetworkIp = selectedEp.IpAddress;
                AppSettingsService.Save();
                UpdatePairingAndQrUi();
            }
        }

        /// <summary>
        /// With a phone connected, the paywall request is awaited before confirming; with none,
        /// only instructions are shown.
        /// </summary>
        private async void BtnUnlockOnPhone_Click(object sender, RoutedEventArgs e) {
            if (_serverHost != null && _serverHost.ConnectedClients.Count > 0) {
                await _serverHost.RequestConnectedPhoneToOpenPaywallAsync();
                MessageBox.Show("Sent upgrade prompt to your connected Android phone! Complete your subscription on the phone to unlock Pro on Windows.", "WiMeCo Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            } else {
                MessageBox.Show("Connect your Android phone to WiMeCo and subscribe to any Pro plan (Monthly, Quarterly, Semi-Annual, or Annual) to automatically unlock all Pro features on Windows!", "WiMeCo Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Search current track & artist title onto Google Search
        private void LblTrackTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            string searchQuery = (LblTrackArtist.Text + " " + LblTrackTitle.Text).Trim();
            // Skips the search when the labels are empty or still hold the No Media Available
            // placeholder.
            if (!string.IsNullOrWhiteSpace(searchQuery) && !searchQuery.Contains("No Media Available")) {
                try {
                    var url = $"https://www.google.com/search?q={Uri.EscapeDataString(searchQuery)}";
                    // UseShellExecute lets the shell open the URL in the default browser; failures
                    // are ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                } catch { }
            }
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e) {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://help-pages.example/wimeco.html") { UseShellExecute = true }); } catch { }
        }

        private void Window_StateChanged(object sender, EventArgs e) {
            // Minimizing hides to the tray only when the MinimizeToTray setting is on.
            if (WindowState == WindowState.Minimized && AppSettingsService.Current.MinimizeToTray) HideToSystemTray();
        }

        /// <summary>
        /// Hiding also removes the taskbar button, so the tray icon is the only way back.
        /// </summary>
        private void HideToSystemTray() { Hide(); ShowInTaskbar = false; }
        /// <summary>
        /// WindowState is reset because the window is usually hidden from the minimized state.
        /// </summary>
        private void RestoreFromSystemTray() { Show(); ShowInTaskbar = true; WindowState = WindowState.Normal; Activate(); }

        /// <summary>
        /// Unless exit came from the tray menu, an enabled MinimizeToTray turns the close into a
        /// hide.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (!_isExplicitExit && AppSettingsService.Current.MinimizeToTray) {
                e.Cancel = true;
                HideToSystemTray();
                ShowTrayNotification("WiMeCo is still running in the System Tray.");
            } else {
                // Shutdown stops the timer first so no refresh runs against disposed services.
                _uiRefreshTimer?.Stop();
                _miniPlayer?.Close();
                if (_notifyIcon != null) {
                    // The icon is hidden before disposal so it leaves the notification area
                    // straight away.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                _serverHost?.Dispose();
                _audioService?.Dispose();
            }
        }
    }
}
