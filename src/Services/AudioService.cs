/*
 * Wraps the master volume of the default multimedia playback device through NAudio's Core Audio
 * API. It offers read, set, step and mute calls, plus a VolumeChanged event raised from the
 * device's own change notifications. Each public call fetches the device through GetSafeEndpoint,
 * which acquires one again when none is held. An exception in any call triggers a full
 * re-initialization, so the next call works against whatever device is the default then. The
 * enumerator and endpoint are replaced under one lock, and Dispose unhooks the notification and
 * releases both.
 */
using System;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace WiMeCo.Desktop.Services;

public sealed class AudioService : IDisposable
{
    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _endpoint;
    /// <summary>
    /// Guards swapping the enumerator and endpoint. GetSafeEndpoint calls InitializeEndpointSafe
    /// while already holding it, which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed = false;

    public event Action<int, bool>? VolumeChanged;

    public AudioService()
    {
        InitializeEndpointSafe();
    }

    private void InitializeEndpointSafe()
    {
        lock (_lock)
        {
            try
            {
                // Releases the old device and its handler first, so repeated re-initialization
                // does not leave extra subscriptions that would raise VolumeChanged more than
                // once.
                UnhookEndpoint();
                _deviceEnumerator = new MMDeviceEnumerator();
                _endpoint = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                
                if (_endpoint?.AudioEndpointVolume != null)
                {
                    _endpoint.AudioEndpointVolume.OnVolumeNotification += OnCoreVolumeNotification;
                }
            }
            catch
            {
                // no-op
            }
        }
    }

    private void OnCoreVolumeNotification(AudioVolumeNotificationData data)
    {
        // Converts the 0..1 scalar to percent, for example 0.456 becomes 45.6 and rounds to 46.
        // Subscribers run inside the device notification callback.
        int pct = (int)Math.Round(data.MasterVolume * 100f);
        VolumeChanged?.Invoke(pct, data.Muted);
    }

    private MMDevice? GetSafeEndpoint()
    {
        lock (_lock)
        {
            if (_endpoint == null)
            {
                InitializeEndpointSafe();
            }
            return _endpoint;
        }
    }

    public int GetVolumePercentage()
    {
        try
        {
            // The endpoint is used after the lock is released. If it is replaced or the device is
            // gone in the meantime, the call throws and lands in the catch below.
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                return (int)Math.Round(endpoint.AudioEndpointVolume.MasterVolumeLevelScalar * 100f);
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
        // Returned when no device is available or the read failed, so callers cannot tell it apart
        // from a real 50%.
        return 50;
    }

    public bool GetIsMuted()
    {
        try
        {
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                return endpoint.AudioEndpointVolume.Mute;
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
        return false;
    }

    public void SetVolumePercentage(int volumePercent)
    {
        try
        {
            // For example, 150 clamps to 100 and is written as a scalar of 1.0.
            int clamped = Math.Clamp(volumePercent, 0, 100);
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = clamped / 100f;
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
    }

    public void VolumeUp()
    {
        try
        {
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                // The size of each step is set by the device, not by this code.
                endpoint.AudioEndpointVolume.VolumeStepUp();
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
    }

    public void VolumeDown()
    {
        try
        {
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                endpoint.AudioEndpointVolume.VolumeStepDown();
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
    }

    public void ToggleMute()
    {
        try
        {
            var endpoint = GetSafeEndpoint();
            if (endpoint?.AudioEndpointVolume != null)
            {
                endpoint.AudioEndpointVolume.Mute = !endpoint.AudioEndpointVolume.Mute;
            }
        }
        catch
        {
            InitializeEndpointSafe();
        }
    }

    private void UnhookEndpoint()
    {
        try
        {
            if (_endpoint?.AudioEndpointVolume != null)
            {
                _endpoint.AudioEndpointVolume.OnVolumeNotification -= OnCoreVolumeNotification;
            }
            _endpoint?.Dispose();
            _deviceEnumerator?.Dispose();
        }
        catch
        {
            // no-op
        }
        finally
        {
            // Runs even if disposal threw, so GetSafeEndpoint sees null and builds a new endpoint.
            _endpoint = null;
            _deviceEnumerator = null;
        }
    }

    public void Dispose()
    {
        // Repeated calls return here without touching the device.
        if (_disposed) return;
        _disposed = true;

        lock (_lock)
        {
            UnhookEndpoint();
        }
    }
}
