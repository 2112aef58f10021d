// Stand-in for the game's factions, the faction creator and the custom-content side bar (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS
{
    // A named roster of units.
    public class Faction : ScriptableObject
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity(WorkshopContentType.Faction);
        [SerializeField] UnitBlueprint[] m_units = Array.Empty<UnitBlueprint>();

        public bool IsCustom;
        public bool IsModFaction;

        public DatabaseEntity Entity
        {
            get => m_entity;
            set => m_entity = value;
        }

        public UnitBlueprint[] Units
        {
            get => m_units;
            set => m_units = value;
        }

        public SerializedFaction Serialize() => new SerializedFaction
        {
            m_id = m_entity?.GUID ?? default,
            m_name = m_entity?.Name ?? name,
            m_icon = m_entity?.GetSpriteIconPath() ?? "",
            m_units = (m_units ?? Array.Empty<UnitBlueprint>()).Select(unit => unit?.Entity?.GUID ?? default).ToArray(),
        };

        // The file of a custom faction: <factions folder>/<id>/<id>.json; null for one that is not custom.
        public static void GetCustomFactionPathAsync(Faction faction, Action<string> callback)
        {
            string path = faction != null && faction.IsCustom && faction.m_entity != null
                ? Path.Combine(CustomContentFilePaths.FilePathFaction, faction.m_entity.GUID.ToString(), faction.m_entity.GUID + ".json")
                : null;
            callback?.Invoke(path);
        }
    }

    [Serializable]
    public class SerializedFaction
    {
        public DatabaseID m_id;
        public string m_name = "";
        public string m_icon = "";
        public DatabaseID[] m_units = Array.Empty<DatabaseID>();
    }

    // The custom-content page's side panel showing one faction and its units.
    public class CustomContentSideBar : MonoBehaviour
    {
        public Transform unitsGrid;
        public GameObject factionParent;
        public Button editButton;
        public TMP_Text FactionName;
        [SerializeField] List<GameObject> objectsToClear = new List<GameObject>();

        void Awake()
        {
            if (factionParent == null)
            {
                factionParent = new GameObject("Faction", typeof(RectTransform));
                factionParent.transform.SetParent(transform, false);
            }
            if (unitsGrid == null)
            {
                unitsGrid = new GameObject("Units", typeof(RectTransform), typeof(GridLayoutGroup)).transform;
                unitsGrid.SetParent(factionParent.transform, false);
            }
        }

        // Shows the faction's name and one unit button per unit.
        public void ShowFaction(Faction faction)
        {
            foreach (GameObject old in objectsToClear) if (old != null) Destroy(old);
            objectsToClear.Clear();
            if (FactionName != null) FactionName.text = faction?.Entity?.Name ?? "";
            foreach (UnitBlueprint unit in faction?.Units ?? Array.Empty<UnitBlueprint>())
            {
                var item = new GameObject(unit?.Name ?? "Unit", typeof(RectTransform));
                item.transform.SetParent(unitsGrid, false);
                item.AddComponent<UnitButtonBase>().SetUnit(unit);
                objectsToClear.Add(item);
            }
        }
    }

    // The spinner shown while a custom-content page loads.
    public class CustomContentPageLoadingRefreshIcon : MonoBehaviour
    {
        public enum LoadingIconState
        {
            Loaded,
            Loading,
            Downloading,
            Refresh,
        }

        public LoadingIconState State { get; private set; }

        public void UpdateLoadingScreenState(LoadingIconState state)
        {
            State = state;
            gameObject.SetActive(state != LoadingIconState.Loaded);
        }
    }
}

namespace Landfall.TABS.Workshop
{
    // The faction creator: a name and a pool of units, each shown by a unit button.
    public class FactionCreatorManager : MonoBehaviour
    {
        class SpawnedWrapper
        {
            public UnitBlueprint unit;
            public UnitButtonBase spawnedButton;
        }

        public Transform FactionListParent;
        public string factionName = "";
        [SerializeField] List<SpawnedWrapper> addedUnits = new List<SpawnedWrapper>();
        Faction m_loadedFaction;

        public IEnumerable<UnitBlueprint> Units => addedUnits.Select(entry => entry.unit);

        void Awake()
        {
            if (FactionListParent == null)
            {
                var pool = new GameObject("FactionList", typeof(RectTransform), typeof(GridLayoutGroup));
                pool.transform.SetParent(transform, false);
                FactionListParent = pool.transform;
            }
        }

        // Opens the creator empty.
        public void Init()
        {
            Clear();
            m_loadedFaction = null;
            factionName = "";
        }

        public void LoadFaction(Faction faction)
        {
            Clear();
            m_loadedFaction = faction;
            factionName = faction?.Entity?.Name ?? "";
            foreach (UnitBlueprint unit in faction?.Units ?? Array.Empty<UnitBlueprint>())
                if (unit != null) Spawn(unit);
        }

        public void AddNewUnit(UnitBlueprint unit)
        {
            if (unit != null) Spawn(unit);
        }

        public void RemoveUnit(int index)
        {
            if (index < 0 || index >= addedUnits.Count) return;
            if (addedUnits[index].spawnedButton != null) Destroy(addedUnits[index].spawnedButton.gameObject);
            addedUnits.RemoveAt(index);
        }

        // The faction as built: the loaded faction's identity (or a new one), the name and the pool in order.
        public Faction GetFaction()
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            DatabaseEntity entity = m_loadedFaction?.Entity?.ShallowCopy() ?? new DatabaseEntity(WorkshopContentType.Faction);
            if (m_loadedFaction == null) entity.GenerateNewID();
            entity.Name = factionName;
            faction.Entity = entity;
            faction.name = factionName;
            faction.Units = addedUnits.Select(entry => entry.unit).ToArray();
            faction.IsCustom = true;
            return faction;
        }

        void Spawn(UnitBlueprint unit)
        {
            var item = new GameObject(unit.Name ?? "Unit", typeof(RectTransform));
            item.transform.SetParent(FactionListParent, false);
            var button = item.AddComponent<UnitButtonBase>();
            button.SetUnit(unit);
            addedUnits.Add(new SpawnedWrapper { unit = unit, spawnedButton = button });
        }

        void Clear()
        {
            foreach (SpawnedWrapper entry in addedUnits)
                if (entry.spawnedButton != null) Destroy(entry.spawnedButton.gameObject);
            addedUnits.Clear();
        }
    }

    // Writes custom factions to their files and into the content database.
    public class CustomFactionHandler
    {
        public void SaveFaction(Faction customFaction)
        {
            if (customFaction?.Entity == null) return;
            customFaction.IsCustom = true;
            string json = JsonUtility.ToJson(customFaction.Serialize(), true);
            Faction.GetCustomFactionPathAsync(customFaction, path =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
            });
            ContentDatabase.Instance().AddUserFaction(customFaction);
        }
    }
}
