/*
 * Keeps the user's settings as indented JSON under the roaming application data folder, and holds
 * one shared instance in Current that is loaded the first time the class is used. Load checks the
 * pairing code and port, and falls back to fresh defaults that it saves at once. Save writes
 * whatever Current holds, so callers change Current and then call Save. The class also tracks a
 * pro flag that has an expiry, and sets or removes a per-user Run registry value for starting at
 * sign-in.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace WiMeCo.Desktop.Services;

public class AppSettings
{
    public int Port { get; set; } = 8930;
    public int PairingCode { get; set; } = 0;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; } = false;
    public bool ShowMiniPlayer { get; set; } = true;
    public bool MiniPlayerSimpleMode { get; set; } = false;
    public bool NotifyOnClipboard { get; set; } = true;
    public bool OpenUrlsOnBrowser { get; set; } = true;
    public string DefaultPlayerOrPlaylist { get; set; } = "";
    public string PreferredNetworkIp { get; set; } = "";
    public bool ForceLegacyMode { get; set; } = false;
    public bool IsProUnlockedByAndroid { get; set; } = false;
    public DateTime? ProUnlockedUntilUtc { get; set; }
}

public static class AppSettingsService
{
    private static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WiMeCo");
    private static readonly string SettingsPath = Path.Combine(AppDataPath, "settings.v3.json");
    private const string RegistryRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RegistryValueName = "WiMeCo";

    /// <summary>
    /// Load assigns Current itself before calling Save, so on the defaults path Save already sees
    /// the new object while this initializer is still running.
    /// </summary>
    public static AppSettings Current { get; private set; } = Load();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null)
                {
                    // GetInt32's upper bound is exclusive, so a repaired code lies in 1000..9998.
                    // A stored 0, the property default, is always replaced. These repairs stay in
                    // memory only until something calls Save.
                    if (loaded.PairingCode < 1000 || loaded.PairingCode > 9999)
                    {
                        loaded.PairingCode = RandomNumberGenerator.GetInt32(1000, 9999);
                    }
                    if (loaded.Port <= 0 || loaded.Port > 65535)
                    {
                        loaded.Port = 8930;
                    }
                    Current = loaded;
                    return loaded;
                }
            }
        }
        // An unreadable file is copied aside first, so the fresh defaults saved below do not erase it.
        catch { try { File.Copy(SettingsPath, SettingsPath + ".bak", true); } catch { } }

        // Reached when the file is missing, deserializes to null (JSON "null"), or failed to
        // parse. The defaults are written straight away over the settings file.
        var fresh = new AppSettings { PairingCode = RandomNumberGenerator.GetInt32(1000, 9999), Port = 8930 };
        Current = fresh;
        Save();
        return fresh;
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataPath);
            var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public static bool IsProActive
    {
        get
        {
            // Reading this property has a side effect: once the expiry has passed, it clears the
            // flag and saves. With no expiry date, the unlock never lapses.
            if (!Current.IsProUnlockedByAndroid) return false;
            if (Current.ProUnlockedUntilUtc.HasValue)
            {
                if (Current.ProUnlockedUntilUtc.Value < DateTime.UtcNow)
                {
                    Current.IsProUnlockedByAndroid = false;
                    Save();
                    return false;
                }
            }
            return true;
        }
    }

    public static void SetProUnlocked(bool isPro, TimeSpan? validDuration = null)
    {
        Current.IsProUnlockedByAndroid = isPro;
        // Without a duration, the unlock lasts 35 days, so an unlock on day 0 expires on day 35.
        // Passing false also clears the date.
        Current.ProUnlockedUntilUtc = isPro ? DateTime.UtcNow.Add(validDuration ?? TimeSpan.FromDays(35)) : null;
        Save();
    }

    public static bool GetRunAtStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, false);
            // Only checks that the value exists, not that it points at this executable.
            return key?.GetValue(RegistryValueName) != null;
        }
        catch { return false; }
    }

    public static void SetRunAtStartup(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true);
            if (key == null) return;
            if (enable)
            {
                // If ProcessPath is null or blank, nothing is written and any existing value
                // stays. The quotes keep a path containing spaces as a single command.
                var path = Environment.ProcessPath ?? "";
                if (!string.IsNullOrWhiteSpace(path))
                    key.SetValue(RegistryValueName, $"\"{path}\"");
            }
            else
            {
                // Passing false avoids an exception when the value is already absent.
                key.DeleteValue(RegistryValueName, false);
            }
        }
        catch { }
    }
}
