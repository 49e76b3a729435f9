using Microsoft.Win32;

namespace RemarkableSync.Services;

/// <summary>
/// Raises <see cref="OnResume"/> when Windows resumes from sleep.
/// </summary>
public sealed class PowerObserver : IDisposable
{
    public PowerObserver()
    {
        // SystemEvents is static, so this handler keeps the object reachable until Dispose removes
        // it.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    public Action? OnResume { get; set; }

    public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Suspend and other modes are ignored.
        if (e.Mode == PowerModes.Resume) OnResume?.Invoke();
    }
}
