// Stand-in for the game's unit editor UI (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DM;
using GamepadUI.StateManager.Core;
using Landfall.TABS_Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    // A label whose text is a locale key (looked up) or, with Localized off, the raw text; Args fill its {0}, {1}...
    public class LocalizeText : MonoBehaviour
    {
        public TMP_Text Text;
        [SerializeField] private string m_localeID = "";
        [SerializeField] private bool m_localized = true;
        [SerializeField] private string[] m_args;

        public string LocaleID
        {
            get { return m_localeID; }
            set { m_localeID = value ?? ""; Refresh(); }
        }

        public bool Localized
        {
            get { return m_localized; }
            set { m_localized = value; Refresh(); }
        }

        public string[] Args
        {
            get { return m_args; }
            set { m_args = value; Refresh(); }
        }

        private void Awake()
        {
            Refresh();
        }

        public void Refresh()
        {
            if (Text == null) Text = GetComponent<TMP_Text>();
            if (Text == null) return;
            string text = m_localized ? Localizer.GetSinglePhrase(m_localeID) : m_localeID;
            if (m_args != null && m_args.Length > 0)
            {
                try { text = string.Format(CultureInfo.InvariantCulture, text, m_args.Cast<object>().ToArray()); }
                catch (FormatException) { }
            }
            Text.text = text;
        }
    }

    // Shows which page of a list is shown.
    public class PageCounter : MonoBehaviour
    {
        public TMP_Text PageNumber;

        public void SetPage(int page, int pages)
        {
            if (PageNumber != null) PageNumber.text = page + "/" + Math.Max(1, pages);
        }
    }

    // Shows how many items are equipped out of the most allowed.
    public class UnitEditorItemCounter : MonoBehaviour
    {
        public TMP_Text Count;

        public void SetCount(int count, int max)
        {
            if (Count != null) Count.text = count + "/" + max;
        }
    }

    // A menu of the editor (a tab's content or an overlay) with its own back button handling.
    public class UnitEditorSubMenu : UIComponent
    {
        protected UnitEditorUIManager uiManager;
        private bool m_updateGlyphs = true;

        public event Action<UnitEditorSubMenu> PressedBackButton;

        public virtual void Init(UnitEditorUIManager manager)
        {
            uiManager = manager;
        }

        public void SetUpdateGlyphs(bool update)
        {
            m_updateGlyphs = update;
        }

        // Leaves the menu.
        public void Back()
        {
            Close();
        }

        protected virtual void Update()
        {
            if (IsOpen && HasFocus && PlayerActions.Instance.m_back.WasPressed) PressedBackButton?.Invoke(this);
        }

        protected virtual void OnDestroy()
        {
        }
    }

    // One stat row: name, description and an input field for the value.
    public class UnitEditorStatCell : Selectable
    {
        public LocalizeText m_NameText;
        public LocalizeText m_DescriptionText;
        public TMP_InputField m_InputField;
        private UnitEditorManager.StatsWrapper stat;
        private float value;

        public void Init(UnitEditorManager.StatsWrapper stat)
        {
            this.stat = stat;
            if (stat == null) return;
            value = stat.CurrentValue;
            if (m_NameText != null) m_NameText.LocaleID = stat.name;
            if (m_DescriptionText != null) m_DescriptionText.LocaleID = stat.description;
            ShowValue();
            if (m_InputField != null)
            {
                m_InputField.onEndEdit.RemoveListener(OnEdit);
                m_InputField.onEndEdit.AddListener(OnEdit);
            }
        }

        // Takes a typed value: a number is kept within the stat's limits, anything else shows the value again.
        public void OnEdit(string newValue)
        {
            if (stat == null) return;
            if (float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
            {
                value = Mathf.Clamp(parsed, stat.minValue, stat.maxValue);
                UpdateValue(true);
            }
            else
            {
                ShowValue();
            }
        }

        // Writes the cell's value into its stat; with updateText the field shows it again.
        public void UpdateValue(bool updateText)
        {
            if (stat == null) return;
            stat.CurrentValue = value;
            value = stat.CurrentValue;
            if (updateText) ShowValue();
        }

        private void ShowValue()
        {
            if (m_InputField != null) m_InputField.SetTextWithoutNotify(value.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }

    // The stats page: one cell per stat, cloned from the statsCell template under contentParent.
    public class UnitEditorStatsPageUI : UnitEditorSubMenu
    {
        public UnitEditorStatCell statsCell;
        public RectTransform contentParent;
        public TMP_Text descriptionText;
        private List<UnitEditorStatCell> cells = new List<UnitEditorStatCell>();

        public UnitEditorStatCell SelectedItem { get; set; }

        // Shows one cell per stat; cells are kept for reuse, and the ones not needed are hidden.
        public void SpawnStats(UnitEditorManager.StatsWrapper[] stats)
        {
            stats = stats ?? Array.Empty<UnitEditorManager.StatsWrapper>();
            cells.RemoveAll(cell => cell == null);
            while (cells.Count < stats.Length && statsCell != null && contentParent != null)
            {
                UnitEditorStatCell cell = Instantiate(statsCell, contentParent);
                cell.name = "StatCell";
                cells.Add(cell);
            }
            for (int i = 0; i < cells.Count; i++)
            {
                bool used = i < stats.Length;
                cells[i].gameObject.SetActive(used);
                if (used) cells[i].Init(stats[i]);
            }
        }

        protected override void Update()
        {
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            UnitEditorStatCell cell = selected != null ? selected.GetComponentInParent<UnitEditorStatCell>() : null;
            if (cell != null && cells.Contains(cell)) SelectedItem = cell;
            if (descriptionText != null) descriptionText.text = SelectedItem?.m_DescriptionText?.Text?.text ?? "";
            base.Update();
        }
    }

    // A choice row of the base page (body, movement, targeting, voice, rider) and the button that opens its choices.
    public class UnitEditorSelectableItem : Selectable
    {
        public Button correspondingButton;
        public LocalizeText label;
    }

    // The base page of a unit: its body, movement, targeting, voice and rider.
    public class UnitEditorBasePageUI : UnitEditorSubMenu
    {
        public RectTransform contentParent;
        [SerializeField] private UnitEditorSelectableItem unitBase;
        [SerializeField] private UnitEditorSelectableItem movementType;
        [SerializeField] private UnitEditorSelectableItem targettingType;
        [SerializeField] private UnitEditorSelectableItem voiceSelect;
        [SerializeField] private UnitEditorSelectableItem rider;

        public void SetRows(UnitEditorSelectableItem unitBase, UnitEditorSelectableItem movementType, UnitEditorSelectableItem targettingType,
            UnitEditorSelectableItem voiceSelect, UnitEditorSelectableItem rider)
        {
            this.unitBase = unitBase;
            this.movementType = movementType;
            this.targettingType = targettingType;
            this.voiceSelect = voiceSelect;
            this.rider = rider;
        }

        protected virtual void Start()
        {
        }

        public override void Open()
        {
            base.Open();
        }
    }

    // The unit's main page, with the base, stats and equipment tabs.
    public class UnitEditorUnitPage : TabbedUIComponent
    {
        public UnitEditorManager manager;
        public GameObject backButton;
        public GameObject exitButton;
        public Button riderButton;
        public LocalizeText bundleName;
        [SerializeField] private LocalizeText selectedMovementTypeName;
        [SerializeField] private LocalizeText selectedTargetTypeName;
        private bool isSubUnit;

        public bool IsActive => IsOpen && gameObject.activeInHierarchy;

        public void SetLabels(LocalizeText movement, LocalizeText targeting)
        {
            selectedMovementTypeName = movement;
            selectedTargetTypeName = targeting;
        }

        // Sets the page up for a main unit, or for a sub unit (a rider) being edited on its own.
        public void Setup(bool isSubUnit)
        {
            this.isSubUnit = isSubUnit;
            if (exitButton != null) exitButton.SetActive(!isSubUnit);
            if (backButton != null) backButton.SetActive(isSubUnit);
        }

        public void UpdateMovementType(UnitEditorManager.MovementTypeWrapper movementTypeWrapper)
        {
            if (selectedMovementTypeName == null || movementTypeWrapper == null) return;
            selectedMovementTypeName.Localized = true;
            selectedMovementTypeName.LocaleID = movementTypeWrapper.DisplayName;
        }

        public void UpdateTargetingType(UnitEditorManager.TargetingTypeWrapper targetingTypeWrapper)
        {
            if (selectedTargetTypeName == null || targetingTypeWrapper == null) return;
            selectedTargetTypeName.Localized = true;
            selectedTargetTypeName.LocaleID = targetingTypeWrapper.DisplayName;
        }

        public void UpdateVoiceBundle(VoiceBundle voiceBundle)
        {
            if (bundleName == null) return;
            bundleName.Localized = true;
            bundleName.LocaleID = voiceBundle?.Entity?.Name ?? "";
        }

        protected override void Start()
        {
            base.Start();
        }

        public override void Open()
        {
            base.Open();
            OnOpen();
        }

        protected void OnOpen()
        {
            Setup(isSubUnit);
        }

        // Tab tests the unit; Back leaves it.
        protected virtual void Update()
        {
            if (!IsOpen || !HasFocus || manager == null || UnitEditorManager.isTestingUnit) return;
            if (Input.GetKeyDown(KeyCode.Tab)) manager.TestUnit();
            else if (PlayerActions.Instance.m_back.WasPressed) manager.DiscardUnit();
        }
    }

    // The page of one equipped item: its tabs (weapon stats, colours) and its name.
    public class UnitEditorEquipedClothing : TabbedUIComponent
    {
        [SerializeField] private UnitEditorManager.EquipedWrapper wrapper;
        [SerializeField] private UnitEditorColorWheel colorWheel;
        [SerializeField] private LocalizeText ItemName;
        [SerializeField] private GameObject ProjectileStat;
        [SerializeField] private GameObject TABSParent;
        [SerializeField] private GameObject TABSContentParent;
        public UnitEditorUIManager uiManager;

        public UnitEditorManager.EquipedWrapper Wrapper => wrapper;

        public void SetParts(UnitEditorColorWheel colorWheel, LocalizeText itemName, GameObject projectileStat, GameObject tabsParent, GameObject tabsContentParent)
        {
            this.colorWheel = colorWheel;
            ItemName = itemName;
            ProjectileStat = projectileStat;
            TABSParent = tabsParent;
            TABSContentParent = tabsContentParent;
        }

        // Shows the item: its name, its projectile row (weapons only) and its colours.
        public void Setup(UnitEditorManager.EquipedWrapper equiped)
        {
            wrapper = equiped;
            if (ItemName != null)
            {
                ItemName.Localized = true;
                ItemName.LocaleID = equiped?.prop?.DisplayName ?? "";
            }
            if (ProjectileStat != null) ProjectileStat.SetActive(equiped is UnitEditorManager.EquipedWeaponWrapper);
            bool tabs = equiped?.spawnedProp != null;
            if (TABSParent != null) TABSParent.SetActive(tabs);
            if (TABSContentParent != null) TABSContentParent.SetActive(tabs);
            if (colorWheel != null && equiped != null) colorWheel.Setup(equiped);
            SwitchTab(IsTabValid(currentPage) ? currentPage : 0, true, true);
        }

        public override bool IsTabValid(int index)
        {
            return base.IsTabValid(index) && (TABS[index].toggleTab == null || TABS[index].toggleTab.gameObject.activeSelf);
        }

        protected override void Start()
        {
            base.Start();
        }

        protected virtual void Update()
        {
            if (!IsOpen || !HasFocus) return;
            if (PlayerActions.Instance.m_back.WasPressed) BackToUnitPage();
        }

        public void BackToUnitPage()
        {
            colorWheel?.OnColorPreviewExit();
            UnitEditorUIManager ui = uiManager != null ? uiManager : GetComponentInParent<UnitEditorUIManager>();
            if (ui != null) ui.OpenUIComponent(ui.UnitPage, false);
        }
    }

    // The colour choices of an equipped item: one cell per colour area, sized by the area's share of the item.
    public class UnitEditorColorWheel : MonoBehaviour
    {
        public UnitEditorEquipedColorCell colorCell;
        public Transform cellParent;
        private readonly List<UnitEditorEquipedColorCell> cells = new List<UnitEditorEquipedColorCell>();
        private UnitEditorManager.EquipedWrapper current;
        private int previewIndex = -1;

        public void Setup(UnitEditorManager.EquipedWrapper equiped)
        {
            current = equiped;
            CharacterItem item = equiped?.spawnedProp != null ? equiped.spawnedProp : equiped?.prop;
            float[] areas = item != null ? item.SubmeshArea : Array.Empty<float>();
            CharacterItem.RendererMaterialWrapper[] materials = item?.SharedMaterials ?? Array.Empty<CharacterItem.RendererMaterialWrapper>();
            cells.RemoveAll(cell => cell == null);
            int count = Math.Min(materials.Length, areas?.Length ?? 0);
            while (cells.Count < count && colorCell != null && cellParent != null) cells.Add(Instantiate(colorCell, cellParent));
            for (int i = 0; i < cells.Count; i++)
            {
                bool used = i < count;
                cells[i].gameObject.SetActive(used);
                if (used) cells[i].Setup(materials[i], i, equiped, this);
            }
        }

        // Picks a palette colour for a colour area of the item.
        public void SetColor(int index, int paletteIndex, bool teamColor)
        {
            PropItemData data = current?.propData;
            if (data == null || index < 0) return;
            if (data.m_colors == null || data.m_colors.Length <= index) Array.Resize(ref data.m_colors, index + 1);
            if (data.m_isTeamColor == null || data.m_isTeamColor.Length <= index) Array.Resize(ref data.m_isTeamColor, index + 1);
            data.m_colors[index] = paletteIndex;
            data.m_isTeamColor[index] = teamColor;
            current.spawnedProp?.SetPropData(data, current.spawnedProp.team);
        }

        // Ends a colour preview: the item shows its chosen colours again.
        public void OnColorPreviewExit()
        {
            if (previewIndex < 0) return;
            previewIndex = -1;
            if (current?.spawnedProp != null && current.propData != null) current.spawnedProp.SetPropData(current.propData, current.spawnedProp.team);
        }
    }

    // One colour area of an equipped item, shown as a swatch.
    public class UnitEditorEquipedColorCell : Selectable
    {
        [SerializeField] private Image m_Image;
        private int m_index;
        private UnitEditorManager.EquipedWrapper m_wrapper;
        private UnitEditorColorWheel m_wheel;

        public void SetImage(Image image)
        {
            m_Image = image;
        }

        public void Setup(CharacterItem.RendererMaterialWrapper material, int index, UnitEditorManager.EquipedWrapper clothingWrapper, UnitEditorColorWheel colorWheel)
        {
            m_index = index;
            m_wrapper = clothingWrapper;
            m_wheel = colorWheel;
            if (m_Image != null && material?.m_material != null) m_Image.color = material.m_material.color;
        }
    }

    // The weapon slot of one hand on the unit page.
    public class UnitEditorWeaponSlot : MonoBehaviour
    {
        public bool isRightHand = true;
        public LocalizeText nameText;
        public Image icon;
        private UnitEditorManager.EquipedWeaponWrapper m_item;

        public void UpdateUI(UnitEditorManager.EquipedWeaponWrapper item)
        {
            m_item = item;
            if (nameText != null)
            {
                nameText.Localized = item?.prop != null;
                nameText.LocaleID = item?.prop?.DisplayName ?? "";
            }
        }
    }

    // An equipped ability on the unit page.
    public class UnitEditorEquipedAbilityCell : Selectable, IPointerClickHandler
    {
        public LocalizeText nameText;
        private UnitEditorManager.EquipedSpecialAbility wrapper;
        private UnitEditorManager manager;

        public void Initialize(UnitEditorManager.EquipedSpecialAbility wrapper, UnitEditorManager manager)
        {
            this.wrapper = wrapper;
            this.manager = manager;
            if (nameText != null)
            {
                nameText.Localized = true;
                nameText.LocaleID = wrapper?.prop?.DisplayName ?? "";
            }
        }

        public void Remove()
        {
            manager?.RemoveAbility(wrapper);
        }

        // A click opens the ability's page.
        public void OnPointerClick(PointerEventData eventData)
        {
            manager?.UIManager?.SetupEquipedAbility(wrapper);
        }
    }

    // A cell of the content grid: one item that can be picked.
    public class UnitEditorItemCell : Selectable, IPointerClickHandler
    {
        public LocalizeText nameText;
        public Image icon;
        protected CharacterItem item;
        protected UnitEditorContentGrid grid;

        public CharacterItem Item => item;

        // The text the grid's search matches against.
        public virtual string FilteringName => (item?.DisplayName ?? "").ToLowerInvariant();

        public virtual void Initialize(CharacterItem item)
        {
            this.item = item;
            grid = GetComponentInParent<UnitEditorContentGrid>(true);
            if (nameText != null)
            {
                nameText.Localized = true;
                nameText.LocaleID = item?.DisplayName ?? "";
            }
            if (icon != null) icon.sprite = null;
            item?.Entity?.GetSpriteIconAsync(sprite => { if (this != null && icon != null && this.item == item) icon.sprite = sprite; });
        }

        // A click picks the cell's item.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (grid != null) grid.Picked(item);
        }
    }

    // A weapon in the content grid; picking it puts it in the grid's hand.
    public class UnitEditorWeaponCell : UnitEditorItemCell
    {
        public Image weaponTypeIcon;

        public override void Initialize(CharacterItem item)
        {
            base.Initialize(item);
            if (weaponTypeIcon != null) weaponTypeIcon.gameObject.SetActive(item is WeaponItem);
        }

        // A click on a weapon cell goes through SetWeapon.
        public override void OnPointerClick(PointerEventData eventData) => SetWeapon();

        public void SetWeapon()
        {
            if (item == null || grid == null) return;
            grid.Picked(item);
        }
    }

    // An ability in the content grid.
    public class UnitEditorAbilityCell : UnitEditorItemCell
    {
        public override void Initialize(CharacterItem item)
        {
            base.Initialize(item);
        }
    }

    // The header of a group of items in the content grid.
    public class ContentCatagoryUI : MonoBehaviour
    {
        public LocalizeText text;
        public string CategoryName { get; private set; }

        public void Initialize(string categoryName)
        {
            CategoryName = categoryName;
            if (text != null)
            {
                text.Localized = true;
                text.LocaleID = categoryName ?? "";
            }
        }
    }

    // The grid of items to pick from (weapons of a hand, clothing, abilities), grouped by faction, with a search.
    public class UnitEditorContentGrid : UIComponent
    {
        public enum ContentType { Right, Left, Clothing, Ability }

        public UnitEditorWeaponCell weaponCell;
        public UnitEditorAbilityCell abilityCell;
        public ContentCatagoryUI categoryPrefab;
        public RectTransform contentParent;
        public UnitEditorUIManager uiManager;
        private CharacterItem[] itemData = Array.Empty<CharacterItem>();
        private ContentType currentContenctType;
        private int currentPage = 1;
        private readonly List<UnitEditorItemCell> cells = new List<UnitEditorItemCell>();
        private readonly List<ContentCatagoryUI> categories = new List<ContentCatagoryUI>();
        private string filter = "";

        // Shows the items, one group per faction, as cells of the content type.
        public void PopulateCells(CharacterItem[] items, ContentType contentType, int page)
        {
            itemData = items ?? Array.Empty<CharacterItem>();
            currentContenctType = contentType;
            currentPage = Math.Max(1, page);
            foreach (UnitEditorItemCell cell in cells) if (cell != null) Destroy(cell.gameObject);
            foreach (ContentCatagoryUI category in categories) if (category != null) Destroy(category.gameObject);
            cells.Clear();
            categories.Clear();
            if (contentParent == null) return;
            foreach (IGrouping<string, CharacterItem> group in itemData.Where(item => item != null).GroupBy(Faction))
            {
                if (categoryPrefab != null)
                {
                    ContentCatagoryUI category = Instantiate(categoryPrefab, contentParent);
                    category.gameObject.SetActive(true);
                    category.Initialize(group.Key);
                    categories.Add(category);
                }
                foreach (CharacterItem item in group)
                {
                    UnitEditorItemCell template = contentType == ContentType.Ability && abilityCell != null ? abilityCell : (UnitEditorItemCell)weaponCell;
                    if (template == null) continue;
                    UnitEditorItemCell cell = Instantiate(template, contentParent);
                    cell.gameObject.SetActive(true);
                    cell.Initialize(item);
                    cells.Add(cell);
                }
            }
            EnterFilter(filter);
        }

        private static string Faction(CharacterItem item)
        {
            CharacterItem.Tag tag = null;
            return item.GetTag(CharacterItem.TagType.Faction, ref tag) ? tag?.value ?? "" : "";
        }

        // Shows only the cells whose filtering name contains the text.
        public void EnterFilter(string text)
        {
            filter = (text ?? "").ToLowerInvariant();
            foreach (UnitEditorItemCell cell in cells)
                if (cell != null) cell.gameObject.SetActive(filter.Length == 0 || cell.FilteringName.Contains(filter));
        }

        // An item was picked: it goes where the content type says.
        public void Picked(CharacterItem item)
        {
            UnitEditorManager manager = uiManager?.unitEditorManager;
            if (manager == null || item == null) return;
            switch (currentContenctType)
            {
                case ContentType.Right: manager.EquipWeapon(item, true); break;
                case ContentType.Left: manager.EquipWeapon(item, false); break;
                case ContentType.Clothing: manager.EquipNewProp(item); break;
                case ContentType.Ability: manager.EquipNewAbility(item); break;
            }
            uiManager.GoBack();
        }

        public override void Close()
        {
            base.Close();
            OnClose();
        }

        public void OnClose()
        {
            filter = "";
        }
    }

    // A row of a list screen.
    public class UnitEditorSelectableListItem : Button
    {
    }

    // A unit in a list screen; picking it hands it to the screen.
    public class UnitEditorRiderSelectCell : UnitEditorSelectableListItem
    {
        public UnitButtonBase m_UnitButton;
        public TMP_Text m_unitName;
        private UnitBlueprint m_unit;
        private UnitEditorListSelectScreen m_screen;

        public void Setup(UnitBlueprint unit)
        {
            m_unit = unit;
            m_screen = GetComponentInParent<UnitEditorListSelectScreen>(true);
            gameObject.SetActive(true);
            if (m_unitName != null) m_unitName.text = unit?.Entity?.Name ?? unit?.name ?? "";
            m_UnitButton?.SetUnit(unit);
            onClick.RemoveListener(SelectUnit);
            onClick.AddListener(SelectUnit);
        }

        public void SelectUnit()
        {
            m_screen?.UnitSelected(m_unit);
        }
    }

    // A projectile in a list screen; picking it gives it to the weapon the screen was opened for.
    public class UnitEditorProjectileSelectCell : UnitEditorSelectableListItem
    {
        public LocalizeText m_text;
        public Image m_image;
        private ProjectileEntity projectileEntity;
        private UnitEditorListSelectScreen m_screen;

        public void Setup(ProjectileEntity projectile)
        {
            projectileEntity = projectile;
            m_screen = GetComponentInParent<UnitEditorListSelectScreen>(true);
            gameObject.SetActive(true);
            if (m_text != null)
            {
                m_text.Localized = true;
                m_text.LocaleID = projectile != null ? projectile.Entity?.Name ?? projectile.name : "";
            }
            if (m_image != null) m_image.sprite = null;
            projectile?.Entity?.GetSpriteIconAsync(icon => { if (this != null && m_image != null && projectileEntity == projectile) m_image.sprite = icon; });
            onClick.RemoveListener(SelectProjectile);
            onClick.AddListener(SelectProjectile);
        }

        public void SelectProjectile()
        {
            m_screen?.ProjectileSelected(projectileEntity);
        }
    }

    // A searchable list of units (riders, voices) or projectiles.
    public class UnitEditorListSelectScreen : UIComponent
    {
        public enum ListType { Units, Projectiles, Voices }

        public LocalizeText header;
        public Transform contentParent;
        public GameObject unitPrefab;
        public GameObject projectilePrefab;
        public TMP_InputField searchField;
        public UnitEditorUIManager uiManager;
        private List<UnitEditorSelectableListItem> spawnedItems = new List<UnitEditorSelectableListItem>();
        private UnitEditorManager.EquipedWeaponWrapper weaponToGiveProjectile;

        public IReadOnlyList<UnitEditorSelectableListItem> SpawnedItems => spawnedItems;

        // Lists the units, one row each; runs as a coroutine so long lists fill over several frames.
        public IEnumerator Setup(UnitBlueprint[] units)
        {
            ClearList();
            SetUI(ListType.Units);
            foreach (UnitBlueprint unit in units ?? Array.Empty<UnitBlueprint>())
            {
                if (unit == null || unitPrefab == null || contentParent == null) continue;
                UnitEditorRiderSelectCell cell = Instantiate(unitPrefab, contentParent).GetComponent<UnitEditorRiderSelectCell>();
                if (cell == null) continue;
                cell.Setup(unit);
                spawnedItems.Add(cell);
                yield return null;
            }
            SetupNavigation();
            SelectFirstEnabledFilteredItem();
        }

        // Lists the projectiles for the weapon set with SetWeapon.
        public void Setup(ProjectileEntity[] projectiles)
        {
            ClearList();
            SetUI(ListType.Projectiles);
            foreach (ProjectileEntity projectile in projectiles ?? Array.Empty<ProjectileEntity>())
            {
                if (projectile == null || projectilePrefab == null || contentParent == null) continue;
                UnitEditorProjectileSelectCell cell = Instantiate(projectilePrefab, contentParent).GetComponent<UnitEditorProjectileSelectCell>();
                if (cell == null) continue;
                cell.Setup(projectile);
                spawnedItems.Add(cell);
            }
            SetupNavigation();
            SelectFirstEnabledFilteredItem();
        }

        public void SetWeapon(UnitEditorManager.EquipedWeaponWrapper weapon)
        {
            weaponToGiveProjectile = weapon;
        }

        private void SetUI(ListType type)
        {
            if (header != null)
            {
                header.Localized = true;
                header.LocaleID = type == ListType.Projectiles ? "SELECT PROJECTILE" : type == ListType.Voices ? "SELECT VOICE" : "SELECT UNIT";
            }
            searchField?.SetTextWithoutNotify("");
        }

        public void ClearList()
        {
            foreach (UnitEditorSelectableListItem item in spawnedItems ?? new List<UnitEditorSelectableListItem>())
                if (item != null) Destroy(item.gameObject);
            spawnedItems = new List<UnitEditorSelectableListItem>();
        }

        // Shows only the rows whose text contains the filter.
        public void Search(string filter)
        {
            filter = filter ?? "";
            foreach (UnitEditorSelectableListItem item in spawnedItems ?? new List<UnitEditorSelectableListItem>())
            {
                if (item == null) continue;
                string text = item is UnitEditorRiderSelectCell unit ? unit.m_unitName?.text
                    : item is UnitEditorProjectileSelectCell projectile ? projectile.m_text?.Text?.text : item.name;
                item.gameObject.SetActive((text ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            SelectFirstEnabledFilteredItem();
        }

        public void SelectFirstEnabledFilteredItem()
        {
            UnitEditorSelectableListItem first = (spawnedItems ?? new List<UnitEditorSelectableListItem>())
                .FirstOrDefault(item => item != null && item.gameObject.activeInHierarchy && item.IsInteractable());
            if (first != null) EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        // Links the rows top to bottom for gamepad navigation.
        private void SetupNavigation()
        {
            List<UnitEditorSelectableListItem> items = (spawnedItems ?? new List<UnitEditorSelectableListItem>())
                .Where(item => item != null && item.gameObject.activeSelf).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                Navigation navigation = items[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = i > 0 ? items[i - 1] : null;
                navigation.selectOnDown = i < items.Count - 1 ? items[i + 1] : null;
                items[i].navigation = navigation;
            }
        }

        // A unit was picked: it becomes the rider of the unit being edited.
        public void UnitSelected(UnitBlueprint unit)
        {
            UnitEditorUIManager ui = uiManager != null ? uiManager : GetComponentInParent<UnitEditorUIManager>(true);
            ui?.unitEditorManager?.SetRider(unit);
            Back();
        }

        public void ProjectileSelected(ProjectileEntity projectile)
        {
            UnitEditorUIManager ui = uiManager != null ? uiManager : GetComponentInParent<UnitEditorUIManager>(true);
            if (weaponToGiveProjectile != null) ui?.unitEditorManager?.EquipProjectile(projectile, weaponToGiveProjectile.isRightHanded);
            Back();
        }

        public void Back()
        {
            UnitEditorUIManager ui = uiManager != null ? uiManager : GetComponentInParent<UnitEditorUIManager>(true);
            if (ui != null) ui.GoBack();
            else Close();
        }
    }

    // A unit body in the base picker.
    public class UnitEditorUnitBaseButton : Button
    {
        public Image icon;
        public TMP_Text label;
        [SerializeField] private int unitBaseIndex;
        private UnitEditorUIManager uiManager;

        public void Setup(UnitEditorManager.UnitBaseWrapper wrapper, int index, UnitEditorUIManager manager)
        {
            unitBaseIndex = index;
            uiManager = manager;
            name = wrapper?.BaseDisplayName ?? "";
            if (icon != null) icon.sprite = wrapper?.BaseIcon;
            if (label != null) label.text = wrapper?.BaseDisplayName ?? "";
            onClick.RemoveListener(Pick);
            onClick.AddListener(Pick);
        }

        public void Pick()
        {
            uiManager?.unitEditorManager?.SwitchUnitBase(unitBaseIndex);
            uiManager?.GoBack();
        }
    }

    // The base picker: one button per body, cloned from the unitBaseButton template in listContainer.
    public class UnitEditorUnitBaseGrid : UIComponent
    {
        public GameObject unitBaseButton;
        [SerializeField] private RectTransform listContainer;
        public UnitEditorUIManager uiManager;

        public void SetContainer(RectTransform container)
        {
            listContainer = container;
        }

        public void SpawnUnitBaseButtons(UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
        {
            if (listContainer == null || unitBaseButton == null) return;
            unitBaseWrappers = unitBaseWrappers ?? Array.Empty<UnitEditorManager.UnitBaseWrapper>();
            for (int i = 0; i < unitBaseWrappers.Length; i++)
            {
                if (unitBaseWrappers[i] == null) continue;
                GameObject button = Instantiate(unitBaseButton, listContainer);
                button.SetActive(true);
                button.GetComponent<UnitEditorUnitBaseButton>()?.Setup(unitBaseWrappers[i], i, uiManager);
            }
        }
    }

    // The photo screen, where the unit's icon is taken.
    public class UnitEditorPhotoUI : UIComponent
    {
        public RawImage preview;
        public Button takePhotoButton;
        private UnitEditorManager manager;
        private bool isVisable;

        public void Setup(UnitEditorManager manager)
        {
            this.manager = manager;
            isVisable = true;
        }

        protected virtual void Update()
        {
            if (!isVisable || manager == null) return;
            if (PlayerActions.Instance.m_back.WasPressed)
            {
                isVisable = false;
                manager.ExitPhotoMode();
            }
        }

        public override void Close()
        {
            isVisable = false;
            base.Close();
        }
    }

    // The question asked when leaving a sub unit: save it and exit, exit without saving, or stay.
    public class UnitEditorPopup : UIComponent
    {
        public LocalizeText saveSubText;
        public Button yesButton;
        public Button noButton;
        public Button cancelButton;
        private Action m_no;
        private Action m_yes;
        private Action m_cancel;

        public void AskSaveSubunit(string unitName, Action noAction, Action yesAction, Action cancelAction)
        {
            m_no = noAction;
            m_yes = yesAction;
            m_cancel = cancelAction;
            if (saveSubText != null) saveSubText.Args = new[] { unitName ?? "" };
            Open();
        }

        public void Answer(bool? save)
        {
            Action action = save == null ? m_cancel : save.Value ? m_yes : m_no;
            m_no = m_yes = m_cancel = null;
            Close();
            action?.Invoke();
        }
    }

    // The camera spinner of the editor's preview.
    public class UnitEditorCameraSpinner : CameraSpinner
    {
    }

    // The save screen: name, description, and whether the cost is automatic or custom.
    public class UnitEditorSaveScreen : UIComponent
    {
        public UnitEditorUIManager uiManager;
        private string m_customCost = "";
        private bool m_costTab;

        public void SetCustomCost(string cost)
        {
            m_customCost = cost ?? "";
            UnitEditorManager manager = uiManager?.unitEditorManager;
            if (manager != null && ushort.TryParse(m_customCost, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort value)) manager.CustomCost = value;
        }

        public void SetAutoCost(bool auto)
        {
            UnitEditorManager manager = uiManager?.unitEditorManager;
            if (manager != null) manager.AutoCost = auto;
        }

        public void SelectCostTab()
        {
            m_costTab = true;
        }
    }
}
