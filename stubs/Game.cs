// Stand-in for the game's assembly: only the members that the plug-in and the example call.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new();

    // Patched by the plug-in; kept out of line so that the patch runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public string m_biome = "";
        public List<string> m_requiredEnvironments = new();
        public float m_spawnChance = 100f;
        public float m_spawnInterval = 4f;
        public int m_maxSpawned = 1;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> _globalKeys = new();

    public void SetGlobalKey(string name) => _globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => _globalKeys.Contains(name.ToLowerInvariant());
}

public class ZNet : MonoBehaviour
{
    // Patched by the plug-in; kept out of line so that the patch runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { }
}
