/*
 * Tests settings loading and repair, the lifetime of a pro unlock, and port and firewall handling,
 * working on the real settings file in the user's application data folder.
 */
using System.Net;
using System.Net.Sockets;
using WiMeCo.Desktop.Networking;
using WiMeCo.Desktop.Services;
using Xunit;

namespace WiMeCo.Desktop.Tests;

[Collection("Server")]
public class SettingsAndNetworkTests
{
    /// <summary>
    /// The file that AppSettingsService reads and writes, so the tests can feed it input and
    /// inspect what it saved.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WiMeCo", "settings.v3.json");

    [Fact]
    public void LoadRepairsAnOutOfRangePinAndPort()
    {
        var before = AppSettingsService.Current;
        try
        {
            File.WriteAllText(SettingsPath, "{\"Port\":70000,\"PairingCode\":12}");
            var loaded = AppSettingsService.Load();
            // Load replaces Current instead of copying into it.
            Assert.Same(loaded, AppSettingsService.Current);
            Assert.InRange(loaded.PairingCode, 1000, 9999);
            // A port of 70000 is out of range and is reset to 8930, while the PIN of 12 is
            // replaced by a four-digit one.
            Assert.Equal(8930, loaded.Port);
        }
        finally
        {
            // The running server fixture keeps its own PIN and port.
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(before));
            AppSettingsService.Load();
        }
    }

    [Fact]
    public void ProUnlockLastsThirtyFiveDaysAndAnExpiredOneIsClearedAndSaved()
    {
        try
        {
            AppSettingsService.SetProUnlocked(true);
            Assert.True(AppSettingsService.IsProActive);
            // The range from 34.9 to 35 days allows for the time that passes between the unlock
            // and this check.
            Assert.InRange(AppSettingsService.Current.ProUnlockedUntilUtc!.Value - DateTime.UtcNow, TimeSpan.FromDays(34.9), TimeSpan.FromDays(35));

            // A negative duration creates an unlock that has already expired.
            AppSettingsService.SetProUnlocked(true, TimeSpan.FromMinutes(-1));
            Assert.False(AppSettingsService.IsProActive);
            Assert.False(AppSettingsService.Current.IsProUnlockedByAndroid);
            // The text match expects indented JSON, and shows that clearing an expired unlock is
            // also saved to the file.
            Assert.Contains("\"IsProUnlockedByAndroid\": false", File.ReadAllText(SettingsPath));
        }
        finally { AppSettingsService.SetProUnlocked(false); }
    }

    [Fact]
    public async Task BusyPortIsReplacedAndTheFirewallCallCompletes()
    {
        using var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        int taken = ((IPEndPoint)busy.LocalEndpoint).Port;

        // Given the occupied port, the helper must return a different port that is still valid.
        int port = NetworkAdapterHelper.FindAvailablePort(taken);
        Assert.NotEqual(taken, port);
        Assert.InRange(port, 1, 65535);
        // Not an administrator here, so netsh is never run.
        await NetworkAdapterHelper.EnsureFirewallRuleAsync(port);
    }
}
