/*
 * Shows a small on-screen panel with three rows: the equipment movement modifier, the current
 * horizontal speed, and a surface speed modifier. Harmony patches on status-effect speed changes,
 * liquid resistance and Character.UpdateWalking call static hooks on the single Instance. Those
 * hooks store before/after speeds and timestamps in fields. Update samples once per second of
 * unscaled time, combines these samples with SpeedyPaths readings or a reflection-based terrain
 * fallback, and caches formatted strings. OnGUI draws the strings through IMGUI members invoked by
 * reflection, sizes the panel from a measured hotbar slot, and shrinks the font until every row
 * fits.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MovementStats;

/// <summary>
/// The soft dependency lets the plugin load without SpeedyPaths, while BepInEx loads SpeedyPaths
/// first when it is present.
/// </summary>
[BepInPlugin("cz.torrodor.valheim.movementstats", "Movement Stats", "0.1.8")]
[BepInDependency("nex.SpeedyPaths", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake before the patches are installed. The static hooks do nothing while it is null,
    /// and OnDestroy clears it only if it still points to this object.
    /// </summary>
    internal static Plugin Instance;
    private Harmony harmony;
    private ConfigEntry<bool> modEnabled;
    private ConfigEntry<bool> showRunIcon;
    private ConfigEntry<bool> showEquipmentIcon;
    private ConfigEntry<bool> surfaceDiagnostics;
    /// <summary>
    /// Cached together with speedyType, and rebuilt in UpdateSurfaceText when the SpeedyPaths
    /// plugin instance has a different runtime type.
    /// </summary>
    private SpeedyPathsReader speedyReader;
    private Type speedyType;
    /// <summary>
    /// Holds the last diagnostic written so that LogSurface skips identical lines on later samples.
    /// </summary>
    private string lastSurfaceDiagnostic;
    private bool speedyErrorLogged;
    private ConfigEntry<float> backgroundTransparency;
    private ConfigEntry<int> widthStep;
    private ConfigEntry<string> speedUnit;
    /// <summary>
    /// Placeholder row texts shown until Update takes its first sample.
    /// </summary>
    private string equipmentText = "V: —";
    private string speedText = "— m/s";
    private string surfaceText = "P: —";
    /// <summary>
    /// Starting at -100 makes these sample timestamps look old until a hook records a real sample.
    /// The player-change reset in Update sets them back to -100.
    /// </summary>
    private float surfaceTime = -100f;
    private float liquidTime = -100f;
    private float tarTime = -100f;
    private Texture2D roundedBackground;
    private Sprite runIcon;
    private Sprite equipmentIcon;
    private bool equipmentIconFailed;
    private bool fallbackLogged;
    private float playerFirstSeen;
    private ConfigEntry<float> left;
    private ConfigEntry<float> top;
    private Player trackedPlayer;
    private float nextUpdate;
    /// <summary>
    /// Set by BeginSurface and consumed and cleared by EndSurface. Because it is null between
    /// pairs, an EndSurface with no matching begin is ignored.
    /// </summary>
    private float? terrainBefore;
    private float? terrainPercent;
    private float? liquidPercent;
    private float? tarPercent;
    /// <summary>
    /// Raw liquid speeds from the latest CaptureLiquid call. They are used only in the diagnostic
    /// log line.
    /// </summary>
    private float liquidBefore;
    private float liquidAfter;
    /// <summary>
    /// IMGUI types and members resolved by reflection in InitializeGui on the first OnGUI call. A
    /// null style means they have not been resolved yet.
    /// </summary>
    private Type guiType;
    private Type styleType;
    private Type contentType;
    private object style;
    private MethodInfo label;
    private MethodInfo drawTexture;
    private MethodInfo drawTextureCoords;
    private MethodInfo calcSize;
    private PropertyInfo guiColor;
    /// <summary>
    /// Set when any drawing step throws. OnGUI then draws nothing for the rest of the plugin's
    /// lifetime.
    /// </summary>
    private bool guiFailed;
    private bool runIconFailed;
    /// <summary>
    /// Side length of the panel in pixels. It keeps the default 80 until MeasureHotbar finds a
    /// suitable hotbar slot.
    /// </summary>
    private float tileSide = 80f;
    /// <summary>
    /// Reused buffer for RectTransform.GetWorldCorners, so each hotbar measurement needs no new
    /// array.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];

    private void Awake()
    {
        Instance = this;
        Config.Remove(new ConfigDefinition("1. Display", "Font size"));
        Config.Remove(new ConfigDefinition("1. Display", "Test effects row"));
        modEnabled = Config.Bind("1. Display", "Enabled", true, "Zobrazit ukazatel pohybu. Pismo se automaticky vejde do velikosti slotu rychleho vyberu.");
        backgroundTransparency = Config.Bind("1. Display", "Background transparency", 75f, new ConfigDescription("Pruhlednost pozadi v procentech: 0 = nepruhledne, 100 = uplne pruhledne. Text a ikona zustavaji citelne.", new AcceptableValueRange<float>(0f, 100f)));
        showRunIcon = Config.Bind("1. Display", "Show running icon", true, "Zobrazit puvodni ikonu dovednosti Beh u rychlosti.");
        surfaceDiagnostics = Config.Bind("3. Diagnostics", "Surface diagnostics", false,
            "Zapisovat do LogOutput.log zmeny hodnoty a zdroje modifikatoru povrchu (SpeedyPaths nebo zakladni hra).");
        widthStep = Config.Bind("2. Position", "Width step", 1, new ConfigDescription("Sirka panelu ve trech krocich: 1 = puvodni ctverec (100 %), 2 = 150 %, 3 = 200 %. Vyska zustava stejna.", new AcceptableValueRange<int>(1, 3)));
        showEquipmentIcon = Config.Bind("1. Display", "Show equipment icon", true, "Zobrazit misto V puvodni stavebni ikonu D.U.B. (piece_TrainingDummy).");
        speedUnit = Config.Bind("1. Display", "Speed unit", "m/s", new ConfigDescription("Jednotka zobrazovane rychlosti: m/s, km/h nebo mph.", new AcceptableValueList<string>("m/s", "km/h", "mph")));
        // Changing the unit sets nextUpdate to 0, so the next Update resamples at once instead of
        // waiting up to one second.
        speedUnit.SettingChanged += (_, __) => nextUpdate = 0f;
        left = Config.Bind("2. Position", "Left percent", 2f, new ConfigDescription("Vodorovna pozice v procentech obrazovky.", new AcceptableValueRange<float>(0f, 100f)));
        top = Config.Bind("2. Position", "Top percent", 28f, new ConfigDescription("Svisla pozice v procentech obrazovky.", new AcceptableValueRange<float>(0f, 100f)));
        harmony = new Harmony("cz.torrodor.valheim.movementstats");
        // Each patch class is installed on its own. If one target fails, only an error is logged,
        // the other patches still install, and the matching readout gets no hook samples.
        foreach (var type in new[] { typeof(GroundSpeedPatch), typeof(LiquidResistancePatch), typeof(TarSpeedPatch) })
        {
            try { harmony.CreateClassProcessor(type).Patch(); Logger.LogInfo("Installed " + type.Name); }
            catch (Exception e) { Logger.LogError(type.Name + " unavailable: " + e); }
        }
        Logger.LogInfo("Movement Stats 0.1.8 loaded. Refresh 1 s.");
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        // A different local player, or null after leaving a world, clears every cached sample,
        // icon and failure flag, so nothing from the previous character is shown. nextUpdate is
        // set to 0 to force an immediate sample.
        if (player != trackedPlayer)
        {
            trackedPlayer = player;
            surfaceTime = liquidTime = tarTime = -100f;
            terrainBefore = terrainPercent = liquidPercent = tarPercent = null;
            runIcon = equipmentIcon = null;
            equipmentIconFailed = fallbackLogged = runIconFailed = false;
            playerFirstSeen = Time.unscaledTime;
            nextUpdate = 0f;
        }
        // Throttled by unscaled time, so a change of game time scale does not alter the one-second
        // refresh.
        if (!player || !modEnabled.Value || Time.unscaledTime < nextUpdate)
        {
            return;
        }

        nextUpdate = Time.unscaledTime + 1f;
        LoadEquipmentIcon();
        var equipmentPercent = player.GetEquipmentMovementModifier() * 100f;
        // When the equipment icon will be drawn in front of this row, the "V: " prefix is dropped.
        // The modifier is scaled to percent first, so -0.05 becomes -5 before colouring and
        // formatting.
        equipmentText = (showEquipmentIcon.Value && equipmentIcon ? "" : "V: ") + "<color=" + MovementMath.EquipmentColor(equipmentPercent) + ">" +
            MovementMath.Percent(equipmentPercent) + "</color>";
        var velocity = player.GetVelocity();
        // Only the x and z components are used, so jumping and falling do not count toward the
        // shown speed.
        speedText = MovementMath.FormatSpeed(MovementMath.HorizontalSpeed(velocity.x, velocity.z), speedUnit.Value);
        UpdateSurfaceText(player);
        // The running icon is looked up once. GetSkillDef is invoked by reflection, and a failure
        // sets runIconFailed so the lookup is not repeated every second.
        if (showRunIcon.Value && !runIconFailed && !runIcon)
        {
            try
            {
                var skills = player.GetSkills();
                if (AccessTools.Method(typeof(Skills), "GetSkillDef", null, null).Invoke(skills, new object[] { Skills.SkillType.Run }) is Skills.SkillDef definition)
                {
                    runIcon = definition.m_icon;
                }
            }
            catch (Exception e)
            {
                runIconFailed = true;
                Logger.LogWarning("Running icon unavailable: " + e.Message);
            }
        }
        // The hotbar is measured on every sample, so the panel size follows later changes to the
        // hotbar's on-screen size.
        MeasureHotbar();
    }

    private void LoadEquipmentIcon()
    {
        // Skips the lookup when the icon is disabled, already loaded, or failed before, and when
        // no ZNetScene exists yet.
        if (!showEquipmentIcon.Value || equipmentIcon || equipmentIconFailed || !ZNetScene.instance)
        {
            return;
        }

        try
        {
            var prefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            if (!prefab)
            {
                // A missing prefab does not set equipmentIconFailed, so the lookup runs again on
                // the next sample.
                return;
            }

            var piece = prefab.GetComponent<Piece>();
            if (piece && piece.m_icon)
            {
                equipmentIcon = piece.m_icon;
            }
        }
        catch (Exception e)
        {
            equipmentIconFailed = true;
            Logger.LogWarning("D.U.B. equipment icon unavailable: " + e.Message);
        }
    }

    private void UpdateSurfaceText(Player player)
    {
        // SpeedyPaths counts as installed only when its plugin entry exists and has a live plugin
        // instance.
        var speedyInstalled = Chainloader.PluginInfos.TryGetValue("nex.SpeedyPaths", out var speedyInfo) && speedyInfo.Instance;
        var liquid = player.InLiquid();
        var mode = SurfaceReadout.Select(player.IsSwimming(), liquid, speedyInstalled);
        // While swimming, the row shows a single word and no percentage, and the rest of the
        // surface logic is skipped.
        if (mode == SurfaceMode.Swimming)
        {
            surfaceText = "Plavání";
            LogSurface("Swimming; wading resistance not displayed as a walking modifier");
            return;
        }

        var tared = false;
        // Every active status effect is scanned, and the name is matched both with and without the
        // "(Clone)" suffix.
        foreach (var effect in player.GetSEMan().GetStatusEffects())
        {
            if (effect && (effect.name == "Tared" || effect.name == "Tared(Clone)"))
            {
                tared = true;
            }
        }

        // Without SpeedyPaths the contribution starts at 0. With SpeedyPaths installed but
        // unreadable it becomes null, and that null is what Combine receives. The warning for this
        // case is logged only once per reader.
        float? speedy = 0f;
        var speedySource = "none";
        if (speedyInstalled)
        {
            var type = speedyInfo.Instance.GetType();
            if (speedyReader == null || speedyType != type)
            {
                speedyType = type;
                speedyReader = new SpeedyPathsReader(type);
                speedyErrorLogged = false;
                Logger.LogInfo("Surface source: native terrain plus live SpeedyPaths " + speedyInfo.Metadata.Version);
            }
            if (speedyReader.TryRead(out var speedyValue, out speedySource, out var speedyError))
            {
                speedy = speedyValue;
            }
            else
            {
                speedy = null;
                if (!speedyErrorLogged)
                {
                    Logger.LogWarning("SpeedyPaths integration unavailable: " + speedyError);
                    speedyErrorLogged = true;
                }
            }
        }

        // The terrain value observed through the UpdateWalking hook is used when FreshPercent
        // accepts its age. Otherwise the reflection fallback is read, and the text shows "≈"
        // instead of ":".
        var terrain = SurfaceReadout.FreshPercent(terrainPercent, Time.unscaledTime - surfaceTime);
        var fallbackTerrain = terrain == null;
        if (fallbackTerrain)
        {
            terrain = ReadNativeTerrain(player);
        }
        // Liquid and tar samples only take part while the player is wading or tared, subject to
        // ActivePercent's check of each sample's age.
        var liquidValue = SurfaceReadout.ActivePercent(mode == SurfaceMode.Wading, liquidPercent, Time.unscaledTime - liquidTime);
        var tarValue = SurfaceReadout.ActivePercent(tared, tarPercent, Time.unscaledTime - tarTime);
        var total = SurfaceReadout.Combine(speedy, terrain, liquidValue, tarValue);
        var ground = ReadGroundMaterial(player);
        // The lava flag only affects the label. Any reflection failure in this block leaves lava
        // false and keeps the ground material as read.
        var lava = false;
        try
        {
            Func<string, float> field = name => Convert.ToSingle(AccessTools.Field(typeof(Character), name).GetValue(player));
            lava = MovementMath.LavaFactor(field("m_lavaProximity"), field("m_lavaHeightFactor"), field("m_lavaSlowHeight"), field("m_lavaSlowMax")) != 1f;
            // In liquid where the tar level is above the water level, the material is reported as
            // "Tar" whatever FootStep returned.
            if (liquid && field("m_tarLevel") > field("m_waterLevel"))
            {
                ground = "Tar";
            }
        }
        catch
        {
        }
        var prefix = SurfaceReadout.Label(ground, liquid, tared, lava);
        // When the player is airborne and not in liquid, a fixed air text replaces the percentage.
        if (!liquid && !player.IsOnGround())
        {
            surfaceText = "P: vzduch";
        }
        else
        {
            // A null total still shows the surface label, followed by ": ?" instead of a coloured
            // value.
            surfaceText = total != null ? Colored(prefix + (fallbackTerrain ? "≈ " : ": "), total.Value) : prefix + ": ?";
        }
        // The full diagnostic string is built on every sample. LogSurface writes it only when
        // diagnostics are enabled and the text differs from the last line written.
        LogSurface("material=" + ground + "; SpeedyPaths(" + speedySource + ")=" + Describe(speedy) +
            "; terrain=" + Describe(terrain) + (fallbackTerrain ? " fallback" : " observed") +
            "; liquid=" + Describe(liquidValue) + "; tar=" + Describe(tarValue) +
            "; total=" + Describe(total) + "; liquid speed=" +
            liquidBefore.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " -> " +
            liquidAfter.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        // The note is logged at most once per player. It waits until 3 seconds after the player
        // appeared, so the short gap before the first hook sample does not trigger it.
        if (fallbackTerrain && !fallbackLogged && Time.unscaledTime - playerFirstSeen > 3f)
        {
            Logger.LogInfo("Native terrain observer has no fresh sample; using the native lava/snow fallback when available.");
            fallbackLogged = true;
        }
    }

    private static string Describe(float? value) => value.HasValue ? MovementMath.Percent(value.Value) : "unavailable";

    private string ReadGroundMaterial(Player player)
    {
        try
        {
            // The search includes inactive children. A missing FootStep component or any
            // reflection failure gives "Unknown".
            var step = player.GetComponentInChildren<FootStep>(true);
            if (!step)
            {
                return "Unknown";
            }
            return AccessTools.Method(typeof(FootStep), "GetGroundMaterial", null, null)
                .Invoke(step, new object[] { player, player.transform.position })?.ToString() ?? "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }

    private void LogSurface(string diagnostic)
    {
        // Turning diagnostics off clears the remembered line, so turning them on again logs the
        // current state once more.
        if (!surfaceDiagnostics.Value)
        {
            lastSurfaceDiagnostic = null;
            return;
        }
        if (lastSurfaceDiagnostic == diagnostic)
        {
            return;
        }
        Logger.LogInfo("Surface: " + diagnostic);
        lastSurfaceDiagnostic = diagnostic;
    }

    private float? ReadNativeTerrain(Player player)
    {
        // Swimming gives no terrain value, and UpdateSurfaceText receives null.
        if (player.IsSwimming())
        {
            return null;
        }
        try
        {
            Func<string, float> field = name => Convert.ToSingle(AccessTools.Field(typeof(Character), name).GetValue(player));
            // The lava and snow factors multiply, and the result becomes a percentage. For
            // example, a factor of 0.8 gives (0.8 - 1) * 100 = -20.
            var factor = MovementMath.LavaFactor(
                field("m_lavaProximity"),
                field("m_lavaHeightFactor"),
                field("m_lavaSlowHeight"),
                field("m_lavaSlowMax"));
            // The snow slowdown is added only when the last recorded biome is Deep North and a
            // heightmap is still recorded.
            if (Convert.ToInt32(AccessTools.Field(typeof(Character), "m_lastBiome").GetValue(player)) == (int)Heightmap.Biome.DeepNorth)
            {
                if (AccessTools.Field(typeof(Character), "m_lastHeightmap").GetValue(player) is Heightmap heightmap && heightmap)
                {
                    var deepSnowHeight = field("m_deepSnowSlowMaxHeight");
                    // The cultivation mask at the player's position is scaled by the maximum
                    // deep-snow height before it is passed to SnowFactor.
                    var cultivation = heightmap.GetCultivationMask(player.transform.position) * deepSnowHeight;
                    var groundHeight = (Vector3)AccessTools.Field(typeof(Character), "m_lastGroundHeight").GetValue(player);
                    factor *= MovementMath.SnowFactor(
                        cultivation,
                        field("m_deepSnowSlowStartHeight"),
                        deepSnowHeight,
                        field("m_deepSnowSlowMax"),
                        groundHeight.y,
                        player.transform.position.y);
                }
            }
            return (factor - 1f) * 100f;
        }
        catch (Exception e)
        {
            // The warning is written on each failed read until fallbackLogged becomes true.
            if (!fallbackLogged) Logger.LogWarning("Native terrain fallback unavailable: " + e.Message);
            return null;
        }
    }

    private static string Colored(string prefix, float value)
    {
        // Values within ±0.05 percent stay white. For example, 0.03 is white, -3 gets the negative
        // colour and +3 gets the positive colour.
        var colour = value < -0.05f ? "#FF8585" : (value > 0.05f ? "#89E8A1" : "#FFFFFF");
        return prefix + "<color=" + colour + ">" + MovementMath.Percent(value) + "</color>";
    }

    private void MeasureHotbar()
    {
        // The first active hotbar element whose width is between 20 pixels and a third of the
        // screen width becomes the tile size. If no element qualifies, the previous tileSide is
        // kept.
        foreach (var bar in FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None))
        {
            if (!bar.gameObject.activeInHierarchy || !(AccessTools.Field(typeof(HotkeyBar), "m_elements")?.GetValue(bar) is IEnumerable elements))
            {
                continue;
            }
            foreach (var element in elements)
            {
                if (!(AccessTools.Field(element.GetType(), "m_go")?.GetValue(element) is GameObject go) || !go || !go.activeInHierarchy || go.transform is not RectTransform rect || !rect)
                {
                    continue;
                }
                rect.GetWorldCorners(corners);
                // GetWorldCorners fills the corners starting at the bottom-left, so corners[2] is
                // the top-right corner and the x difference is the slot width.
                var measured = Mathf.Abs(corners[2].x - corners[0].x);
                if (measured >= 20f && measured <= Screen.width / 3f)
                {
                    tileSide = measured;
                    return;
                }
            }
        }
    }

    internal static void BeginSurface(Character character, float speed)
    {
        var plugin = Instance;
        // The hooks run for every Character, so all of them filter for the local player.
        if (plugin != null && character == Player.m_localPlayer)
        {
            plugin.terrainBefore = speed;
        }
    }

    internal static void EndSurface(Character character, float speed)
    {
        var plugin = Instance;
        if (plugin == null || character != Player.m_localPlayer || plugin.terrainBefore == null)
        {
            return;
        }
        // A completed begin/end pair becomes a percentage with a timestamp. UpdateSurfaceText
        // checks the age of that timestamp before it uses the value.
        plugin.terrainPercent = MovementMath.EffectPercent(plugin.terrainBefore.Value, speed);
        plugin.surfaceTime = Time.unscaledTime;
        plugin.terrainBefore = null;
    }

    internal static void CaptureLiquid(Character character, float before, float after)
    {
        var plugin = Instance;
        if (plugin == null || character != Player.m_localPlayer)
        {
            return;
        }
        plugin.liquidBefore = before;
        plugin.liquidAfter = after;
        plugin.liquidPercent = MovementMath.EffectPercent(before, after);
        plugin.liquidTime = Time.unscaledTime;
    }

    internal static void CaptureTar(SE_Stats effect, Character character, float before, float after)
    {
        var plugin = Instance;
        // ModifySpeed runs for every SE_Stats effect, so only effects named Tared, with or without
        // the clone suffix, are recorded.
        if (plugin == null || character != Player.m_localPlayer || (effect.name != "Tared" && effect.name != "Tared(Clone)"))
        {
            return;
        }
        plugin.tarPercent = MovementMath.EffectPercent(before, after);
        plugin.tarTime = Time.unscaledTime;
    }

    private void InitializeGui()
    {
        // These types are resolved by assembly-qualified name with throwOnError set. A missing
        // module throws, OnGUI catches it, and drawing is disabled.
        guiType = Type.GetType("UnityEngine.GUI, UnityEngine.IMGUIModule", true);
        styleType = Type.GetType("UnityEngine.GUIStyle, UnityEngine.IMGUIModule", true);
        contentType = Type.GetType("UnityEngine.GUIContent, UnityEngine.IMGUIModule", true);
        var skin = guiType.GetProperty("skin").GetValue(null, null);
        var defaultLabel = skin.GetType().GetProperty("label").GetValue(skin, null);
        // Styling a copy of the skin's label style leaves the shared skin unchanged.
        style = Activator.CreateInstance(styleType, new object[] { defaultLabel });
        styleType.GetProperty("richText").SetValue(style, true, null);
        styleType.GetProperty("wordWrap").SetValue(style, false, null);
        // The enum type exists only at runtime here, so the alignment is built from its numeric
        // value through Enum.ToObject.
        styleType.GetProperty("alignment").SetValue(style, Enum.ToObject(styleType.GetProperty("alignment").PropertyType, 4), null);
        label = guiType.GetMethod("Label", new[] { typeof(Rect), typeof(string), styleType });
        drawTexture = guiType.GetMethod("DrawTexture", new[] { typeof(Rect), typeof(Texture) });
        drawTextureCoords = guiType.GetMethod("DrawTextureWithTexCoords", new[] { typeof(Rect), typeof(Texture), typeof(Rect) });
        calcSize = styleType.GetMethod("CalcSize", new[] { contentType });
        guiColor = guiType.GetProperty("color");
        // DrawTextureWithTexCoords is not required. When it is missing, OnGUI builds its icon
        // array without icons.
        if (label == null || drawTexture == null || calcSize == null)
        {
            throw new MissingMethodException("Unity IMGUI methods not found");
        }
    }

    private void EnsureBackground(float width, float height)
    {
        // The texture height is fixed at 64, and the width follows the panel's aspect ratio so the
        // corners stay round. For example, a 120 by 80 panel gives 64 * 1.5 = 96 texels.
        var textureWidth = Mathf.Max(1, Mathf.RoundToInt(64f * width / height));
        if (roundedBackground && roundedBackground.width == textureWidth)
        {
            return;
        }
        // The texture is rebuilt only when the width in texels changes, and the old one is
        // destroyed first.
        if (roundedBackground)
        {
            Destroy(roundedBackground);
        }

        roundedBackground = new Texture2D(textureWidth, 64, TextureFormat.RGBA32, false)
        {
            name = "MovementStats rounded background",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var pixels = new Color[textureWidth * 64];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < textureWidth; x++)
            {
                // Pixels are white with alpha from the corner function, so GUI.color tints the
                // texture when it is drawn.
                pixels[y * textureWidth + x] = new Color(1f, 1f, 1f,
                    MovementMath.RectangleCornerAlpha(x + 0.5f, y + 0.5f, textureWidth, 64f, 9f));
            }
        }
        roundedBackground.SetPixels(pixels);
        // Uploads without mipmaps and marks the texture as no longer readable on the CPU.
        roundedBackground.Apply(false, true);
    }

    private void OnGUI()
    {
        var player = Player.m_localPlayer;
        if (!modEnabled.Value || !player || player.IsDead() || guiFailed)
        {
            return;
        }
        var hud = Hud.instance;
        // Hiding the HUD object or its reflected root object also hides the panel.
        if (hud && !hud.gameObject.activeInHierarchy)
        {
            return;
        }
        var hudRoot = hud ? AccessTools.Field(typeof(Hud), "m_rootObject")?.GetValue(hud) as GameObject : null;
        if (hudRoot && !hudRoot.activeInHierarchy)
        {
            return;
        }
        try
        {
            if (style == null)
            {
                InitializeGui();
            }
            // The side is capped by the smaller screen dimension. Width step 1, 2 or 3 gives a
            // width factor of 1, 1.5 or 2.
            var side = Mathf.Min(tileSide, Mathf.Min(Screen.width, Screen.height));
            var widthFactor = 1f + (widthStep.Value - 1) * 0.5f;
            var width = Mathf.Min(Screen.width, side * widthFactor);
            EnsureBackground(width, side);
            var padding = Mathf.Max(2f, side * 0.04f);
            // Worked example with an 80-pixel side: padding is max(2, 3.2) = 3.2, rowHeight is (80
            // - 6.4) / 3 ≈ 24.5, and the font search starts at floor(20.85) = 20.
            var rowHeight = (side - padding * 2f) / 3f;
            var rows = new[] { equipmentText, speedText, surfaceText };
            var icons = new[]
            {
                showEquipmentIcon.Value && equipmentIcon && drawTextureCoords != null ? equipmentIcon : null,
                showRunIcon.Value && runIcon && drawTextureCoords != null ? runIcon : null,
                null
            };
            var iconSize = rowHeight * 0.8f;
            int size;
            // Counts down from 85% of the row height until every row fits its height and its
            // width, minus padding and any icon column. At size 6 the loop stops even if some row
            // still overflows.
            for (size = Mathf.Max(6, Mathf.FloorToInt(rowHeight * 0.85f)); size >= 6; size--)
            {
                styleType.GetProperty("fontSize").SetValue(style, size, null);
                var fits = true;
                for (var row = 0; row < rows.Length; row++)
                {
                    var content = Activator.CreateInstance(contentType, new object[] { rows[row] });
                    var measured = (Vector2)calcSize.Invoke(style, new object[] { content });
                    if (measured.x > width - padding * 2f - (icons[row] ? (iconSize + 1f) : 0f) || measured.y > rowHeight)
                    {
                        fits = false;
                    }
                }
                if (fits || size == 6)
                {
                    break;
                }
            }
            // Percent positions are clamped so the whole panel stays on screen whenever it is
            // smaller than the screen.
            var x = Mathf.Clamp(Screen.width * left.Value / 100f, 0f, Mathf.Max(0f, Screen.width - width));
            var y = Mathf.Clamp(Screen.height * top.Value / 100f, 0f, Mathf.Max(0f, Screen.height - side));
            // GUI.color is saved here and restored in finally, so other IMGUI drawing is not
            // tinted.
            var previousColor = guiColor.GetValue(null, null);
            try
            {
                // The background alpha is 1 minus transparency/100. The default of 75 gives 0.25.
                guiColor.SetValue(null, new Color(0f, 0f, 0f, 1f - backgroundTransparency.Value / 100f), null);
                drawTexture.Invoke(null, new object[] { new Rect(x, y, width, side), roundedBackground });
                guiColor.SetValue(null, Color.white, null);
                for (var row = 0; row < rows.Length; row++)
                {
                    var iconWidth = icons[row] ? iconSize + 1f : 0f;
                    label.Invoke(null, new object[] { new Rect(x + padding + iconWidth, y + padding + row * rowHeight, width - padding * 2f - iconWidth, rowHeight), rows[row], style });
                }
                for (int row = 0; row < icons.Length; row++)
                {
                    var icon = icons[row];
                    if (!icon)
                    {
                        continue;
                    }
                    try
                    {
                        var uv = icon.textureRect;
                        // Sprite textureRect is in pixels. Dividing by the texture size gives
                        // normalized UVs, so only the sprite's own region of the texture is drawn.
                        uv = new Rect(uv.x / icon.texture.width, uv.y / icon.texture.height, uv.width / icon.texture.width, uv.height / icon.texture.height);
                        drawTextureCoords.Invoke(null, new object[] { new Rect(x + padding, y + padding + row * rowHeight + (rowHeight - iconSize) / 2f, iconSize, iconSize), icon.texture, uv });
                    }
                    catch (Exception e)
                    {
                        // A draw failure disables that icon for good. Row 0 is the equipment icon,
                        // and any other row is the running icon, since row 2 never has an icon.
                        if (row == 0)
                        {
                            equipmentIconFailed = true;
                            equipmentIcon = null;
                        }
                        else
                        {
                            runIconFailed = true;
                            runIcon = null;
                        }
                        Logger.LogWarning("HUD icon could not be drawn (row " + row + "): " + e.Message);
                    }
                }
            }
            finally
            {
                guiColor.SetValue(null, previousColor, null);
            }
        }
        catch (Exception e)
        {
            guiFailed = true;
            Logger.LogError("Movement Stats HUD failed: " + e);
        }
    }

    private void OnDestroy()
    {
        // Unpatches only this plugin's Harmony id, so patches installed by other plugins stay in
        // place.
        harmony?.UnpatchAll(harmony.Id);
        if (roundedBackground)
        {
            Destroy(roundedBackground);
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

/// <summary>
/// Harmony's __N names bind arguments by position. The prefix stores argument 1's incoming value in
/// __state, and the postfix passes that value and the value left after the original method to
/// CaptureTar, together with argument 2 as the character.
/// </summary>
[HarmonyPatch(typeof(SE_Stats), "ModifySpeed")]
internal static class TarSpeedPatch
{
    private static void Prefix(float __1, out float __state) => __state = __1;
    private static void Postfix(SE_Stats __instance, Character __2, float __1, float __state) => Plugin.CaptureTar(__instance, __2, __state, __1);
}

/// <summary>
/// Same before/after capture as the tar patch, using argument 0 as the speed.
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyLiquidResistance")]
internal static class LiquidResistancePatch
{
    private static void Prefix(float __0, out float __state) => __state = __0;
    private static void Postfix(Character __instance, float __0, float __state) => Plugin.CaptureLiquid(__instance, __state, __0);
}

/// <summary>
/// Rewrites UpdateWalking's instructions so that BeginSurface and EndSurface are called around the
/// surface speed changes. SurfaceInstrumentation places the calls using the status-effect speed
/// method, CanMove and the lava proximity field as reference points.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateWalking")]
internal static class GroundSpeedPatch
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
        SurfaceInstrumentation.Inject(instructions,
            AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods"),
            AccessTools.Method(typeof(Character), "CanMove"),
            AccessTools.Field(typeof(Character), "m_lavaProximity"),
            AccessTools.Method(typeof(Plugin), "BeginSurface"),
            AccessTools.Method(typeof(Plugin), "EndSurface"));
}
