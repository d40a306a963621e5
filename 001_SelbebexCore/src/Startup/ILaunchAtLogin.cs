namespace Selbebex.Core.Startup;

/// <summary>Turns starting the app at login on and off.</summary>
public interface ILaunchAtLogin
{
    bool IsEnabled { get; }
    /// <summary>
    /// Turns login start on or off; IsEnabled reports the current setting.
    /// </summary>
    void SetEnabled(bool enabled);
}
