using System;

namespace Zalvoza.Core.Health;

/// <summary>
/// The colour of a meter bar for a 0–100 utilisation of something with no traffic-light logic
/// of its own — CPU, RAM and the GPU load share one ramp so the three read as the same kind
/// of reading. The ramp resolves to a plain colour rather than a brush.
/// A pure value function: unit tests never touch the GUI.
/// </summary>
public static class MeterRamp
{
    // One continuous route, not steps: a job that raises CPU from 30 % to 40 % should
    // change the colour the amount it changed, not pause until it crosses a stop.
    // The course runs through the mood colours — green, yellow, orange, red — and
    // ends at the title-bar crimson, because "pc can die" is a colour like the others.
    // Green ends where yellow starts so the stops read as a course, not a pair.
    static readonly (double T, byte R, byte G, byte B)[] Stops =
    {
        (0.00,  30, 122,  60), // green
        (0.45, 143, 201,  58), // green → yellow
        (0.72, 224, 165,  47), // orange
        (0.88, 226,  98,  42), // burnt orange → red
        (1.00, 200,  16,  46), // the title crimson, lifted to stay readable on the dark ramp
    };

    /// <summary>
    /// The course colour at 0–100 % utilisation (clamped, never extrapolated), blended
    /// linearly between the neighbouring stops — so every step of load is a visible
    /// step of colour.
    /// </summary>
    public static (byte R, byte G, byte B) Barva(double t)
    {
        // t is a fraction: 0.5 is half load, and anything above 1, such as 50, clamps to crimson.
        t = Math.Clamp(t, 0, 1);
        for (var i = 1; i < Stops.Length; i++)
        {
            // Picks the first stop at or above t, so t = 0 blends from green with k = 0 and
            // returns pure green.
            if (t > Stops[i].T) continue;
            var a = Stops[i - 1];
            var b = Stops[i];
            // Equal neighbouring positions would divide by zero; k = 0 takes the lower stop.
            var k = b.T > a.T ? (t - a.T) / (b.T - a.T) : 0;
            return (Mix(a.R, b.R, k), Mix(a.G, b.G, k), Mix(a.B, b.B, k));
        }
        var last = Stops[^1];
        return (last.R, last.G, last.B);
    }

    /// <summary>
    /// Example: t = 0.585 lies midway between 0.45 and 0.72, so R = 143 + 81 × 0.5 = 183.5 rounds
    /// to 184. A k within 0–1 keeps the result inside 0–255.
    /// </summary>
    static byte Mix(byte x, byte y, double k) => (byte)Math.Round(x + (y - x) * k);
}
