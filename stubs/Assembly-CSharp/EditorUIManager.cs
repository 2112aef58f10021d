// Stand-in for the game's unit editor screen and its pages (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using GamepadUI.StateManager.Core;
using TMPro;
using UIStateManager;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    // The editor's screen: its pages, the page that is open, and the labels that show the unit. Pages a
    // scene does not provide are built in Awake, under a canvas, in the shape the editor uses.
    public class UnitEditorUIManager : InterfaceStateManager
    {
        public UnitEditorManager unitEditorManager;
        public UnitEditorUnitPage UnitPage;
        public UnitEditorBasePageUI BasePage;
        public UnitEditorStatsPageUI StatsPage;
        public UnitEditorEquipedClothing EquipedClothing;
        public GameObject EquipedAbilityGrid;
        public UnitEditorEquipedAbilityCell equipedAbilityCell;
        public UnitEditorWeaponSlot MainSlot;
        public UnitEditorWeaponSlot OffhandSlot;
        public UnitEditorListSelectScreen listSelectScreen;
        public UnitEditorContentGrid contentGrid;
        public UnitEditorUnitBaseGrid unitBaseGrid;
        public UnitEditorPhotoUI photoUI;
        public UnitEditorSaveScreen UnitEditorSaveScreen;
        public UnitEditorPopup editorPopup;
        public TMP_InputField unitNameField;
        public TMP_InputField unitDescriptionField;
        public RawImage unitIcon;
        public LocalizeText riderName;
        [SerializeField] private CustomContentPageLoadingRefreshIcon _loadingIcon;
        [SerializeField] private PageCounter clothingCounter;
        [SerializeField] private UnitEditorItemCounter abilityCounter;
        private float pitch = 1f;

        protected virtual void Awake()
        {
            if (unitEditorManager == null) unitEditorManager = FindObjectOfType<UnitEditorManager>();
            if (UnitPage == null) EditorScreenBuilder.Build(this);
        }

        // Connects the screen to the editor whose unit it shows.
        public void BindManager(UnitEditorManager manager)
        {
            unitEditorManager = manager;
            if (UnitPage != null) UnitPage.manager = manager;
            if (photoUI?.takePhotoButton != null && manager != null && photoUI.takePhotoButton.onClick.GetPersistentEventCount() == 0)
                photoUI.takePhotoButton.onClick.AddPersistentListener(manager, "TakePhoto");
        }

        protected virtual void Start()
        {
            UnitEditorManager manager = unitEditorManager;
            InitlizeUnitBaseButtons(manager != null ? manager.UnitBases : Array.Empty<UnitEditorManager.UnitBaseWrapper>());
            UpdateStatUI();
            UpdateItemCounts();
            UpdateWeaponSlots();
            if (UnitPage != null)
            {
                UnitPage.manager = manager;
                OpenUIComponent(UnitPage, false);
            }
        }

        public void InitlizeUnitBaseButtons(UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
        {
            if (unitBaseGrid != null) unitBaseGrid.SpawnUnitBaseButtons(unitBaseWrappers);
        }

        // Opens the page with that name: UNIT, STATS, UNITBASE, EQUIPED, CONTENT, VOICESELECT, PHOTO or SAVE.
        public void NavigateToPage(string pageName)
        {
            UIComponent page = Page(pageName);
            if (page == null) return;
            if (page == photoUI && unitEditorManager != null) unitEditorManager.EnterPhotoMode();
            else OpenUIComponent(page, false);
        }

        private UIComponent Page(string pageName)
        {
            switch ((pageName ?? "").ToUpperInvariant())
            {
                case "UNIT": return UnitPage;
                case "STATS": return StatsPage;
                case "UNITBASE": return unitBaseGrid;
                case "EQUIPED":
                case "EQUIPEDCLOTHING": return EquipedClothing;
                case "CONTENT": return contentGrid;
                case "VOICESELECT": return listSelectScreen;
                case "PHOTO": return photoUI;
                case "SAVE": return UnitEditorSaveScreen;
                default: return null;
            }
        }

        // Lists the units that can ride the current unit.
        public void ShowRiders()
        {
            if (listSelectScreen == null) return;
            UnitBlueprint[] units = ContentDatabase.Instance().GetAllUnitBlueprints().Where(unit => unit != null).ToArray();
            System.Collections.IEnumerator setup = listSelectScreen.Setup(units);
            while (setup.MoveNext()) { }
            NavigateToPage("VOICESELECT");
        }

        // Lists the projectiles for the weapon set on the list screen.
        public void ShowProjectiles()
        {
            if (listSelectScreen == null) return;
            ProjectileEntity[] projectiles = ContentDatabase.Instance().GetAllProjectiles()
                .Where(asset => asset != null)
                .Select(asset => asset.GetComponent<ProjectileEntity>())
                .Where(projectile => projectile != null)
                .ToArray();
            listSelectScreen.Setup(projectiles);
            NavigateToPage("VOICESELECT");
        }

        // Opens the page of an equipped ability; the page is set up once it is shown.
        public void SetupEquipedAbility(UnitEditorManager.EquipedSpecialAbility ability)
        {
            if (EquipedClothing == null || ability == null) return;
            OpenUIComponent(EquipedClothing, false);
            EquipedClothing.Setup(ability);
        }

        // Opens the page of the weapon in that hand; the page is set up once it is shown.
        public void ClickedUnitEditorWeaponSlot(bool isRightHand)
        {
            UnitEditorManager.EquipedWeaponWrapper weapon = unitEditorManager?.GetEquipedWeapon(isRightHand);
            if (weapon == null || EquipedClothing == null)
            {
                OpenContent(isRightHand ? UnitEditorContentGrid.ContentType.Right : UnitEditorContentGrid.ContentType.Left);
                return;
            }
            // The page is showing when it is filled, so what the item's setup builds on it is live.
            OpenUIComponent(EquipedClothing, false);
            EquipedClothing.Setup(weapon);
        }

        // Opens the content grid with the items of that kind that the editor shows.
        public void OpenContent(UnitEditorContentGrid.ContentType contentType)
        {
            if (contentGrid == null) return;
            ContentDatabase database = ContentDatabase.Instance();
            IEnumerable<GameObject> assets = contentType == UnitEditorContentGrid.ContentType.Clothing ? database.GetAllProps()
                : contentType == UnitEditorContentGrid.ContentType.Ability ? database.GetAllCombatMoves()
                : database.GetAllWeapons();
            CharacterItem[] items = assets.Where(asset => asset != null).Select(asset => asset.GetComponent<CharacterItem>()).Where(item => item != null && item.ShowInEditor).ToArray();
            contentGrid.PopulateCells(items, contentType, 1);
            contentGrid.EnterFilter("");
            OpenUIComponent(contentGrid, false);
        }

        public string GetUnitName() => unitNameField != null ? unitNameField.text : "";

        public string GetUnitDescrption() => unitDescriptionField != null ? unitDescriptionField.text : "";

        public void SetUnitName(string unitName)
        {
            unitNameField?.SetTextWithoutNotify(unitName ?? "");
        }

        public void SetUnitDescription(string description)
        {
            unitDescriptionField?.SetTextWithoutNotify(description ?? "");
        }

        public void UpdateIcon(Texture2D icon)
        {
            if (unitIcon != null) unitIcon.texture = icon;
        }

        public void SetPitch(float pitch)
        {
            this.pitch = pitch;
            unitEditorManager?.SetVoicePitch(pitch);
        }

        public float GetPitch() => pitch;

        // Shows the editor's stats in the stats page.
        public void UpdateStatUI()
        {
            if (StatsPage != null && unitEditorManager != null) StatsPage.SpawnStats(unitEditorManager.Stats);
        }

        public void UpdateRider(UnitBlueprint rider)
        {
            if (riderName == null) return;
            riderName.Localized = false;
            riderName.LocaleID = rider?.Entity?.Name ?? "";
        }

        public void UpdateWeaponSlots()
        {
            MainSlot?.UpdateUI(unitEditorManager?.GetEquipedWeapon(true));
            OffhandSlot?.UpdateUI(unitEditorManager?.GetEquipedWeapon(false));
        }

        // Shows how many clothes and abilities the unit has, against the most it may have.
        public void UpdateItemCounts()
        {
            UnitEditorManager manager = unitEditorManager;
            if (manager == null) return;
            IReadOnlyList<UnitEditorManager.EquipedClothingWrapper> clothes = manager.EquipedClothes;
            IReadOnlyList<UnitEditorManager.EquipedSpecialAbility> abilities = manager.EquipedAbilities;
            clothingCounter?.SetPage(1, 1);
            if (clothingCounter != null && clothingCounter.GetComponentInChildren<UnitEditorItemCounter>(true) is UnitEditorItemCounter clothesCount)
                clothesCount.SetCount(clothes.Count, manager.GetMaxClothingCount());
            abilityCounter?.SetCount(abilities.Count, manager.GetMaxAbilityCount());
            if (EquipedAbilityGrid == null || equipedAbilityCell == null) return;
            foreach (UnitEditorEquipedAbilityCell cell in EquipedAbilityGrid.GetComponentsInChildren<UnitEditorEquipedAbilityCell>(true))
                if (cell != equipedAbilityCell) Destroy(cell.gameObject);
            foreach (UnitEditorManager.EquipedSpecialAbility ability in abilities)
            {
                UnitEditorEquipedAbilityCell cell = Instantiate(equipedAbilityCell, EquipedAbilityGrid.transform);
                cell.gameObject.SetActive(true);
                cell.Initialize(ability, manager);
            }
        }

        internal void SetParts(CustomContentPageLoadingRefreshIcon loadingIcon, PageCounter clothing, UnitEditorItemCounter abilities)
        {
            _loadingIcon = loadingIcon;
            clothingCounter = clothing;
            abilityCounter = abilities;
        }
    }

    // Builds the editor screen's pages: the objects a scene would hold, made as plain UI objects.
    internal static class EditorScreenBuilder
    {
        private static Sprite s_sprite;

        internal static Sprite Sprite
        {
            get
            {
                if (s_sprite == null)
                {
                    var texture = new Texture2D(4, 4);
                    s_sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(.5f, .5f));
                }
                return s_sprite;
            }
        }

        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        internal static T Add<T>(string name, Transform parent) where T : Component => Rect(name, parent).gameObject.AddComponent<T>();

        internal static TextMeshProUGUI Text(string name, Transform parent, string text)
        {
            TextMeshProUGUI label = Add<TextMeshProUGUI>(name, parent);
            label.text = text ?? "";
            return label;
        }

        internal static LocalizeText Label(string name, Transform parent, string key)
        {
            TextMeshProUGUI text = Text(name, parent, key);
            LocalizeText label = text.gameObject.AddComponent<LocalizeText>();
            label.Text = text;
            label.LocaleID = key;
            return label;
        }

        internal static Button Button(string name, Transform parent, string key)
        {
            Image image = Add<Image>(name, parent);
            image.sprite = Sprite;
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            image.gameObject.AddComponent<UISounds>();
            Label("Label", image.transform, key);
            return button;
        }

        internal static TMP_InputField Input(string name, Transform parent)
        {
            Image image = Add<Image>(name, parent);
            TMP_InputField input = image.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textComponent = Text("Text", image.transform, "");
            return input;
        }

        private static TabbedUIPage Tab(string name, Transform tabs, UIComponent menu)
        {
            Button toggle = Button(name, tabs, name.ToUpperInvariant());
            Image icon = Add<Image>("Icon", toggle.transform);
            icon.sprite = Sprite;
            Add<Image>("Dot", tabs);
            return new TabbedUIPage { toggleTab = toggle, tabSubMenu = menu };
        }

        private static UnitEditorSelectableItem Row(string name, Transform parent, string key)
        {
            Image image = Add<Image>(name, parent);
            image.sprite = Sprite;
            UnitEditorSelectableItem row = image.gameObject.AddComponent<UnitEditorSelectableItem>();
            row.targetGraphic = image;
            row.label = Label("Label", image.transform, key);
            row.correspondingButton = Button("Button", image.transform, key);
            return row;
        }

        private static T Page<T>(string name, Transform parent) where T : UIComponent
        {
            RectTransform rect = Rect(name, parent);
            rect.gameObject.SetActive(false);
            T page = rect.gameObject.AddComponent<T>();
            page.navigationGroup = rect.gameObject.AddComponent<UINavigationGroup>();
            return page;
        }

        // The screen: a canvas with the unit page (base, stats and equipment tabs), the item page, the pickers
        // and the dialogs, each closed until opened.
        internal static void Build(UnitEditorUIManager ui)
        {
            RectTransform canvasRect = Rect("Canvas", ui.transform);
            canvasRect.gameObject.AddComponent<Canvas>();
            canvasRect.gameObject.AddComponent<GraphicRaycaster>();
            Transform root = canvasRect;

            // The unit page and its tabs.
            UnitEditorUnitPage unitPage = Page<UnitEditorUnitPage>("UnitPage", root);
            unitPage.manager = ui.unitEditorManager;
            Transform page = unitPage.transform;
            RectTransform tabs = Rect("Tabs", page);
            tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
            UnitEditorBasePageUI basePage = Page<UnitEditorBasePageUI>("UnitBaseTab", page);
            RectTransform baseContent = Rect("Content", basePage.transform);
            baseContent.gameObject.AddComponent<VerticalLayoutGroup>();
            basePage.contentParent = baseContent;
            UnitEditorSelectableItem baseRow = Row("UnitBase", baseContent, "UNIT BASE");
            UnitEditorSelectableItem movementRow = Row("MovementType", baseContent, "MOVEMENT");
            UnitEditorSelectableItem targetingRow = Row("TargetingType", baseContent, "TARGETING");
            UnitEditorSelectableItem riderRow = Row("Rider", baseContent, "RIDER");
            basePage.SetRows(baseRow, movementRow, targetingRow, Row("VoiceSelect", baseContent, "VOICE"), riderRow);
            // The base row opens the base picker and the rider row the list of units; the movement and targeting
            // rows step to the next choice.
            baseRow.correspondingButton.onClick.AddListener(() => ui.NavigateToPage("UNITBASE"));
            riderRow.correspondingButton.onClick.AddListener(ui.ShowRiders);
            movementRow.correspondingButton.onClick.AddListener(() => ui.unitEditorManager?.SelectMovementType(
                (ui.unitEditorManager.MovementTypeIndex + 1) % ui.unitEditorManager.MovementTypesComponents.Count));
            targetingRow.correspondingButton.onClick.AddListener(() => ui.unitEditorManager?.SelectTargetingType(
                (ui.unitEditorManager.TargetingTypeIndex + 1) % ui.unitEditorManager.TargetingTypesComponents.Count));
            unitPage.riderButton = riderRow.correspondingButton;
            // The rider row's content: its title, the rider's portrait and name, Edit (the rider as a unit of
            // its own) and Remove.
            RectTransform rider = Rect("ContentCheat", riderRow.transform);
            Add<Image>("BG", rider);
            Text("Title", rider, "RIDER");
            Add<Image>("UnitButton", rider);
            ui.riderName = Label("Name", rider, "");
            Button("Edit", rider, "EDIT UNIT").onClick.AddListener(() => ui.unitEditorManager?.LoadRiderSubUnit());
            Button("Remove", rider, "REMOVE").onClick.AddListener(() => ui.unitEditorManager?.SetRider(null));
            basePage.Init(ui);

            UnitEditorStatsPageUI stats = Page<UnitEditorStatsPageUI>("StatsTab", page);
            RectTransform statsPanel = Rect("Stats", stats.transform);
            statsPanel.gameObject.AddComponent<VerticalLayoutGroup>();
            RectTransform statsContent = Rect("Content", statsPanel);
            statsContent.gameObject.AddComponent<VerticalLayoutGroup>();
            stats.contentParent = statsContent;
            stats.descriptionText = Text("Description", stats.transform, "");
            stats.statsCell = StatCell(stats.transform);
            stats.Init(ui);

            UnitEditorSubMenu weapons = Page<UnitEditorSubMenu>("WeaponTab", page);
            RectTransform weaponContent = Rect("Content", weapons.transform);
            weaponContent.gameObject.AddComponent<VerticalLayoutGroup>();
            ui.MainSlot = WeaponSlot("MainSlot", weaponContent, true, ui);
            ui.OffhandSlot = WeaponSlot("OffhandSlot", weaponContent, false, ui);
            weapons.Init(ui);

            UnitEditorSubMenu clothes = Page<UnitEditorSubMenu>("ClothesAndPropsTab", page);
            RectTransform clothesContent = Rect("Content", clothes.transform);
            clothesContent.gameObject.AddComponent<VerticalLayoutGroup>();
            Button("AddClothing", clothesContent, "ADD CLOTHING").onClick.AddListener(() => ui.OpenContent(UnitEditorContentGrid.ContentType.Clothing));
            Button("AddAbility", clothesContent, "ADD ABILITY").onClick.AddListener(() => ui.OpenContent(UnitEditorContentGrid.ContentType.Ability));
            ui.EquipedAbilityGrid = Rect("EquipedAbilityGrid", clothesContent).gameObject;
            ui.EquipedAbilityGrid.AddComponent<GridLayoutGroup>();
            Image abilityImage = Add<Image>("EquipedAbilityCell", ui.EquipedAbilityGrid.transform);
            UnitEditorEquipedAbilityCell abilityCell = abilityImage.gameObject.AddComponent<UnitEditorEquipedAbilityCell>();
            abilityCell.targetGraphic = abilityImage;
            abilityCell.nameText = Label("Name", abilityImage.transform, "");
            abilityImage.gameObject.SetActive(false);
            ui.equipedAbilityCell = abilityCell;
            PageCounter clothingCounter = Add<PageCounter>("ClothingCounter", clothesContent);
            clothingCounter.PageNumber = Text("PageNumber", clothingCounter.transform, "1/1");
            UnitEditorItemCounter clothingCount = Add<UnitEditorItemCounter>("Count", clothingCounter.transform);
            clothingCount.Count = clothingCount.gameObject.AddComponent<TextMeshProUGUI>();
            UnitEditorItemCounter abilityCounter = Add<UnitEditorItemCounter>("AbilityCounter", clothesContent);
            abilityCounter.Count = Text("Count", abilityCounter.transform, "0");
            clothes.Init(ui);

            unitPage.SetTabs(new[]
            {
                Tab("Base", tabs, basePage),
                Tab("Stats", tabs, stats),
                Tab("Weapons", tabs, weapons),
                Tab("Clothes", tabs, clothes),
            });
            unitPage.backButton = Button("BackButton", page, "BACK").gameObject;
            unitPage.backButton.SetActive(false);
            unitPage.exitButton = Button("ExitButton", page, "EXIT").gameObject;
            unitPage.bundleName = Label("VoiceName", basePage.contentParent, "");
            unitPage.SetLabels(Label("MovementName", basePage.contentParent, ""), Label("TargetingName", basePage.contentParent, ""));
            ui.unitNameField = Input("UnitName", page);
            ui.unitDescriptionField = Input("UnitDescription", page);
            ui.unitIcon = Add<RawImage>("UnitIcon", page);
            Button("Photo", page, "PHOTO").onClick.AddListener(() => ui.NavigateToPage("PHOTO"));

            // The page of one equipped item; it first opens on its Weapon tab.
            UnitEditorEquipedClothing item = Page<UnitEditorEquipedClothing>("EquipedClothing", root);
            item.uiManager = ui;
            RectTransform itemTabs = Rect("TABS", item.transform);
            RectTransform itemContent = Rect("TABSContent", item.transform);
            UnitEditorSubMenu weaponMenu = Page<UnitEditorSubMenu>("WeaponTab", itemContent);
            UnitEditorSubMenu colorMenu = Page<UnitEditorSubMenu>("ColorTab", itemContent);
            UnitEditorColorWheel wheel = Rect("ColorWheel", colorMenu.transform).gameObject.AddComponent<UnitEditorColorWheel>();
            wheel.cellParent = wheel.transform;
            Image swatch = Add<Image>("ColorCell", wheel.transform);
            UnitEditorEquipedColorCell colorCell = swatch.gameObject.AddComponent<UnitEditorEquipedColorCell>();
            colorCell.targetGraphic = swatch;
            colorCell.SetImage(swatch);
            swatch.gameObject.SetActive(false);
            wheel.colorCell = colorCell;
            GameObject projectileStat = Rect("ProjectileStat", weaponMenu.transform).gameObject;
            item.SetTabs(new[] { Tab("Colors", itemTabs, colorMenu), Tab("Weapon", itemTabs, weaponMenu) });
            item.SwitchTab(1, true, true);
            item.SetParts(wheel, Label("ItemName", item.transform, ""), projectileStat, itemTabs.gameObject, itemContent.gameObject);

            // The pickers.
            UnitEditorContentGrid grid = Page<UnitEditorContentGrid>("ContentGrid", root);
            grid.uiManager = ui;
            RectTransform gridContent = Rect("Content", grid.transform);
            gridContent.gameObject.AddComponent<GridLayoutGroup>();
            grid.contentParent = gridContent;
            grid.weaponCell = ItemCell<UnitEditorWeaponCell>("WeaponCell", grid.transform);
            grid.weaponCell.weaponTypeIcon = Add<Image>("WeaponType", grid.weaponCell.transform);
            grid.abilityCell = ItemCell<UnitEditorAbilityCell>("AbilityCell", grid.transform);
            ContentCatagoryUI category = Add<ContentCatagoryUI>("Category", grid.transform);
            category.text = Label("Text", category.transform, "");
            category.gameObject.SetActive(false);
            grid.categoryPrefab = category;

            UnitEditorListSelectScreen list = Page<UnitEditorListSelectScreen>("ListSelectScreen", root);
            list.uiManager = ui;
            list.header = Label("Header", list.transform, "SELECT UNIT");
            list.searchField = Input("Search", list.transform);
            list.searchField.onValueChanged.AddListener(list.Search);
            RectTransform viewport = Rect("Viewport", list.transform);
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            RectTransform listContent = Rect("Content", viewport);
            VerticalLayoutGroup rows = listContent.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.childForceExpandHeight = false;
            rows.spacing = 10f;
            listContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = listContent;
            scroll.horizontal = false;
            list.contentParent = listContent;
            list.unitPrefab = UnitRow(list.transform);
            list.projectilePrefab = ProjectileRow(list.transform);

            UnitEditorUnitBaseGrid bases = Page<UnitEditorUnitBaseGrid>("UnitBaseGrid", root);
            bases.uiManager = ui;
            RectTransform baseList = Rect("List", bases.transform);
            baseList.gameObject.AddComponent<GridLayoutGroup>();
            bases.SetContainer(baseList);
            Image baseImage = Add<Image>("UnitBaseButton", baseList);
            baseImage.sprite = Sprite;
            UnitEditorUnitBaseButton baseButton = baseImage.gameObject.AddComponent<UnitEditorUnitBaseButton>();
            baseButton.targetGraphic = baseImage;
            baseButton.icon = Add<Image>("Icon", baseImage.transform);
            baseButton.label = Text("Name", baseImage.transform, "");
            baseImage.gameObject.SetActive(false);
            bases.unitBaseButton = baseImage.gameObject;
            Button("Back", bases.transform, "BACK");

            // The dialogs.
            UnitEditorPhotoUI photo = Page<UnitEditorPhotoUI>("PhotoUI", root);
            photo.preview = Add<RawImage>("Preview", photo.transform);
            photo.takePhotoButton = Button("TakePhoto", photo.transform, "TAKE PICTURE");
            UnitEditorSaveScreen save = Page<UnitEditorSaveScreen>("SaveScreen", root);
            save.uiManager = ui;
            UnitEditorPopup popup = Page<UnitEditorPopup>("EditorPopup", root);
            popup.saveSubText = Label("SaveSubText", popup.transform, "SAVE {0}?");
            popup.yesButton = Button("Yes", popup.transform, "YES");
            popup.noButton = Button("No", popup.transform, "NO");
            popup.cancelButton = Button("Cancel", popup.transform, "CANCEL");
            popup.yesButton.onClick.AddListener(() => popup.Answer(true));
            popup.noButton.onClick.AddListener(() => popup.Answer(false));
            popup.cancelButton.onClick.AddListener(() => popup.Answer(null));
            var loading = Rect("LoadingIcon", root).gameObject.AddComponent<CustomContentPageLoadingRefreshIcon>();

            ui.UnitPage = unitPage;
            ui.BasePage = basePage;
            ui.StatsPage = stats;
            ui.EquipedClothing = item;
            ui.contentGrid = grid;
            ui.listSelectScreen = list;
            ui.unitBaseGrid = bases;
            ui.photoUI = photo;
            ui.UnitEditorSaveScreen = save;
            ui.editorPopup = popup;
            ui.SetParts(loading, clothingCounter, abilityCounter);
            ui.BindManager(ui.unitEditorManager);
        }

        private static UnitEditorStatCell StatCell(Transform parent)
        {
            Image image = Add<Image>("StatCell", parent);
            image.gameObject.AddComponent<LayoutElement>().preferredHeight = 90f;
            UnitEditorStatCell cell = image.gameObject.AddComponent<UnitEditorStatCell>();
            cell.targetGraphic = image;
            cell.m_NameText = Label("Name", image.transform, "");
            cell.m_DescriptionText = Label("Description", image.transform, "");
            cell.m_InputField = Input("Value", image.transform);
            image.gameObject.SetActive(false);
            return cell;
        }

        private static UnitEditorWeaponSlot WeaponSlot(string name, Transform parent, bool right, UnitEditorUIManager ui)
        {
            Button button = Button(name, parent, right ? "MAIN HAND" : "OFF HAND");
            UnitEditorWeaponSlot slot = button.gameObject.AddComponent<UnitEditorWeaponSlot>();
            slot.isRightHand = right;
            slot.nameText = Label("WeaponName", button.transform, "");
            slot.icon = Add<Image>("Icon", button.transform);
            button.onClick.AddListener(() => ui.ClickedUnitEditorWeaponSlot(right));
            return slot;
        }

        private static T ItemCell<T>(string name, Transform parent) where T : UnitEditorItemCell
        {
            Image image = Add<Image>(name, parent);
            T cell = image.gameObject.AddComponent<T>();
            cell.targetGraphic = image;
            cell.nameText = Label("Name", image.transform, "");
            cell.icon = Add<Image>("Icon", image.transform);
            image.gameObject.SetActive(false);
            return cell;
        }

        private static GameObject UnitRow(Transform parent)
        {
            Image image = Add<Image>("UnitRow", parent);
            image.gameObject.AddComponent<LayoutElement>().preferredHeight = 90f;
            UnitEditorRiderSelectCell cell = image.gameObject.AddComponent<UnitEditorRiderSelectCell>();
            cell.targetGraphic = image;
            Image buttonImage = Add<Image>("UnitButton", image.transform);
            UnitButtonBase unitButton = buttonImage.gameObject.AddComponent<UnitButtonBase>();
            unitButton.IconImage = Add<Image>("Icon", buttonImage.transform);
            cell.m_UnitButton = unitButton;
            cell.m_unitName = Text("Name", image.transform, "");
            image.gameObject.SetActive(false);
            return image.gameObject;
        }

        private static GameObject ProjectileRow(Transform parent)
        {
            Image image = Add<Image>("ProjectileRow", parent);
            UnitEditorProjectileSelectCell cell = image.gameObject.AddComponent<UnitEditorProjectileSelectCell>();
            cell.targetGraphic = image;
            cell.m_text = Label("Name", image.transform, "");
            cell.m_image = Add<Image>("Icon", image.transform);
            image.gameObject.SetActive(false);
            return image.gameObject;
        }
    }
}
