/*
 * Raises the spawn chance of the configured prefabs as more of the listed progression global keys
 * become set in the world. A Harmony postfix on SpawnSystem.Awake records each matching SpawnData
 * with its chance at that moment in BaseChance. Every five seconds Update counts the keys present
 * and, when that count changes or the config is marked dirty, rewrites every recorded chance from
 * its stored base. Before ZNet.Shutdown runs, the stored bases are written back and the dictionary
 * is cleared, so the next world records fresh values; OnDestroy also writes them back.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ProgressiveSerpentSpawner
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID     = "ProgressiveSerpentSpawner";
        public const string NAME     = "ProgressiveSerpentSpawner";
        public const string VERSION  = "1.0.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // chance base de cada spawner alvo (lida do SpawnData no Awake)
        internal static readonly Dictionary<SpawnSystem.SpawnData, float> BaseChance =
            new Dictionary<SpawnSystem.SpawnData, float>();

        internal static ConfigEntry<bool>  Enabled;
        internal static ConfigEntry<string> TargetPrefabs;
        internal static ConfigEntry<string> BossKeys;
        internal static ConfigEntry<float>  BonusPerBoss;
        internal static ConfigEntry<float>  MaxChance;
        internal static ConfigEntry<float>  BaseChanceOverride;
        internal static ConfigEntry<bool>   VerboseLog;

        /// <summary>
        /// Case-insensitive, so "serpent" in the config matches a prefab named "Serpent".
        /// </summary>
        private static HashSet<string> _targets = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static List<string> _bossKeys = new List<string>();
        /// <summary>
        /// Starts at -1, which no real count can equal, so the first tick with registered entries
        /// always applies.
        /// </summary>
        private static int _lastBossCount = -1;
        /// <summary>
        /// Set by Register and by config changes so the next tick reapplies even when the boss
        /// count has not changed.
        /// </summary>
        private static bool _dirty = true;
        private float _timer;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled           = Config.Bind("1 - Geral", "Enabled", true,
                "Liga/desliga o ajuste de spawn.");
            TargetPrefabs     = Config.Bind("1 - Geral", "TargetPrefabs",
                "Serpent",
                "Prefabs afetados (separados por vírgula).");
            BossKeys          = Config.Bind("2 - Progressão", "BossKeys",
                "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader",
                "Global keys que contam como progressão (cada uma presente = +1 boss).");
            BonusPerBoss     = Config.Bind("2 - Progressão", "BonusPerBoss", 5f,
                new ConfigDescription(
                    "Bônus multiplicativo por boss derrotado. Chance final = base * (1 + BonusPerBoss * bosses). Ex: 5 com 1 boss = base x6. Máximo permitido: 5.",
                    new AcceptableValueRange<float>(0f, 5f)));
            MaxChance        = Config.Bind("2 - Progressão", "MaxChance", 100f,
                new ConfigDescription(
                    "Teto da chance de spawn em % (0 a 100).",
                    new AcceptableValueRange<float>(0f, 100f)));
            BaseChanceOverride = Config.Bind("2 - Progressão", "BaseChanceOverride", -1f,
                "Se >= 0, ignora a chance vanilla e usa esse valor (%) como base. -1 = usa vanilla.");
            VerboseLog        = Config.Bind("3 - Debug", "VerboseLog", true,
                "Loga info do spawn da serpente e cada recálculo.");

            ParseConfig();
            // Changes take effect on the next five-second tick, not immediately.
            Config.SettingChanged += (_, __) => { ParseConfig(); _dirty = true; };

            _harmony = new Harmony(GUID);
            _harmony.PatchAll();
            Log.LogInfo($"{NAME} {VERSION} carregado.");
        }

        private void OnDestroy()
        {
            RestoreAll();
            _harmony?.UnpatchSelf();
        }

        private static void ParseConfig()
        {
            // Both collections are replaced wholesale, with entries trimmed and blanks dropped:
            // "Serpent, ,Troll" gives {Serpent, Troll}.
            _targets = new HashSet<string>(
                TargetPrefabs.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                System.StringComparer.OrdinalIgnoreCase);
            // Keys are lowercased and deduplicated, so a key listed twice still counts as one
            // boss.
            _bossKeys = BossKeys.Value.Split(',').Select(s => s.Trim().ToLowerInvariant())
                .Where(s => s.Length > 0).Distinct().ToList();
        }

        // ---------------- Loop de recálculo ----------------
        private void Update()
        {
            _timer += Time.deltaTime;
            // Throttles the work to about one check every five seconds.
            if (_timer < 5f) return;
            _timer = 0f;

            // Nothing is applied before a world is loaded or before any target has been recorded.
            if (ZoneSystem.instance == null || BaseChance.Count == 0) return;

            int bosses = CountBosses();
            if (bosses != _lastBossCount || _dirty)
            {
                _lastBossCount = bosses;
                _dirty = false;
                ApplyAll(bosses);
            }
        }

        internal static bool IsTarget(SpawnSystem.SpawnData sd)
        {
            if (sd == null || sd.m_prefab == null) return false;
            return _targets.Contains(sd.m_prefab.name);
        }

        internal static void Register(SpawnSystem.SpawnData sd)
        {
            // Keyed by the SpawnData reference, and the first value seen is kept. A later Awake
            // over the same, already boosted object therefore does not store the boosted chance as
            // its base.
            if (BaseChance.ContainsKey(sd)) return;
            BaseChance[sd] = sd.m_spawnChance;
            _dirty = true;

            if (VerboseLog.Value)
            {
                string env = (sd.m_requiredEnvironments != null && sd.m_requiredEnvironments.Count > 0)
                    ? string.Join(",", sd.m_requiredEnvironments) : "qualquer";
                Log.LogInfo($"[Registro] {sd.m_prefab.name} | nome='{sd.m_name}' | chance={sd.m_spawnChance}% | " +
                    $"intervalo={sd.m_spawnInterval}s | max={sd.m_maxSpawned} | dia={sd.m_spawnAtDay} noite={sd.m_spawnAtNight} | " +
                    $"clima={env} | bioma={sd.m_biome} | enabled={sd.m_enabled}");
            }
        }

        internal static int CountBosses()
        {
            ZoneSystem z = ZoneSystem.instance;
            if (z == null) return 0;
            int n = 0;
            foreach (string k in _bossKeys)
                if (z.GetGlobalKey(k)) n++;
            return n;
        }

        internal static float Compute(float baseChance, int bosses)
        {
            float baseVal = BaseChanceOverride.Value >= 0f ? BaseChanceOverride.Value : baseChance;
            // Example: base 5, BonusPerBoss 5 and 2 bosses give 5 * (1 + 10) = 55; 3 bosses give
            // 80; 4 bosses give 105, which is cut to MaxChance 100.
            float chance = baseVal * (1f + BonusPerBoss.Value * bosses);
            // The ceiling is never below the base, so the clamp range stays valid. A MaxChance
            // under the base leaves the base unchanged rather than lowering it.
            float max = Mathf.Max(MaxChance.Value, baseVal);
            return Mathf.Clamp(chance, baseVal, max);
        }

        internal static void ApplyAll(int bosses)
        {
            foreach (var kv in BaseChance)
            {
                var sd = kv.Key;
                // When disabled, or when the prefab was taken off the target list, the stored base
                // is written back so the change undoes the boost on the next pass.
                sd.m_spawnChance = Enabled.Value && IsTarget(sd) ? Compute(kv.Value, bosses) : kv.Value;
            }
            if (VerboseLog.Value)
            {
                // Only the first dictionary entry is logged as a sample, in whatever order the
                // dictionary yields it.
                var sample = BaseChance.FirstOrDefault();
                if (sample.Key != null)
                    Log.LogInfo($"[Recalc] bosses={bosses} | base={sample.Value}% -> atual={sample.Key.m_spawnChance:0.##}% " +
                                $"({BaseChance.Count} entradas)");
            }
        }

        internal static void RestoreAll()
        {
            // Every stored base is written back, skipping null keys.
            foreach (var kv in BaseChance)
                if (kv.Key != null) kv.Key.m_spawnChance = kv.Value;
        }
    }

    // ---------------- Patches ----------------

    // Captura SpawnData de cada SpawnSystemList no Awake
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SpawnSystem_Awake_Patch
    {
        static void Postfix(SpawnSystem __instance)
        {
            // Scans every spawn list of the new SpawnSystem and registers only the entries whose
            // prefab name is in the target set.
            if (__instance.m_spawnLists == null) return;
            foreach (var list in __instance.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (var sd in list.m_spawners)
                    if (Plugin.IsTarget(sd))
                        Plugin.Register(sd);
            }
        }
    }

    // Restaura valores base ao desligar/voltar ao menu (evita acumular multiplicador salvo)
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNet_Shutdown_Patch
    {
        static void Prefix()
        {
            Plugin.RestoreAll();
            // Clearing after restoring means the next world's SpawnData objects are recorded anew,
            // and the objects from the old world are no longer kept.
            Plugin.BaseChance.Clear();
        }
    }
}
