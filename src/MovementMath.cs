/*
 * Stateless helpers that turn x/z velocity into a formatted speed, compute percentage changes,
 * give lava and snow speed multipliers, compute anti-aliased rounded-corner alpha, and map
 * percentages to colours and text. SurfacePercent builds on EffectPercent, and FormatSpeed builds
 * on ConvertSpeed.
 */
using System;
using System.Globalization;

namespace MovementStats
{
    public static class MovementMath
    {
        public static float HorizontalSpeed(float x, float z) => (float)Math.Sqrt(x * x + z * z);
        public static float ConvertSpeed(float metersPerSecond, string unit) => unit switch
        {
            "km/h" => metersPerSecond * 3.6f,
            "mph" => metersPerSecond / 0.44704f,
            _ => metersPerSecond,
        };
        public static string FormatSpeed(float metersPerSecond, string unit)
        {
            // Unknown units fall back to "m/s", so the label matches the converted number; 10 m/s
            // with "km/h" gives "36.00 km/h".
            var normalized = unit is "km/h" or "mph" ? unit : "m/s";
            return ConvertSpeed(metersPerSecond, normalized).ToString("0.00", CultureInfo.InvariantCulture) + " " + normalized;
        }

        /// <summary>
        /// Null for non-finite input or a base within 0.001 of zero; before 10, after 12 gives 20.
        /// </summary>
        public static float? EffectPercent(float before, float after) =>
            float.IsNaN(before) || float.IsInfinity(before) || float.IsNaN(after) || float.IsInfinity(after) || Math.Abs(before) < 0.001f ? null : (after / before - 1f) * 100f;

        public static float? SurfacePercent(float before, float after, float liquidFactor)
        {
            var percent = EffectPercent(before, after);
            // The factor scales the ratio, not the percent: 20 with factor 0.5 gives (1.2 × 0.5 −
            // 1) × 100 = −40.
            return percent.HasValue && !float.IsNaN(liquidFactor) && !float.IsInfinity(liquidFactor) ? ((1f + percent.Value / 100f) * liquidFactor - 1f) * 100f : null;
        }

        public static float LavaFactor(float proximity, float height, float slowHeight, float slowMax) =>
            !(proximity > 0.33f) || !(height > slowHeight) ? 1f : 1f - (proximity - 0.33f) * 1.4925374f * slowMax;

        public static float SnowFactor(float thickness, float startHeight, float maxHeight, float slowMax, float groundY, float playerY) =>
            slowMax == 0f || thickness <= startHeight || groundY + thickness <= playerY || maxHeight <= startHeight ? 1f :
                1f - Math.Max(0f, Math.Min(1f, (groundY + thickness - playerY - startHeight) / (maxHeight - startHeight))) * slowMax;

        public static float CornerAlpha(float x, float y, float size, float radius)
        {
            var dx = Math.Max(Math.Max(radius - x, x - (size - radius)), 0);
            var dy = Math.Max(Math.Max(radius - y, y - (size - radius)), 0);
            // Size 10, radius 3 at (0,0) lies 4.24 from the arc centre, so 3.5 − 4.24 clamps to 0.
            return Math.Max(0f, Math.Min(1f, radius + 0.5f - (float)Math.Sqrt(dx * dx + dy * dy)));
        }

        public static float RectangleCornerAlpha(float x, float y, float width, float height, float radius)
        {
            var dx = Math.Max(Math.Max(radius - x, x - (width - radius)), 0);
            var dy = Math.Max(Math.Max(radius - y, y - (height - radius)), 0);
            return Math.Max(0f, Math.Min(1f, radius + 0.5f - (float)Math.Sqrt(dx * dx + dy * dy)));
        }

        public static string EquipmentColor(float percent)
        {
            if (float.IsNaN(percent) || float.IsInfinity(percent)) return "#FFFFFF";
            if (percent > 0.05f) return "#89E8A1";
            return new[] { "#FFFFFF", "#FFCCCC", "#FF9999", "#FF6666", "#FF3333", "#FF0000" }
                // One step per 5 negative points, capped at the last entry: −12 gives index 2,
                // "#FF9999".
                [(int)Math.Min(5, Math.Floor((Math.Max(0, -percent) + 0.00001) / 5.0))];
        }

        /// <summary>
        /// Magnitudes below 0.05 print as "0.0 %" with no sign.
        /// </summary>
        public static string Percent(float value) => (Math.Abs(value) < 0.05f ? 0f : value).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " %";
    }
}
