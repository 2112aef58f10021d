// Jobs 30-36: the Creator's quality-of-life tools, through the editor as the game drives it.
using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Stitcher;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tabs.PersistentHealth.Mod.Tests
{
    /// <summary>
    /// Each Fact drives a whole Unit Creator flow through a Creator kit, which builds the editor on
    /// a body of its own and, through `using`, removes what it added. The other tests call one
    /// helper rule directly with plain values. Harmony and AccessTools reach private fields that
    /// the editor offers no other way to set or read.
    /// </summary>
    public sealed class CreatorToolsTests : GameTest
    {
        // Job 30: clothing and abilities picked with ADD CLOTHING / ADD ABILITY go past the game's limits (15 and 3), and the counter shows no limit.
        [Fact]
        public void Job30_ClothingAndAbilitiesGoPastTheLimits()
        {
            using var creator = new Creator();
            CharacterItem hat = creator.Item<CharacterItem>("T6 Hat");
            SpecialAbility rage = creator.Item<SpecialAbility>("T6 Rage");
            // The hat and the ability go into the Landfall content database, so the ADD CLOTHING
            // and ADD ABILITY lists can offer them.
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddCharacterProp(hat.gameObject);
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddCombatMove(rage.gameObject);
            // 17 clothing picks and 5 ability picks are two past each stated limit. The counts
            // then show that the limits are lifted, not just raised to the exact number.
            for (int i = 0; i < 17; i++) CreatorKit.Pick(creator.Manager, "CLOTHES", "ADD CLOTHING", hat);
            creator.Manager.EquipNewProp(null);
            for (int i = 0; i < 5; i++) CreatorKit.Pick(creator.Manager, "CLOTHES", "ADD ABILITY", rage);

            Assert.Equal(17, creator.Clothes.Count);
            Assert.Equal(5, creator.Abilities.Count);
            // Single throws unless exactly one counter, active or not, is named AbilityCounter.
            UnitEditorItemCounter abilities = creator.UI.GetComponentsInChildren<UnitEditorItemCounter>(true).Single(counter => counter.name == "AbilityCounter");
            // Either symbol counts as the no-limit display.
            Assert.Contains(abilities.Count.text, new[] { "∞", "Any" });
            PageCounter clothing = creator.UI.GetComponentInChildren<PageCounter>(true);
            // Every text under the page counter except the page number must be disabled, so no
            // maximum is shown beside the count.
            Assert.All(clothing.GetComponentsInChildren<TMP_Text>(true).Where(text => text != clothing.PageNumber), text => Assert.False(text.enabled));
        }

        // Job 31: the pencil on the item page renames the weapon and the ability; the names are saved with the unit;
        // Back while typing cancels the name and stays on the item page.
        [Fact]
        public void Job31_RenamedWeaponAndAbilityKeepTheirNamesThroughTheUnitFile()
        {
            using var creator = new Creator();
            // Loadable registers both items with the asset loader by id, so the saved unit file,
            // which names them by id, can be read back further down.
            WeaponItem sword = creator.Loadable(creator.Item<WeaponItem>("T6 Sword"));
            SpecialAbility rage = creator.Loadable(creator.Item<SpecialAbility>("T6 Rage"));
            creator.Manager.EquipWeapon(sword, true);
            creator.Manager.EquipNewAbility(rage);
            creator.Click("WEAPONS", "MainSlot");
            // The trailing newline must be stripped, following the cleaning rule that
            // EquipmentNamesAreCleaned checks.
            Rename(creator, "Frost Edge\n");
            creator.UI.EquipedClothing.SwitchTab(1);
            // The rename field is opened and Back is held for exactly one frame. Clearing the flag
            // afterwards keeps later frames from seeing a second press.
            Creator.Button(creator.UI.EquipedClothing, "RenameEquippedItem").onClick.Invoke();
            Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed = true;
            EngineLoop.Run(1);
            Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed = false;
            // Back must cancel only the name entry, so the item page is still the current
            // component.
            Assert.Same(creator.UI.EquipedClothing, creator.UI.CurrentComponent);
            AbilityTestKit.OpenAbility(creator.Manager, 0);
            // The leading spaces are trimmed, giving "Battle Cry".
            Rename(creator, "  Battle Cry");

            Assert.Equal("Frost Edge", creator.UI.MainSlot.nameText.Text.text);
            Assert.Equal("Battle Cry", AbilityNames(creator).Single());
            // Save writes the unit file, and its raw JSON must carry both custom names.
            string json = File.ReadAllText(creator.Save("T6 Named").FilePath);
            Assert.Contains("Frost Edge", json);
            Assert.Contains("Battle Cry", json);

            // The JSON is deserialized and loaded as a fresh blueprint, so the names are checked
            // after a full round trip. Keep has Dispose destroy that blueprint.
            var read = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            var database = DM.ContentDatabase.Instance();
            creator.Manager.LoadUnit(creator.Keep(UnitBlueprint.DeserializedUnit(read, database.AssetLoader, database.LandfallContentDatabase)));
            EngineLoop.Run(1);
            Assert.Equal("Frost Edge", creator.UI.MainSlot.nameText.Text.text);
            Assert.Equal("Battle Cry", AbilityNames(creator).Single());

            // A blank name gives the weapon its own name back.
            creator.Click("WEAPONS", "MainSlot");
            // A name of only spaces cleans to an empty string, and an empty name restores the
            // weapon's own name.
            Rename(creator, "   ");
            Assert.Equal("T6 Sword", creator.UI.MainSlot.nameText.Text.text);
        }

        /// <summary>
        /// Opens the pencil on the current item page, fills EquipmentNameInput and submits it as
        /// Enter would. The lookup passes no includeInactive flag, so the field must be active once
        /// the pencil is clicked, and Single requires exactly one such field.
        /// </summary>
        private static void Rename(Creator creator, string name)
        {
            UnitEditorEquipedClothing page = creator.UI.EquipedClothing;
            Creator.Button(page, "RenameEquippedItem").onClick.Invoke();
            TMP_InputField input = page.GetComponentsInChildren<TMP_InputField>().Single(field => field.name == "EquipmentNameInput");
            input.text = name;
            input.OnSubmit(null);
        }

        /// <summary>
        /// Only cells whose own object is active are read, so hidden pooled cells do not count as
        /// equipped abilities.
        /// </summary>
        private static string[] AbilityNames(Creator creator) =>
            creator.UI.EquipedAbilityGrid.GetComponentsInChildren<UnitEditorEquipedAbilityCell>(true).Where(cell => cell.gameObject.activeSelf).Select(cell => cell.nameText.Text.text).ToArray();

        // Job 32: clothing keeps its own default colours, in a copy of its data, and sits on the wearer's rig.
        [Fact]
        public void Job32_ClothingKeepsItsDefaultColoursAndUsesTheWearersRig()
        {
            // s_bones is static, process-wide state that maps rig types to bone names. The
            // existing Minotaur entry is captured here and put back in finally, so later tests see
            // the table as it was.
            var bones = (System.Collections.Generic.Dictionary<TransformCatalog.RigType, System.Collections.Generic.List<string>>)
                AccessTools.Field(typeof(TransformCatalog), "s_bones").GetValue(null);
            bones.TryGetValue(TransformCatalog.RigType.Minotaur, out var before);
            // The body gets the Minotaur rig type and a UnitRig child holding a transform named T6
            // Helmet. The Minotaur entry is pointed at that bone below.
            using var creator = new Creator(body =>
            {
                body.GetComponent<Unit>().RigType = TransformCatalog.RigType.Minotaur;
                var rig = new GameObject("Rig").AddComponent<UnitRig>();
                rig.transform.SetParent(body.transform, false);
                new GameObject("T6 Helmet").transform.SetParent(rig.transform, false);
            });
            try
            {
                bones[TransformCatalog.RigType.Minotaur] = new System.Collections.Generic.List<string> { "T6 Helmet" };
                // The helmet has no saved colours, so its defaults (4, false) and (2, true) give
                // colours [4, 2] and flags [false, true]. The cape keeps its saved 1 and takes 3
                // from its second default.
                CharacterItem helmet = Clothing(creator, "T6 Helmet", new PropItemData(), (4, false), (2, true));
                CharacterItem cape = Clothing(creator, "T6 Cape", new PropItemData { m_colors = new[] { 1 } }, (7, false), (3, true));
                creator.Manager.EquipNewProp(helmet);
                creator.Manager.EquipNewProp(cape);

                UnitBlueprint unit = creator.Keep(creator.Manager.GetBlueprint());
                Assert.Equal(new[] { 4, 2 }, unit.m_propData[0].m_colors);
                Assert.Equal(new[] { false, true }, unit.m_propData[0].m_isTeamColor);
                Assert.Equal(new[] { 1, 3 }, unit.m_propData[1].m_colors);
                Assert.Equal(new[] { false, true }, unit.m_propData[1].m_isTeamColor);
                // The prefab's own data stays empty, and the equipped entry's data is a different
                // object from the blueprint's, so colours are filled into copies.
                Assert.Empty(helmet.PropData.m_colors);
                Assert.NotSame(creator.Clothes[0].propData, unit.m_propData[0]);
                // The spawned helmet must hang under the rig's T6 Helmet transform, which is the
                // bone the Minotaur entry names.
                Assert.Equal("T6 Helmet", creator.Clothes[0].spawnedProp.transform.parent.name);

                // A loaded unit's helmet, saved with one colour, gets the other from its defaults.
                unit.m_propData[0].m_colors = new[] { 9 };
                creator.Manager.LoadUnit(unit);
                Assert.Equal(new[] { 9, 2 }, creator.Clothes[0].propData.m_colors);
            }
            finally
            {
                // An entry that did not exist before is removed, not left holding the test bone.
                if (before != null) bones[TransformCatalog.RigType.Minotaur] = before;
                else bones.Remove(TransformCatalog.RigType.Minotaur);
            }
        }

        /// <summary>
        /// Writes the defaults into the private m_defaultColors field by reflection, one wrapper
        /// per (palette, team) pair in the order given. Default i therefore belongs to renderer i.
        /// </summary>
        private static CharacterItem Clothing(Creator creator, string name, PropItemData data, params (int palette, bool team)[] defaults)
        {
            CharacterItem item = creator.Item<CharacterItem>(name);
            item.PropData = data;
            AccessTools.Field(typeof(CharacterItem), "m_defaultColors").SetValue(item, defaults
                .Select(entry => new CharacterItem.RendererMaterialWrapper { m_paletteIndex = entry.palette, m_hasTeamColor = entry.team }).ToArray());
            return item;
        }

        // Job 33: "Choose PNG" on the photo page; the picker's answer becomes the unit's icon, and a bad file is refused.
        [Fact]
        public void Job33_ChosenPngBecomesTheUnitIcon()
        {
            // The picture files go into the kit's own folder, which Dispose deletes.
            using var creator = new Creator();
            string png = Path.Combine(creator.Folder, "knight.png");
            File.WriteAllBytes(png, Convert.FromBase64String(RedPng));
            string bad = Path.Combine(creator.Folder, "notes.png");
            // The file has a .png name but text content, so only a check of its content can refuse
            // it.
            File.WriteAllText(bad, "not a picture");

            CreatorKit.Click(creator.UI, "PHOTO");
            // Two frames let the photo page build its controls before the button is looked up.
            EngineLoop.Run(2);
            Button choose = Creator.Button(creator.UI, "Choose PNG");
            Assert.True(choose.gameObject.activeInHierarchy);
            choose.onClick.Invoke();
            TMP_Text notice = creator.UI.GetComponentsInChildren<TMP_Text>(true).Single(text => text.name == "PNG hint");
            Assert.Equal("PNG file selection is available on Windows.", notice.text);

            // Each answer is the marker followed by the Base64 of the path's UTF-8 bytes, the
            // format the parser tests below accept.
            Answer(creator, 0, "BT-PORTRAIT-1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(bad)));
            Assert.Equal("This file is not a valid PNG image.", notice.text);
            // A refused file leaves the icon without a texture.
            Assert.Null(creator.UI.unitIcon.texture);

            Answer(creator, 0, "BT-PORTRAIT-1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(png)));
            var icon = (Texture2D)creator.UI.unitIcon.texture;
            // The 4 x 2 picture must become a 512 x 512 icon with a red centre and a clear pixel
            // near the bottom edge. A 2:1 picture fitted to the width would cover only a middle
            // band of 256 rows.
            Assert.Equal((512, 512), (icon.width, icon.height));
            Assert.Equal(Color.red, icon.GetPixel(256, 256));
            Assert.Equal(0f, icon.GetPixel(256, 10).a);
            // A valid pick closes the photo page.
            Assert.False(creator.UI.photoUI.IsOpen);
        }

        /// <summary>A 4 x 2 opaque red PNG (8-bit RGB).</summary>
        private const string RedPng = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR42mP4z8AARwzIHABvqgf5aN2vpwAAAABJRU5ErkJggg==";

        /// <summary>What the Windows file dialog prints, handed to the open picker request in place of PowerShell.</summary>
        private static void Answer(Creator creator, int exitCode, string output)
        {
            // Replaces the private _request with one whose result is Parse of the given exit code
            // and output. Frames then run until the import clears _request. Each pass sleeps 1 ms
            // to give the request wall-clock time, and the loop stops after 600 passes.
            var import = creator.UI.photoUI.GetComponent<UnitPortraitImport>();
            AccessTools.Field(typeof(UnitPortraitImport), "_request").SetValue(import, new PortraitFileRequest(_ => PortraitFilePicker.Parse(exitCode, output)));
            for (int frame = 0; frame < 600 && AccessTools.Field(typeof(UnitPortraitImport), "_request").GetValue(import) != null; frame++)
            {
                System.Threading.Thread.Sleep(1);
                EngineLoop.Run(1);
            }
        }

        // Job 34: the formation editor's ADD UNIT list is pooled: it searches, shows few rows and loads icons only for rows in view.
        [Fact]
        public void Job34_UnitPickerSearchesPooledRowsAndLoadsIconsInView()
        {
            using var creator = new Creator();
            string icon = Path.Combine(creator.Folder, "scout.png");
            File.WriteAllBytes(icon, Convert.FromBase64String(RedPng));
            // The numbers are padded to two digits, "T6 Scout 01" to "T6 Scout 30", so the search
            // "scout 30" can match only the last unit.
            UnitBlueprint[] scouts = Enumerable.Range(1, 30).Select(i => creator.Unit($"T6 Scout {i:00}")).ToArray();
            // All units share one icon path, so a SpriteIcon that stays null means that unit's
            // icon was never loaded.
            foreach (UnitBlueprint scout in scouts) scout.Entity.SetSpriteIconPath(icon);
            UnitEditorListSelectScreen picker = creator.UI.listSelectScreen;
            Ui.ClickNamed(creator.Manager, "AddUnit");
            EngineLoop.Run(20);

            // 30 units with only 11 to 16 spawned rows shows the list reuses a pool instead of
            // spawning one row per unit.
            Assert.InRange(picker.SpawnedItems.Count, 11, 16);
            Assert.NotNull(scouts[0].Entity.SpriteIcon);
            // The 15th and the 30th unit are out of view, so their icons stay unloaded.
            Assert.Null(scouts[14].Entity.SpriteIcon);
            Assert.Null(scouts[29].Entity.SpriteIcon);
            picker.searchField.text = "scout 30";
            EngineLoop.Run(2);
            Assert.Equal(new[] { "T6 Scout 30" }, Shown(picker));
            // Once the search brings the 30th unit into view, its icon is loaded.
            Assert.NotNull(scouts[29].Entity.SpriteIcon);
            picker.searchField.text = "zzz";
            // No frame runs before this check, so the filter must take effect as soon as the text
            // changes.
            Assert.Empty(Shown(picker));
            // ClearList releases the pooled rows before Dispose destroys the editor.
            picker.ClearList();
        }

        /// <summary>
        /// The cast throws if any spawned row is not a UnitEditorRiderSelectCell.
        /// </summary>
        private static string[] Shown(UnitEditorListSelectScreen picker) =>
            picker.SpawnedItems.Where(row => row.gameObject.activeSelf).Select(row => ((UnitEditorRiderSelectCell)row).m_unitName.text).ToArray();

        // Job 35: in the unit creator, a test run lifts a unit on a cannon base onto the ground, removes what it spawned and
        // then returns to the item page it was started from.
        [Fact]
        public void Job35_TestRunCleansUpAndReturnsToTheSamePage()
        {
            // The test run needs the UnitCreator scene. The finally block loads SampleScene again
            // even when an assertion fails, so later tests start from it.
            SceneManager.LoadScene("UnitCreator");
            try
            {
                using var creator = new Creator(body =>
                {
                    // The body takes a fixed database id in place of the kit's counter id. Its
                    // Barrel child, with a Rigidbody and a BoxCollider, gives the physics shape
                    // that the spawn height below depends on.
                    body.GetComponent<Unit>().Entity.GUID = new DatabaseID(-1, 1932460658);
                    var barrel = new GameObject("Barrel");
                    barrel.transform.SetParent(body.transform, false);
                    barrel.AddComponent<Rigidbody>();
                    barrel.AddComponent<BoxCollider>();
                });
                // The floor is kept, so Dispose destroys it with the rest.
                creator.Keep(BattleTestKit.Floor().gameObject);
                WeaponItem sword = creator.Item<WeaponItem>("T6 Sword");
                creator.Manager.EquipWeapon(sword, true);
                // The run is started from the weapon's item page, which it must return to.
                creator.Click("WEAPONS", "MainSlot");
                EngineLoop.Run(2);

                creator.Manager.TestUnit();
                // The unit is spawned during the run, and element 0 of the returned objects is the
                // one tracked.
                GameObject summoned = creator.Unit("T6 Summon").Spawn(Vector3.zero, Quaternion.identity, Team.Red, out Unit _)[0];
                // The barrel's bottom, half a metre below the spawn point, is set on the floor with its contact offset and 1 cm.
                Assert.Equal(0.52f, summoned.transform.position.y, 4);
                EngineLoop.Run(2);
                creator.Manager.StopTestingUnit();
                // Five frames after the stop give the cleanup time to destroy what the run
                // spawned.
                EngineLoop.Run(5);

                // Unity's == treats a destroyed object as null, while Assert.Null would still see
                // the live C# reference.
                Assert.True(summoned == null);
                Assert.Same(creator.UI.EquipedClothing, creator.UI.CurrentComponent);
                // The page must still show the same sword after the run.
                Assert.Same(sword, creator.UI.EquipedClothing.Wrapper.prop);
            }
            finally
            {
                SceneManager.LoadScene("SampleScene");
            }
        }

        // Job 36: the automatic cost is cached until an input changes; the equipment tabs and the stats page scroll.
        [Fact]
        public void Job36_CachedAutoCostAndScrollingTabs()
        {
            using var creator = new Creator();
            // A Harmony postfix counts each call to GetBlueprint, which shows how often the cost
            // is recomputed. The patch id is unpatched in finally, so the counter does not leak
            // into other tests.
            var counter = new Harmony("t6.blueprint-count");
            counter.Patch(AccessTools.Method(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint)), postfix: new HarmonyMethod(typeof(CreatorToolsTests), nameof(CountBlueprint)));
            try
            {
                // Count: the first GetAutoCost builds a blueprint (1) and the repeat is served
                // from cache (1). The health change forces a rebuild (2), and ClearUnit forces
                // another (3).
                s_blueprints = 0;
                uint first = creator.Manager.GetAutoCost();
                Assert.Equal(first, creator.Manager.GetAutoCost());
                Assert.Equal(1, s_blueprints);
                creator.Manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Health, 140f);
                // Raising health to 140 must add exactly 40 to the cost.
                Assert.Equal(first + 40u, creator.Manager.GetAutoCost());
                creator.Manager.ClearUnit();
                // ClearUnit changes the inputs, so the cost is recomputed and comes back to the
                // first value.
                Assert.Equal(first, creator.Manager.GetAutoCost());
                Assert.Equal(3, s_blueprints);
            }
            finally
            {
                counter.UnpatchAll("t6.blueprint-count");
            }

            CreatorKit.Click(creator.UI, "WEAPONS");
            EngineLoop.Run(5);
            Transform weapons = creator.UI.UnitPage.transform.Find("WeaponTab");
            // The weapon tab's scroll rect must scroll the Content object under
            // BetterTracingTabViewport.
            Assert.Same(weapons.Find("BetterTracingTabViewport/Content"), weapons.GetComponentInChildren<ScrollRect>().content);
            CreatorKit.Click(creator.UI, "STATS");
            EngineLoop.Run(2);
            var scroll = creator.UI.StatsPage.GetComponentInChildren<ScrollRect>();
            // The stats scroll rect moves the parent of the rows' container, not the container
            // itself.
            Assert.Same(creator.UI.StatsPage.contentParent.parent, scroll.content);
            // The rows keep their height: the list is taller than its viewport and scrolls to its end.
            float rows = creator.UI.StatsPage.GetComponentsInChildren<UnitEditorStatCell>().Sum(cell => ((RectTransform)cell.transform).rect.height);
            Assert.True(rows > scroll.viewport.rect.height);
            scroll.verticalNormalizedPosition = 0f;
            // Scrolling to 0 (the bottom) moves the content up by the rows' total height minus the
            // viewport height, checked to one decimal. This holds only if the content is exactly
            // as tall as its rows.
            Assert.Equal(rows - scroll.viewport.rect.height, scroll.content.anchoredPosition.y, 1);
        }

        /// <summary>
        /// The postfix and the test share this static counter, and it is reset before counting
        /// starts.
        /// </summary>
        private static int s_blueprints;

        private static void CountBlueprint() => s_blueprints++;

        // Job 32 rule: colours are padded to one per renderer from the defaults and cut to that length; team colour is
        // inferred only where no flag was saved and the colour is the default one.
        [Fact]
        public void ClothingColoursAreCompletedFromTheDefaults()
        {
            // Each slot uses the given palette and has team colour on.
            CharacterItem.RendererMaterialWrapper Slot(int palette) => new CharacterItem.RendererMaterialWrapper { m_paletteIndex = palette, m_hasTeamColor = true };
            var defaults = new[] { Slot(4), Slot(5), null, Slot(6) };
            var saved = new PropItemData { m_colors = new[] { 9, 7 }, m_isTeamColor = new[] { true } };
            OriginalClothingColorData.Complete(saved, defaults);
            // Colour 9 and colour 7 are kept as saved. The null third default gives -1, and the
            // missing fourth colour comes from its default, 6.
            Assert.Equal(new[] { 9, 7, -1, 6 }, saved.m_colors);
            // Flag 0 is kept as saved. Slot 1 had no flag and 7 is not its default 5, so it gets
            // false. The null slot gets false. Slot 3 holds its default 6, which has team colour,
            // so it gets true.
            Assert.Equal(new[] { true, false, false, true }, saved.m_isTeamColor);

            var longer = new PropItemData { m_colors = new[] { 4, 5, 0, 6, 8 }, m_isTeamColor = null };
            OriginalClothingColorData.Complete(longer, defaults);
            // Five colours are cut to the four defaults.
            Assert.Equal(new[] { 4, 5, 0, 6 }, longer.m_colors);
            // With no flags saved, 4, 5 and 6 match their team-coloured defaults and get true. The
            // 0 has a null default and gets false.
            Assert.Equal(new[] { true, true, false, true }, longer.m_isTeamColor);

            // A null data or a null defaults array changes nothing and throws nothing, so the
            // earlier length of 4 is kept.
            OriginalClothingColorData.Complete(null, defaults);
            OriginalClothingColorData.Complete(longer, null);
            Assert.Equal(4, longer.m_colors.Length);
        }

        // Job 33 rule: the dialog's output is one marked Base64 line naming a rooted .png path; an empty answer is a cancel.
        [Theory]
        [InlineData(1, "", null, "The file picker exited with code 1.")]
        [InlineData(0, " \n", null, null)]
        [InlineData(0, "Windows PowerShell", null, "Unexpected file picker response.")]
        [InlineData(0, "BT-PORTRAIT-1:@@@", null, "Invalid file picker response: FormatException")]
        [InlineData(0, "BT-PORTRAIT-1:/w==", null, "Invalid file picker response: DecoderFallbackException")]
        [InlineData(0, "BT-PORTRAIT-1:cmVsYXRpdmUucG5n", null, "Invalid PNG selection.")]
        [InlineData(0, "BT-PORTRAIT-1:L3AvYS5qcGc=", null, "Invalid PNG selection.")]
        [InlineData(0, "BT-PORTRAIT-1:L3AvYS5QTkc=\r\n", "/p/a.PNG", null)]
        public void PortraitPickerOutputIsParsed(int exitCode, string output, string path, string detail)
        {
            // The cases cover a non-zero exit code and whitespace as a cancel. They also cover
            // output without the marker, text that is not Base64 (FormatException) and bytes that
            // are not valid UTF-8 (DecoderFallbackException). The last case shows a trailing CRLF
            // is allowed and the .PNG extension is accepted in upper case.
            PortraitFileChoice choice = PortraitFilePicker.Parse(exitCode, output);
            Assert.Equal(path, choice.Path);
            Assert.Equal(detail, choice.Detail);
            // Error holds one fixed message for the user whenever Detail is set. A cancel and a
            // success both have no error.
            Assert.Equal(detail == null ? null : "Could not open the file picker. Please try again.", choice.Error);
        }

        // Job 33 rule: the PNG header must be a PNG signature and IHDR, and the size at most 8192 a side and 16 megapixels.
        [Fact]
        public void PortraitHeaderIsAPngOfLimitedSize()
        {
            const string notPng = "This file is not a valid PNG image.", tooBig = "Choose a PNG up to 8192 pixels per side and 16 megapixels.";
            byte[] Changed(int index, char value)
            {
                // Each call copies a fresh 4 x 2 header and overwrites one byte. Index 1 falls in
                // the eight-byte signature, and index 12 falls in the chunk type after the length.
                byte[] bytes = Header(4, 2);
                bytes[index] = (byte)value;
                return bytes;
            }
            // 4096 x 4096 is 16,777,216 pixels and passes. 8192 x 4096 is 33,554,432 pixels and
            // fails the area limit, while 8193 fails the side limit. A width of 0 is refused with
            // the same size message, and a header cut to 32 bytes is refused as not a PNG.
            foreach (var (bytes, message) in new (byte[], string)[]
            {
                (Header(4096, 4096), null), (Header(0, 2), tooBig), (Header(8193, 1), tooBig), (Header(8192, 4096), tooBig),
                (null, notPng), (Header(4, 2).Take(32).ToArray(), notPng), (Changed(1, 'J'), notPng), (Changed(12, 'i'), notPng)
            })
            {
                // Validate must throw nothing, or throw InvalidDataException with exactly the
                // expected message.
                Exception error = Record.Exception(() => PortraitPng.Validate(bytes));
                Assert.Equal(message, error == null ? null : Assert.IsType<InvalidDataException>(error).Message);
            }
        }

        /// <summary>
        /// The header is 16 fixed bytes, then width and height as 4 bytes each, then 9 zero bytes,
        /// 33 in all. Reversing BitConverter's bytes on a little-endian machine gives the
        /// big-endian order that PNG uses.
        /// </summary>
        private static byte[] Header(int width, int height)
        {
            byte[] Big(int value) => BitConverter.GetBytes(value).Reverse().ToArray();
            return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }
                .Concat(Big(width)).Concat(Big(height)).Concat(new byte[9]).ToArray();
        }

        // Job 35 rule: a test run starts once a frame, not while testing nor right after a stop, and stops once a frame.
        [Fact]
        public void TestRunStartsAndStopsOncePerFrame()
        {
            // Start(testing, frame) and Stop(testing, frame) each succeed at most once per frame.
            var cycle = new EditorTestCycle();
            Assert.True(cycle.Start(false, 0));
            Assert.False(cycle.Start(false, 0));
            // A start while already testing is refused.
            Assert.False(cycle.Start(true, 5));
            // A stop while not testing is refused.
            Assert.False(cycle.Stop(false, 5));
            Assert.True(cycle.Stop(true, 100));
            Assert.False(cycle.Stop(true, 100));
            // Frame 101, the frame right after the stop at 100, is refused, while 102 is allowed.
            Assert.False(cycle.Start(false, 101));
            Assert.True(cycle.Start(false, 102));
        }

        // Job 36 rule: the cost snapshot matches only while the body, weapons, stats and abilities are as they were.
        [Fact]
        public void CostSnapshotNoticesEachInputOfTheCost()
        {
            using var creator = new Creator();
            UnitEditorManager manager = creator.Manager;
            // The snapshot records the inputs of the cost as they are now, and Matches compares
            // the editor with them again.
            var snapshot = new UnitCreatorCostCache.Snapshot(manager);
            Assert.True(snapshot.Matches(manager));

            manager.EquipWeapon(creator.Item<WeaponItem>("T6 Sword"), false);
            Assert.False(snapshot.Matches(manager));
            manager.RemoveWeapon(false);
            manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Health, 130f);
            Assert.False(snapshot.Matches(manager));
            manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Health, 100f);
            manager.EquipNewAbility(creator.Item<SpecialAbility>("T6 Rage"));
            Assert.False(snapshot.Matches(manager));
            manager.RemoveAbility(creator.Abilities[0]);
            // Putting each input back as it was makes the snapshot match again.
            Assert.True(snapshot.Matches(manager));

            UnitEditorManager.StatsWrapper[] stats = manager.Stats;
            manager.Stats = null;
            // Stats set to null counts as a change, not an error.
            Assert.False(snapshot.Matches(manager));
            manager.Stats = stats;
            var body = AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase");
            // The kit has one body, at index 0, so index 7 is a different body.
            body.SetValue(manager, 7);
            Assert.False(snapshot.Matches(manager));
            body.SetValue(manager, 0);
            Assert.True(snapshot.Matches(manager));
        }

        // Job 31 rule (EquipmentName.Clean): control characters go, the ends are trimmed, null gives "".
        [Fact]
        public void EquipmentNamesAreCleaned()
        {
            Assert.Equal("", EquipmentName.Clean(null));
            Assert.Equal("", EquipmentName.Clean(" \t\r\n "));
            // The control character is removed without joining its spaces, leaving two spaces.
            // Only the ends are trimmed, and the ∞ stays.
            Assert.Equal("Frost  Edge ∞", EquipmentName.Clean("  Frost \u0007 Edge ∞\n"));
        }
    }
}
