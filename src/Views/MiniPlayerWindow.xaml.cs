/*
 * Code-behind for a small player window placed at the bottom right of the work area. It has a full
 * layout and a compact one, chosen by the saved MiniPlayerSimpleMode setting. Its owner pushes
 * playback state in through UpdateDisplay. Button and slider handlers send commands to the media
 * and audio services, then await the supplied callback so the owner can react. While the timeline
 * slider is pressed, a flag stops incoming updates from moving it, and the seek is sent on
 * release.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WiMeCo.Desktop.Models;
using WiMeCo.Desktop.Services;

namespace WiMeCo.Desktop.Views;

public partial class MiniPlayerWindow : Window
{
    private readonly HybridMediaService _mediaService;
    private readonly AudioService _audioService;
    /// <summary>
    /// Awaited after every command. The handlers null-check it, but the constructor does not reject
    /// null.
    /// </summary>
    private readonly Func<Task> _onActionCompleted;
    private bool _isDraggingSlider = false;

    public MiniPlayerWindow(HybridMediaService mediaService, AudioService audioService, Func<Task> onActionCompleted)
    {
        InitializeComponent();
        _mediaService = mediaService;
        _audioService = audioService;
        _onActionCompleted = onActionCompleted;
        // Must come after InitializeComponent, because it touches the named grids.
        ApplyModeLayout();
    }

    public void ApplyModeLayout()
    {
        var settings = AppSettingsService.Current;
        if (settings.MiniPlayerSimpleMode)
        {
            Width = 460;
            Height = 64;
            FullModeGrid.Visibility = Visibility.Collapsed;
            CompactModeGrid.Visibility = Visibility.Visible;
        }
        else
        {
            Width = 410;
            Height = 165;
            FullModeGrid.Visibility = Visibility.Visible;
            CompactModeGrid.Visibility = Visibility.Collapsed;
        }
        PositionNearTray();
    }

    public void PositionNearTray()
    {
        var workingArea = SystemParameters.WorkArea;
        // Uses the Width and Height just set, which is why ApplyModeLayout calls this last. For
        // example, a work area whose right edge is 1920 with Width 410 gives Left 1496, a 14-pixel
        // margin.
        Left = workingArea.Right - Width - 14;
        Top = workingArea.Bottom - Height - 14;
    }

    public void UpdateDisplay(PlayerStatePayload state, ImageSource? artSource)
    {
        LblMiniApp.Text = string.IsNullOrWhiteSpace(state.AppName) ? "Media Player" : state.AppName;
        LblMiniTitle.Text = state.Title;
        LblMiniArtist.Text = state.Artist;
        // Produces "Artist — Title", or the title alone when the artist is blank.
        LblCompactTrack.Text = string.IsNullOrWhiteSpace(state.Artist) ? state.Title : $"{state.Artist} — {state.Title}";

        var playPauseText = state.IsPlaying ? "⏸" : "▶";
        BtnMiniPlayPause.Content = playPauseText;
        BtnCompactPlayPause.Content = playPauseText;

        // A null image keeps the previous artwork instead of clearing it.
        if (artSource != null)
        {
            ImgMiniArt.Source = artSource;
        }

        if (!_isDraggingSlider)
        {
            // The slider is disabled when seeking is unsupported or the duration is unknown. The
            // maximum falls back to 100 so the slider keeps a valid range, and the value is
            // capped: position 250 with duration 240 shows 240.
            SliderMiniTimeline.IsEnabled = state.CanSeek && state.DurationSeconds > 0;
            SliderMiniTimeline.Maximum = state.DurationSeconds > 0 ? state.DurationSeconds : 100;
            SliderMiniTimeline.Value = Math.Min(state.PositionSeconds, SliderMiniTimeline.Maximum);
        }
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is held down.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void BtnToggleMode_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppSettingsService.Current;
        // This is the same shared object the settings window reads when it opens.
        settings.MiniPlayerSimpleMode = !settings.MiniPlayerSimpleMode;
        AppSettingsService.Save();
        ApplyModeLayout();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Hiding keeps the instance alive so it can be shown again. A closed WPF window cannot be
        // reopened.
        Hide();
    }

    private async void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the service or the callback propagates out of this async void handler
        // to the dispatcher.
        await _mediaService.PlayPauseAsync();
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }

    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        await _mediaService.NextAsync();
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }

    private async void BtnPrev_Click(object sender, RoutedEventArgs e)
    {
        await _mediaService.PrevAsync();
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }

    private async void BtnVolUp_Click(object sender, RoutedEventArgs e)
    {
        // The volume step runs synchronously; only the callback is awaited.
        _audioService.VolumeUp();
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }

    private async void BtnVolDown_Click(object sender, RoutedEventArgs e)
    {
        _audioService.VolumeDown();
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }

    /// <summary>
    /// Pressing the slider freezes position updates from UpdateDisplay.
    /// </summary>
    private void SliderMiniTimeline_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _isDraggingSlider = true;

    private async void SliderMiniTimeline_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The flag is cleared before the seek is awaited, so updates arriving during the seek can
        // move the slider again. The value is truncated to whole seconds, for example 73.8 becomes
        // 73.
        _isDraggingSlider = false;
        await _mediaService.SeekToSecondsAsync((int)SliderMiniTimeline.Value);
        if (_onActionCompleted != null)
            await _onActionCompleted();
    }
}
