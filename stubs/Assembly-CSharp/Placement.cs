// Stand-in for the game's placement screen, faction bar, unit buttons and placement brush (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitPlacement
{
    // The ground box a placed unit takes up.
    [Serializable]
    public struct PlacementSquare
    {
        [SerializeField] Vector3 m_offset;
        [SerializeField] Vector3 m_size;

        public Vector3 Offset => m_offset;
        public Vector3 Size => m_size;
    }

    // Places and removes the units of the chosen blueprint.
    public class UnitPlacementBrush
    {
        [SerializeField] UnitBlueprint m_unitToSpawn;

        public Team Team { get; set; }
        public BrushBehaviourBase Behaviour { get; }

        public UnitPlacementBrush()
        {
            Behaviour = new BrushBehaviourBase(this);
        }

        public UnitBlueprint UnitToSpawn => m_unitToSpawn;

        public void SetUnitToSpawn(UnitBlueprint unit) => m_unitToSpawn = unit;

        public void RemoveUnit(Unit unit) => RemoveUnitInternal(unit);

        // Takes the unit, and everything spawned with it, off the field and out of the game mode.
        void RemoveUnitInternal(Unit unit)
        {
            if (unit == null) return;
            ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.OnUnitRemoved(unit, unit.Team);
            foreach (GameObject spawned in unit.spawnedObjects ?? System.Array.Empty<GameObject>())
                if (spawned != null) UnityEngine.Object.Destroy(spawned);
            UnityEngine.Object.Destroy(unit.gameObject);
        }
    }

    // What the brush does on a click: spawn the brush's unit there and register it.
    public class BrushBehaviourBase
    {
        readonly List<PlacementSquare> m_unitBoxes = new List<PlacementSquare>();

        public BrushBehaviourBase(UnitPlacementBrush brush)
        {
            UnitPlacementBrush = brush;
        }

        public UnitPlacementBrush UnitPlacementBrush { get; }
        public IReadOnlyList<PlacementSquare> UnitBoxes => m_unitBoxes;

        public void PrimaryActionOnObject(Vector3 position, Quaternion rotation) => Place(position, rotation);

        public Unit Place(Vector3 position, Quaternion rotation)
        {
            UnitBlueprint blueprint = UnitPlacementBrush?.UnitToSpawn;
            if (blueprint == null) return null;
            Team team = UnitPlacementBrush.Team;
            blueprint.Spawn(position, rotation, team, out Unit unit);
            if (unit == null) return null;
            PlaceUnitBox(unit);
            ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.OnUnitSpawned(unit, team);
            return unit;
        }

        void PlaceUnitBox(Unit unit)
        {
            if (unit != null) m_unitBoxes.Add(unit.PlacementSquare);
        }
    }
}

namespace Landfall.TABS
{
    // A button that shows one unit and selects it.
    public class UnitButtonBase : MonoBehaviour
    {
        [SerializeField] UnitBlueprint m_unit;
        public Image IconImage;
        public bool Unlocked = true;

        public UnitBlueprint GetUnit() => m_unit;

        public void SetUnit(UnitBlueprint unit)
        {
            m_unit = unit;
            if (IconImage != null) unit?.Entity?.GetSpriteIconAsync(sprite => { if (IconImage != null) IconImage.sprite = sprite; });
        }
    }

    // The follow-spring of a faction button: eases the button toward its target.
    public class FactionButtonPhlerp : MonoBehaviour
    {
        [SerializeField] Transform target;
        [SerializeField] Vector3 velocity;
        public float stiffness = 20f;

        public Transform Target => target;

        public void SetTarget(Transform follow)
        {
            target = follow;
            velocity = Vector3.zero;
        }

        void Update()
        {
            if (target == null) return;
            float step = Time.deltaTime;
            velocity = (target.position - transform.position) * stiffness;
            transform.position += velocity * Mathf.Min(step, 1f / stiffness);
        }
    }

    // One faction on the placement faction bar.
    public class FactionButton : MonoBehaviour
    {
        public Faction faction;
        public Image m_Image;
        public bool Unlocked = true;
        [SerializeField] Transform lerpTargetTransform;
        PlacementUI m_owner;

        public void Setup(Faction faction, Transform follow, PlacementUI owner)
        {
            this.faction = faction;
            lerpTargetTransform = follow;
            m_owner = owner;
            if (follow != null) transform.position = follow.position;
            SetupPhlerp();
            faction?.Entity?.GetSpriteIconAsync(sprite => { if (m_Image != null) m_Image.sprite = sprite; });
        }

        public Transform GetFollowTransform() => lerpTargetTransform;

        public void SetupPhlerp()
        {
            var phlerp = GetComponent<FactionButtonPhlerp>() ?? gameObject.AddComponent<FactionButtonPhlerp>();
            phlerp.enabled = true;
            phlerp.SetTarget(lerpTargetTransform);
        }

        public void Click()
        {
            if (Unlocked && faction != null) m_owner?.SelectFaction(faction.Entity.GUID, this);
        }
    }

    // The row of faction buttons. Buttons live under RealObjectParent and follow targets under FollowTransformParent.
    public class PlacementFactionBar : MonoBehaviour
    {
        public FactionButton prefab;
        public Transform RealObjectParent;
        public Transform FollowTransformParent;
        public float spacing = 80f;
        [SerializeField] List<FactionButton> factionButtons = new List<FactionButton>();
        PlacementUI m_owner;

