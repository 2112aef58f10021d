/*
 * Checks the mod's weapon settings end to end and rule by rule. The scene tests build weapon and
 * projectile assets with a WeaponKit, equip them in a unit editor and open a hand's WEAPON
 * SETTINGS panel through Open. They type into its fields and save. They then check the editor's
 * preview props, units spawned from the editor's blueprint, or units loaded from a file carrying a
 * betterTracingWeapons payload. Tests that swap global state, the sound player service or the
 * editor colour palette, put the old value back in a finally block. The rule tests call the mod's
 * helper types directly with small worked inputs and need no scene.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    /// <summary>
    /// Each scene test owns its kit through a using declaration, so every object the kit kept is
    /// destroyed in reverse order when the test ends, even after a failed assertion.
    /// </summary>
    public sealed class WeaponTests : GameTest
    {
        // Job 9: weapons picked from the hands' grids; the WEAPON SETTINGS panel on each hand's weapon page; SAVE WEAPON reaches the
        // preview, and the unit built from the editor fires with the saved values in battle; a
        // shot's blast radius goes to its own copy, not the shared blast; SAVE TO BOTH with two bows.
        [Fact]
        public void Job09_WeaponSettingsPanelSavesEachHandForPreviewAndBattle()
        {
            using var kit = new WeaponKit();
            // One arrow asset serves both bows, so the left hand's shot can later show the arrow's
            // untouched damage while the right hand's shows the saved 80.
            var arrow = kit.Projectile();
            var bow = kit.Weapon<RangeWeapon>("Bow", arrow);
            var crossbow = kit.Weapon<RangeWeapon>("Crossbow", arrow);
            var blast = kit.Asset("Blast").AddComponent<Explosion>();
            // Every arrow hit spawns this one shared blast asset; the right hand's saved radius
            // must land on a copy, leaving this asset at radius 2.
            arrow.GetComponent<ProjectileHit>().objectsToSpawn = new[] { new ObjectToSpawn { objectToSpawn = blast.gameObject } };
            var manager = kit.Editor();
            // Picking from the grids equips the bow in the main (right) hand and the crossbow in
            // the off hand, as a player would.
            CreatorKit.Pick(manager, "WEAPONS", "MainSlot", bow.GetComponent<WeaponItem>());
            CreatorKit.Pick(manager, "WEAPONS", "OffhandSlot", crossbow.GetComponent<WeaponItem>());

            // Opening with true goes through the right slot, so the fields that follow edit the
            // right hand's weapon.
            var panel = Open(manager, true);
            var cooldown = WeaponKit.Field(panel, "Attack cooldown");
            // A non-number is rejected: the status line names the row and the field falls back to
            // the current value, 1.
            WeaponKit.Type(cooldown, "soon");
            Assert.Equal("Enter a valid number for Attack cooldown.", Status(panel));
            Assert.Equal("1", cooldown.text);
            WeaponKit.Type(cooldown, "0.25");
            WeaponKit.Button(panel, "PROJECTILES").onClick.Invoke();
            WeaponKit.Type(WeaponKit.Field(panel, "Projectile damage"), "80");
            WeaponKit.Button(panel, "EFFECTS").onClick.Invoke();
            WeaponKit.Type(WeaponKit.Field(panel, "Explosion radius"), "4");
            // The three custom settings counted are the cooldown, the projectile damage and the
            // explosion radius, one from each page visited.
            Assert.Equal("RIGHT WEAPON  ·  3 CUSTOM SETTINGS", Status(panel));
            WeaponKit.Button(panel, "SAVE WEAPON").onClick.Invoke();

            panel = Open(manager, false);
            // The WEAPONS tab and the left slot lead to the item page, which holds the same panel,
            // now bound to the left hand.
            WeaponKit.Button(panel, "COMBAT").onClick.Invoke(); // the panel kept the PROJECTILES page
            WeaponKit.Type(WeaponKit.Field(panel, "Attack cooldown"), "3");
            WeaponKit.Button(panel, "SAVE WEAPON").onClick.Invoke();

            // The preview props in the editor already carry each hand's saved cooldown before any
            // unit is built.
            Assert.Equal(0.25f, manager.GetEquipedWeapon(true).spawnedProp.GetComponent<RangeWeapon>().internalCooldown);
            Assert.Equal(3f, manager.GetEquipedWeapon(false).spawnedProp.GetComponent<RangeWeapon>().internalCooldown);

            // The blueprint built from the editor is kept so the kit destroys it; Spawn puts the
            // unit on the red team by default.
            var unit = kit.Spawn(kit.Keep(manager.GetBlueprint()));
            var right = WeaponKit.Held<RangeWeapon>(unit, bow);
            var left = WeaponKit.Held<RangeWeapon>(unit, crossbow);
            Assert.Equal(0.25f, right.internalCooldown);
            Assert.Equal(3f, left.internalCooldown);
            // The shot is spawned from the held right weapon, so its damage and its list of
            // spawned objects come from the right hand's saved values.
            var shot = kit.Keep(right.SpawnProjectile(Vector3.forward)).GetComponent<ProjectileHit>();
            Assert.Equal(80f, shot.damage);
            // 50 is the arrow's own damage: the left hand saved no projectile damage, so its shot
            // is unchanged.
            Assert.Equal(50f, kit.Keep(left.SpawnProjectile(Vector3.forward)).GetComponent<ProjectileHit>().damage);
            // The shot's first listed object is spawned to read the blast it actually produces.
            var shotBlast = kit.Keep(shot.objectsToSpawn[0].Spawn(Vector3.zero, Quaternion.identity));
            // The shot's blast comes with radius 4 and local scale 2, while the shared asset
            // checked next keeps radius 2, so the change lands only on the shot's own copy.
            Assert.Equal((4f, 2f), (shotBlast.GetComponent<Explosion>().radius, shotBlast.transform.localScale.x));
            Assert.Equal(2f, blast.radius);

            // A second bow in the off hand puts the same weapon in both hands, so SAVE TO BOTH is
            // tried with matching weapons.
            manager.EquipWeapon(bow.GetComponent<WeaponItem>(), false);
            panel = Open(manager, true);
            WeaponKit.Type(WeaponKit.Field(panel, "Attack cooldown"), "0.5");
            WeaponKit.Button(panel, "SAVE TO BOTH").onClick.Invoke();
            // The left hand reads 0.5 although only the right panel was edited, so the save
            // reached both hands.
            Assert.Equal(0.5f, manager.GetEquipedWeapon(false).spawnedProp.GetComponent<RangeWeapon>().internalCooldown);
        }

        // Shared persistence hub (weapons): betterTracingWeapons in a unit file is read with the unit,
        // reaches each hand in battle and is written again when the unit is saved; an unknown payload
        // version is ignored.
        [Fact]
        public void Hub_WeaponSettingsLoadWithTheUnitFileAndAreSavedAgain()
        {
            using var kit = new WeaponKit();
            var arrow = kit.Projectile();
            var bow = kit.Weapon<RangeWeapon>("Bow", arrow);
            var crossbow = kit.Weapon<RangeWeapon>("Crossbow", arrow);
            // The template only supplies the two weapons; their cooldowns come solely from the
            // payload spliced into its file.
            var template = kit.Unit(bow, crossbow);
            // The key names the weapon's ('w:') first RangeWeapon and its internalCooldown member;
            // both hands use it, told apart by hand 0 for the right and 1 for the left.
            const string Cooldown = "w:@RangeWeapon#0/internalCooldown";
            string Payload(int version) => WeaponKit.Payload(version, bow, crossbow, (0, Cooldown, 0.25f), (1, Cooldown, 3f));

            // Load goes from JSON to SerializedUnitBlueprint to UnitBlueprint with the kit's
            // database, the way the game reads a unit file.
            var loaded = kit.Load(WeaponKit.File(template, Payload(1)));
            var unit = kit.Spawn(loaded);
            Assert.Equal(0.25f, WeaponKit.Held<RangeWeapon>(unit, bow).internalCooldown);
            Assert.Equal(3f, WeaponKit.Held<RangeWeapon>(unit, crossbow).internalCooldown);

            // Serialising the loaded unit must write the payload again; reloading that text below
            // checks the round trip.
            string saved = JsonUtility.ToJson(loaded.SerializedUnit());
            Assert.Contains("\"betterTracingWeapons\":", saved);
            var again = kit.Spawn(kit.Load(saved));
            Assert.Equal(0.25f, WeaponKit.Held<RangeWeapon>(again, bow).internalCooldown);
            Assert.Equal(3f, WeaponKit.Held<RangeWeapon>(again, crossbow).internalCooldown);

            // Version 2 is not understood: the cooldown stays at 1 and the payload is not written
            // back on save.
            var ignored = kit.Load(WeaponKit.File(template, Payload(2)));
            Assert.Equal(1f, WeaponKit.Held<RangeWeapon>(kit.Spawn(ignored), bow).internalCooldown);
            Assert.DoesNotContain("betterTracingWeapons", JsonUtility.ToJson(ignored.SerializedUnit()));
        }

        // Job 10: the Firing sound row opens the content grid as a searchable list of the bank's
        // sounds; closing the grid returns to the panel; the picked sound and its pitch are saved
        // to the weapon's cast sound.
        [Fact]
        public void Job10_SoundRowPicksFromTheSearchableSoundGridWithPitch()
        {
            using var kit = new WeaponKit();
            var bank = kit.Keep(ScriptableObject.CreateInstance<SoundBank>());
            // Each category holds one sound whose only clip entry is the bank object itself,
            // giving the paths Bows/Twang, Misc/Pop and Magic/Zap.
            SoundBankCategory Category(string name, string sound) => new SoundBankCategory { categoryName = name, soundEffects = new[]
                { new SoundEffectInstance { soundRef = sound, clipTypes = new[] { new SoundEffectVariations { clips = new Object[] { bank } } } } } };
            bank.Categories = new[] { Category("Bows", "Twang"), Category("Misc", "Pop"), Category("Magic", "Zap") };
            var previous = ServiceLocator.GetService<SoundPlayer>();
            // The registered sound player uses this bank; the finally block registers the previous
            // one again so later code sees the game's service.
            ServiceLocator.Register(new SoundPlayer { soundBank = bank });
            try
            {
                var orb = kit.Projectile("Orb");
                orb.AddComponent<TargetableEffect>();
                // The orb's cast sound sits on a child PlaySoundEffect; picking a sound must
                // change the held copy and leave this asset's Magic/Zap alone.
                var cast = new GameObject("Cast").AddComponent<PlaySoundEffect>();
                cast.transform.SetParent(orb.transform, false);
                cast.SoundRef = "Magic/Zap";
                var staff = kit.Weapon<RangeWeapon>("Staff", orb);
                var manager = kit.Editor();
                manager.EquipWeapon(staff.GetComponent<WeaponItem>(), true);

                var panel = Open(manager, true);
                WeaponKit.Button(panel, "HANDLING").onClick.Invoke();
                // The Firing sound row lives on the HANDLING page and has a Pitch input beside its
                // sound button.
                var pitch = WeaponKit.Field(panel, "Firing sound", "Pitch");
                WeaponKit.Type(pitch, "5");
                // 5 lies outside the allowed 0.1 to 3 range, so the status line explains the limit
                // before 1.5 is entered.
                Assert.Equal("Pitch must be between 0.1 and 3. One keeps the native pitch.", Status(panel));
                WeaponKit.Type(pitch, "1.5");
                var grid = manager.UIManager.contentGrid;
                // The row's button is labelled with the current sound's name, Zap, and opens the
                // content grid.
                WeaponKit.Button(panel, "Zap").onClick.Invoke();
                Assert.True(grid.IsOpen);
                // Going back and running one frame must return to the panel with no sound cells
                // left shown in the grid.
                manager.UIManager.GoBack();
                UnityEngine.EngineLoop.Run(1);
                Assert.True(panel.gameObject.activeInHierarchy);
                Assert.Empty(Shown(grid));

                WeaponKit.Button(panel, "Zap").onClick.Invoke();
                // The picker's own two groups appear as headers; none of the three categories is
                // given a faction header.
                Assert.Equal(new[] { "SOUND OPTIONS", "SHARED SOUNDS" },
                    grid.contentParent.GetComponentsInChildren<ContentCatagoryUI>().Select(header => header.text.LocaleID));
                // The empty path first is the no-sound choice; the three bank sounds follow.
                Assert.Equal(new[] { "", "Misc/Pop", "Bows/Twang", "Magic/Zap" }, Shown(grid));
                // A cell's name shows the sound with its category beneath at 65% size, each
                // wrapped in noparse so rich-text characters in names print as typed.
                Assert.Equal("<noparse>Pop</noparse>\n<size=65%><noparse>Misc</noparse></size>", grid.contentParent
                    .GetComponentsInChildren<UnitEditorWeaponCell>().Single(cell => (cell.Item as WeaponSoundChoice)?.Path == "Misc/Pop").nameText.LocaleID);
                // The filter 'misc' leaves only Misc/Pop on show.
                grid.EnterFilter("misc");
                Assert.Equal(new[] { "Misc/Pop" }, Shown(grid));
                // Clicking the one remaining cell with a null event picks it, closes the grid and
                // brings the panel back.
                grid.contentParent.GetComponentsInChildren<UnitEditorWeaponCell>().Single().OnPointerClick(null);

                Assert.True(panel.gameObject.activeInHierarchy);
                Assert.Empty(Shown(grid));
                // The row's button now carries the picked sound's name.
                Assert.NotNull(WeaponKit.Button(panel, "Pop"));
                WeaponKit.Button(panel, "SAVE WEAPON").onClick.Invoke();
                // The sound is read on the held copy of the projectile, inactive children
                // included, not on the asset.
                var sound = manager.GetEquipedWeapon(true).spawnedProp.GetComponent<RangeWeapon>().ObjectToSpawn.GetComponentInChildren<PlaySoundEffect>(true);
                Assert.Equal("Misc/Pop", sound.SoundRef);
                // The pitch lives in the private soundPathData field and is read through Harmony's
                // AccessTools.
                Assert.Equal(1.5f, ((TFBGames.AudioPathData)HarmonyLib.AccessTools.Field(typeof(PlaySoundEffect), "soundPathData").GetValue(sound)).EffectPitch);
                // The asset's own cast sound keeps Magic/Zap, so the pick changed only the copy.
                Assert.Equal("Magic/Zap", cast.SoundRef);
            }
            finally
            {
                ServiceLocator.Register(previous);
            }
        }

        /// <summary>
        /// Lists the paths of the sound cells now active; hidden cells and cells holding other
        /// items are left out, so an empty array means the grid shows no sounds.
        /// </summary>
        private static string[] Shown(UnitEditorContentGrid grid) => grid.contentParent.GetComponentsInChildren<UnitEditorWeaponCell>()
            .Where(cell => cell.gameObject.activeInHierarchy).Select(cell => (cell.Item as WeaponSoundChoice)?.Path).Where(path => path != null).ToArray();

        // Job 11: the colour wheel lists each vertex-colour region of a held projectile with its own
        // colour; a picked colour recolours that region on the held shot and on fired shots, in the
        // editor and in battle.
        [Fact]
        public void Job11_ColourWheelRecoloursOneVertexRegionOfHeldAndFiredShots()
        {
            using var kit = new WeaponKit();
            // The editor palette is replaced with a single blue entry, so palette index 0 means
            // blue; the original palette is put back in finally.
            var palette = DM.ContentDatabase.Instance().UnitEditorColorPalette;
            var blue = kit.Keep(new Material(Shader.Find("Palette")) { color = Color.blue });
            DM.ContentDatabase.Instance().UnitEditorColorPalette = new UnitEditorColorPalette { Colors = new[] { new ColorPaletteData { m_color = Color.blue, m_material = blue } } };
            try
            {
                // This white material on a vertex-colour shader is what each colour region starts
                // from.
                var authored = kit.Keep(new Material(Shader.Find("TFBG/SimpleVertexColor")) { color = Color.white });
                var orb = kit.Projectile("Orb");
                var body = new GameObject("Body");
                body.transform.SetParent(orb.transform, false);
                // The mesh has a red triangle and a green triangle in one submesh, which gives the
                // wheel two regions.
                body.AddComponent<MeshFilter>().sharedMesh = kit.Keep(TwoColourMesh());
                body.AddComponent<MeshRenderer>().sharedMaterials = new[] { authored };
                var staff = kit.Weapon<RangeWeapon>("Staff", orb);
                // With ShowProjectile the held weapon carries a copy of the orb, found below as
                // Orb(Clone).
                staff.AddComponent<ShowProjectile>();
                staff.GetComponent<WeaponItem>().PropData = new PropItemData();
                var manager = kit.Editor();
                manager.EquipWeapon(staff.GetComponent<WeaponItem>(), true);
                UnityEngine.EngineLoop.Run(1);

                Open(manager, true);
                var page = manager.UIManager.EquipedClothing;
                // The COLORS tab lists one cell per vertex-colour region, green before red, each
                // painted with its region's colour, read from the cell's private image.
                CreatorKit.Click(page, "COLORS");
                Assert.Equal(new[] { Color.green, Color.red }, page.GetComponentsInChildren<UnitEditorEquipedColorCell>()
                    .Select(cell => HarmonyLib.Traverse.Create(cell).Field<UnityEngine.UI.Image>("m_Image").Value.color));
                var wheel = page.GetComponentInChildren<UnitEditorColorWheel>();
                // Region 0 gets palette -1, which is no change; region 1 gets palette 0, blue.
                wheel.SetColor(0, -1, false);
                wheel.SetColor(1, 0, false);
                var weapon = manager.GetEquipedWeapon(true).spawnedProp.GetComponent<RangeWeapon>();
                // The held shot's body now has two materials, the untouched white and the blue,
                // one per region; the fired shot matches and the orb asset keeps its single white
                // material.
                Assert.Equal(new[] { Color.white, Color.blue }, Colours(weapon.transform.Find("Orb(Clone)/Body")));
                Assert.Equal(new[] { Color.white, Color.blue }, Colours(kit.Keep(weapon.SpawnProjectile(Vector3.forward)).transform.Find("Body")));
                Assert.Equal(new[] { Color.white }, Colours(orb.transform.Find("Body")));

                // The blueprint from the editor carries the colours into battle, where the held
                // and fired shots must show the same two materials.
                var unit = kit.Spawn(kit.Keep(manager.GetBlueprint()));
                UnityEngine.EngineLoop.Run(1);
                var battle = WeaponKit.Held<RangeWeapon>(unit, staff);
                Assert.Equal(new[] { Color.white, Color.blue }, Colours(battle.transform.Find("Orb(Clone)/Body")));
                Assert.Equal(new[] { Color.white, Color.blue }, Colours(kit.Keep(battle.SpawnProjectile(Vector3.forward)).transform.Find("Body")));
            }
            finally
            {
                DM.ContentDatabase.Instance().UnitEditorColorPalette = palette;
            }
        }

        /// <summary>Two triangles in one submesh: one with red corners, one with green corners.</summary>
        private static Mesh TwoColourMesh()
        {
            // All six vertices sit at the origin; only the colours and the triangle list matter to
            // the split by colour.
            var mesh = new Mesh { vertices = new Vector3[6], colors = new[] { Color.red, Color.red, Color.red, Color.green, Color.green, Color.green } };
            mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
            return mesh;
        }

        /// <summary>
        /// Reads each shared material's colour in slot order, so the count also shows how many
        /// surfaces the renderer has.
        /// </summary>
        private static Color[] Colours(Transform part) => part.GetComponent<Renderer>().sharedMaterials.Select(material => material.color).ToArray();

        // Job 12: with "Repeated target hits" off, one arrow damages each of two targets once; the
        // club's blast carries its friendly-damage multiplier; an ice-arrow unit saved at damage 1
        // deals no damage and one at 2 deals the base ice damage; the blast the club spawns where it hits
        // halves an ally's damage, not an enemy's.
        [Fact]
        public void Job12_ArrowHitsEachTargetOnceBlastScalesAlliesIceArrowsDealSaneDamage()
        {
            using var kit = new WeaponKit();
            var arrow = kit.Projectile();
            var bow = kit.Weapon<RangeWeapon>("Bow", arrow);
            var blast = kit.Asset("Blast");
            blast.AddComponent<Explosion>();
            var club = kit.Weapon<MeleeWeapon>("Club");
            club.AddComponent<CollisionWeapon>();
            club.AddComponent<MeleeWeaponSpawn>().objectToSpawn = blast;
            // The payload turns off repeat hits for the bow's projectile (hand 0) and sets the
            // club's CollisionWeapon friendly damage to 0.5 (hand 1).
            var unit = kit.Spawn(kit.Load(WeaponKit.File(kit.Unit(bow, club), WeaponKit.Payload(1, bow, club,
                (0, "p:@ProjectileHit#0/allowRepeat", 0f), (1, "w:@Landfall.TABS.CollisionWeapon#0/teamDamage", 0.5f)))));

            var shot = kit.Keep(WeaponKit.Held<RangeWeapon>(unit, bow).SpawnProjectile(Vector3.forward)).GetComponent<ProjectileHit>();
            Dummy Target(string name)
            {
                var target = kit.Keep(new GameObject(name));
                target.AddComponent<BoxCollider>();
                return target.AddComponent<Dummy>();
            }
            Dummy first = Target("First"), second = Target("Second");
            // Hit reports whether damage was dealt: the first target, the second, then the first
            // again, which is refused.
            Assert.Equal(new[] { true, true, false }, new[] { first, second, first }.Select(target => shot.Hit(WeaponKit.HitOn(target.GetComponent<Collider>()))));
            // Each target took 50, the arrow's damage, exactly once.
            Assert.Equal(50f, first.Taken);
            Assert.Equal(50f, second.Taken);

            // The held club spawns its own copy of the blast, carrying the 0.5 friendly
            // multiplier; the shared asset gets no damage state.
            var spawned = WeaponKit.Held<MeleeWeaponSpawn>(unit, club).objectToSpawn;
            Assert.NotSame(blast, spawned);
            Assert.Equal(0.5f, spawned.GetComponent<WeaponExplosionDamageState>().friendlyMultiplier);
            Assert.Null(blast.GetComponent<WeaponExplosionDamageState>());
            // The club hits a post; the blast it spawns there hurts the ally beside it by half, the enemy in full.
            Dummy Placed(string name, float x, Team? team = null)
            {
                var placed = Target(name);
                placed.transform.position = new Vector3(x, 0f, 10f);
                if (team != null) placed.gameObject.AddComponent<Unit>().Team = team.Value;
                return placed;
            }
            // Spawn put the unit on the red team, so the red dummy counts as an ally and the blue
            // one as an enemy; the post has no team.
            Dummy post = Placed("Post", 0f), ally = Placed("Ally", 1f, Team.Red), enemy = Placed("Enemy", -1f, Team.Blue);
            // Sending OnCollisionEnter by hand stands for the club striking the post.
            BattleTestKit.Send(WeaponKit.Held<CollisionWeapon>(unit, club), "OnCollisionEnter",
                BattleTestKit.Touch(post.GetComponent<Collider>(), post.transform.position, Vector3.up));
            EngineLoop.Run(1);
            // The one blast sitting at the post's position is the club's, and it is kept so the
            // kit destroys it.
            kit.Keep(Object.FindObjectsOfType<Explosion>().Single(found => found.transform.position == post.transform.position).gameObject);
            // The ally took half of the enemy's damage, 25 against 50.
            Assert.Equal(new[] { 25f, 50f }, new[] { ally.Taken, enemy.Taken });

            var ice = kit.Projectile("Ice arrow");
            // The ice arrow deals no impact damage of its own and adds an ice effect on hit.
            ice.GetComponent<ProjectileHit>().damage = 0f;
            ice.AddComponent<ProjectileHitAddEffect>().EffectPrefab = kit.Asset("Frost").AddComponent<Effect_IceArrow>();
            var iceBow = kit.Weapon<RangeWeapon>("Ice bow", ice);
            float Dealt(float saved)
            {
                // The file carries no payload, so only the saved damage multiplier decides the
                // shot's damage.
                var iceUnit = kit.Load(WeaponKit.File(kit.Unit(iceBow, null, saved), null));
                var fired = WeaponKit.Held<RangeWeapon>(kit.Spawn(iceUnit), iceBow).SpawnProjectile(Vector3.forward);
                return kit.Keep(fired).GetComponent<ProjectileHit>().damage;
            }
            // A unit saved at exactly 1 fires ice arrows dealing 0; one saved at 2 fires
            // ArrowBase, 50.
            Assert.Equal(0f, Dealt(1f));
            Assert.Equal(IceArrowDamage.ArrowBase, Dealt(2f));
        }

        // ----- Rules the weapon jobs rest on -----

        private static WeaponSettingValue V(string key, float number, string text = null) => new WeaponSettingValue { key = key, number = number, text = text };

        /// <summary>
        /// Every slot built here has the same ids and name, so tests vary only the values unless
        /// they change a field afterwards.
        /// </summary>
        private static WeaponSlotSettings Slot(params WeaponSettingValue[] values) => new WeaponSlotSettings
            { weaponMod = -1, weaponId = 5, projectileMod = -1, projectileId = 6, customName = "Axe", values = values.ToList() };

        // Job 9: Clone drops empty keys, nulls and non-finite numbers and keeps the last of a key;
        // SameValues compares ids, name and values as sets, with null text as "".
        [Fact]
        public void Rule_WeaponSlotSettingsCloneNormalisesAndSameValuesComparesAsSets()
        {
            // The raw list holds a null, an empty key, a NaN and two values for a, the second
            // being 2.
            var slot = Slot(V("a", 1), null, V("", 2), V("b", float.NaN), V("a", 2), V("t", 0, "x"));
            var clone = slot.Clone();
            // Only a=2 and t=0 with text x survive the clone.
            Assert.Equal(new[] { "a=2", "t=0x" }, clone.values.Select(value => value.key + "=" + value.number + value.text));
            Assert.Equal((-1, 5, -1, 6, "Axe"), (clone.weaponMod, clone.weaponId, clone.projectileMod, clone.projectileId, clone.customName));
            // Changing the clone's value leaves the original's a=2 alone, so the clone holds its
            // own value objects.
            clone.values[0].number = 9;
            Assert.Equal(2, slot.values[4].number);

            // The original, still unnormalised, equals a slot of the same values in another order.
            Assert.True(slot.SameValues(Slot(V("t", 0, "x"), V("a", 2))));
            // A null text and an empty text compare equal.
            Assert.True(Slot(V("k", 1)).SameValues(Slot(V("k", 1, ""))));
            Assert.False(slot.SameValues(null));
            // A changed number, changed text or missing value each makes the slots differ, as do a
            // cleared name and another projectile id below.
            Assert.False(slot.SameValues(Slot(V("a", 3), V("t", 0, "x"))));
            Assert.False(slot.SameValues(Slot(V("a", 2), V("t", 0, "y"))));
            Assert.False(slot.SameValues(Slot(V("a", 2))));
            var renamed = slot.Clone();
            renamed.customName = null;
            Assert.False(slot.SameValues(renamed));
            var otherShot = slot.Clone();
            otherShot.projectileId = 7;
            Assert.False(slot.SameValues(otherShot));
        }

        // Shared hub (weapons): the payload flattens both hands into parallel arrays and reads back
        // what is well formed.
        [Fact]
        public void Rule_SerializedUnitWeaponsFlattensBothHandsAndRestoresWhatIsWellFormed()
        {
            var right = Slot(V("w:k", 1, "s"), V("w:k", 2), V("w:j", 3, "t"));
            // Only the right hand is set; the left is absent.
            var model = SerializedUnitWeapons.From(new UnitWeaponSettings { right = right });
            // Each id array holds right then left; the absent left hand is written as 0.
            Assert.Equal(new[] { -1, 0, 5, 0, -1, 0, 6, 0 }, model.weaponMods.Concat(model.weaponIds).Concat(model.projectileMods).Concat(model.projectileIds));
            // The absent left name becomes an empty string.
            Assert.Equal(new[] { "Axe", "" }, model.names);
            Assert.Equal(new[] { 0, 0 }, model.hands);
            // The repeated key w:k collapses to its last value 2, whose null text is written as
            // empty, so two entries remain, both for hand 0.
            Assert.Equal(new[] { "w:k=2", "w:j=3t" }, model.keys.Select((key, index) => key + "=" + model.numbers[index] + model.texts[index]));

            var back = model.Restore();
            // The right hand restores equal; the left comes back as an empty slot with name "", id
            // 0 and no values.
            Assert.True(back.right.SameValues(right));
            Assert.Equal(("", 0, 0), (back.left.customName, back.left.weaponId, back.left.values.Count));

            // Hand 7 is out of range and the fourth key has no number, so both are dropped;
            // missing texts and names are tolerated.
            model.hands = new[] { 1, 7, 0 };
            model.keys = new[] { "w:k", "w:x", "w:j", "w:extra" };
            model.numbers = new[] { 2f, 4f, 3f };
            model.texts = null;
            model.names = null;
            back = model.Restore();
            // Entry 2 (hand 0) goes to the right and entry 0 (hand 1) to the left; the right's
            // name is null since no names were written.
            Assert.Equal(new[] { "w:j=3" }, back.right.values.Select(value => value.key + "=" + value.number + value.text));
            Assert.Equal(new[] { "w:k=2" }, back.left.values.Select(value => value.key + "=" + value.number + value.text));
            Assert.Null(back.right.customName);

            // A weapon id array of one element leaves the right hand unrestored.
            model.weaponIds = new[] { 5 };
            Assert.Null(model.Restore().right);
            // With the ids whole again but no numbers, the left hand is not restored.
            model.weaponIds = new[] { 5, 0 };
            model.numbers = null;
            Assert.Null(model.Restore().left);
        }

        // Job 9: size multipliers apply per axis within 0.01-1000, the last value of a key winning.
        [Fact]
        public void Rule_WeaponScaleMultipliesEachAxisWithinItsRange()
        {
            // From (0.4, 2, 3): x times 2.5 gives 1; y's 0.001 is below the range and ignored; z
            // uses the last value 2, giving 6.
            var settings = Slot(V("p:scale.x", 2.5f), V("p:scale.y", 0.001f), V("p:scale.z", 5f), V("p:scale.z", 2f));
            Assert.Equal(new Vector3(1f, 2f, 6f), WeaponScaleRules.Apply(new Vector3(0.4f, 2f, 3f), settings, "p:scale"));
            // Both ends, 0.01 and 1000, are allowed; 1000.5 is above and leaves z at 3.
            settings = Slot(V("w:scale.x", 0.01f), V("w:scale.y", 1000f), V("w:scale.z", 1000.5f));
            Assert.Equal(new Vector3(0.01f, 1000f, 3f), WeaponScaleRules.Apply(new Vector3(1f, 1f, 3f), settings, "w:scale"));
            // Null settings return the base size unchanged.
            Assert.Equal(new Vector3(0.4f, 2f, 3f), WeaponScaleRules.Apply(new Vector3(0.4f, 2f, 3f), null, "p:scale"));
        }

        // Job 9: the spec table gives keyed, labelled, bounded rows for a weapon and its shot, with the
        // rows the older copy added, numbered duplicate labels, and live read/write.
        [Fact]
        public void Rule_WeaponCatalogBuildsKeyedBoundedRowsFromTheSpecTable()
        {
            using var kit = new WeaponKit();
            var arrow = kit.Projectile();
            arrow.AddComponent<MoveTransform>();
            arrow.AddComponent<Rigidbody>();
            var bow = kit.Weapon<RangeWeapon>("Bow", arrow);
            bow.AddComponent<BlockMove>();
            // With no separate shot given, the projectile rows ('p:') come from the bow's own
            // arrow; rows are keyed for lookup.
            var rows = UnitWeaponCatalog.Build(bow, null, true).ToDictionary(row => row.Key);

            var range = rows["w:@RangeWeapon#0/maxRange"];
            Assert.Equal(("Attack distance", WeaponCategory.Combat, 0f, float.MaxValue, WeaponValueKind.Number), (range.Label, range.Category, range.Min, range.Max, range.Kind));
            // Write changes the live component field and Read reports it back.
            range.Write(7f);
            Assert.Equal((7f, 7f), (bow.GetComponent<RangeWeapon>().maxRange, range.Read()));
            var targets = rows["w:@RangeWeapon#0/m_weaponTargetType"];
            // The target type is a two-choice row stepping by 1 from 0 to 1.
            Assert.Equal((WeaponValueKind.Choice, 0f, 1f, 1f, "Enemies and allies"), (targets.Kind, targets.Min, targets.Max, targets.Step, targets.Choices[1]));
            var count = rows["w:@RangeWeapon#0/numberOfObjects"];
            // The number of projectiles is an integer row from 1 to 256.
            Assert.Equal((true, 1f, 256f, 1f), (count.Integer, count.Min, count.Max, count.Step));
            // A vector member is split into one row per axis; writing y leaves x and z at 0.
            rows["w:@RangeWeapon#0/positionOffset.y"].Write(2f);
            Assert.Equal(new Vector3(0f, 2f, 0f), bow.GetComponent<RangeWeapon>().positionOffset);
            Assert.Equal("Automatic attack", rows["w:@RangeWeapon#0/auto"].Label);
            Assert.Equal("Melee block cooldown", rows["w:@Landfall.TABS.BlockMove#0/timeBetweenMeleeBlocks"].Label);
            Assert.Equal("Block friendly shots", rows["w:@Landfall.TABS.BlockMove#0/blockFriendlyProjectiles"].Label);
            // Labels that would collide are numbered, here for the two shot-direction members and
            // the drag members of MoveTransform and Rigidbody.
            Assert.Equal(("Shot direction 1", "Shot direction 2"), (rows["w:@RangeWeapon#0/spawnRotation"].Label, rows["w:@RangeWeapon#0/shotDirection"].Label));
            Assert.Equal(("Projectile drag 1", "Projectile drag 2", WeaponCategory.Projectiles),
                (rows["p:@MoveTransform#0/drag"].Label, rows["p:@UnityEngine.Rigidbody#0/drag"].Label, rows["p:@UnityEngine.Rigidbody#0/drag"].Category));
            Assert.Equal("Projectile damage", rows["p:@ProjectileHit#0/damage"].Label);
            // Rotation rows run from -360 to 360.
            Assert.Equal((-360f, 360f), (rows["w:rotation.y"].Min, rows["w:rotation.y"].Max));
            Assert.Contains("p:scale.z", rows.Keys);
            Assert.Contains("p:lifetime", rows.Keys);

            var club = kit.Weapon<MeleeWeapon>("Club");
            // A melee weapon gets no projectile rows even when a shot is passed in.
            Assert.DoesNotContain(UnitWeaponCatalog.Build(club, arrow, true), row => row.Key.StartsWith("p"));
        }

        // Job 9: which RangeWeapon rows a shot makes meaningful; a row hidden for the chosen shot is
        // kept when the weapon's own shot needs it.
        [Theory]
        [InlineData("spread", "", false)]
        [InlineData("spread", "rigid", true)]
        [InlineData("projectileSpeedSpread", "rigid", false)]
        [InlineData("projectileSpeedSpread", "move", true)]
        [InlineData("extraCDInMelee", "move", false)]
        [InlineData("extraCDInMelee", "steer", true)]
        [InlineData("force", "move", false)]
        [InlineData("force", "rigid", true)]
        [InlineData("parentToMe", "move", false)]
        [InlineData("charge", "hit", true)]
        [InlineData("charge", "steer", false)]
        [InlineData("clampRange", "target", true)]
        [InlineData("clampRange", "hit", false)]
        [InlineData("fallTime", "move", false)]
        [InlineData("torsoRecoil", "move", false)]
        [InlineData("shootRecoil", "move", false)]
        [InlineData("maxRange", "", true)]
        public void Rule_WeaponApplicabilityFollowsTheShot(string member, string shot, bool shown)
        {
            using var kit = new WeaponKit();
            var chosen = kit.Asset("Shot");
            // Each case gives the chosen shot at most one component, and none for an empty string.
            if (shot == "move") chosen.AddComponent<MoveTransform>();
            if (shot == "rigid") chosen.AddComponent<Rigidbody>();
            if (shot == "steer") chosen.AddComponent<Compensation>();
            if (shot == "hit") chosen.AddComponent<ProjectileHit>();
            if (shot == "target") chosen.AddComponent<TargetableEffect>();
            // The gun starts with no shot of its own, so only the chosen shot decides the first
            // check.
            var weapon = kit.Weapon<RangeWeapon>("Gun").GetComponent<RangeWeapon>();
            var row = new WeaponParameter { Owner = weapon, Member = member };
            // For example, spread applies only with a Rigidbody shot and projectileSpeedSpread
            // only with a MoveTransform shot.
            Assert.Equal(shown, WeaponApplicability.Applies(row, new WeaponApplicability.Shot(chosen)));

            // The gun's own shot now has MoveTransform and Rigidbody.
            weapon.ObjectToSpawn = kit.Asset("Own");
            weapon.ObjectToSpawn.AddComponent<MoveTransform>();
            weapon.ObjectToSpawn.AddComponent<Rigidbody>();
            var rows = new System.Collections.Generic.List<WeaponParameter> { row };
            WeaponApplicability.Filter(rows, chosen);
            // Filter keeps a row shown for the chosen shot, and also keeps spread,
            // projectileSpeedSpread, force and charge for the gun's own shot, even where the
            // chosen shot hides them.
            Assert.Equal(shown || new[] { "spread", "projectileSpeedSpread", "force", "charge" }.Contains(member), rows.Count == 1);
        }

        // Job 11: a vertex-coloured submesh splits into one surface per colour: a triangle takes the
        // colour two corners share (else the lowest key), the lowest colour keeps the slot and the
        // others follow all submeshes; ineligible, empty or over-16-colour submeshes stay whole.
        [Fact]
        public void Rule_WeaponColorMeshSplitsEachEligibleSubmeshByVertexColour()
        {
            Color r = Color.red, g = Color.green, b = Color.blue;
            var colors = new[] { r, r, r, g, g, r, r, g, b };
            // Submesh 0 is eligible and holds three triangles plus a tenth index that makes no
            // full triangle; submesh 1 is ineligible and submesh 2 is empty.
            var plan = WeaponColorMesh.Build(colors, new[] { new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 0 }, new[] { 0, 1, 2 }, new int[0] }, new[] { true, false, true });
            // Triangle 0,1,2 is all red, 3,4,5 has two green corners and 6,7,8 shares no colour,
            // so it takes the lowest key, blue, which keeps slot 0; green and red become surfaces
            // 3 and 4, after the three submeshes.
            Assert.Equal(new[] { "0:0:RGBA(0.000, 0.000, 1.000, 1.000)", "1:1:", "2:2:", "0:3:RGBA(0.000, 1.000, 0.000, 1.000)", "0:4:RGBA(1.000, 0.000, 0.000, 1.000)" },
                plan.Surfaces.Select(surface => surface.Material + ":" + surface.Index + ":" + surface.Color));
            // The tenth index appears in no list; the ineligible and empty submeshes keep their
            // own triangles.
            Assert.Equal(new[] { "6,7,8", "0,1,2", "", "3,4,5", "0,1,2" }, plan.Triangles.Select(indices => string.Join(",", indices)));

            // index/3 gives each triangle's three vertices one shared red value, 0 to 16, so its
            // 17 colours exceed 16.
            var many = Enumerable.Range(0, 51).Select(index => new Color(index / 3 / 255f, 0f, 0f)).ToArray();
            plan = WeaponColorMesh.Build(many, new[] { Enumerable.Range(0, 51).ToArray() }, new[] { true });
            Assert.Equal(17, plan.Triangles[0].Length / 3);
            // Being over the limit, the submesh stays whole as one surface holding all 17
            // triangles.
            Assert.Single(plan.Surfaces);
            Assert.Equal(16744448, WeaponColorMesh.Key(new Color(1f, 0.5f, 0f, 0.2f)));
        }

        // Job 12: a projectile damages a target once; harmless hits do not use it up; a blast's
        // flat part waits for its percentage part on the same target.
        [Fact]
        public void Rule_ProjectileDamageLedgerCountsEachTargetOnce()
        {
            var ledger = new ProjectileDamageLedger();
            Assert.True(ledger.TryDamage(1, 50f));
            Assert.False(ledger.TryDamage(1, 50f));
            // Zero, NaN and negative damage pass without marking target 2, so a harmless hit does
            // not use up a target.
            Assert.True(ledger.TryDamage(2, 0f));
            Assert.True(ledger.TryDamage(2, float.NaN));
            Assert.True(ledger.TryDamage(2, -5f));
            Assert.False(ledger.Contains(2));
            // Begin clears the record, so target 1 can be damaged again.
            ledger.Begin();
            Assert.True(ledger.TryDamage(1, 50f));

            // Blast 10's flat 20 on target 3 is held back; its percentage part 5 then returns true
            // with both, 25.
            Assert.False(ledger.TryBlastDamage(10, 3, 20f, false, true, out _));
            Assert.True(ledger.TryBlastDamage(10, 3, 5f, true, true, out float combined));
            Assert.Equal(25f, combined);
            Assert.False(ledger.TryBlastDamage(11, 3, 7f, false, false, out _));
            // Blast 12 holds 20 for target 4; target 5's percentage part comes alone as 5, and
            // target 4's then comes as 6, without the held 20.
            Assert.False(ledger.TryBlastDamage(12, 4, 20f, false, true, out _));
            Assert.True(ledger.TryBlastDamage(12, 5, 5f, true, true, out combined));
            Assert.Equal(5f, combined);
            Assert.True(ledger.TryBlastDamage(12, 4, 6f, true, true, out combined));
            Assert.Equal(6f, combined);
        }

        // Job 12: an ice-arrow unit's exact 1 means no damage on load and is saved as 1.0001, which
        // survives loading; only ice arrows of a no-damage unit deal nothing.
        [Fact]
        public void Rule_IceArrowDamageConstants()
        {
            Assert.Equal((50f, 0.0001f, 1.0001f), (IceArrowDamage.ArrowBase, IceArrowDamage.NoDamage, IceArrowDamage.ChosenOne));
            // An exact 1 on an ice unit loads as NoDamage; 1 on another unit or 0.5 on an ice unit
            // is unchanged; an ice unit's 1 is saved as ChosenOne and loads back unchanged.
            Assert.Equal(new[] { 0.0001f, 1f, 0.5f, 1.0001f }, new[] { IceArrowDamage.LoadedMultiplier(1f, true), IceArrowDamage.LoadedMultiplier(1f, false),
                IceArrowDamage.LoadedMultiplier(0.5f, true), IceArrowDamage.LoadedMultiplier(IceArrowDamage.SavedMultiplier(1f, true), true) });
            // Only an ice unit at exactly 1 is altered on save; 2 is saved as 2.
            Assert.Equal(new[] { 1f, 2f }, new[] { IceArrowDamage.SavedMultiplier(1f, false), IceArrowDamage.SavedMultiplier(2f, true) });
            // Ice shots at the NoDamage or 0 multiplier deal 0; at 0.5 the base 30 stands; a
            // non-ice shot keeps 30 even at 0.
            Assert.Equal(new[] { 0f, 0f, 30f, 30f }, new[] { IceArrowDamage.ShotDamage(30f, true, 0.0001f), IceArrowDamage.ShotDamage(30f, true, 0f),
                IceArrowDamage.ShotDamage(30f, true, 0.5f), IceArrowDamage.ShotDamage(30f, false, 0f) });
        }

        // Job 10: sound paths are "category/sound"; the picker's own groups get raw headers; a sound
        // is listed under the faction of a weapon using it, its category's faction or the shared group.
        [Fact]
        public void Rule_WeaponSoundNames()
        {
            // A valid path has a non-empty category and a non-blank sound after the first slash; a
            // second slash is allowed.
            Assert.Equal(new[] { true, true, false, false, false, false },
                new[] { "A/B", "A/B/C", "A", "/B", "A/ ", null }.Select(WeaponSoundNames.ValidPath));
            // Display shows the part after the slash, a placeholder for no sound, and a text
            // without a slash as it is.
            Assert.Equal(new[] { "No sound", "No sound", "B", "bad" }, new[] { "", null, "A/B", "bad" }.Select(WeaponSoundNames.Display));
            // Only the picker's own ids map to header text; a faction id gives null.
            Assert.Equal(new[] { "SOUND OPTIONS", "SHARED SOUNDS", null },
                new[] { "BETTERTRACING_SOUND_OPTIONS", "BETTERTRACING_SHARED_SOUNDS", "FACTION_VIKING" }.Select(WeaponSoundNames.Header));
            Assert.Equal("FACTION_VIKING", WeaponSoundNames.Faction("Viking", null));
            // The category name is upper-cased with spaces and punctuation dropped before the
            // FACTION_ prefix.
            Assert.Equal("FACTION_FANTASYGOOD", WeaponSoundNames.Faction("Fantasy good-", new string[0]));
            // Misc, and a null category with no non-empty weapon faction, fall back to the shared
            // group.
            Assert.Equal("BETTERTRACING_SHARED_SOUNDS", WeaponSoundNames.Faction("Misc", null));
            Assert.Equal("BETTERTRACING_SHARED_SOUNDS", WeaponSoundNames.Faction(null, new string[] { null, "" }));
            // A weapon faction matching the category's wins; otherwise the first non-empty weapon
            // faction is used.
            Assert.Equal("FACTION_VIKING", WeaponSoundNames.Faction("Viking", new[] { "FACTION_ASIA", "FACTION_VIKING" }));
            Assert.Equal("FACTION_ASIA", WeaponSoundNames.Faction("Misc", new[] { null, "", "FACTION_ASIA", "FACTION_PIRATE" }));
        }

        // Job 11: only opaque, non-particle, non-additive materials with a colour are tinted; a
        // negative palette or the authored palette and team flag is no change.
        [Fact]
        public void Rule_WeaponColorRules()
        {
            // Tinting needs a shader name, a colour and a render queue below 2500; particle and
            // additive shaders are excluded.
            Assert.Equal(new[] { true, false, false, false, true, false, false },
                new[] { ("Standard", 2000, true), ("Standard", 2000, false), (null, 2000, true), ("Standard", 2500, true), ("Standard", 2499, true),
                    ("Legacy/PARTICLES/Alpha", 2000, true), ("Mobile/Additive", 2000, true) }
                .Select(material => WeaponColorRules.CanTint(material.Item1, material.Item2, material.Item3)));
            // A negative pick, or a pick equal to the authored palette and flag, is no change; a
            // different palette or flag, or any pick when the authored palette is -1, is a change.
            Assert.Equal(new[] { false, false, true, true, true },
                new[] { (-1, true, 0, false), (2, false, 2, false), (3, false, 2, false), (2, true, 2, false), (0, false, -1, false) }
                .Select(pick => WeaponColorRules.Changed(pick.Item1, pick.Item2, pick.Item3, pick.Item4)));
        }

        // Job 12: "Ignore allies" gives a multiplier of 0, else a finite non-negative "Friendly damage
        // multiplier" (last one wins); only friendly damage is scaled.
        [Fact]
        public void Rule_WeaponFriendlyDamage()
        {
            float? Multiplier(params WeaponSettingValue[] values) =>
                WeaponFriendlyDamageRules.TryMultiplier(Slot(values), "w:c", out float multiplier) ? multiplier : (float?)null;
            // Ignore allies set to 1 wins over any teamDamage value.
            Assert.Equal(0f, Multiplier(V("w:c/ignoreTeamMates", 1), V("w:c/teamDamage", 0.5f)));
            // With it at 0 the last teamDamage, 0.25, is used.
            Assert.Equal(0.25f, Multiplier(V("w:c/ignoreTeamMates", 0), V("w:c/teamDamage", 0.5f), V("w:c/teamDamage", 0.25f)));
            // Negative or infinite values, and keys under another prefix, give no multiplier.
            Assert.Null(Multiplier(V("w:c/teamDamage", -1f)));
            Assert.Null(Multiplier(V("w:c/teamDamage", float.PositiveInfinity)));
            Assert.Null(Multiplier(V("w:other/teamDamage", 0.5f)));
            // A null slot gives false with the neutral multiplier 1.
            Assert.False(WeaponFriendlyDamageRules.TryMultiplier(null, "w:c", out float none));
            Assert.Equal(1f, none);
            // Only friendly damage is scaled: 10 becomes 5 for an ally and stays 10 otherwise.
            Assert.Equal((5f, 10f), (WeaponFriendlyDamageRules.Scale(10f, true, 0.5f), WeaponFriendlyDamageRules.Scale(10f, false, 0.5f)));
        }

        // Job 9: a magazine above 1 on a one-shot weapon fires 0.1 s apart and the old cooldown
        // becomes the reload; going back to 1 restores them; other weapons are left alone.
        [Fact]
        public void Rule_WeaponMagazineMovesTheCooldownToTheReload()
        {
            const string Magazine = "w:@RangeWeapon#0/magSize", Cooldown = "w:@RangeWeapon#0/internalCooldown", Reload = "w:@RangeWeapon#0/reloadTime";
            var defaults = new System.Collections.Generic.Dictionary<string, WeaponSettingValue>
                { [Magazine] = V(Magazine, 1), [Cooldown] = V(Cooldown, 2), [Reload] = V(Reload, 0.5f) };
            var draft = Slot();
            // Magazine 5 on a weapon whose default magazine is 1: the reload takes the old
            // cooldown 2, the cooldown becomes 0.1, and the changed keys are returned.
            Assert.Equal(new[] { Reload, Cooldown }, WeaponMagazineRules.Apply(draft, defaults, Magazine, 5));
            Assert.Equal(new[] { Reload + "=2", Cooldown + "=0.1" }, draft.values.Select(value => value.key + "=" + value.number));
            // A further size above 1 changes nothing, since the move is already done.
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Magazine, 8));
            // Back to 1, both values are removed, so the defaults apply again.
            Assert.Equal(new[] { Cooldown, Reload }, WeaponMagazineRules.Apply(draft, defaults, Magazine, 1));
            Assert.Empty(draft.values);
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Magazine, 1));
            // A reload already set in the draft is kept; only the cooldown is moved.
            draft.values.Add(V(Reload, 2));
            Assert.Equal(new[] { Cooldown }, WeaponMagazineRules.Apply(draft, defaults, Magazine, 5));
            draft.values.Clear();

            // A key other than the magazine is ignored.
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Cooldown, 5));
            // The cases below leave the draft empty: size 1 with a 0.05 cooldown, a weapon whose
            // default magazine is 3, and a weapon with no reload default.
            defaults[Cooldown] = V(Cooldown, 0.05f);
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Magazine, 1));
            defaults[Cooldown] = V(Cooldown, 2);
            defaults[Magazine] = V(Magazine, 3);
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Magazine, 5));
            defaults[Magazine] = V(Magazine, 1);
            defaults.Remove(Reload);
            Assert.Empty(WeaponMagazineRules.Apply(draft, defaults, Magazine, 5));
            Assert.Empty(draft.values);
            // Only a full key whose member is exactly magSize counts as the magazine row.
            Assert.Equal(new[] { true, false, false, false }, new[] { Magazine, "w:@RangeWeapon#0/magSizeX", "magSize", null }.Select(WeaponMagazineRules.IsMagazine));
            // Prefix keeps everything up to the member name.
            Assert.Equal("w:a/b/", WeaponMagazineRules.Prefix("w:a/b/magSize"));
        }

        // Job 9: a volley multiplies the attack's projectiles and each batch (0 stays "all at once");
        // a stepped attack fires one volley per step.
        [Fact]
        public void Rule_WeaponVolleyScalesProjectilesAndBatches()
        {
            (int, int) Scale(int count, int objects, int batch)
            {
                WeaponVolleyRules.Scale(count, ref objects, ref batch);
                return (objects, batch);
            }
            // Three volleys of 2 give 6; a batch of 0 stays 0 and a batch of 4 becomes 12.
            Assert.Equal((6, 0), Scale(3, 2, 0));
            Assert.Equal((6, 12), Scale(3, 2, 4));
            // Counts of 1 or 0 change nothing.
            Assert.Equal((2, 4), Scale(1, 2, 4));
            Assert.Equal((2, 4), Scale(0, 2, 4));
            // The product is clamped at int.MaxValue instead of wrapping.
            Assert.Equal((int.MaxValue, int.MaxValue), Scale(int.MaxValue, 2, 2));
            // At least one volley fires per step; zero and negative values give 1.
            Assert.Equal(new[] { 1, 1, 4 }, new[] { 0, -3, 4 }.Select(WeaponVolleyRules.SteppedPerFrame));
        }

        // Job 9: an all-at-once attack of several projectiles is stepped once one of its timing rows
        // is set.
        [Fact]
        public void Rule_WeaponBurstStepsAllAtOnceAttacksWithATimingRow()
        {
            // Only the given key counts as set, with three projectiles fired all at once (0 per
            // frame) by default.
            bool Steps(string key, int perFrame = 0, int objects = 3) =>
                WeaponBurstRules.NeedsStepping(candidate => candidate == key, "w:g/", perFrame, objects);
            // Each of the four timing members under the weapon's prefix calls for stepping;
            // another member, another prefix, a weapon already stepping 2 per frame or a single
            // projectile does not.
            Assert.All(new[] { "delayPerSpawn", "useRandomDelay", "minRandom", "maxRandom" }, member => Assert.True(Steps("w:g/" + member)));
            Assert.False(Steps("w:g/spread"));
            Assert.False(Steps("w:h/delayPerSpawn"));
            Assert.False(Steps("w:g/delayPerSpawn", perFrame: 2));
            Assert.False(Steps("w:g/delayPerSpawn", objects: 1));
        }

        // Job 9: the Shot direction choices and the direction each gives (null keeps the aim).
        [Fact]
        public void Rule_WeaponShotDirection()
        {
            Assert.Equal(new[] { "Weapon default", "Straight up", "Level toward target", "Unit facing" }, WeaponShotDirectionRules.Names);
            Vector3 target = new Vector3(3f, 5f, 4f), facing = new Vector3(0f, 0f, 2f);
            // Choice 0 gives null so the weapon keeps its own aim.
            Assert.Null(WeaponShotDirectionRules.Direction(0, target, facing));
            Assert.Equal(Vector3.up, WeaponShotDirectionRules.Direction(1, target, facing));
            // Level toward target drops y from (3, 5, 4) and normalises (3, 0, 4), of length 5, to
            // (0.6, 0, 0.8).
            Assert.Equal(new Vector3(0.6f, 0f, 0.8f), WeaponShotDirectionRules.Direction(2, target, facing));
            // A target straight up has no level part, so null.
            Assert.Null(WeaponShotDirectionRules.Direction(2, Vector3.up, facing));
            // Unit facing normalises (0, 0, 2) to forward; a zero facing gives null.
            Assert.Equal(Vector3.forward, WeaponShotDirectionRules.Direction(3, target, facing));
            Assert.Null(WeaponShotDirectionRules.Direction(3, target, Vector3.zero));
            // Choices past the list give null.
            Assert.Null(WeaponShotDirectionRules.Direction(4, target, facing));
        }

        /// <summary>
        /// Starts from the unit page each time so it works whatever page the editor shows, walks
        /// WEAPONS, the hand's slot and the WEAPON tab, and asserts the panel is visible with its
        /// heading before returning it.
        /// </summary>
        private static RectTransform Open(UnitEditorManager manager, bool right)
        {
            // The hand's slot on the WEAPONS tab opens the item page; its WEAPON tab holds the mod's panel.
            manager.UIManager.EquipedClothing.BackToUnitPage();
            CreatorKit.Click(manager.UIManager.UnitPage, "WEAPONS");
            CreatorKit.Click(manager.UIManager.UnitPage, right ? "MainSlot" : "OffhandSlot");
            CreatorKit.Click(manager.UIManager.EquipedClothing, "WEAPON");
            var panel = manager.UIManager.EquipedClothing.GetComponentsInChildren<RectTransform>(true)
                .Single(part => part.name == "BetterTracingWeaponStats");
            Assert.True(panel.gameObject.activeInHierarchy);
            Assert.Equal("WEAPON SETTINGS", panel.Find("WeaponHeading").GetComponent<TMP_Text>().text);
            return panel;
        }

        /// <summary>
        /// Reads the panel's status line, which shows either an input error or the hand and its
        /// count of custom settings.
        /// </summary>
        private static string Status(RectTransform panel) => panel.Find("Status").GetComponent<TMP_Text>().text;
    }
}
