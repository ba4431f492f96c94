// The start: plays the host's part. It loads the plug-in and a world, then takes each argument:
// `Key=Value` sets that setting, anything else is a global key that the world gains.
using ProgressiveSerpentSpawner;
using UnityEngine;

var plugin = new Plugin();
plugin.SendMessage("Awake");
ZoneSystem.instance = new ZoneSystem();
SpawnSystem.SpawnData[] spawners = { Spawner("Serpent", 10f), Spawner("Leech", 20f) };
AwakeSpawnSystem(spawners);
Print("world loaded");

foreach (string arg in args)
{
    int eq = arg.IndexOf('=');
    if (eq > 0) plugin.Config.Entries.First(e => e.Key == arg[..eq]).SetSerializedValue(arg[(eq + 1)..]);
    else ZoneSystem.instance.SetGlobalKey(arg);
    Time.deltaTime = 5f;
    plugin.SendMessage("Update");
    Print(arg);
}

new ZNet().Shutdown();
Print("logout");
plugin.SendMessage("OnDestroy");
AwakeSpawnSystem(Spawner("Serpent", 10f));
Console.WriteLine("unloaded; a new SpawnSystem awoke");

void Print(string step) =>
    Console.WriteLine($"{step}: " + string.Join(" | ", spawners.Select(s => $"{s.m_prefab.name} {s.m_spawnChance:0.##}%")));

static SpawnSystem.SpawnData Spawner(string prefab, float chance) =>
    new() { m_prefab = new GameObject { name = prefab }, m_name = prefab, m_spawnChance = chance, m_biome = "Ocean" };

static void AwakeSpawnSystem(params SpawnSystem.SpawnData[] spawners)
{
    var system = new SpawnSystem();
    system.m_spawnLists.Add(new SpawnSystemList { m_spawners = spawners.ToList() });
    system.SendMessage("Awake");
}