        public event Action OnFactionBarChanged;

        public IReadOnlyList<FactionButton> FactionButtons => factionButtons;

        void Awake()
        {
            if (RealObjectParent == null) RealObjectParent = Child("Buttons");
            if (FollowTransformParent == null) FollowTransformParent = Child("FollowTargets");
            if (prefab == null)
            {
                var template = new GameObject("FactionButton");
                template.transform.SetParent(transform, false);
                template.SetActive(false);
                prefab = template.AddComponent<FactionButton>();
                prefab.m_Image = template.AddComponent<Image>();
            }
        }

        Transform Child(string childName)
        {
            var child = new GameObject(childName).transform;
            child.SetParent(transform, false);
            return child;
        }

        public void SetOwner(PlacementUI owner) => m_owner = owner;

        // Replaces the buttons with one per faction, in order; selectFirst then selects the first unlocked one.
        public void Spawn(Faction[] factions, bool selectFirst)
        {
            foreach (FactionButton old in factionButtons)
            {
                if (old == null) continue;
                Transform follow = old.GetFollowTransform();
                if (follow != null) Destroy(follow.gameObject);
                Destroy(old.gameObject);
            }
            factionButtons.Clear();
            Faction[] list = factions ?? Array.Empty<Faction>();
            for (int index = 0; index < list.Length; index++)
            {
                var follow = new GameObject("Follow " + index).transform;
                follow.SetParent(FollowTransformParent, false);
                follow.localPosition = new Vector3(index * spacing, 0f, 0f);
                FactionButton button = Instantiate(prefab, RealObjectParent);
                button.gameObject.SetActive(true);
                button.name = list[index]?.Entity?.Name ?? "Faction";
                button.Setup(list[index], follow, m_owner);
                factionButtons.Add(button);
            }
            OnFactionBarChanged?.Invoke();
            if (selectFirst) factionButtons.FirstOrDefault(button => button.Unlocked)?.Click();
        }
    }

    // The placement screen's unit buttons for the selected faction.
    public class UILayoutGroup : MonoBehaviour
    {
        readonly List<UnitButtonBase> m_buttons = new List<UnitButtonBase>();

        public void Spawn(UnitBlueprint[] units)
        {
            foreach (UnitButtonBase old in m_buttons) if (old != null) Destroy(old.gameObject);
            m_buttons.Clear();
            foreach (UnitBlueprint unit in units ?? Array.Empty<UnitBlueprint>())
            {
                var button = new GameObject(unit?.Name ?? "Unit").AddComponent<UnitButtonBase>();
                button.transform.SetParent(transform, false);
                button.SetUnit(unit);
                m_buttons.Add(button);
            }
        }

        public UnitButtonBase GetUnitButton(DatabaseID id) =>
            m_buttons.FirstOrDefault(button => button != null && button.GetUnit()?.Entity != null && button.GetUnit().Entity.GUID == id);
    }

    // The placement screen: the faction bar, the selected faction's units and the brush.
    public class PlacementUI : MonoBehaviour
    {
        [SerializeField] PlacementFactionBar factionBar;
        [SerializeField] UILayoutGroup unitLayoutGroup;
        [SerializeField] Faction m_selectedFaction;
        [SerializeField] DatabaseID m_lastSelectedUnit;
        public UnitPlacementBrush brush = new UnitPlacementBrush();

        public bool IsActive { get; private set; }
        public PlacementFactionBar FactionBar => factionBar;
        public UILayoutGroup UnitLayoutGroup => unitLayoutGroup;
        public Faction SelectedFaction => m_selectedFaction;

        void Awake()
        {
            if (factionBar == null)
            {
                var bar = new GameObject("FactionBar");
                bar.transform.SetParent(transform, false);
                factionBar = bar.AddComponent<PlacementFactionBar>();
            }
            if (unitLayoutGroup == null)
            {
                var units = new GameObject("Units");
                units.transform.SetParent(transform, false);
                unitLayoutGroup = units.AddComponent<UILayoutGroup>();
            }
            factionBar.SetOwner(this);
        }

        public void OnOpen()
        {
            IsActive = true;
            RedrawFactions();
        }

        public void OnClose() => IsActive = false;

        public void EnterPlacementState()
        {
            IsActive = true;
            ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>()?.EnterPlacementState();
        }

        // The default hotbar factions followed by the user's own.
        public Faction[] Factions()
        {
            var database = ContentDatabase.Instance();
            return database.GetDefaultHotbarFactions().Concat(database.GetUserFactions()).Where(faction => faction != null).ToArray();
        }

        public void RedrawFactions() => factionBar.Spawn(Factions(), false);

        public void SelectFaction(DatabaseID id, FactionButton button)
        {
            m_selectedFaction = button != null && button.faction != null ? button.faction : ContentDatabase.Instance().GetFaction(id);
            unitLayoutGroup.Spawn(m_selectedFaction?.Units);
        }

        public void SelectUnit(DatabaseID id, UnitButtonBase button)
        {
            m_lastSelectedUnit = id;
            brush.SetUnitToSpawn(button != null ? button.GetUnit() : ContentDatabase.Instance().GetUnitBlueprint(id));
        }
    }
}
