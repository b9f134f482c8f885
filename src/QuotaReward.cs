/*
 * Gives each player a shield that grows with the number of fulfilled quotas and takes damage
 * before health does. On the host, Update computes the maximum from the quota count and publishes
 * it through a LethalNetworkAPI variable, and clients copy that maximum into their own state.
 * Per-client state lives in the static Shields dictionary. GetShield loads it lazily from a text
 * file named after the current save file and client id, and it is written back after each change.
 * A Harmony prefix on the damage method drains the shield first, and OnGUI draws current/max,
 * flashing red briefly after a hit.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalNetworkAPI;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

[BepInPlugin("telreria.quotareward", "QuotaReward", "2.0.0")]
[BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
public class QuotaReward : BaseUnityPlugin
{
    public static QuotaReward Instance;

    /// <summary>
    /// Keyed by playerClientId. GetShield creates an entry on the first lookup for an id, so every
    /// reader goes through it rather than the dictionary.
    /// </summary>
    internal static Dictionary<ulong, ShieldState> Shields = new Dictionary<ulong, ShieldState>();
    internal class ShieldState
    {
        public int Max = 0;
        public int Current = 0;
        /// <summary>
        /// Quota count at the last reward. UpdateShieldFromQuota acts only when timesFulfilledQuota
        /// differs from it.
        /// </summary>
        public int LastSeenQuota = 0;
        /// <summary>
        /// Holds daysUntilDeadline, not a day index. HandleDayReset treats any change, up or down,
        /// as a new day.
        /// </summary>
        public int LastSeenDay = 0;
        public bool Loaded = false;
        /// <summary>
        /// GetShield compares this with the current save path and reloads when they differ, for
        /// example after the save slot changes.
        /// </summary>
        public string LoadedPath;
    }

    /// <summary>
    /// A Time.time value. OnGUI draws the label red while Time.time is below it, and the damage
    /// patch sets it to now plus 0.5 seconds.
    /// </summary>
    internal static float shieldDamageFlashUntil = 0f;

    internal static ConfigEntry<int> ShieldPerQuota;
    internal static ConfigEntry<int> ShieldMaxLimit;
    internal static ConfigEntry<string> ShieldLabel;
    internal static ConfigEntry<int> HudFontSize;
    internal static ConfigEntry<float> HudPosX;
    internal static ConfigEntry<float> HudPosY;
    internal static ConfigEntry<float> HudWidth;
    internal static ConfigEntry<float> HudColorR;
    internal static ConfigEntry<float> HudColorG;
    internal static ConfigEntry<float> HudColorB;

    // LethalNetworkAPI variable to sync host's file-saved max shield to clients
    private static LNetworkVariable<int> hostShieldMax;

    /// <summary>
    /// Binds the config, applies the Harmony patches and then connects the shared variable.
    /// LoadShield and UpdateShieldFromQuota check hostShieldMax for null, so a load before the
    /// connect only skips publishing.
    /// </summary>
    void Awake()
    {
        Instance = this;

        ShieldPerQuota = Config.Bind("Shield", "ShieldPerQuota", 25,
            "Shield gained per completed quota.");
        ShieldMaxLimit = Config.Bind("Shield", "ShieldMaxLimit", 500,
            "Maximum shield allowed.");
        ShieldLabel = Config.Bind("HUD", "ShieldLabel", "Shield",
            "HUD text label (max 10 chars).");
        HudFontSize = Config.Bind("HUD", "FontSize", 18,
            "HUD font size.");
        // A fraction of the screen width. OnGUI multiplies it by Screen.width, so 0.02 on a
        // 1920-pixel screen places the label at x = 38.4.
        HudPosX = Config.Bind("HUD", "PosX", 0.02f,
            "HUD X position (0–1).");
        HudPosY = Config.Bind("HUD", "PosY", 0.08f,
            "HUD Y position (0–1).");
        HudWidth = Config.Bind("HUD", "Width", 300f,
            "HUD width in pixels.");
        HudColorR = Config.Bind("HUD", "ColorR", 0.4f,
            "HUD color RED (0–1).");
        HudColorG = Config.Bind("HUD", "ColorG", 0.8f,
            "HUD color GREEN (0–1).");
        HudColorB = Config.Bind("HUD", "ColorB", 1f,
            "HUD color BLUE (0–1).");

        new Harmony("telreria.quotareward").PatchAll();

        // Connect shared LethalNetworkAPI variable
        hostShieldMax = LNetworkVariable<int>.Connect(
            identifier: "QuotaReward_HostShieldMax"
        );
        
        Debug.Log($"[QuotaReward] Mod loaded successfully! Shield system ready.");
        Debug.Log($"[QuotaReward] Configuration: ShieldPerQuota = {ShieldPerQuota.Value}, MaxLimit = {ShieldMaxLimit.Value}");
    }

    void Update()
    {
        if (!StartOfRound.Instance || !TimeOfDay.Instance)
            return;

        PlayerControllerB player = StartOfRound.Instance.localPlayerController;
        if (player == null)
            return;

        // Order matters for the host. It first recomputes the maximum. SyncShieldFromHost then
        // returns at once because it runs only on clients, and HandleDayReset runs on both to
        // refill on a day change.
        if (GameNetworkManager.Instance.isHostingGame)
            UpdateShieldFromQuota(player.playerClientId);

        SyncShieldFromHost(player.playerClientId);
        HandleDayReset(player.playerClientId);
    }

    // --------------------------------------------------
    // QUOTA REWARD
    // --------------------------------------------------

    void UpdateShieldFromQuota(ulong clientId)
    {
        if (!GameNetworkManager.Instance.isHostingGame) return;

        var data = GetShield(clientId);
        int quota = TimeOfDay.Instance.timesFulfilledQuota;

        // After a fresh start with no file, LastSeenQuota is 0, so any nonzero quota count is
        // rewarded on the first host frame.
        if (data.LastSeenQuota != quota)
        {
            data.LastSeenQuota = quota;

            // The reward is derived from the total, not added per quota. With 25 per quota and a
            // 500 cap, 3 quotas give Max = 75 and 30 quotas clamp to 500. Setting Current to the
            // same value refills the shield.
            int newMax = Mathf.Clamp(
                quota * ShieldPerQuota.Value,
                0,
                ShieldMaxLimit.Value
            );

            data.Max = newMax;
            data.Current = newMax;

            SaveShield(clientId);
            Debug.Log($"[QuotaReward] Quota reward → " + 
                     $"Quota: {quota} | Max: {data.Max} | ClientId: {clientId}");
        }

        // Host always updates the shared variable
        if (hostShieldMax != null && hostShieldMax.Value != data.Max)
        {
            // This is checked on every host frame. Writing only when the values differ avoids
            // setting the network variable each frame.
            hostShieldMax.Value = data.Max;
        }
    }

    // --------------------------------------------------
    // CLIENT SYNC
    // --------------------------------------------------

    void SyncShieldFromHost(ulong clientId)
    {
        if (GameNetworkManager.Instance.isHostingGame)
            return;

        var data = GetShield(clientId);

        if (hostShieldMax == null) return;

        int hostMax = hostShieldMax.Value;

        // Only sync MAX from host. Current is tracked and saved locally by the client.
        if (data.Max != hostMax)
        {
            int oldMax = data.Max;
            data.Max = hostMax;

            // A first sync (old Max 0) or a raised maximum refills the shield. A lowered maximum
            // only trims Current: 40/100 with a new max of 50 becomes 40/50, and 80/100 becomes
            // 50/50.
            if (oldMax == 0)
            {
                data.Current = data.Max;
            }
            else if (data.Max > oldMax)
            {
                data.Current = data.Max;
            }
            else if (data.Current > data.Max)
            {
                data.Current = data.Max;
            }

            SaveShield(clientId);
            Debug.Log($"[QuotaReward] Client {clientId} synced shield from host: " +
                     $"{data.Current}/{data.Max}");
        }
    }

    // --------------------------------------------------
    // NEW DAY RESET
    // --------------------------------------------------

    void HandleDayReset(ulong clientId)
    {
        var data = GetShield(clientId);

        // Counts down toward the deadline, so each new day changes it and triggers the branch
        // below.
        int day = TimeOfDay.Instance.daysUntilDeadline;

        if (day != data.LastSeenDay)
        {
            data.LastSeenDay = day;

            // With no shield yet, nothing is saved. The new LastSeenDay is kept only in memory
            // until a later save writes it.
            if (data.Max > 0)
            {
                data.Current = data.Max;
                SaveShield(clientId);
                Debug.Log($"[QuotaReward] Day reset → Shield healed | ClientId: {clientId}");
            }
        }
    }

    // --------------------------------------------------
    // PER-CLIENT SAVE SYSTEM
    // --------------------------------------------------

    internal static ShieldState GetShield(ulong clientId)
    {
        // OnGUI, the damage patch and the per-frame methods all come through here. The first
        // access for a client id therefore creates its entry and starts the load.
        if (!Shields.TryGetValue(clientId, out var data))
        {
            data = new ShieldState();
            Shields[clientId] = data;
        }

        // If no save path is available yet, Loaded stays false and loading is retried on the next
        // call. Another save slot's path loads that slot's file.
        if (!data.Loaded || data.LoadedPath != GetSavePath(clientId))
            LoadShield(clientId);

        return data;
    }

    /// <summary>
    /// Returns null until GameNetworkManager exists. The file name joins currentSaveFileName and
    /// the client id, so each save slot and client id get a separate file under persistentDataPath.
    /// </summary>
    static string GetSavePath(ulong clientId)
    {
        if (!GameNetworkManager.Instance)
            return null;

        return Path.Combine(
            Application.persistentDataPath,
            "QuotaReward_" +
            GameNetworkManager.Instance.currentSaveFileName +
            "_" + clientId + ".txt"
        );
    }

    /// <summary>
    /// Overwrites the file with four pipe-separated integers in the order LoadShield reads them:
    /// Max, Current, LastSeenQuota, LastSeenDay. Without a path or an in-memory entry it does
    /// nothing, so it never creates state.
    /// </summary>
    internal static void SaveShield(ulong clientId)
    {
        string path = GetSavePath(clientId);
        if (path == null)
            return;

        if (!Shields.TryGetValue(clientId, out var data))
            return;

        File.WriteAllText(path, $"{data.Max}|{data.Current}|{data.LastSeenQuota}|{data.LastSeenDay}");
    }

    /// <summary>
    /// Needs the entry created by GetShield first. If int.Parse throws on a short or malformed
    /// file, Loaded stays false and the next GetShield call retries the load.
    /// </summary>
    internal static void LoadShield(ulong clientId)
    {
        if (!Shields.TryGetValue(clientId, out var data))
            return;

        string path = GetSavePath(clientId);
        if (path == null)
            return;
        data.LoadedPath = path;

        // A missing file zeroes the state instead of keeping in-memory values, so a slot without a
        // file starts with no shield.
        if (!File.Exists(path))
        {
            data.Max = 0;
            data.Current = 0;
            data.LastSeenQuota = 0;
            data.LastSeenDay = 0;
            data.Loaded = true;
            return;
        }

        var parts = File.ReadAllText(path).Split('|');
        data.Max = int.Parse(parts[0]);
        data.Current = int.Parse(parts[1]);
        data.LastSeenQuota = int.Parse(parts[2]);
        data.LastSeenDay = int.Parse(parts[3]);

        data.Loaded = true;

        // The stored Current is replaced by Max whenever a shield exists, so every load starts at
        // full shield.
        if (data.Max > 0)
            data.Current = data.Max;

        // If this is the host, ensure the global variable is updated on load
        // so joining clients get the correct max immediately
        if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame)
        {
            // A Max of 0 is not published. The shared value stays as it was until
            // UpdateShieldFromQuota writes the host's value.
            if (data.Max > 0 && hostShieldMax != null)
            {
                hostShieldMax.Value = data.Max;
            }
        }
    }

    // --------------------------------------------------
    // HUD
    // --------------------------------------------------

    void OnGUI()
    {
        if (!StartOfRound.Instance ||
            StartOfRound.Instance.localPlayerController == null)
            return;

        // Don't render shield stats when paused
        if (Time.timeScale == 0f)
            return;

        var data = GetShield(StartOfRound.Instance.localPlayerController.playerClientId);
        // The HUD stays hidden until the local player has any maximum shield.
        if (data.Max <= 0) return;

        string label = ShieldLabel.Value;
        if (label.Length > 10)
            label = label.Substring(0, 10);

        // A new style is built on each OnGUI call, so config changes to size and color show up
        // immediately.
        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.fontSize = HudFontSize.Value;

        // Flash red when taking damage, otherwise use configured color
        if (Time.time < shieldDamageFlashUntil)
        {
            style.normal.textColor = Color.red;
        }
        else
        {
            style.normal.textColor = new Color(
                HudColorR.Value,
                HudColorG.Value,
                HudColorB.Value
            );
        }

        // Position scales with the screen size, while width and the 30-pixel height are fixed in
        // pixels.
        float x = Screen.width * HudPosX.Value;
        float y = Screen.height * HudPosY.Value;

        GUI.Label(
            new Rect(x, y, HudWidth.Value, 30f),
            $"{label}: {data.Current}/{data.Max}",
            style
        );
    }
}

// --------------------------------------------------
// SHIELD INTERCEPT
// --------------------------------------------------

[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
class ShieldDamagePatch
{
    /// <summary>
    /// Harmony prefix. Returning false skips the original damage method, and the ref parameter lets
    /// a partly absorbed hit reach it with the reduced amount.
    /// </summary>
    static bool Prefix(ref int damageNumber, PlayerControllerB __instance)
    {
        // Only local player runs this — other clients' shields are handled
        // by their own local instance of this patch when isOwner is true.
        if (!__instance.IsOwner)
            return true; // let original code run if this instance isn't ours

        if (__instance.isPlayerDead)
            return true;

        // Values outside 1 to 998 go to the original method untouched, so a 999 hit neither uses
        // nor drains the shield.
        if (damageNumber <= 0 || damageNumber >= 999)
            return true;

        var data = QuotaReward.GetShield(__instance.playerClientId);

        if (data.Current <= 0)
            return true; // no shield, original damage passes through

        // Calculate how much the shield can absorb
        int absorbed = Mathf.Min(data.Current, damageNumber);

        // Remove absorbed amount from shield
        data.Current -= absorbed;
        // Example: with 30 shield and a 45 hit, 30 is absorbed, Current becomes 0 and 15 reaches
        // the original method. With 60 shield, all 45 is absorbed, 15 shield remains, and the
        // method is skipped.
        damageNumber = damageNumber - absorbed;

        if (data.Current < 0)
            data.Current = 0;

        // Trigger red flash on HUD for 0.5 sec
        QuotaReward.shieldDamageFlashUntil = Time.time + 0.5f;

        // Save shield state immediately
        QuotaReward.SaveShield(__instance.playerClientId);

        // Return true if there's still damage to pass through
        // Return false if shield absorbed the entire hit
        return damageNumber > 0;
    }
}
