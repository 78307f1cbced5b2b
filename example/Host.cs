// The host's part, shared by the start and the tests: the world that the game would build (HUD with a
// hotbar slot, the D.U.B. prefab, the local player), BepInEx's loading of a plugin (AddComponent on its manager
// object) and the engine's loop (physics frames, then Update and OnGUI).
using System;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host : IDisposable
{
    public readonly GameObject manager = new GameObject("BepInEx_Manager");
    public readonly Hud hud;
    public readonly RectTransform slot;
    public readonly ZNetScene scene;
    public readonly GameObject dummy;
    public Player player;

    public Host()
    {
        Chainloader.PluginInfos.Clear();
        hud = new GameObject("Hud", typeof(Hud)).GetComponent<Hud>();
        var hotbar = new GameObject("HotKeyBar", typeof(HotkeyBar));
        hotbar.transform.parent = hud.transform;
        slot = hotbar.GetComponent<HotkeyBar>().AddSlot(80f);
        scene = new GameObject("_ZNetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
        dummy = new GameObject("piece_TrainingDummy", typeof(Piece));
        dummy.GetComponent<Piece>().m_icon = Icon("TrainingDummy");
        scene.m_prefabs.Add(dummy);
        NewPlayer();
    }

    /// <summary>
    /// A player with its feet, the Run skill's icon and gear that slows it by 12.3 %, made the local player.
    /// </summary>
    public Player NewPlayer()
    {
        var body = new GameObject("Player", typeof(Player));
        new GameObject("FootStep", typeof(FootStep)).transform.parent = body.transform;
        player = body.GetComponent<Player>();
        player.m_equipmentMovementModifier = -0.123f;
        player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Run, m_icon = Icon("Run") });
        return Player.m_localPlayer = player;
    }

    /// <summary>
    /// At the edge of lava, where its slowdown is half its maximum.
    /// </summary>
    public void NearLava()
    {
        player.m_lavaProximity = 0.665f;
        player.m_lavaHeightFactor = 1f;
    }

    /// <summary>
    /// Deep North snow over this much of the ground under the player, 0 to 1.
    /// </summary>
    public void DeepSnow(float cover)
    {
        player.m_lastBiome = Heightmap.Biome.DeepNorth;
        player.m_lastHeightmap = new GameObject("Heightmap", typeof(Heightmap)).GetComponent<Heightmap>();
        player.m_lastHeightmap.m_cultivationMask = cover;
    }

    public Component Load(Type plugin) => manager.AddComponent(plugin);

    public void Physics(int frames)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            player.gameObject.SendMessage("FixedUpdate");
        }
    }

    public void Frame(float seconds = 1f)
    {
        Time.unscaledTime += seconds;
        manager.SendMessage("Update");
        manager.SendMessage("OnGUI");
    }

    public void Dispose()
    {
        Object.Destroy(manager);
        Object.Destroy(hud.gameObject);
    }

    private static Sprite Icon(string name) =>
        Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + " icon" }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
}
