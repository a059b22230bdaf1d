/*
 * A window or screen rectangle stored as position and size; Right and Bottom are derived and left
 * out of JSON.
 */
using System.Text.Json.Serialization;

namespace DirtyTS.Core.Workspace;

public readonly record struct ScreenRect(double Left, double Top, double Width, double Height)
{
    [JsonIgnore]
    public double Right => Left + Width;

    [JsonIgnore]
    public double Bottom => Top + Height;
}
