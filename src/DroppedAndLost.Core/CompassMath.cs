using System;
using System.Collections.Generic;

namespace DroppedAndLost.Core
{
    /// <summary>One tick on the compass ribbon, relative to the heading.</summary>
    public sealed class CompassTick
    {
        public float Offset;
        public string Label;        // "" for minor ticks
        public bool Major;
    }

    /// <summary>Bearing maths for the client-side ribbon. 0 = north (+Z), 90 = east.</summary>
    public static class CompassMath
    {
        private static readonly string[] Names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        public static float Normalize(float deg)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and needs the +360 to
            // become 330.
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            return deg;
        }

        /// <summary>Signed shortest rotation from -> target, in (-180, 180].</summary>
        public static float Delta(float from, float target)
        {
            float d = Normalize(target - from);
            // Exactly 180 stays positive. From 350 to 10 gives +20; from 10 to 350 gives -20.
            return d > 180f ? d - 360f : d;
        }

        public static string Cardinal(float deg)
        {
            // Angles from 337.5 up round to 8, and % 8 folds that back to N.
            int i = (int)Math.Round(Normalize(deg) / 45f) % 8;
            return Names[i];
        }

        /// <summary>Tick offsets within ± halfSpan of the heading, every `step` degrees, cardinals labelled.</summary>
        public static List<CompassTick> Ticks(float heading, float halfSpan, float step)
        {
            var list = new List<CompassTick>();
            // Starts at the first multiple of step at or above heading - halfSpan; step must be
            // positive. The 0.001 slack keeps the last tick despite float drift. Heading 100,
            // halfSpan 30, step 15 gives 75, 90, 105 and 120, with 90 labelled E.
            for (float off = (float)Math.Ceiling((heading - halfSpan) / step) * step; off <= heading + halfSpan + 0.001f; off += step)
            {
                float abs = Normalize(off);
                // Testing near 45 as well as near 0 catches multiples that drift just below 45.
                bool major = Math.Abs(abs % 45f) < 0.001f || Math.Abs(abs % 45f - 45f) < 0.001f;
                list.Add(new CompassTick { Offset = off - heading, Label = major ? Cardinal(abs) : "", Major = major });
            }
            return list;
        }
    }
}
