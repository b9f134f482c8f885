/*
 * Runs xUnit checks on QuotaReward against the stubbed game. A static constructor loads the mod
 * once with a pre-written config. Each test's constructor then resets the mod's static shields,
 * flash time, label, the shared host maximum, time and the game singletons, and sends console
 * output to a fresh writer. Tests drive the mod through Frame and through damage to the local
 * player. They read results back from the shield state, the shared variable, per-slot save files
 * and the lines the GUI stub prints, all built on the config's 30 shield per quota.
 */
using System;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using LethalNetworkAPI;
using UnityEngine;
using Xunit;

// The mod keeps static state, so all its tests live in this one class and run one after another.
public class QuotaRewardTests
{
    /// <summary>
    /// Created and awakened once in the static constructor, and every test calls into this same
    /// instance.
    /// </summary>
    private static readonly QuotaReward mod;
    /// <summary>
    /// Console text written during Awake. It is kept for the load test because each instance
    /// constructor later redirects output.
    /// </summary>
    private static readonly string loadLog;
    private static readonly string configPath;

    /// <summary>
    /// An owner at 100 health, so hits take the shield path. xUnit builds a new instance, and so a
    /// new player, for each test.
    /// </summary>
    private readonly PlayerControllerB player = new PlayerControllerB { IsOwner = true, health = 100 };
    private readonly StringWriter output = new StringWriter();

    // The loader loads a plug-in once: a user's edited config is in place before Awake.
    static QuotaRewardTests()
    {
        // A new temp folder becomes the working directory, so the relative config path lands there
        // and no earlier config is read.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        configPath = Path.GetFullPath("BepInEx/config/telreria.quotareward.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        // Only ShieldPerQuota is written. The load test expects the other settings to be added to
        // this file at their defaults.
        File.WriteAllText(configPath, "[Shield]\nShieldPerQuota = 30\n");
        var log = new StringWriter();
        Console.SetOut(log);
        mod = new QuotaReward();
        Call("Awake");
        loadLog = log.ToString();
    }

    public QuotaRewardTests()
    {
        // Each test gets its own save folder, so save files from other tests cannot be loaded.
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        QuotaReward.Shields.Clear();
        QuotaReward.shieldDamageFlashUntil = 0f;
        QuotaReward.ShieldLabel.Value = "Shield";
        HostMax.Value = 0;
        Time.time = 0f;
        Time.timeScale = 1f;
        GameNetworkManager.Instance = new GameNetworkManager { isHostingGame = true, currentSaveFileName = "Save1" };
        TimeOfDay.Instance = new TimeOfDay();
        StartOfRound.Instance = new StartOfRound { localPlayerController = player };
        // Redirected last, so output holds only what this test's frames print.
        Console.SetOut(output);
    }

    private static LNetworkVariable<int> HostMax => LNetworkVariable<int>.Connect("QuotaReward_HostShieldMax");

    private static QuotaReward.ShieldState Shield => QuotaReward.Shields[0];

    /// <summary>
    /// One file per save slot and client id, holding Max|Current|LastSeenQuota|LastSeenDay, as the
    /// load test's expected values show.
    /// </summary>
    private static string SavePath(string slot, ulong clientId) =>
        Path.Combine(Application.persistentDataPath, $"QuotaReward_{slot}_{clientId}.txt");

