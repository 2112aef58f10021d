// Stand-in for the game's content database, asset loader and custom-content files (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using TFBGames;
using UnityEngine;

namespace DM
{
    // The one content database: built-in content, the user's own units and factions, and the asset loader.
    public class ContentDatabase
    {
        static ContentDatabase s_instance;

        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public UserContentDatabase UserContentDatabase { get; } = new UserContentDatabase();
        public AssetLoader AssetLoader { get; } = new AssetLoader();
        public UnitEditorColorPalette UnitEditorColorPalette { get; set; } = new UnitEditorColorPalette();

        public static ContentDatabase Instance() => s_instance ?? (s_instance = new ContentDatabase());

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) =>
            LandfallContentDatabase.GetUnitBlueprint(id) ?? UserContentDatabase.GetUnitBlueprint(id);

        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() =>
            LandfallContentDatabase.GetUnitBlueprints().Concat(UserContentDatabase.GetUnitBlueprints());

        public IEnumerable<UnitBlueprint> GetUserUnitBlueprints() => UserContentDatabase.GetUnitBlueprints();

        // Stores (or replaces, by id) one of the user's units.
        public void AddUserUnitBlueprint(UnitBlueprint unit) => UserContentDatabase.AddUnitBlueprint(unit);

        public IEnumerable<GameObject> GetAllUnitBases() => LandfallContentDatabase.GetUnitBases();

        public IEnumerable<GameObject> GetAllWeapons() => LandfallContentDatabase.GetWeapons();

        public IEnumerable<GameObject> GetAllProjectiles() => LandfallContentDatabase.GetProjectiles();

        public IEnumerable<GameObject> GetAllCombatMoves() => LandfallContentDatabase.GetCombatMoves();

        public IEnumerable<GameObject> GetAllProps() => LandfallContentDatabase.GetProps();

        public IEnumerable<VoiceBundle> GetAllVoiceBundles() => LandfallContentDatabase.GetVoiceBundles();

        public Faction GetFaction(DatabaseID id) => LandfallContentDatabase.GetFaction(id) ?? UserContentDatabase.GetFaction(id);

        public IEnumerable<Faction> GetUserFactions() => UserContentDatabase.GetFactions();

        public void AddUserFaction(Faction faction) => UserContentDatabase.AddFaction(faction);

        public IEnumerable<Faction> GetDefaultHotbarFactions() => LandfallContentDatabase.GetDefaultHotbarFactions();

        public UnitEditorColorPalette GetUnitEditorColorPalette() => UnitEditorColorPalette;

        // ----- The user's unit files -----

        // Writes the unit as JSON to <units folder>/<id>.json, marks it custom with that file and stores it.
        public string SaveUserUnitBlueprint(UnitBlueprint unit)
        {
            if (unit?.Entity == null) throw new ArgumentException("The unit has no entity.", nameof(unit));
            if (unit.Entity.GUID.IsDefaultID()) unit.Entity.GenerateNewID();
            string path = !string.IsNullOrEmpty(unit.FilePath) ? unit.FilePath
                : Path.Combine(CustomContentFilePaths.FilePathUnit, unit.Entity.GUID + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(unit.SerializedUnit(unit.Entity.GUID), true));
            unit.SetCustomUnit(unit.Entity.GUID.m_modID, path);
            AddUserUnitBlueprint(unit);
            return path;
        }
    }

    // Built-in content, keyed by database id.
    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, GameObject> m_unitBases = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_weapons = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_projectiles = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_combatMoves = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_characterProps = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, VoiceBundle> m_voiceBundles = new Dictionary<DatabaseID, VoiceBundle>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        List<DatabaseID> m_defaultHotbarFactionIds = new List<DatabaseID>();

        public void AddUnitBlueprint(UnitBlueprint unit) { if (unit?.Entity != null) m_unitBlueprints[unit.Entity.GUID] = unit; }

        // A unit body prefab, keyed by the id of its Unit.
        public void AddUnitBase(GameObject unitBase) => Add(m_unitBases, unitBase);

        public void AddWeapon(GameObject weapon) => Add(m_weapons, weapon);

        public void AddProjectile(GameObject projectile) => Add(m_projectiles, projectile);

        public void AddCombatMove(GameObject combatMove) => Add(m_combatMoves, combatMove);

        public void AddCharacterProp(GameObject prop) => Add(m_characterProps, prop);

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) =>
            m_unitBlueprints.TryGetValue(id, out UnitBlueprint unit) ? unit : null;

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;

        public IEnumerable<GameObject> GetUnitBases() => m_unitBases.Values;

        public IEnumerable<GameObject> GetWeapons() => m_weapons.Values;

        public IEnumerable<GameObject> GetProjectiles() => m_projectiles.Values;

        public IEnumerable<GameObject> GetCombatMoves() => m_combatMoves.Values;

        public IEnumerable<GameObject> GetProps() => m_characterProps.Values;

        public IEnumerable<VoiceBundle> GetVoiceBundles() => m_voiceBundles.Values;

        public IEnumerable<Faction> GetDefaultHotbarFactions() =>
            m_defaultHotbarFactionIds.Select(GetFaction).Where(faction => faction != null);

        public Faction GetFaction(DatabaseID id) => m_factions.TryGetValue(id, out Faction faction) ? faction : null;

        public VoiceBundle GetVoiceBundle(DatabaseID id) => m_voiceBundles.TryGetValue(id, out VoiceBundle voice) ? voice : null;

        public GameObject GetWeapon(DatabaseID id) => m_weapons.TryGetValue(id, out GameObject asset) ? asset : null;

        public GameObject GetProjectile(DatabaseID id) => m_projectiles.TryGetValue(id, out GameObject asset) ? asset : null;

        public GameObject GetCombatMove(DatabaseID id) => m_combatMoves.TryGetValue(id, out GameObject asset) ? asset : null;

        public GameObject GetCharacterProp(DatabaseID id) => m_characterProps.TryGetValue(id, out GameObject asset) ? asset : null;

        // Any prefab with this id: weapon, projectile, ability, prop or unit body.
        public GameObject GetAsset(DatabaseID id) =>
            GetWeapon(id) ?? GetProjectile(id) ?? GetCombatMove(id) ?? GetCharacterProp(id)
            ?? (m_unitBases.TryGetValue(id, out GameObject body) ? body : null);

        static void Add(Dictionary<DatabaseID, GameObject> table, GameObject asset)
        {
            if (asset == null) return;
            table[IdOf(asset)] = asset;
        }

        static DatabaseID IdOf(GameObject asset) =>
            asset.GetComponent<CharacterItem>()?.Entity?.GUID
            ?? asset.GetComponent<ProjectileEntity>()?.Entity?.GUID
            ?? asset.GetComponent<Unit>()?.Entity?.GUID
            ?? default;
    }

    // The user's own units and factions, keyed by database id.
    public class UserContentDatabase
    {
        readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        readonly Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out UnitBlueprint unit) ? unit : null;

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values.ToArray();

        public void AddUnitBlueprint(UnitBlueprint unit) { if (unit?.Entity != null) m_unitBlueprints[unit.Entity.GUID] = unit; }

        public bool RemoveUnitBlueprint(DatabaseID id) => m_unitBlueprints.Remove(id);

        public Faction GetFaction(DatabaseID id) => m_factions.TryGetValue(id, out Faction faction) ? faction : null;

        public IEnumerable<Faction> GetFactions() => m_factions.Values.ToArray();

        public void AddFaction(Faction faction) { if (faction?.Entity != null) m_factions[faction.Entity.GUID] = faction; }
    }

    // Assets that are always loaded, by id.
    public class AssetLoader
    {
        Dictionary<DatabaseID, UnityEngine.Object> m_nonStreamableAssets = new Dictionary<DatabaseID, UnityEngine.Object>();

        public void AddAsset(DatabaseID id, UnityEngine.Object asset) => m_nonStreamableAssets[id] = asset;

        public UnityEngine.Object LoadAsset(DatabaseID id) =>
            m_nonStreamableAssets.TryGetValue(id, out UnityEngine.Object asset) ? asset : null;
    }

    // The list of unit bodies the Unit Creator offers.
    public class LandfallUnitDatabase
    {
        static LandfallUnitDatabase s_database;

        public List<GameObject> UnitBaseList = new List<GameObject>();

        public static LandfallUnitDatabase GetDatabase() => s_database ?? (s_database = new LandfallUnitDatabase());
    }
}

