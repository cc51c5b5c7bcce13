/*
 * Checks the plugin after start-up. The three implements must be carts in the hammer's build table
 * with their own models, roles, wheels and storage; the seed bag and the staff must be items with
 * recipes; and the patches and the plough's terrain operation must be registered. SettingsTests
 * changes config entries within TestWorld.Set scopes and reads the pieces and recipes back. It
 * also runs the example program twice in a temporary folder to check its config file and that an
 * edit is used at the next start. TextTests reads the private Lang text table by reflection and
 * checks every token in English and German.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using FarmingTools.Gameplay;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The plugin as it starts: its implements, items, patches, settings and texts.</summary>
    public class StartTests
    {
        /// <summary>
        /// Writes requirements as name:amount pairs joined by commas with no spaces, e.g.
        /// FineWood:12,Iron:8, so a config string compares equal once its spaces are stripped.
        /// </summary>
        internal static string Cost(Piece.Requirement[] resources)
        {
            return string.Join(",", resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }

        internal static Piece PieceOf(string prefab)
        {
            // Looks the piece up in the Hammer's build table, so a hit also proves the piece was
            // added there.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Single fails when the piece is missing or listed twice.
            return table.m_pieces.Single(g => g != null && g.name == prefab).GetComponent<Piece>();
        }

        internal static Recipe RecipeOf(string prefab)
        {
            // Exactly one recipe must make the item; null recipes and those with no item are
            // skipped.
            return ObjectDB.instance.m_recipes.Single(r => r != null && r.m_item != null && r.m_item.name == prefab);
        }

        [Fact]
        public void TheImplementsAreClonedCartsInTheHammerTable()
        {
            TestWorld.Title();
            // Each row holds the prefab, its Implement subtype, the configured cost, the station,
            // each wheel's side offset from the centre, and the storage grid, where a width of 0
            // means no storage.
            var cases = new (string Prefab, Type Role, string Recipe, string Station, float Track, int Width, int Height)[]
            {
                ("ft_plough", typeof(Plough), Cfg.PloughRecipe.Value, "forge", 0.86f, 0, 0),
                ("ft_seeddrill", typeof(SeedDrill), Cfg.DrillRecipe.Value, "blackforge", 1.36f, 4, 2),
                ("ft_reaper", typeof(Reaper), Cfg.ReaperRecipe.Value, "blackforge", 0.86f, 6, 3),
            };
            // Counts the plugin's own materials (names starting FT_) over all three models; there
            // must be at least one.
            int ownMaterials = 0;
            foreach (var c in cases)
            {
                Piece piece = PieceOf(c.Prefab);
                GameObject go = piece.gameObject;
                // The table entry is the same object as the one registered in ZNetScene.
                Assert.Same(go, ZNetScene.instance.GetPrefab(c.Prefab));
                // The config cost may hold spaces and Cost never does, so spaces are stripped
                // before comparing.
                Assert.Equal(c.Recipe.Replace(" ", ""), Cost(piece.m_resources));
                Assert.Equal(c.Station, piece.m_craftingStation.name);
                Assert.NotNull(piece.m_icon);

                Transform model = go.transform.Find(c.Prefab + "_model");
                Assert.NotNull(model);
                var meshes = model.GetComponentsInChildren<MeshFilter>(true);
                Assert.NotEmpty(meshes);
                Assert.All(meshes, m => Assert.True(m.sharedMesh.vertexCount > 0));
                // A flat-shaded face (one normal at its three corners) has that normal square to it.
                foreach (Mesh mesh in meshes.Select(f => f.sharedMesh))
                {
                    // Walks the triangles three indices at a time; a face whose three corners
                    // share one normal is treated as flat-shaded.
                    int[] tri = mesh.triangles;
                    Vector3[] v = mesh.vertices, nrm = mesh.normals;
                    for (int t = 0; t < tri.Length; t += 3)
                    {
                        // The cross product of two edges gives the face's direction.
                        Vector3 n = nrm[tri[t]], face = Vector3.Cross(v[tri[t + 1]] - v[tri[t]], v[tri[t + 2]] - v[tri[t]]);
                        // Skips smooth-shaded faces and degenerate ones whose squared cross length
                        // is under 1e-10, since these have no usable direction.
                        if (!n.Equals(nrm[tri[t + 1]]) || !n.Equals(nrm[tri[t + 2]]) || face.sqrMagnitude < 1e-10f) continue;
                        // The absolute dot product allows either winding; above 0.99 means within
                        // about 8° of square to the face.
                        Assert.True(Mathf.Abs(Vector3.Dot(n, face.normalized)) > 0.99f, $"{mesh.name}: face {t / 3} normal {n}");
                    }
                }
                var materials = model.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).ToList();
                Assert.DoesNotContain(null, materials);
                ownMaterials += materials.Count(m => m.name.StartsWith("FT_"));

                var role = go.GetComponent<Implement>();
                Assert.IsType(c.Role, role);
                // Each role keeps its frame in a different field; it must sit under the model, so
                // it moves with the model.
                var frame = role is Plough p ? p.m_shareFrame : role is SeedDrill d ? d.m_coulterFrame : ((Reaper)role).m_cutterFrame;
                Assert.True(frame != null && frame.IsChildOf(model));

                var vagon = go.GetComponent<Vagon>();
                Assert.Equal(2, vagon.m_wheels.Length);
                // Both wheels sit the track distance from the centre, one on each side, to three
                // decimals.
                Assert.All(vagon.m_wheels, w => Assert.Equal(c.Track, Mathf.Abs(w.transform.localPosition.x), 3));
                Assert.Equal("$" + c.Prefab, vagon.m_name);
                // Width 0 marks the plough, which has no container, so the storage checks are
                // skipped for it.
                if (c.Width == 0)
                {
                    Assert.Null(vagon.m_container);
                    continue;
                }
                Assert.Equal((c.Width, c.Height), (vagon.m_container.m_width, vagon.m_container.m_height));
                // The 6-wide grid is the reaper's crop box and the 4-wide one the drill's hopper.
                Assert.Equal(c.Width == 6 ? "$ft_cropbox" : "$ft_hopper", vagon.m_container.m_name);
            }
            Assert.True(ownMaterials > 0);
        }

        [Fact]
        public void TheSeedBagAndTheStaffAreItemsWithRecipes()
        {
            TestWorld.Title();
            var bag = ObjectDB.instance.GetItemPrefab("ft_seedbag");
            var shared = bag.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The seed bag is a utility item with no equip effect, a weight of 1, an icon, a model
            // and a HipPouch under attach_Hips.
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
            Assert.Null(shared.m_equipStatusEffect);
            Assert.Equal(1f, shared.m_weight);
            Assert.NotNull(shared.m_icons[0]);
            Assert.NotEmpty(bag.transform.Find("model").GetComponentsInChildren<MeshFilter>(true));
            Assert.NotNull(bag.transform.Find("attach_Hips").GetComponentInChildren<FarmingTools.Visual.HipPouch>(true));
            var recipe = RecipeOf("ft_seedbag");
            Assert.Equal(Cfg.BagRecipe.Value, Cost(recipe.m_resources));
            Assert.Equal(("piece_workbench", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));

            var staff = ObjectDB.instance.GetItemPrefab("ft_staffofplenty").GetComponent<ItemDrop>().m_itemData.m_shared;
            // Both eitr costs come from their settings.
            Assert.Equal(Cfg.StaffEitr.Value, staff.m_attack.m_attackEitr);
            Assert.Equal(Cfg.StaffSowEitr.Value, staff.m_secondaryAttack.m_attackEitr);
            foreach (var a in new[] { staff.m_attack, staff.m_secondaryAttack })
                Assert.True(a.m_attackType == Attack.AttackType.None && a.m_attackProjectile == null && a.m_attackStamina == 0f);
            // The two casts are separate Attack objects, so setting one cost cannot change the
            // other.
            Assert.NotSame(staff.m_attack, staff.m_secondaryAttack);
            recipe = RecipeOf("ft_staffofplenty");
            Assert.Equal(("piece_magetable", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        }

        [Fact]
        public void ThePatchesAreInPlaceAndAWorldStarts()
        {
            Assert.NotNull(TestWorld.Player);
            // Each listed method must carry a patch owned by the plugin's GUID; Game.Start is
            // found by name through AccessTools.
            foreach (var m in new MethodBase[]
                     {
                         AccessTools.Method(typeof(Vagon), nameof(Vagon.GetHoverText)), AccessTools.Method(typeof(Vagon), nameof(Vagon.Interact)),
                         AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters)), AccessTools.Method(typeof(Player), nameof(Player.PlacePiece)),
                         AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)), AccessTools.Method(typeof(Game), "Start"),
                     })
                Assert.Contains(FarmingToolsPlugin.PluginGuid, Harmony.GetPatchInfo(m).Owners);
            // Two postfixes in all on Game.Start.
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), "Start")).Postfixes.Count);
            // The share operation the plough paints with is registered with the game's terrain operations.
            Assert.Same(Plough.ShareOp, ObjectDB.instance.m_terrainOpsByHash[Plough.OpName.GetStableHashCode()]);
        }
    }

    /// <summary>
    /// Each setting changed within a TestWorld.Set scope must show at once on its piece or recipe
    /// and be undone when the scope ends.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void ImplementRecipesAndStationsFollowTheirSettings()
        {
            TestWorld.Title();
            Piece plough = StartTests.PieceOf("ft_plough");
            string cost = Cost(plough);
            var log = TestWorld.LogOf(() =>
            {
                // Entries naming an unknown item or lacking an amount are dropped, which leaves
                // Wood:3 and Flint:1.
                using (TestWorld.Set(Cfg.PloughRecipe, "Wood:3,NoSuchItem:2,Stone,Flint:1"))
                    Assert.Equal("Wood:3,Flint:1", Cost(plough));
                Assert.Equal(cost, Cost(plough));
                // A recipe with no valid entry leaves the cost as it was.
                using (TestWorld.Set(Cfg.PloughRecipe, "NoSuchItem:2"))
                    Assert.Equal(cost, Cost(plough));
                // An unknown station keeps the forge, while an empty name clears the station.
                using (TestWorld.Set(Cfg.PloughStation, "nosuchstation"))
                    Assert.Equal("forge", plough.m_craftingStation.name);
                using (TestWorld.Set(Cfg.PloughStation, ""))
                    Assert.Null(plough.m_craftingStation);
                using (TestWorld.Set(Cfg.ReaperStation, "piece_workbench"))
                    Assert.Equal("piece_workbench", StartTests.PieceOf("ft_reaper").m_craftingStation.name);
            });
            // The station is back to the forge once every scope has ended.
            Assert.Equal("forge", plough.m_craftingStation.name);
            // Each rejected entry leaves a line in the log.
            Assert.Contains(log, l => l.Contains("unknown item 'NoSuchItem'"));
            Assert.Contains(log, l => l.Contains("Ignoring invalid recipe entry 'Stone'"));
            Assert.Contains(log, l => l.Contains("unknown crafting station 'nosuchstation'"));
        }

        private static string Cost(Piece p) => StartTests.Cost(p.m_resources);

        [Fact]
        public void ItemRecipesLevelsAndCastsFollowTheirSettings()
        {
            TestWorld.Title();
            Recipe bag = StartTests.RecipeOf("ft_seedbag");
            // A station level of 50 is read as 10, the highest allowed.
            using (TestWorld.Set(Cfg.BagRecipe, "Wood:2"))
            using (TestWorld.Set(Cfg.BagStation, "forge"))
            using (TestWorld.Set(Cfg.BagStationLevel, 50))
            {
                Assert.Equal("Wood:2", StartTests.Cost(bag.m_resources));
                Assert.Equal(("forge", 10), (bag.m_craftingStation.name, bag.m_minStationLevel));
            }
            Assert.Equal(("piece_workbench", 3), (bag.m_craftingStation.name, bag.m_minStationLevel));
            // A station name of a single space counts as blank and clears the station.
            using (TestWorld.Set(Cfg.StaffStation, " "))
                Assert.Null(StartTests.RecipeOf("ft_staffofplenty").m_craftingStation);

            var staff = ObjectDB.instance.GetItemPrefab("ft_staffofplenty").GetComponent<ItemDrop>().m_itemData.m_shared;
            // A sow cost of 300 is read as 200; once the scope ends the primary cost returns to
            // its default of 40.
            using (TestWorld.Set(Cfg.StaffEitr, 55f))
            using (TestWorld.Set(Cfg.StaffSowEitr, 300f))
                Assert.Equal((55f, 200f), (staff.m_attack.m_attackEitr, staff.m_secondaryAttack.m_attackEitr));
            Assert.Equal(40f, staff.m_attack.m_attackEitr);
        }

        [Fact]
        public void TheConfigFileHoldsEverySettingAndAnEditIsUsedAtTheNextStart()
        {
            // A fresh folder under the temp path, so the first start finds no config.
            string dir = Path.Combine(Path.GetTempPath(), "ft-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The first start writes the default config and prints each piece with its English
                // name.
                Assert.Contains("piece ft_plough: Iron plough, cost FineWood x12, Iron x8, IronNails x10, station forge", Start(dir));
                string cfg = Path.Combine(dir, "BepInEx", "config", "zap.farmingtools.cfg");
                string[] lines = File.ReadAllLines(cfg);
                foreach (var section in new[] { "[1 - Implements]", "[2 - Seed bag]", "[3 - Staff of Plenty]" })
                    Assert.Contains(section, lines);
                // Twenty-one settings, each written with its default-value line.
                Assert.Equal(21, lines.Count(l => l.StartsWith("# Default value:")));
                int at = Array.IndexOf(lines, "PloughRecipe = FineWood:12,Iron:8,IronNails:10");
                // The nearest ## line above the PloughRecipe entry is its description.
                Assert.StartsWith("## Build cost of the iron plough", lines.Take(at).Last(l => l.StartsWith("##")));
                // Edits the file on disk: a new plough cost, and the forge for every station entry
                // set to piece_magetable.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("PloughRecipe = FineWood:12,Iron:8,IronNails:10", "PloughRecipe = Wood:7")
                    .Replace("Station = piece_magetable", "Station = forge"));
                // The second start, in German, uses the edits: names are translated while the cost
                // names stay item prefab names.
                string output = Start(dir, "-language", "German");
                Assert.Contains("piece ft_plough: Eisenpflug, cost Wood x7, station forge", output);
                // The staff is now made at the forge and keeps its level 3.
                Assert.Contains("recipe ft_staffofplenty: Stab der Fülle, cost Frostwood x10, Gold x6, NornThread x4, GemstoneGreen x1, station forge, level 3", output);
            }
            finally
            {
                // Deletes the folder and its contents even when an assertion failed.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>The README's start command, run from a working folder of its own.</summary>
        internal static string Start(string dir, params string[] args)
        {
            // Output can only be redirected with UseShellExecute off.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
            // Runs the example dll from the test's own output folder, passing any extra arguments
            // after it.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FarmingTools.Example.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            // Reads all output before WaitForExit, so a full pipe cannot stall the child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test.
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    public class TextTests
    {
        [Fact]
        public void EveryTextReadsInEnglishAndInGerman()
        {
            TestWorld.Title();
            // The private static Texts table, with each entry holding a token, its English text
            // and its German text.
            var texts = ((string Token, string English, string German)[])typeof(Lang)
                .GetField("Texts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var loc = Localization.instance;
            try
            {
                foreach (var language in new[] { "English", "German" })
                {
                    loc.SetLanguage(language);
                    foreach (var t in texts)
                    {
                        string read = Lang.T(t.Token);
                        // Lang.T must give the table's own text for the language as localized,
                        // with no $ token left unresolved.
                        Assert.Equal(loc.Localize(language == "German" ? t.German : t.English), read);
                        Assert.DoesNotContain("$", read);
                    }
                }
                // A token that takes an argument, filled here with the localized name of the
                // carrot seeds.
                Assert.Equal("Keine Karottensamen mehr im Erntekasten zum Nachsäen.",
                    Lang.T("ft_msg_noseed_for", loc.Localize("$item_carrotseeds")));
            }
            finally
            {
                // English is set back even on failure, so later tests read English names.
                loc.SetLanguage("English");
            }
            // After the switch back, the plugin's names read in English again.
            Assert.Equal("Iron plough", loc.Localize(StartTests.PieceOf("ft_plough").m_name));
            Assert.Equal("Seed bag", loc.Localize(ObjectDB.instance.GetItemPrefab("ft_seedbag").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        }
    }
}
