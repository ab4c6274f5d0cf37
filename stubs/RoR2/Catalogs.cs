// Stand-in for the RoR2 game's content and catalogs (scenes, bodies, survivors, difficulties,
// game modes, items, buffs, skills) and its language strings. The host fills them.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2.ContentManagement
{
    // What the host hands the game: the content that the catalogs are filled from.
    public class ContentPack
    {
        public SceneDef[] sceneDefs = new SceneDef[0];
        public GameObject[] bodyPrefabs = new GameObject[0];
        public SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public DifficultyDef[] difficultyDefs = new DifficultyDef[0];
        public Run[] gameModePrefabs = new Run[0];
    }

    public static class ContentManager
    {
        // The host's part: fills every catalog from the pack.
        public static void SetContent(ContentPack pack)
        {
            SceneCatalog.defs.Clear();
            SceneCatalog.defs.AddRange(pack.sceneDefs);
            BodyCatalog.prefabs.Clear();
            BodyCatalog.prefabs.AddRange(pack.bodyPrefabs);
            for (int i = 0; i < pack.bodyPrefabs.Length; i++) pack.bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            SurvivorCatalog.defs.Clear();
            SurvivorCatalog.defs.AddRange(pack.survivorDefs);
            for (int i = 0; i < pack.survivorDefs.Length; i++) pack.survivorDefs[i].survivorIndex = (SurvivorIndex)i;
            DifficultyCatalog.defs.Clear();
            DifficultyCatalog.defs.AddRange(pack.difficultyDefs);
            GameModeCatalog.prefabs.Clear();
            GameModeCatalog.prefabs.AddRange(pack.gameModePrefabs);
        }
    }
}

namespace RoR2
{
    public enum SceneType { Menu, Stage, Cutscene, Intermission, Lobby }

    public class SceneDef : ScriptableObject
    {
        public string cachedName = string.Empty;
        public string nameToken = string.Empty;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> defs = new List<SceneDef>();
        public static SceneDef GetSceneDefFromSceneName(string sceneName) => defs.FirstOrDefault(d => d.cachedName == sceneName);
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;
        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)prefabs.FindIndex(p => p.name == bodyName);
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public enum SurvivorIndex { None = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken = string.Empty;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => body ? defs.FirstOrDefault(d => d.bodyPrefab && d.bodyPrefab.name == body.name) : null;

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex index)
        {
            var def = FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(index));
            return def ? def.survivorIndex : SurvivorIndex.None;
        }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }

    public class DifficultyDef
    {
        public readonly string nameToken;
        public DifficultyDef(string nameToken) { this.nameToken = nameToken; }
    }

    public static class DifficultyCatalog
    {
        internal static readonly List<DifficultyDef> defs = new List<DifficultyDef>();
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public enum GameModeIndex { Invalid = -1 }

    public static class GameModeCatalog
    {
        internal static readonly List<Run> prefabs = new List<Run>();
        public static Run GetGameModePrefabComponent(GameModeIndex index) => index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;
        public static string GetGameModeName(GameModeIndex index) => GetGameModePrefabComponent(index)?.gameObject.name;
    }

    /// <summary>
    /// ItemDef carries nothing but its name in this stub, while the game's ItemDef also holds its
    /// tier, tags, name tokens and item index; BuffDef below is just as bare.
    /// </summary>
    public class ItemDef : ScriptableObject { }

    public class BuffDef : ScriptableObject { }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    // The game's own content definitions.
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef AdaptiveArmor = new ItemDef { name = "AdaptiveArmor" };
            public static ItemDef BoostHp = new ItemDef { name = "BoostHp" };
        }

        public static class GameEndings
        {
            public static GameEndingDef StandardLoss = new GameEndingDef { name = "StandardLoss", isWin = false };
            public static GameEndingDef MainEnding = new GameEndingDef { name = "MainEnding", isWin = true };
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef ChakraBuff = new BuffDef { name = "bdChakraBuff" };
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static BuffDef DamageReduction = new BuffDef { name = "bdDamageReduction" };
        }
    }

    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        private Language(string name) { this.name = name; }

        public readonly string name;
        public static Language currentLanguage { get; private set; }
        public static event Action onCurrentLanguageChanged;

        public static string GetString(string token) => currentLanguage == null ? token : currentLanguage.GetLocalizedStringByToken(token);

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var s) ? s : token;

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        // The host's part: a language's strings, as the game loads them from its language files.
        public static void SetStrings(string languageName, IDictionary<string, string> tokens)
        {
            if (!languages.TryGetValue(languageName, out var language)) languages[languageName] = language = new Language(languageName);
            foreach (var kv in tokens) language.strings[kv.Key] = kv.Value;
        }

        public static void SetCurrentLanguage(string languageName)
        {
            currentLanguage = languages[languageName];
            onCurrentLanguageChanged?.Invoke();
        }
    }

    public static class RoR2Application
    {
        // Raised once the game has loaded its content.
        public static Action onLoad;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken = string.Empty;
        public float baseRechargeInterval;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];
    }
}