namespace Landfall.TABS
{
    // The Unit Creator's colour palette: solid colours, team colours and their categories.
    [Serializable]
    public class UnitEditorColorPalette
    {
        public ColorPaletteData[] Colors = Array.Empty<ColorPaletteData>();
        public TeamColorPaletteData[] TeamColors = Array.Empty<TeamColorPaletteData>();
        public ColorPaletteParentCatagory[] ColorPaletteParentCatagories = Array.Empty<ColorPaletteParentCatagory>();
    }

    [Serializable]
    public class ColorPaletteData
    {
        public Color m_color = Color.white;
        public Material m_material;
    }

    [Serializable]
    public class TeamColorPaletteData
    {
        public Color m_colorRed = Color.red;
        public Color m_colorBlue = Color.blue;
        public Material m_materialRed;
        public Material m_materialBlue;
    }

    [Serializable]
    public class ColorPaletteParentCatagory
    {
        public string name = "";
        public Sprite colorWheelSprite;
        public ColorPaletteCatagory[] colorPaletteCatagories = Array.Empty<ColorPaletteCatagory>();
    }

    [Serializable]
    public class ColorPaletteCatagory
    {
        public string name = "";
        public Sprite shardImage;
        public ColorPaletteData[] Colors = Array.Empty<ColorPaletteData>();
        public TeamColorPaletteData[] TeamColors = Array.Empty<TeamColorPaletteData>();

        public bool ShowTeamColors() => (TeamColors?.Length ?? 0) > 0 && (Colors?.Length ?? 0) == 0;
    }
}

namespace Landfall.TABS.Workshop
{
    public enum WorkshopContentType
    {
        Unit,
        Faction,
        Weapon,
        Ability,
        Prop,
        VoiceBundle = 7,
    }

    // Where custom content lives on disk. Root defaults to a folder under the working directory and can be moved.
    public static class CustomContentFilePaths
    {
        public static string Root { get; set; } = Path.Combine(Environment.CurrentDirectory, "CustomContent");

        public static string FilePathUnit => Path.Combine(Root, "Units");

        public static string FilePathFaction => Path.Combine(Root, "Factions");
    }
}

namespace TFBGames
{
    public enum FileHandlingFileType
    {
        CustomContent,
    }

    // File access with completion callbacks; here every call completes before it returns.
    public class FileIOWrapper
    {
        public void FileExists(string path, FileHandlingFileType fileType, Action<bool> callback) =>
            callback?.Invoke(!string.IsNullOrEmpty(path) && File.Exists(path));

        public void WriteAllText(string path, string text, FileHandlingFileType fileType, Action<Exception> callback)
        {
            Exception error = null;
            try
            {
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(path, text);
            }
            catch (Exception exception) { error = exception; }
            callback?.Invoke(error);
        }
    }
}
