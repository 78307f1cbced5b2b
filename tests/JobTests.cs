using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MovementStats;
using SpeedyPaths;
using UnityEngine;
using Xunit;

/// <summary>
/// Registers under SpeedyPaths' GUID but has no _activeSpeedModifier field, so the reader can only
/// report an error.
/// </summary>
[BepInPlugin("nex.SpeedyPaths", "SpeedyPaths", "0.0.1")]
public class PathsWithoutModifier : BaseUnityPlugin
{
}

public class JobTests : HostTest
{
    [Fact]
    public void Load_installs_and_logs_each_patch()
    {
        Load();
        foreach (var patch in new[] { "GroundSpeedPatch", "LiquidResistancePatch", "TarSpeedPatch" })
        {
            // The prefix is the log level padded to seven characters, followed by the plugin's
            // name.
            Assert.Contains("[Info   :Movement Stats] Installed " + patch + "\n", output.ToString());
        }
    }

    [Fact]
    public void Equipment_row_shows_the_gear_after_V_or_after_the_dub_icon()
    {
        host.scene.m_prefabs.Clear();
        Load();
        // With no prefabs to take an icon from, the row keeps the V label; once the dummy prefab
        // is back, its icon replaces the label.
        Assert.Matches(@"font \d+: V: <color=#FF9999>-12\.3 %</color>", Step());
        host.scene.m_prefabs.Add(host.dummy);
        var frame = Step();
        Assert.Matches(@"font \d+: <color=#FF9999>-12\.3 %</color>", frame);
        Assert.Contains(") TrainingDummy icon (", frame);
    }

    [Fact]
    public void Speed_row_shows_the_horizontal_speed_in_the_set_unit_from_the_next_frame()
    {
        var plugin = Load();
        player.m_velocity = new Vector3(3f, 5f, 4f);
        // Only x and z count: sqrt(3² + 4²) = 5 m/s, and y = 5 is ignored.
        var frame = Step(0);
        Assert.Contains(": 5.00 m/s\n", frame);
        Assert.Contains(") Run icon (", frame);
        plugin.Config.Bind("1. Display", "Speed unit", "m/s", "").Value = "km/h";
        // 5 m/s × 3.6 = 18 km/h, seen on the frame after the setting changes.
        Assert.Contains(": 18.00 km/h\n", Step(0, 0.25f));
    }

    [Fact]
    public void Surface_row_shows_the_observed_terrain_slowdown()
    {
        Load();
        Step();
        // The first frame's forward speed is the unslowed baseline that later frames are compared
        // against.
        var plain = player.GetVelocity().z;
        void Observed(string label)
        {
            var frame = Step();
            // The expected text is built from the real speed ratio, so it follows whatever
            // slowdown the game applied.
            Assert.Contains(label + ": <color=#FF8585>" + MovementMath.Percent((player.GetVelocity().z / plain - 1f) * 100f) + "</color>", frame);
        }
        host.NearLava();
        Observed("Láva");
        player.m_lavaProximity = 0f;
        host.DeepSnow(0.8f);
        Observed("P");
    }

    [Fact]
    public void Fallback_applies_lava_and_snow_once_each_and_agrees_with_the_observed_sample()
    {
        Load();
        host.NearLava();
        host.DeepSnow(0.7f);
        // With lava alone at -25.0 % (factor 0.75), -53.1 % leaves 0.469 / 0.75 ≈ 0.625 for the
        // snow, each applied once.
        Assert.Contains("Láva≈ <color=#FF8585>-53.1 %</color>", Step(0));
        Assert.Contains("Láva: <color=#FF8585>-53.1 %</color>", Step());
        // Sunk 0.1 m into 0.7 m of snow, less than its start height: only the lava slows.
        player.transform.position = new Vector3(0f, 0.6f, 0f);
        Assert.Contains("Láva: <color=#FF8585>-25.0 %</color>", Step());
        Assert.Contains("Láva≈ <color=#FF8585>-25.0 %</color>", Step(0, 3f));
    }

