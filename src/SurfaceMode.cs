/*
 * Cases the surface readout chooses between, with swimming ranked above wading, SpeedyPaths and
 * native.
 */
namespace MovementStats
{
    public enum SurfaceMode
    {
        Native,
        SpeedyPaths,
        Wading,
        Swimming,
    }
}
