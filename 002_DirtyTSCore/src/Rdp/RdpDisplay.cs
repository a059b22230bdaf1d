/*
 * Converts a host pane's size and scale into the pixel size and scale pair a remote desktop server
 * renders at. Each dimension goes through ToPixels and is clamped, and the host scale snaps to a
 * listed desktop scale, which in turn picks the device scale.
 */
namespace DirtyTS.Core.Rdp;

/// <summary>The display geometry announced to the server.</summary>
public readonly record struct RdpDisplay(
    int Width, int Height, uint DesktopScale, uint DeviceScale);

/// <summary>Turns the host's display geometry into what the server should render at.</summary>
public static class RdpDisplayMath
{
    // The bounds a desktop dimension is clamped to.
    const int MinPixels = 200;
    const int MaxPixels = 8192;

    /// <summary>Converts a pane size - in device-independent pixels - into remote geometry.</summary>
    /// <remarks>
    /// The device-pixel size is width x DPI and height x DPI, rounded, with the width made even,
    /// and both clamped to the bounds above. The desktop scale is the supported value nearest the
    /// host's scale; the device scale follows from it.
    /// </remarks>
    public static RdpDisplay Compute(double dipWidth, double dipHeight, double dpiScale)
    {
        // Clearing the low bit drops an odd width by one before clamping, so 1000.5 DIPs at scale
        // 1.0 round to 1001 and then become 1000.
        var width = Math.Clamp(ToPixels(dipWidth, dpiScale) & ~1, MinPixels, MaxPixels);
        var height = Math.Clamp(ToPixels(dipHeight, dpiScale), MinPixels, MaxPixels);
        // A host scale of 1.37 gives 137 percent, which snaps to 125 (distance 12) rather than 150
        // (distance 13).
        var desktop = NearestDesktopScale(dpiScale * 100);
        var device = desktop < 125 ? 100u : desktop < 175 ? 140u : 180u;
        return new RdpDisplay(width, height, desktop, device);
    }

    static int ToPixels(double dip, double scale) =>
        (int)Math.Clamp(Math.Round(dip * scale, MidpointRounding.AwayFromZero), 0, 16384);

    // The desktop scale factors a host scale is snapped to.
    static readonly uint[] DesktopScales = [100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500];

    static uint NearestDesktopScale(double percent)
    {
        var best = DesktopScales[0];
        var bestDistance = Math.Abs(percent - best);
        foreach (var scale in DesktopScales)
        {
            var distance = Math.Abs(percent - scale);
            // Because the comparison is strict, a tie keeps the earlier, smaller scale, so 112.5
            // percent gives 100.
            if (distance < bestDistance) { best = scale; bestDistance = distance; }
        }
        return best;
    }
}