    [Fact]
    public void Surface_row_in_liquid_and_air()
    {
        Load();
        player.m_inLiquid = true;
        player.m_waterLevel = 0.5f;
        Assert.Contains(": Voda: <color=#FF8585>-25.0 %</color>", Step());
        player.m_waterLevel = -10000f;
        player.m_tarLevel = 0.3f;
        player.GetSEMan().GetStatusEffects().Add(new SE_Stats { name = "Tared", m_speedModifier = -0.5f });
        // Counting the status effect's -50 % as a factor of 0.5, -57.5 % leaves 0.425 / 0.5 = 0.85
        // for the tar itself.
        Assert.Contains(": Dehet: <color=#FF8585>-57.5 %</color>", Step());
        player.m_swimming = true;
        Assert.Contains(": Plavání\n", Step());
        player.m_inLiquid = player.m_swimming = player.m_onGround = false;
        // Neither in liquid nor on the ground, the row shows no percent.
        Assert.Contains(": P: vzduch\n", Step());
    }

    [Fact]
    public void SpeedyPaths_modifier_joins_the_surface_total()
    {
        host.Load(typeof(SpeedyPathsPlugin));
        SpeedyPathsPlugin.SetActiveSpeedModifier(1.4f);
        Load();
        player.m_inLiquid = true;
        player.m_waterLevel = 0.5f;
        // The 1.4 multiplier and the -25 % of the water compound: 1.4 × 0.75 = 1.05, shown as +5.0
        // %.
        Assert.Contains(": Voda: <color=#89E8A1>+5.0 %</color>", Step());
    }

    [Fact]
    public void Unreadable_SpeedyPaths_shows_a_question_mark_and_warns_once()
    {
        host.Load(typeof(PathsWithoutModifier));
        Load();
        Assert.Contains(": P: ?\n", Step());
        Step();
        Assert.Single(output.ToString().Split('\n'), line => line.Contains("SpeedyPaths integration unavailable"));
    }

    [Fact]
    public void Surface_diagnostics_log_each_change_once()
    {
        Load().Config.Bind("3. Diagnostics", "Surface diagnostics", false, "").Value = true;
        int Logged() => output.ToString().Split('\n').Count(line => line.Contains("] Surface: "));
        Step();
        var logged = Logged();
        Step();
        // A second frame on an unchanged surface logs nothing new.
        Assert.Equal(logged, Logged());
        host.NearLava();
        Step();
        Step();
        // Moving near lava adds exactly one line across two frames.
        Assert.Equal(logged + 1, Logged());
    }

    [Fact]
    public void Panel_is_sized_from_the_hotbar_kept_on_screen_and_hidden_with_the_hud_death_or_setting()
    {
        var config = Load().Config;
        host.slot.size = new Vector2(60f, 60f);
        config.Bind("2. Position", "Width step", 1, "").Value = 3;
        config.Bind("2. Position", "Left percent", 2f, "").Value = 100f;
        var frame = Step();
        // 1800 = 1920 - 120: a left percent of 100 is held back so the 120-wide panel ends at the
        // stub's screen width.
        Assert.Contains("GUI.DrawTexture (x:1800, y:302.4, width:120, height:60) MovementStats rounded background RGBA(0, 0, 0, 0.25)", frame);
        Assert.Equal(3, frame.Split('\n').Count(line => line.Contains(" font 14: ")));
        // The HUD root is private, so it is read by reflection in order to switch it off.
        var root = (GameObject)AccessTools.Field(typeof(Hud), "m_rootObject").GetValue(host.hud);
        root.SetActive(false);
        Assert.DoesNotContain("GUI.", Step());
        root.SetActive(true);
        player.m_dead = true;
        Assert.DoesNotContain("GUI.", Step());
        player.m_dead = false;
        config.Bind("1. Display", "Enabled", true, "").Value = false;
        Assert.DoesNotContain("GUI.", Step());
    }

    [Fact]
    public void A_new_local_player_gets_its_own_samples()
    {
        Load();
        host.NearLava();
        Assert.Contains("Láva: ", Step());
        host.NewPlayer();
        // The new player starts without the earlier lava samples, so the estimate is a neutral 0.0
        // %.
        Assert.Contains(": P≈ <color=#FFFFFF>0.0 %</color>", Step(0));
    }

    [Fact]
    public void Unload_removes_the_patches()
    {
        var plugin = Load();
        var id = typeof(Plugin).GetCustomAttribute<BepInPlugin>().GUID;
        string[] Owners() => Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners).ToArray();
        Assert.Contains(id, Owners());
        // In the stub, destroying the plugin runs its OnDestroy at once, and that removes the
        // patches owned by its GUID.
        Object.Destroy(plugin);
        Assert.DoesNotContain(id, Owners());
    }
}
