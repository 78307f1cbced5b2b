/*
 * Checks the pure rules without the game: how surface percents combine, are kept or dropped and
 * are labelled, how speeds and percents are formatted and coloured, the lava, snow and corner
 * factors, and that Inject refuses incomplete input.
 */
using System;
using System.Linq;
using HarmonyLib;
using MovementStats;
using Xunit;

public class RuleTests
{
    [Fact]
    public void Surface_readout_rules()
    {
        // Factors multiply: 1.2 × 0.5 = 0.6, or -40 %, where adding them would give -30 %.
        Assert.Equal(-40f, SurfaceReadout.Combine(20f, 0f, -50f, 0f).Value, 3);
        Assert.Null(SurfaceReadout.Combine(0f, null, 0f, 0f));
        Assert.Equal(-10f, SurfaceReadout.FreshPercent(-10f, 2f));
        // 2 is still accepted and 2.01 is not, so the limit is inclusive.
        Assert.Null(SurfaceReadout.FreshPercent(-10f, 2.01f));
        Assert.Equal(0f, SurfaceReadout.ActivePercent(false, null, 100f));
        Assert.Equal(-10f, SurfaceReadout.ActivePercent(true, -10f, 1f));
        // Swimming outranks wading, which outranks SpeedyPaths; with none of them set, the native
        // rules apply.
        Assert.Equal(SurfaceMode.Swimming, SurfaceReadout.Select(true, true, true));
        Assert.Equal(SurfaceMode.Wading, SurfaceReadout.Select(false, true, true));
        Assert.Equal(SurfaceMode.SpeedyPaths, SurfaceReadout.Select(false, false, true));
        Assert.Equal(SurfaceMode.Native, SurfaceReadout.Select(false, false, false));
        // The third flag or the name Tar gives Dehet first; otherwise the second flag picks Láva
        // or Voda by the fourth, and with neither it is P.
        Assert.Equal("Dehet", SurfaceReadout.Label("Default", true, true, true));
        Assert.Equal("Dehet", SurfaceReadout.Label("Tar", false, false, true));
        Assert.Equal("Láva", SurfaceReadout.Label("Default", true, false, true));
        Assert.Equal("Voda", SurfaceReadout.Label("Default", true, false, false));
        Assert.Equal("P", SurfaceReadout.Label("Default", false, false, false));
    }

    [Fact]
    public void Inject_refuses_a_missing_member_or_anchor()
    {
        var statusMods = AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods");
        var canMove = AccessTools.Method(typeof(Character), "CanMove");
        var lava = AccessTools.Field(typeof(Character), "m_lavaProximity");
        var begin = AccessTools.Method(typeof(Plugin), "BeginSurface");
        var end = AccessTools.Method(typeof(Plugin), "EndSurface");
        var walking = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(Character), "UpdateWalking"));
        Assert.Throws<ArgumentNullException>(() => SurfaceInstrumentation.Inject(walking, statusMods, canMove, lava, null, end));
        var error = Assert.Throws<InvalidOperationException>(() =>
            SurfaceInstrumentation.Inject(walking.Where(instruction => !instruction.Calls(canMove)), statusMods, canMove, lava, begin, end));
        Assert.Contains("CanMove", error.Message);
    }

    [Fact]
    public void Movement_math_rules()
    {
        // 10 m/s × 3.6 = 36 km/h, and × about 2.237 = 22.369 mph; an unknown unit such as knots
        // falls back to m/s.
        Assert.Equal(36f, MovementMath.ConvertSpeed(10f, "km/h"), 3);
        Assert.Equal(22.369f, MovementMath.ConvertSpeed(10f, "mph"), 3);
        Assert.Equal("10.00 m/s", MovementMath.FormatSpeed(10f, "knots"));
        // A value that rounds to zero at one decimal loses its minus sign, and positive values get
        // a plus.
        Assert.Equal("0.0 %", MovementMath.Percent(-0.04f));
        Assert.Equal("+12.3 %", MovementMath.Percent(12.34f));
        // Losses under 5 % stay white, -5 starts the red tints, which grow redder until pure red
        // by -40, and any gain is green.
        Assert.Equal("#FFFFFF", MovementMath.EquipmentColor(-4.9f));
        Assert.Equal("#FFCCCC", MovementMath.EquipmentColor(-5f));
        Assert.Equal("#FF3333", MovementMath.EquipmentColor(-24.9f));
        Assert.Equal("#FF0000", MovementMath.EquipmentColor(-40f));
        Assert.Equal("#89E8A1", MovementMath.EquipmentColor(1f));
        // (3 / 4 - 1) × 100 = -25; a zero or NaN base gives null instead.
        Assert.Equal(-25f, MovementMath.EffectPercent(4f, 3f));
        Assert.Null(MovementMath.EffectPercent(0f, 3f));
        Assert.Null(MovementMath.EffectPercent(float.NaN, 3f));
        Assert.Equal(1f, MovementMath.LavaFactor(0.33f, 1f, 0.8f, 0.5f));
        Assert.Equal(1f, MovementMath.LavaFactor(0.9f, 0.8f, 0.8f, 0.5f));
        Assert.Equal(0.75f, MovementMath.LavaFactor(0.665f, 1f, 0.8f, 0.5f), 4);
        Assert.Equal(1f, MovementMath.SnowFactor(0.8f, 0.2f, 1f, 0f, 0f, 0f));
        Assert.Equal(1f, MovementMath.SnowFactor(0.2f, 0.2f, 1f, 0.6f, 0f, 0f));
        Assert.Equal(1f, MovementMath.SnowFactor(0.8f, 0.2f, 1f, 0.6f, 0f, 0.9f));
        // The first three cases leave the speed unchanged, and 1.5 with the rest as shown gives
        // 0.4.
        Assert.Equal(0.4f, MovementMath.SnowFactor(1.5f, 0.2f, 1f, 0.6f, 0f, 0f), 4);
        Assert.Equal(0f, MovementMath.CornerAlpha(0.5f, 0.5f, 64f, 9f));
        Assert.Equal(0.5f, MovementMath.RectangleCornerAlpha(0f, 9f, 96f, 64f, 9f));
    }
}
