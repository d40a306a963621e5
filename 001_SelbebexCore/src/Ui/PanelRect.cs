namespace Selbebex.Core.Ui;

/// A rectangle in device-independent pixels.
public readonly record struct PanelRect(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Right and Bottom are exclusive edges: Left plus Width.
    /// </summary>
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}
