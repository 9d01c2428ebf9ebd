/*
 * A dialog that copies the shared settings into its controls when it opens. On Save, it writes
 * each control back into AppSettingsService.Current, updates the startup registry entry, and saves
 * the file. Cancel closes without touching Current. The run-at-startup box is read from the
 * registry, not from the settings object.
 */
using System.Windows;
using System.Windows.Controls;
using WiMeCo.Desktop.Services;

namespace WiMeCo.Desktop.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        LoadCurrentSettings();
    }

    private void LoadCurrentSettings()
    {
        var settings = AppSettingsService.Current;
        // Reflects the registry as it is now, so a value changed outside the app shows up here.
        ChkRunAtStartup.IsChecked = AppSettingsService.GetRunAtStartup();
        ChkStartMinimized.IsChecked = settings.StartMinimized;
        ChkMinimizeToTray.IsChecked = settings.MinimizeToTray;
        ChkForceLegacy.IsChecked = settings.ForceLegacyMode;
        ChkShowMiniPlayer.IsChecked = settings.ShowMiniPlayer;
        ChkCompactMiniPlayer.IsChecked = settings.MiniPlayerSimpleMode;
        ChkNotifyClipboard.IsChecked = settings.NotifyOnClipboard;
        ChkOpenUrls.IsChecked = settings.OpenUrlsOnBrowser;
        // Guards against a null string coming from the JSON file.
        TxtDefaultPlayer.Text = settings.DefaultPlayerOrPlaylist ?? string.Empty;
    }

    private void BtnBrowsePlayer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Default Media Player or Playlist",
            Filter = "All Supported (*.exe;*.m3u;*.m3u8;*.pls;*.mp3;*.mp4)|*.exe;*.m3u;*.m3u8;*.pls;*.mp3;*.mp4|All Files (*.*)|*.*"
        };

        // ShowDialog returns bool?, and only an explicit true counts as a selection.
        if (dialog.ShowDialog(this) == true)
        {
            TxtDefaultPlayer.Text = dialog.FileName;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppSettingsService.Current;
        // IsChecked is bool?, so an indeterminate (null) box counts as unchecked.
        settings.StartMinimized = ChkStartMinimized.IsChecked == true;
        settings.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
        settings.ForceLegacyMode = ChkForceLegacy.IsChecked == true;
        settings.ShowMiniPlayer = ChkShowMiniPlayer.IsChecked == true;
        settings.MiniPlayerSimpleMode = ChkCompactMiniPlayer.IsChecked == true;
        settings.NotifyOnClipboard = ChkNotifyClipboard.IsChecked == true;
        settings.OpenUrlsOnBrowser = ChkOpenUrls.IsChecked == true;
        // The path is only trimmed; nothing checks that the file exists.
        settings.DefaultPlayerOrPlaylist = TxtDefaultPlayer.Text?.Trim() ?? string.Empty;

        // The service swallows failures in both the registry update and the file save, so the
        // dialog still closes with true.
        AppSettingsService.SetRunAtStartup(ChkRunAtStartup.IsChecked == true);
        AppSettingsService.Save();

        // Assigning DialogResult throws unless the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
