using System;
using System.Collections.Generic;

namespace ZenraNo.MoonSweepers;

// Where a gift's dust is written, as pure functions: the strokes its units
// pay for, and the spiral cell each one lands on.
internal static class DustPlan
{
    // the default widest stroke, in metres
    internal const float MaxStroke = 12f;

    // The strokes a gift's units pay for, largest first (one unit = a circle
    // of width w1): each stroke takes as many units as fit in one circle of
    // maxStroke, and the last stroke carries the remainder.
    internal static List<float> Strokes(int units, float w1, float maxStroke = MaxStroke)
    {
        var ws = new List<float>();
        if (units < 1 || !(w1 > 0f)) return ws;
        // Units per stroke are the area ratio. With w1=4 and maxStroke=12 the ratio is 9, so 20
        // units become widths 12, 12 and 5.66. The epsilon keeps a float result just under a whole
        // number from being floored down.
        int ratio = Math.Max(1, (int)Math.Floor((maxStroke / w1) * (maxStroke / w1) + 1e-9));
        int left = units;
        while (left > 0)
        {
            int u = Math.Min(ratio, left);
            ws.Add((float)Math.Round(Math.Min(maxStroke, w1 * Math.Sqrt(u)), 2));
            left -= ratio;
        }
        return ws;
    }

    // The spiral cell for index inRing of ring `ring` at the given spacing
    // (ring 0 is the spot itself).
    internal static void Place(int ring, int inRing, float spacing, out float x, out float y)
    {
        if (ring <= 0) { x = y = 0f; return; }
        int n = 6 * ring;
        // Each ring's start angle is turned by a further half radian.
        double a = (2.0 * Math.PI) * inRing / n + ring * 0.5;
        x = (float)(Math.Cos(a) * ring * spacing);
        y = (float)(Math.Sin(a) * ring * spacing);
    }
}
