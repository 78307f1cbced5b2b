// The start: plays the host's part with the stand-ins in stubs/. It loads the plugin as BepInEx does (with the
// argument "speedypaths", the SpeedyPaths stand-in first, on a path at +40 %), then takes the player through a
// few places, running physics frames and then one refresh at each, so that each place prints the panel.
using System;
using System.Linq;
using MovementStats;
using SpeedyPaths;

var host = new Host();
if (args.Contains("speedypaths"))
{
    host.Load(typeof(SpeedyPathsPlugin));
    SpeedyPathsPlugin.SetActiveSpeedModifier(1.4f);
}
host.Load(typeof(Plugin));
var player = host.player;
var tar = new SE_Stats { name = "Tared", m_speedModifier = -0.5f };
var feet = player.GetComponentInChildren<FootStep>(true);

Console.WriteLine("-- arrival, before any physics frame");
host.Frame();
Step("plain ground", () => { });
Step("tar pit", () =>
{
    player.m_inLiquid = true;
    player.m_tarLevel = 0.3f;
    feet.m_groundMaterial = FootStep.GroundMaterial.Tar;
    player.GetSEMan().GetStatusEffects().Add(tar);
});
Step("water", () =>
{
    player.m_tarLevel = -10000f;
    player.m_waterLevel = 0.5f;
    feet.m_groundMaterial = FootStep.GroundMaterial.Default;
    player.GetSEMan().GetStatusEffects().Remove(tar);
});
Step("deep water", () =>
{
    player.m_waterLevel = 2f;
    player.m_swimming = true;
});
Step("edge of lava", () =>
{
    player.m_waterLevel = -10000f;
    player.m_inLiquid = player.m_swimming = false;
    host.NearLava();
});
Step("deep snow", () =>
{
    player.m_lavaProximity = 0f;
    host.DeepSnow(0.8f);
    feet.m_groundMaterial = FootStep.GroundMaterial.Snow;
});
Step("jump", () =>
{
    player.m_onGround = false;
    player.m_velocity = new UnityEngine.Vector3(0f, 4f, 0f);
});
Console.WriteLine("-- a new local player, before any physics frame");
host.NewPlayer();
host.Frame();
host.Dispose();

void Step(string place, Action change)
{
    Console.WriteLine("-- " + place);
    change();
    host.Physics(50);
    host.Frame();
}
