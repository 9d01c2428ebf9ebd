/*
 * Plain data classes that carry requests, player state, discovery replies and the command names
 * exchanged over the network. Every string property starts non-null, mostly as an empty string,
 * and every list starts empty, so readers can use members without null checks unless a caller
 * assigns null. ProtocolCommands only defines constant command strings and has no behaviour.
 */
using System.Collections.Generic;
using System;

namespace WiMeCo.Desktop.Models;

/// <summary>
/// Three string fields, each empty by default, so an instance created without values never holds
/// null.
/// </summary>
public class ClientRequestModel
{
    public string Mode { get; set; } = "";
    public string Data { get; set; } = "";
    public string LastArtHash { get; set; } = "";
}

public class MediaSessionItem
{
    public string Id { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsPlaying { get; set; }
}

public class PlayerStatePayload
{
    public int Mode { get; set; }
    public string Artist { get; set; } = "";
    /// <summary>
    /// The default is a readable placeholder rather than an empty string, so a payload built with
    /// no media details still shows a title.
    /// </summary>
    public string Title { get; set; } = "No Media Available";
    public string AppName { get; set; } = "";
    public bool IsPlaying { get; set; } = false;
    public bool IsMuted { get; set; } = false;
    public int Volume { get; set; } = 0;
    public int PositionSeconds { get; set; } = 0;
    public int DurationSeconds { get; set; } = 0;
    public bool CanSeek { get; set; } = false;
    public bool IsProUnlocked { get; set; } = false;
    public string PlaybackType { get; set; } = "";
    public string ImgBase64 { get; set; } = "";
    public string ArtHash { get; set; } = "";
    public string ActiveSessionId { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so code can add to or enumerate it without first creating it.
    /// </summary>
    public List<MediaSessionItem> Sessions { get; set; } = new List<MediaSessionItem>();

    /// <summary>
    /// Starts at -1 rather than 0, a value no real count of remaining minutes can take.
    /// </summary>
    public int SleepTimerRemainingMinutes { get; set; } = -1;
    public string SleepTimerAction { get; set; } = "";

    public string ServerAction { get; set; } = "";
}

public class DiscoveryResponseModel
{
    public string Type { get; set; } = "WIMECO_PC";
    /// <summary>
    /// Read from Environment.MachineName each time an instance is constructed, not once for the
    /// type.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string Ip { get; set; } = "";
    /// <summary>
    /// Starts empty, so only addresses a caller adds appear in it.
    /// </summary>
    public List<string> AllIps { get; set; } = new List<string>();
    public int Port { get; set; }
    public string Version { get; set; } = "3.0.0";
}

/// <summary>
/// The values are exact strings, and CLIPBOARD and UPDATE_DATA begin with a capital letter unlike
/// the rest, so any exact, case-sensitive match against incoming text must keep that casing.
/// </summary>
public static class ProtocolCommands
{
    public const string STREAM_START      = "startStream";
    public const string PLAY_PAUSE        = "playPause";
    public const string PLAYER_START      = "startPlayer";
    public const string VOL_UP            = "volUp";
    public const string VOL_DOWN          = "volDown";
    public const string VOL_SET           = "volSet";
    public const string PLAY_NEXT         = "playNext";
    public const string PLAY_PREV         = "playPrev";
    public const string FAST_FORWARD      = "ffwd";
    public const string FAST_REWIND       = "frew";
    public const string TOGGLE_FULLSCREEN = "fullscreen";
    public const string MUTE_UNMUTE       = "muteUnmute";
    public const string CLIPBOARD         = "Clipboard";
    public const string SEEK_TO           = "seekTo";
    public const string PLAYER_HOTKEY     = "hotkey";
    public const string SELECT_SESSION    = "selectSession";
    public const string SLEEP_TIMER       = "sleepTimer";
    public const string POWER_ACTION      = "powerAction";
    public const string MOUSE_MOVE        = "mousemove";
    public const string MOUSE_CLICK       = "mouseclick";
    public const string KEYBOARD_TEXT     = "kbtext";
    public const string PRO_HANDSHAKE     = "proHandshake";
    public const string OPEN_PAYWALL      = "openPaywall";
    public const string UPDATE_DATA       = "UpdateData";
}
