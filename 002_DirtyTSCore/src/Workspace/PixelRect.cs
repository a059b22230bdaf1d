/*
 * Converts monitor and window rectangles between physical pixels and ScreenRect values. ToScreens
 * relies on OrderBy being stable, so several primaries or none keep the listed order.
 */
namespace DirtyTS.Core.Workspace;

/// <summary>A rectangle in Win32 physical pixels — the screen's own coordinate space.</summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Right is Left plus Width, so a rect at Left 0 with Width 100 has Right 100.
    /// </summary>
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}

/// <summary>A monitor as it appears in the screen's own coordinate space: physical pixels.</summary>
public readonly record struct MonitorPx(PixelRect Bounds, bool IsPrimary);

/// <summary>Converts between the screen's pixel coordinate space and <see cref="ScreenRect"/>.</summary>
public static class ScreenMath
{
    /// <summary>
    /// Monitors in <see cref="ScreenRect"/> order — the primary first, then every other in the order the
    /// screen lists them.
    /// </summary>
    public static IReadOnlyList<ScreenRect> ToScreens(IReadOnlyList<MonitorPx> monitors) =>
        monitors.OrderBy(m => m.IsPrimary ? 0 : 1).Select(m => ToRect(m.Bounds)).ToList();

    /// <summary>
    /// Copies the values unchanged. ToPixels rounds with Math.Round's default midpoint-to-even
    /// rule, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    public static ScreenRect ToRect(PixelRect p) => new(p.Left, p.Top, p.Width, p.Height);

    /// <summary>Back to pixels for a window: each coordinate is rounded to the nearest whole pixel.</summary>
    public static PixelRect ToPixels(ScreenRect r) =>
        new((int)Math.Round(r.Left), (int)Math.Round(r.Top),
            (int)Math.Round(r.Width), (int)Math.Round(r.Height));
}
