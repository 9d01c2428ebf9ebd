/*
 * Drives other apps' media playback and builds the state snapshot that is sent to phones.
 * InitializeAsync must run first: until it succeeds, _manager stays null, every command falls back
 * to a key press, seeking does nothing and the payload holds only the service fields with Mode 0.
 * Events from the manager and from each subscribed session all end in MediaStateChanged. Commands,
 * seeking and the payload all act on the session that GetActiveSession resolves, so a
 * SelectSession call redirects all of them at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WiMeCo.Desktop.Models;
using Windows.Media.Control;

namespace WiMeCo.Desktop.Services;

/// <summary>
/// Controls media through the Windows media sessions API. In legacy mode (forced in settings, or
/// when the API is missing or fails) it presses the media keys instead and cannot seek or list
/// sessions. Failures are swallowed and never reach the callers.
/// </summary>
public sealed class HybridMediaService
{
    /// <summary>
    /// Virtual-key codes passed to SystemActionService.PressKey, used only when GetActiveSession
    /// finds no session.
    /// </summary>
    private const ushort VK_MEDIA_NEXT_TRACK = 0xB0, VK_MEDIA_PREV_TRACK = 0xB1, VK_MEDIA_STOP = 0xB2, VK_MEDIA_PLAY_PAUSE = 0xB3;

    /// <summary>
    /// Null when legacy mode is forced, before InitializeAsync, or after RequestAsync threw;
    /// GetActiveSession and BuildStatePayloadAsync test it before any use.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// Sessions that currently carry the OnSessionChanged handlers, kept so the handlers can be
    /// detached when the list is rebuilt; it also serves as the lock object.
    /// </summary>
    private readonly List<GlobalSystemMediaTransportControlsSession> _subscribedSessions = new();
    /// <summary>
    /// App id stored by SelectSession; a null id is stored as an empty string.
    /// </summary>
    private string _selectedSessionId = "";

    public event Action? MediaStateChanged;

    public async Task InitializeAsync()
    {
        // Returning here leaves _manager null, so the service stays in legacy mode for its whole
        // lifetime.
        if (AppSettingsService.Current.ForceLegacyMode) return;
        try
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // Sessions that were just added need their own handlers, so the handlers are
            // re-attached before listeners are told.
            _manager.SessionsChanged += (_, _) => { SubscribeToSessions(); MediaStateChanged?.Invoke(); };
            _manager.CurrentSessionChanged += (_, _) => MediaStateChanged?.Invoke();
            // Attaches to the sessions that already exist; SessionsChanged only reports later
            // changes.
            SubscribeToSessions();
        }
        catch { _manager = null; }
    }

    private void SubscribeToSessions()
    {
        try
        {
            lock (_subscribedSessions)
            {
                // Detaching before clearing keeps a session that is still in the new list from
                // ending up with the handler twice.
                foreach (var old in _subscribedSessions)
                {
                    old.MediaPropertiesChanged -= OnSessionChanged;
                    old.PlaybackInfoChanged -= OnSessionChanged;
                }
                _subscribedSessions.Clear();
                // _manager is set here because the only callers run after RequestAsync succeeded;
                // if this throws, the list stays partly rebuilt and the error is ignored.
                foreach (var session in _manager!.GetSessions())
                {
                    session.MediaPropertiesChanged += OnSessionChanged;
                    session.PlaybackInfoChanged += OnSessionChanged;
                    _subscribedSessions.Add(session);
                }
            }
        }
        catch { }
    }

    private void OnSessionChanged(GlobalSystemMediaTransportControlsSession sender, object args) => MediaStateChanged?.Invoke();

    /// <summary>
    /// The session picked with SelectSession while it still exists, otherwise the current one.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? GetActiveSession()
    {
        if (_manager == null) return null;
        try
        {
            // Matches on SourceAppUserModelId; when the chosen app has closed, this falls back to
            // GetCurrentSession, which can also be null.
            return _manager.GetSessions().FirstOrDefault(s => s.SourceAppUserModelId == _selectedSessionId) ?? _manager.GetCurrentSession();
        }
        catch { return null; }
    }

    public void SelectSession(string id) => _selectedSessionId = id ?? "";

    /// <summary>
    /// Each command runs on the active session, or presses the matching media key when there is
    /// none; PauseOnlyAsync falls back to the stop key.
    /// </summary>
    public Task PlayPauseAsync() => RunOrPressKeyAsync(s => s.TryTogglePlayPauseAsync().AsTask(), VK_MEDIA_PLAY_PAUSE);
    public Task NextAsync() => RunOrPressKeyAsync(s => s.TrySkipNextAsync().AsTask(), VK_MEDIA_NEXT_TRACK);
    public Task PrevAsync() => RunOrPressKeyAsync(s => s.TrySkipPreviousAsync().AsTask(), VK_MEDIA_PREV_TRACK);
    public Task PauseOnlyAsync() => RunOrPressKeyAsync(s => s.TryPauseAsync().AsTask(), VK_MEDIA_STOP);

    private async Task RunOrPressKeyAsync(Func<GlobalSystemMediaTransportControlsSession, Task<bool>> command, ushort legacyKey)
    {
        try
        {
            var session = GetActiveSession();
            // The bool returned by the Try call is discarded, so callers cannot tell when a
            // session refused the command.
            if (session != null) await command(session);
            else SystemActionService.PressKey(legacyKey);
        }
        catch { }
    }

    public async Task SeekToSecondsAsync(int seconds)
    {
        try
        {
            var session = GetActiveSession();
            // Negative seconds become 0, and the position is passed in ticks; there is no key
            // fallback, so nothing happens without a session.
            if (session != null) await session.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(Math.Max(0, seconds)).Ticks);
        }
        catch { }
    }

    /// <summary>
    /// Moves from the current position, clamped to the start and the end of the track.
    /// </summary>
    public async Task SeekRelativeSecondsAsync(int seconds)
    {
        try
        {
            var session = GetActiveSession();
            if (session == null) return;
            var timeline = session.GetTimelineProperties();
            var target = timeline.Position + TimeSpan.FromSeconds(seconds);
            if (target < timeline.StartTime) target = timeline.StartTime;
            // An EndTime of zero counts as unknown, so only the start clamp applies. Example:
            // position 1:00 and seconds -90 gives -0:30, which is clamped to the start time.
            if (timeline.EndTime > TimeSpan.Zero && target > timeline.EndTime) target = timeline.EndTime;
            await session.TryChangePlaybackPositionAsync(target.Ticks);
        }
        catch { }
    }

    /// <summary>
    /// lastArtHash is the hash the client already holds, so the art bytes are sent only when the
    /// hash differs. A Bluetooth client gets only the hash and never the image bytes.
    /// </summary>
    public async Task<PlayerStatePayload> BuildStatePayloadAsync(AudioService audio, SystemActionService actions, string lastArtHash = "", bool isBluetoothClient = false)
    {
        var payload = new PlayerStatePayload
        {
            Mode = _manager != null ? 1 : 0,
            Volume = audio.GetVolumePercentage(),
            IsMuted = audio.GetIsMuted(),
            SleepTimerRemainingMinutes = actions.SleepTimerRemainingMinutes,
            SleepTimerAction = actions.SleepTimerAction,
            IsProUnlocked = AppSettingsService.IsProActive
        };
        // In legacy mode the payload ends here, with Sessions empty and the track fields left at
        // their defaults.
        if (_manager == null) return payload;

        try
        {
            // Lists every session with its title and playing flag, not only the active one.
            foreach (var s in _manager.GetSessions())
            {
                var props = await s.TryGetMediaPropertiesAsync();
                payload.Sessions.Add(new MediaSessionItem
                {
                    Id = s.SourceAppUserModelId,
                    AppName = ReadableAppName(s.SourceAppUserModelId),
                    Title = props?.Title ?? "",
                    IsPlaying = s.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                });
            }

            var session = GetActiveSession();
            if (session == null) return payload;
            var media = await session.TryGetMediaPropertiesAsync();
            var playback = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();

            payload.ActiveSessionId = session.SourceAppUserModelId;
            payload.AppName = ReadableAppName(session.SourceAppUserModelId);
            // A blank title keeps the payload's default title instead of overwriting it.
            if (!string.IsNullOrWhiteSpace(media?.Title)) payload.Title = media.Title;
            payload.Artist = media?.Artist ?? "";
            payload.IsPlaying = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            payload.PlaybackType = playback?.PlaybackType?.ToString() ?? "";
            payload.CanSeek = playback?.Controls?.IsPlaybackPositionEnabled ?? false;

            // Both the duration and the position are measured from StartTime, so tracks whose
            // timeline does not start at zero still report from 0.
            var duration = timeline.EndTime - timeline.StartTime;
            // The session reports the position only when it changes, so time played since then is added.
            var position = timeline.Position - timeline.StartTime;
            // A LastUpdatedTime of MinValue means no update was ever reported. Example: position
            // 60 s, last updated 5 s ago and playing gives 65 s; while paused the value stays at
            // 60.
            if (payload.IsPlaying && timeline.LastUpdatedTime > DateTimeOffset.MinValue) position += DateTimeOffset.Now - timeline.LastUpdatedTime;
            // Keeps the extrapolated position from running past the end of the track.
            if (duration > TimeSpan.Zero && position > duration) position = duration;
            // The cast truncates, so a duration of 200.7 s is sent as 200.
            payload.DurationSeconds = (int)Math.Max(0, duration.TotalSeconds);
            payload.PositionSeconds = (int)Math.Max(0, position.TotalSeconds);

            if (media?.Thumbnail != null)
            {
                using var stream = (await media.Thumbnail.OpenReadAsync()).AsStreamForRead();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                byte[] art = ms.ToArray();
                if (art.Length > 0)
                {
                    // The hash is sent whenever art exists, so the client can compare it against
                    // what it already has.
                    payload.ArtHash = Convert.ToHexString(SHA256.HashData(art));
                    if (!isBluetoothClient && payload.ArtHash != lastArtHash) payload.ImgBase64 = Convert.ToBase64String(art);
                }
            }
        }
        catch { }
        // If anything above throws, the payload returns with whatever fields were filled in before
        // the failure.
        return payload;
    }

    /// <summary>
    /// Turns an app id such as "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic" or
    /// "Spotify.exe" into "ZuneMusic" or "Spotify".
    /// </summary>
    private static string ReadableAppName(string appId)
    {
        // Example "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic": splitting on '!' and
        // then on '_' keeps "Microsoft.ZuneMusic", which has no ".exe", so the text after the last
        // dot, "ZuneMusic", is returned. A null id gives "".
        var name = (appId ?? "").Split('!')[0].Split('_')[0];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name;
    }
}
