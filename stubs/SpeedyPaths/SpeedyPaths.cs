// Stand-in for the optional SpeedyPaths plugin (GUID nex.SpeedyPaths): it only keeps the speed multiplier that the
// real plugin sets while the player is on a path, 1 meaning no change. Not that plugin: it patches nothing.
using BepInEx;

namespace SpeedyPaths
{
    [BepInPlugin("nex.SpeedyPaths", "SpeedyPaths", "1.0.0")]
    public class SpeedyPathsPlugin : BaseUnityPlugin
    {
        private static float _activeSpeedModifier = 1f;

        /// <summary>
        /// What the real plugin does when the player steps on or off a path.
        /// </summary>
        public static void SetActiveSpeedModifier(float multiplier) => _activeSpeedModifier = multiplier;
    }
}
