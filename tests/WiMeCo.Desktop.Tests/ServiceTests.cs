/*
 * Tests that the state payload and the sleep timer and clipboard actions follow the services and
 * settings, using a phone connected to the shared server fixture for the cases that go through the
 * protocol. Each test restores the sleep timer, the pro flag and the clipboard setting in a
 * finally block, because the fixture and AppSettingsService are shared across the collection.
 */
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Services;
using Xunit;

namespace WiMeCo.Desktop.Tests;

[Collection("Server")]
public class ServiceTests
{
    private readonly ServerFixture _server;

    public ServiceTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task StatePayloadCarriesVolumeTimerAndProFromTheServices()
    {
        var media = new HybridMediaService();
        // The fields checked here are set before the payload's legacy-mode return, so the test
        // holds whether or not the media API is available.
        await media.InitializeAsync();
        try
        {
            _server.Actions.SetSleepTimer(30, "sleep");
            var state = await media.BuildStatePayloadAsync(_server.Audio, _server.Actions);
            Assert.Equal(_server.Audio.GetVolumePercentage(), state.Volume);
            Assert.Equal(30, state.SleepTimerRemainingMinutes);
            Assert.Equal("sleep", state.SleepTimerAction);
            // Pro is expected to start locked; other tests relock it in their finally blocks.
            Assert.False(state.IsProUnlocked);

            AppSettingsService.SetProUnlocked(true);
            Assert.True((await media.BuildStatePayloadAsync(_server.Audio, _server.Actions)).IsProUnlocked);
        }
        finally
        {
            _server.Actions.SetSleepTimer(0, "cancel");
            AppSettingsService.SetProUnlocked(false);
        }
    }

    [Fact]
    public async Task SleepTimerFromThePhoneNeedsProAndCancels()
    {
        using var phone = await _server.ConnectAsync();
        await phone.ReceiveStateAsync();
        int changes = 0;
        Action onChange = () => Interlocked.Increment(ref changes);
        _server.Actions.SleepTimerChanged += onChange;
        try
        {
            await phone.SendCommandAsync(ProtocolCommands.SLEEP_TIMER, "15|shutdown");
            // Without pro the command is ignored, and -1 is the value reported when no timer is
            // set, which matches the cancel check below.
            Assert.Equal(-1, (await phone.ReceiveStateAsync()).SleepTimerRemainingMinutes);

            AppSettingsService.SetProUnlocked(true);
            await phone.SendCommandAsync(ProtocolCommands.SLEEP_TIMER, "15|shutdown");
            var state = await phone.ReceiveStateAsync();
            Assert.Equal(15, state.SleepTimerRemainingMinutes);
            Assert.Equal("shutdown", state.SleepTimerAction);

            // Reset so that only events from the cancel call are counted.
            changes = 0;
            _server.Actions.SetSleepTimer(0, "cancel");
            Assert.Equal(1, changes);
            Assert.Equal(-1, _server.Actions.SleepTimerRemainingMinutes);
        }
        finally
        {
            _server.Actions.SleepTimerChanged -= onChange;
            _server.Actions.SetSleepTimer(0, "cancel");
            AppSettingsService.SetProUnlocked(false);
        }
    }

    [Fact]
    public async Task ClipboardTextNotifiesOnlyWhileTheSettingIsOn()
    {
        using var phone = await _server.ConnectAsync();
        await phone.ReceiveStateAsync();
        var notes = new List<string>();
        // Locked, because the handler can run on the server's thread while the test thread reads
        // the list.
        Action<string> onNote = note => { lock (notes) notes.Add(note); };
        _server.Actions.NotificationRequested += onNote;
        try
        {
            // Neither message is answered; the volume command after them is, once both are handled.
            async Task SendTextAndWaitAsync()
            {
                // A raw message with no command form, sent alongside a CLIPBOARD command, so both
                // kinds of text are covered.
                await phone.SendAsync("stream: plain text from the phone");
                await phone.SendCommandAsync(ProtocolCommands.CLIPBOARD, "more plain text");
                await phone.SendCommandAsync(ProtocolCommands.VOL_UP);
                await phone.ReceiveStateAsync();
            }

            AppSettingsService.Current.NotifyOnClipboard = false;
            await SendTextAndWaitAsync();
            Assert.Empty(notes);

            AppSettingsService.Current.NotifyOnClipboard = true;
            await SendTextAndWaitAsync();
            // One note for each of the two texts, showing that both paths honour the setting.
            Assert.Equal(2, notes.Count);
        }
        finally
        {
            _server.Actions.NotificationRequested -= onNote;
            AppSettingsService.Current.NotifyOnClipboard = true;
        }
    }
}