    private static void Call(string method) =>
        typeof(QuotaReward).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mod, null);

    // One frame, as the engine runs it.
    private void Frame(int quota, int day = 0)
    {
        TimeOfDay.Instance.timesFulfilledQuota = quota;
        TimeOfDay.Instance.daysUntilDeadline = day;
        Call("Update");
        Call("OnGUI");
    }

    [Fact]
    public void LoadBindsSettingsFromTheConfigFileAndLogs()
    {
        Assert.Equal(30, QuotaReward.ShieldPerQuota.Value);
        Assert.Equal(500, QuotaReward.ShieldMaxLimit.Value);
        string config = File.ReadAllText(configPath);
        Assert.Contains("ShieldPerQuota = 30", config);
        Assert.Contains("## Maximum shield allowed.\nShieldMaxLimit = 500", config.Replace("\r", ""));
        Assert.Contains("[HUD]", config);
        Assert.Contains("ColorB = 1", config);
        Assert.Contains("[QuotaReward] Mod loaded successfully!", loadLog);
        Assert.Contains("ShieldPerQuota = 30, MaxLimit = 500", loadLog);
    }

    [Fact]
    public void HostQuotaSetsMaxCappedRefillsSavesAndShares()
    {
        Frame(quota: 3);
        // 3 quotas × 30 gives a maximum of 90, filled to full. On the host that maximum is also
        // published to HostMax.
        Assert.Equal((90, 90), (Shield.Max, Shield.Current));
        Assert.Equal(90, HostMax.Value);
        Assert.Equal("90|90|3|0", File.ReadAllText(SavePath("Save1", 0)));

        // 20 × 30 would be 600, so the maximum is capped at ShieldMaxLimit's 500.
        Frame(quota: 20);
        Assert.Equal((500, 500), (Shield.Max, Shield.Current));
        Assert.Equal(500, HostMax.Value);
    }

    [Fact]
    public void ClientFollowsHostMaxRefillingOnFirstSyncAndRaise()
    {
        // As a client, its own quota count is ignored. Nine quotas would give 270, but the maximum
        // comes from HostMax and the saved quota stays 0.
        GameNetworkManager.Instance.isHostingGame = false;
        HostMax.Value = 50;
        Frame(quota: 9);
        Assert.Equal((50, 50), (Shield.Max, Shield.Current));
        Assert.Equal("50|50|0|0", File.ReadAllText(SavePath("Save1", 0)));

        Shield.Current = 20;
        // Lowering the maximum to 30 keeps Current at 20. Raising it to 80 refills, and dropping
        // to 10 clamps the full 80 down to 10.
        HostMax.Value = 30;
        Frame(quota: 9);
        Assert.Equal((30, 20), (Shield.Max, Shield.Current));

        HostMax.Value = 80;
        Frame(quota: 9);
        Assert.Equal((80, 80), (Shield.Max, Shield.Current));

        HostMax.Value = 10;
        Frame(quota: 9);
        Assert.Equal((10, 10), (Shield.Max, Shield.Current));
    }

    [Fact]
    public void NewDayRefillsAShieldAndSaves()
    {
        // With no quota met there is no shield, so no save file is written.
        Frame(quota: 0, day: 3);
        Assert.False(File.Exists(SavePath("Save1", 0)));

        Frame(quota: 2, day: 3);
        Shield.Current = 10;
        // The day changing from 3 to 2 refills 10 back to 60 (2 × 30) and saves the new day.
        Frame(quota: 2, day: 2);
        Assert.Equal(60, Shield.Current);
        Assert.Equal("60|60|2|2", File.ReadAllText(SavePath("Save1", 0)));
    }

    [Theory]
    [InlineData(true, 80)]
    [InlineData(false, 0)]
    public void LoadReadsTheSlotAndClientFileRefillsAndSharesOnHost(bool hosting, int shared)
    {
        GameNetworkManager.Instance.isHostingGame = hosting;
        GameNetworkManager.Instance.currentSaveFileName = "Save2";
        // The Current of 5 in the file comes back as 80, since loading refills. Only the host
        // republishes the loaded maximum.
        File.WriteAllText(SavePath("Save2", 7), "80|5|4|2");

        var loaded = QuotaReward.GetShield(7);
        Assert.Equal((80, 80, 4, 2), (loaded.Max, loaded.Current, loaded.LastSeenQuota, loaded.LastSeenDay));
        Assert.Equal(shared, HostMax.Value);

        // Another save slot with the same client id loads that slot's file.
        GameNetworkManager.Instance.currentSaveFileName = "Save3";
        File.WriteAllText(SavePath("Save3", 7), "40|1|2|1");
        loaded = QuotaReward.GetShield(7);
        Assert.Equal((40, 40, 2, 1), (loaded.Max, loaded.Current, loaded.LastSeenQuota, loaded.LastSeenDay));
    }

    [Fact]
    public void HudDrawsLabelAndShieldInTheConfiguredStyle()
    {
        Frame(quota: 1);
        // x and y equal 2% and 8% of the stub's 1920×1080 screen. The blue channel of 1 matches
        // the ColorB = 1 checked in the load test.
        Assert.Equal("[GUI] (x:38.40, y:86.40, width:300.00, height:30.00) size 18 RGBA(0.400, 0.800, 1.000, 1.000) Shield: 30/30",
            output.ToString().Trim().Split('\n')[^1].Trim());

        // A 15-character label is expected to be cut to its first 10 characters.
        QuotaReward.ShieldLabel.Value = "ShieldLabelLong";
        Frame(quota: 1);
        Assert.EndsWith("ShieldLabe: 30/30", output.ToString().Trim());
    }

    [Fact]
    public void HudIsHiddenWhilePausedOrWithoutShield()
    {
        Frame(quota: 0);
        Time.timeScale = 0f;
        // The first frame drew nothing because quota 0 gives no shield. This one draws nothing
        // because time is paused, though a shield exists.
        Frame(quota: 1);
        Assert.DoesNotContain("[GUI]", output.ToString());
        Time.timeScale = 1f;
        Frame(quota: 1);
        Assert.Contains("[GUI]", output.ToString());
    }

    [Fact]
    public void ShieldAbsorbsHitsFirstFlashesRedAndSaves()
    {
        Frame(quota: 1);
        // The 30 shield absorbs this 20-point hit whole. The next hit of 25 takes the last 10 and
        // lets 15 reach health, leaving 85.
        player.DamagePlayer(20);
        Assert.Equal((10, 100), (Shield.Current, player.health));
        Assert.Equal("30|10|1|0", File.ReadAllText(SavePath("Save1", 0)));

        player.DamagePlayer(25);
        Assert.Equal((0, 85), (Shield.Current, player.health));

        // Right after a hit the label is red. By Time.time 0.5 the flash has ended and the normal
        // colour is back.
        Call("OnGUI");
        Assert.EndsWith("RGBA(1.000, 0.000, 0.000, 1.000) Shield: 0/30", output.ToString().Trim());
        Time.time = 0.5f;
        Call("OnGUI");
        Assert.EndsWith("RGBA(0.400, 0.800, 1.000, 1.000) Shield: 0/30", output.ToString().Trim());
    }

    /// <summary>
    /// Each row is a hit the shield must not touch: oversized, zero or negative damage, a
    /// non-owner, a dead player, or no shield at quota 0. Health changes by the full damage, so -5
    /// raises it to 105.
    /// </summary>
    [Theory]
    [InlineData(999, 1, true, false)]
    [InlineData(0, 1, true, false)]
    [InlineData(-5, 1, true, false)]
    [InlineData(10, 1, false, false)]
    [InlineData(10, 1, true, true)]
    [InlineData(10, 0, true, false)]
    public void HitsTheShieldSkipsPassUnchanged(int damage, int quota, bool owner, bool dead)
    {
        Frame(quota);
        player.IsOwner = owner;
        player.isPlayerDead = dead;
        player.DamagePlayer(damage);
        Assert.Equal(100 - damage, player.health);
        Assert.Equal(quota * 30, Shield.Current);
    }
}
