/*
 * Each test plays the host for a fresh Plugin woken through SendMessage and a new ZoneSystem, then
 * wakes SpawnSystems, sets global keys and config values, and advances time with Update at a
 * chosen deltaTime. Dispose sends OnDestroy and then clears the static Plugin.BaseChance, so one
 * test's spawners do not reach the next. BoostedWorld is the common start: a serpent and a leech
 * woken, one boss key set, and one five-second pass.
 */
using System;
using System.Linq;
using ProgressiveSerpentSpawner;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and its patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    private readonly Plugin _plugin = new Plugin();
    private readonly SpawnSystem.SpawnData _serpent = Spawner("Serpent", 10f);
    /// <summary>
    /// The leech stays out of the default targets, so its 20 shows that other spawners keep their
    /// chance.
    /// </summary>
    private readonly SpawnSystem.SpawnData _leech = Spawner("Leech", 20f);

    public PluginTests()
    {
        _plugin.SendMessage("Awake");
        ZoneSystem.instance = new ZoneSystem();
    }

    public void Dispose()
    {
        _plugin.SendMessage("OnDestroy");
        Plugin.BaseChance.Clear();
    }

    private static SpawnSystem.SpawnData Spawner(string prefab, float chance) =>
        new SpawnSystem.SpawnData { m_prefab = new GameObject { name = prefab }, m_spawnChance = chance };

    private static void AwakeSpawnSystem(params SpawnSystem.SpawnData[] spawners)
    {
        var system = new SpawnSystem();
        system.m_spawnLists.Add(new SpawnSystemList { m_spawners = spawners.ToList() });
        system.SendMessage("Awake");
    }

    /// <summary>
    /// The five-second default is what a pass needs before it applies, as
    /// UpdateWaitsForFiveSecondsAWorldAndAChange shows.
    /// </summary>
    private void Pass(float seconds = 5f)
    {
        Time.deltaTime = seconds;
        _plugin.SendMessage("Update");
    }

    private void BoostedWorld()
    {
        AwakeSpawnSystem(_serpent, _leech);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Pass();
    }

    [Fact]
    public void LoadPatchesSpawnSystemSoOnlyTargetsRegister()
    {
        AwakeSpawnSystem(_serpent, _leech);
        Assert.Equal(10f, Plugin.BaseChance[_serpent]);
        Assert.False(Plugin.BaseChance.ContainsKey(_leech));
    }

    [Fact]
    public void ProgressionBoostsTargetsAfterFiveSeconds()
    {
        BoostedWorld();
        // Under default settings, one boss key lifts the serpent from 10 to 60.
        Assert.Equal(60f, _serpent.m_spawnChance);
        Assert.Equal(20f, _leech.m_spawnChance);
    }

    [Fact]
    public void EnabledOrTargetsChangedWhilePlayingApplyOnNextPass()
    {
        BoostedWorld();
        Plugin.Enabled.Value = false;
        Pass();
        Assert.Equal(10f, _serpent.m_spawnChance);
        Plugin.Enabled.Value = true;
        Pass();
        Assert.Equal(60f, _serpent.m_spawnChance);
        // Targeting only Leech drops the serpent back to its base on the next pass.
        Plugin.TargetPrefabs.Value = "Leech";
        Pass();
        Assert.Equal(10f, _serpent.m_spawnChance);
    }

    [Fact]
    public void LogoutRestoresBaseAndForgetsSpawners()
    {
        BoostedWorld();
        // Logout alone puts back the base chances and empties the map.
        new ZNet().Shutdown();
        Assert.Equal(10f, _serpent.m_spawnChance);
        Assert.Empty(Plugin.BaseChance);
    }

    [Fact]
    public void UnloadRestoresBaseAndRemovesPatches()
    {
        BoostedWorld();
        _plugin.SendMessage("OnDestroy");
        Assert.Equal(10f, _serpent.m_spawnChance);
        var late = Spawner("Serpent", 10f);
        AwakeSpawnSystem(late);
        // A spawner that wakes after unload is not registered, so the SpawnSystem patch is gone.
        Assert.False(Plugin.BaseChance.ContainsKey(late));
    }

    [Fact]
    public void ComputeCapsAtMaxAndNeverGoesBelowTheBase()
    {
        // All cases use a base of 10. No bosses keeps 10 and two bosses reach the cap of 100. A
        // cap of 2 below the base gives the base. The override of 4 replaces the base, which gives
        // 4 under that cap and 24 with one boss once the cap is back at 100.
        Assert.Equal(10f, Plugin.Compute(10f, 0));
        Assert.Equal(100f, Plugin.Compute(10f, 2));
        Plugin.MaxChance.Value = 2f;
        Assert.Equal(10f, Plugin.Compute(10f, 2));
        Plugin.BaseChanceOverride.Value = 4f;
        Assert.Equal(4f, Plugin.Compute(10f, 2));
        Plugin.MaxChance.Value = 100f;
        Assert.Equal(24f, Plugin.Compute(10f, 1));
    }

    [Fact]
    public void ParsingIgnoresCaseSpacesStrayCommasAndRepeatedKeys()
    {
        // Both lists are set before the spawners wake, so registration uses the parsed names. The
        // repeated boss key counts once.
        Plugin.TargetPrefabs.Value = " serpent ,, LEECH";
        Plugin.BossKeys.Value = "defeated_eikthyr, DEFEATED_EIKTHYR ,";
        AwakeSpawnSystem(_serpent, _leech);
        Assert.Equal(2, Plugin.BaseChance.Count);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Assert.Equal(1, Plugin.CountBosses());
    }

    [Fact]
    public void RegisterAgainKeepsTheFirstBase()
    {
        BoostedWorld();
        // Registering a known spawner again keeps the first base of 10, not its boosted 60.
        Plugin.Register(_serpent);
        Assert.Equal(10f, Plugin.BaseChance[_serpent]);
    }

    [Fact]
    public void UpdateWaitsForFiveSecondsAWorldAndAChange()
    {
        AwakeSpawnSystem(_serpent);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        // Four seconds are too few. The next second reaches five but finds no world, so the chance
        // stays 10 until the world returns.
        Pass(4f);
        Assert.Equal(10f, _serpent.m_spawnChance);
        var world = ZoneSystem.instance;
        ZoneSystem.instance = null;
        Pass(1f);
        Assert.Equal(10f, _serpent.m_spawnChance);
        ZoneSystem.instance = world;
        Pass();
        Assert.Equal(60f, _serpent.m_spawnChance);

        // Without a change, a pass leaves an outside edit to 1 in place. A new MaxChance and a
        // newly woken SpawnSystem each make the next pass write the capped 50.
        _serpent.m_spawnChance = 1f;
        Pass();
        Assert.Equal(1f, _serpent.m_spawnChance);
        Plugin.MaxChance.Value = 50f;
        Pass();
        Assert.Equal(50f, _serpent.m_spawnChance);
        _serpent.m_spawnChance = 1f;
        AwakeSpawnSystem(Spawner("Serpent", 10f));
        Pass();
        Assert.Equal(50f, _serpent.m_spawnChance);
    }
}
