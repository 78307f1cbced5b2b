namespace MovementStats
{
    public static class SurfaceReadout
    {
        /// <summary>
        /// Twice the panel's 1 s refresh, so one missed physics frame doesn't drop the sample, while the -100 s
        /// start of the sample times reads as stale.
        /// </summary>
        private const float FreshSeconds = 2f;

        public static SurfaceMode Select(bool swimming, bool liquid, bool speedyInstalled) =>
            swimming ? SurfaceMode.Swimming : liquid ? SurfaceMode.Wading : speedyInstalled ? SurfaceMode.SpeedyPaths : SurfaceMode.Native;

        public static float? FreshPercent(float? percent, float age) => age <= FreshSeconds ? percent : null;

        /// <summary>
        /// An effect that is not active changes nothing, whatever its last sample was.
        /// </summary>
        public static float? ActivePercent(bool active, float? percent, float age) => active ? FreshPercent(percent, age) : 0f;

        /// <summary>
        /// The terms are percents of speed, so they multiply as ratios: +20 % and -50 % give -40 %. One unknown
        /// term makes the total unknown.
        /// </summary>
        public static float? Combine(float? speedy, float? terrain, float? liquid, float? tar)
        {
            var ratio = 1f;
            foreach (var term in new[] { speedy, terrain, liquid, tar })
            {
                if (term == null)
                {
                    return null;
                }
                ratio *= 1f + term.Value / 100f;
            }
            return (ratio - 1f) * 100f;
        }

        public static string Label(string ground, bool liquid, bool tared, bool lava) =>
            tared || ground == "Tar" ? "Dehet" : lava ? "Láva" : liquid ? "Voda" : "P";
    }
}
