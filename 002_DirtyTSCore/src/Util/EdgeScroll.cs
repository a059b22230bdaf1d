/*
 * Maps a pointer position along a scrollable length to a signed number of rows to scroll while
 * dragging.
 */
namespace DirtyTS.Core.Util;

/// <summary>
/// Czysta funkcja przewijania przy przeciąganiu w pobliżu krawędzi.
/// </summary>
public static class EdgeScroll
{
    /// <summary>Liczba wierszy do przewinięcia: ujemna = w górę, 0 = nie przewijaj, dodatnia = w dół.
    /// W pasie [0,zone] albo [len-zone,len] zwraca 1 wiersz; poza obszarem dodaje jeden wiersz za każde
    /// kolejne <paramref name="ramp"/> DIP dalej, aż do <paramref name="max"/>.</summary>
    public static int Step(double pos, double length, double zone, double ramp, int max)
    {
        int Lines(double beyond)
        {
            // A position at or inside the edge, or a ramp that is zero, negative or NaN, gives
            // exactly one row.
            if (beyond <= 0 || !(ramp > 0)) return 1;
            var extra = Math.Floor(beyond / ramp);
            // With ramp 20 and max 5, a position of -50 gives floor(2.5) = 2, so 3 rows, returned
            // as -3; a position of -200 gives 10 ≥ 4, so 5 rows. Comparing before the cast keeps
            // large distances from overflowing the int.
            return extra >= max - 1 ? max : 1 + (int)extra;
        }
        // A length that is zero, negative or NaN, a NaN position, or a max below 1 never scrolls.
        if (!(length > 0) || double.IsNaN(pos) || max < 1) return 0;
        // Strefę obcinamy do połowy ekranu — inaczej górna i dolna krawędź nakładają się i
        // strefa "w górę" kradnie obszar tej "w dół".
        var z = Math.Min(Math.Max(zone, 0), length / 2);
        if (pos < z) return -Lines(-pos);
        if (pos > length - z) return Lines(pos - length);
        return 0;
    }
}
