/*
 * Drives the Staff of Plenty through a live test world, with the primary cast harvesting and the
 * secondary cast sowing. Each test takes a fresh lane of ground and spawns pickables or ploughs a
 * strip there. It then wraps the player in a Staffed scope, which equips the staff, fills eitr and
 * sets farming to 0. On Dispose the scope puts the inventory, equipment, eitr and skills back.
 * Casts start through Player.StartAttack and the world is stepped by TestWorld.Run, so every
 * assertion reads the state a set number of seconds later. Settings are changed only through
 * TestWorld.Set inside using blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FarmingTools.Core;
using FarmingTools.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FarmingTools.Tests
{
    /// <summary>The Staff of Plenty in the player's hands: the gathering cast and the sowing cast.</summary>
    public class StaffTests
    {
        /// <summary>
        /// Counts the lanes handed out so far; it is static, so each call in this class gets a
        /// strip of its own 20 m along x.
        /// </summary>
        private static int _lane;

        /// <summary>A lane of its own, 20 m wide, in the world's strip for these tests, once the world is there; its middle, on the ground.</summary>
        private static Vector3 Lane()
        {
            // A lane is only handed out once the player exists, so spawns never land in a world
            // that is not there.
            Assert.NotNull(TestWorld.Player);
            // Lane 0 is centred at x = -190, lane 1 at -170, and so on; the post-increment returns
            // the current index and then advances it, always at z = -205 on ground height.
            return new Vector3(-190f + 20f * _lane++, WorldGenerator.GroundHeight, -205f);
        }

        /// <summary>
        /// Instantiates the named prefab at the spot with no rotation and returns its Pickable
        /// component.
        /// </summary>
        private static Pickable Spawn(string prefab, Vector3 at)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Pickable>();

        /// <summary>
        /// Counts as picked once the object is destroyed (Unity's null check) or can no longer be
        /// picked, so a removed crop and an emptied bush both pass.
        /// </summary>
        private static bool Picked(Pickable p) => p == null || !p.CanBePicked();

        /// <summary>
        /// Finds every Plant of the given prefab whose ground distance to the point is under r;
        /// height is ignored.
        /// </summary>
        private static List<Plant> Plants(Vector3 at, float r, string prefab) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Where(x => Utils.GetPrefabName(x.gameObject) == prefab && Utils.DistanceXZ(x.transform.position, at) < r).ToList();

        /// <summary>
        /// The player at this spot facing +z with the staff in hand, a full eitr bar and farming at 0; on Dispose the
        /// staff goes and the inventory, equipment, eitr and skills are as they were.
        /// </summary>
        private sealed class Staffed : IDisposable
        {
            public readonly Player P = TestWorld.Player;
            public readonly ItemDrop.ItemData Staff;
            /// <summary>
            /// Each item object with its stack and slot at the start, so Dispose can put the same
            /// objects back with the counts a cast may have used up.
            /// </summary>
            private readonly List<(ItemDrop.ItemData Item, int Stack, Vector2i Pos)> _kept;
            /// <summary>
            /// Right- and left-hand items as they were; either may be null.
            /// </summary>
            private readonly ItemDrop.ItemData[] _held;
            private readonly float _eitr;
            /// <summary>
            /// The skill objects are kept with their level and accumulator, because the tests
            /// change them in place.
            /// </summary>
            private readonly (Skills.Skill Skill, float Level, float Acc)[] _skills;

            public Staffed(Vector3 at)
            {
                Inventory inv = P.GetInventory();
                _kept = inv.GetAllItems().Select(i => (i, i.m_stack, i.m_gridPos)).ToList();
                _held = new[] { P.m_rightItem, P.m_leftItem };
                _eitr = P.GetEitr();
                _skills = new[] { Skills.SkillType.Farming, Skills.SkillType.ElementalMagic }
                    .Select(t => P.GetSkills().GetSkill(t)).Select(s => (s, s.m_level, s.m_accumulator)).ToArray();
                // Farming at 0 makes every cast start from the base radius; a test that wants more
                // raises the level itself.
                P.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 0f;
                P.TeleportTo(at, Quaternion.identity, false);
                // Steps the world 0.2 s after the teleport, so the player stands in the lane
                // before the staff goes on.
                TestWorld.Run(0.2f);
                // The staff goes in slot (7, 3), clear of the slots the tests fill themselves.
                Staff = Put("ft_staffofplenty", 1, 7, 3);
                Assert.True(P.EquipItem(Staff));
                TestWorld.Run(0.3f);
                // Adds far more than a cast costs, so the bar is full for the first cast.
                P.AddEitr(999f);
            }

            /// <summary>A stack of its own in this slot (row 0 is the hotbar), as the player drags one there.</summary>
            public ItemDrop.ItemData Put(string prefab, int n, int x, int y)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                // Clones the prefab's item data, so the new stack is an item of its own and not
                // the shared template.
                var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                (item.m_dropPrefab, item.m_stack, item.m_gridPos) = (go, n, new Vector2i(x, y));
                // Adds straight to the item list instead of through the inventory's own placement,
                // so the given slot is kept and the stack never merges with another.
                P.GetInventory().GetAllItems().Add(item);
                return item;
            }

            /// <summary>
            /// Counts by name token, such as $item_carrot, summed over all stacks.
            /// </summary>
            public int Count(string token) => P.GetInventory().CountItems(token);

            /// <summary>Starts the primary or secondary cast and lets it run to its end.</summary>
            public void Cast(bool secondary = false, float seconds = 2f)
            {
                // Fails the test at once if the cast does not start, rather than at a later
                // assertion.
                Assert.True(P.StartAttack(null, secondary));
                TestWorld.Run(seconds);
            }

            public void Dispose()
            {
                // Lets any running cast and any flying harvest finish first, so nothing lands in
                // the pack after it has been put back.
                TestWorld.Run(1.5f);
                P.UnequipItem(Staff);
                foreach (var i in _held.Where(i => i != null)) P.EquipItem(i);
                List<ItemDrop.ItemData> all = P.GetInventory().GetAllItems();
                // Clearing and re-adding the kept items drops whatever the test added or
                // harvested, and restores the stacks a cast used up.
                all.Clear();
                foreach (var (item, stack, pos) in _kept) { (item.m_stack, item.m_gridPos) = (stack, pos); all.Add(item); }
                // Adds the difference, which may be negative, to bring eitr back to its starting
                // value.
                P.AddEitr(_eitr - P.GetEitr());
                foreach (var (skill, level, acc) in _skills) (skill.m_level, skill.m_accumulator) = (level, acc);
            }
        }

        /// <summary>
        /// Checks that eitr is paid when the cast starts, that ripe carrots are picked at the
        /// trigger as FlyHome objects, and that they reach the pack later with nothing dropped on
        /// the ground.
        /// </summary>
        [Fact]
        public void APrimaryCastAmongRipeCropsFliesThemIntoThePackForItsEitr()
        {
            Vector3 at = Lane();
            // Six carrots 2 m ahead at x offsets -2.5 to 2.5, one metre apart.
            var carrots = Enumerable.Range(0, 6).Select(i => Spawn("Pickable_Carrot", at + new Vector3(i - 2.5f, 0f, 2f))).ToList();
            using var s = new Staffed(at);
            int before = s.Count("$item_carrot");
            float eitr = s.P.GetEitr();
            Assert.True(s.P.StartAttack(null, false));
            // The primary cost is already paid before the world has stepped at all.
            Assert.Equal(eitr - Cfg.StaffEitr.Value, s.P.GetEitr());
            TestWorld.Run(0.5f);
            // Cut at the trigger; the carrots are on their way, not yet in the pack.
            Assert.All(carrots, c => Assert.True(Picked(c)));
            // One FlyHome per carrot picked.
            Assert.Equal(6, Object.FindObjectsByType<FlyHome>(FindObjectsSortMode.None).Length);
            Assert.Equal(before, s.Count("$item_carrot"));
            TestWorld.Run(1.5f);
            Assert.Equal(before + 6, s.Count("$item_carrot"));
            Assert.Empty(Object.FindObjectsByType<FlyHome>(FindObjectsSortMode.None));
            // No ItemDrop lies within 8 m, so none of the harvest fell to the ground.
            Assert.DoesNotContain(ItemDrop.s_instances, d => d != null && Utils.DistanceXZ(d.transform.position, at) < 8f);
        }

        /// <summary>
        /// Lays the same nine finds at three spots and casts once at each under different settings,
        /// so each dictionary shows what one setting mix takes.
        /// </summary>
        [Fact]
        public void ItTakesCropsBushesAndWildFoodButNotStonesAndFollowsItsLists()
        {
            Vector3 at = Lane();
            string[] names = { "Pickable_Carrot", "Pickable_Mushroom", "Pickable_Dandelion", "RaspberryBush", "BlueberryBush",
                "CloudberryBush", "Pickable_Stone", "Pickable_Flint", "Pickable_RoyalJelly" };
            // The same finds at three spots 25 m apart, in a ring of 2.5 m about each.
            Dictionary<string, Pickable> Finds(float dz) => names.Select((n, i) => (n, i)).ToDictionary(x => x.n, x =>
                Spawn(x.n, at + new Vector3(0f, 0f, dz) + Quaternion.Euler(0f, 40f * x.i, 0f) * new Vector3(0f, 0f, 2.5f)));
            // Each find sits 2.5 m from its spot's centre, 40° round from the one before, so the
            // nine fill a full circle.
            var plain = Finds(-25f);
            var listed = Finds(0f);
            var tame = Finds(25f);
            string[] Taken(Dictionary<string, Pickable> f) => f.Where(x => Picked(x.Value)).Select(x => x.Key).OrderBy(n => n).ToArray();

            using var s = new Staffed(at + new Vector3(0f, 0f, -25f));
            // Stone count before any cast, the baseline for both stone checks.
            int stones = s.Count("$item_stone");
            s.Cast();
            // Under the default settings the crops, bushes and wild food go, while stone, flint
            // and royal jelly stay.
            Assert.Equal(new[] { "BlueberryBush", "CloudberryBush", "Pickable_Carrot", "Pickable_Dandelion", "Pickable_Mushroom", "RaspberryBush" },
                Taken(plain));
            // No stone arrived, so the stone was left standing.
            Assert.Equal(stones, s.Count("$item_stone"));

            // A name on both lists stays; the include list adds a stone; the exclude list beats even a crop of the scythe's.
            using (TestWorld.Set(Cfg.StaffInclude, " pickable_stone ; Pickable_Flint"))
            using (TestWorld.Set(Cfg.StaffExclude, "Pickable_Flint,RaspberryBush,Pickable_Mushroom"))
            {
                // Moves to the middle spot and refills eitr for the second cast.
                s.P.TeleportTo(at, Quaternion.identity, false);
                s.P.AddEitr(999f);
                s.Cast();
            }
            // The stone is matched by a lowercased, space-padded name split at ';', while the
            // exclude list splits at ','; royal jelly is taken here, and the excluded mushroom and
            // raspberry bush are not.
            Assert.Equal(new[] { "BlueberryBush", "CloudberryBush", "Pickable_Carrot", "Pickable_Dandelion", "Pickable_RoyalJelly", "Pickable_Stone" },
                Taken(listed));
            // Exactly one stone more: the stone the include list let in reached the pack.
            Assert.Equal(stones + 1, s.Count("$item_stone"));

            // Without wild food the bushes stay, but for one the include list names.
            using (TestWorld.Set(Cfg.StaffWild, false))
            using (TestWorld.Set(Cfg.StaffInclude, "BlueberryBush"))
            {
                // Third spot, 25 m ahead, with eitr refilled.
                s.P.TeleportTo(at + new Vector3(0f, 0f, 25f), Quaternion.identity, false);
                s.P.AddEitr(999f);
                s.Cast();
            }
            // Mushroom and dandelion are still taken with wild food off, while stone, flint and
            // royal jelly stay.
            Assert.Equal(new[] { "BlueberryBush", "Pickable_Carrot", "Pickable_Dandelion", "Pickable_Mushroom" }, Taken(tame));
        }

        /// <summary>
        /// With a 4 m base radius and a 6 m master radius, farming 0 reaches only the mushroom 3.7
        /// m away. Farming 100 adds the one at 4.3 m but not the one at 6.3 m. The carrot inside
        /// the ward is never taken.
        /// </summary>
        [Fact]
        public void ItReachesItsRadiusGrownWithFarmingButNotIntoAnothersWard()
        {
            Vector3 at = Lane();
            Pickable near = Spawn("Pickable_Mushroom", at + new Vector3(3.7f, 0f, 0f));
            Pickable mid = Spawn("Pickable_Mushroom", at + new Vector3(-4.3f, 0f, 0f));
            Pickable far = Spawn("Pickable_Mushroom", at + new Vector3(0f, 0f, 6.3f));
            Pickable warded = Spawn("Pickable_Carrot", at + new Vector3(0f, 0f, -2f));
            // Places a ward one metre behind the carrot; the test expects it to keep the carrot
            // from the staff.
            GameObject ward = TestWorld.Ward(warded.transform.position + new Vector3(0f, 0f, -1f), 1.5f);
            using var s = new Staffed(at);
            using (TestWorld.Set(Cfg.StaffRadius, 4f))
            using (TestWorld.Set(Cfg.StaffRadiusMaster, 6f))
            {
                s.Cast();
                // Read in order as near, mid, far and warded.
                Assert.Equal((true, false, false, false), (Picked(near), Picked(mid), Picked(far), Picked(warded)));
                // At farming 100 the master radius.
                s.P.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 100f;
                s.P.AddEitr(999f);
                s.Cast();
                Assert.Equal((true, false, false), (Picked(mid), Picked(far), Picked(warded)));
            }
            // Removes the ward and steps the world so it is gone before any later lane is used.
            Object.Destroy(ward);
            TestWorld.Run(0.1f);
        }

        [Fact]
        public void ASecondaryCastSowsTheCultivatedGroundAroundFromThePackWithRoomForEveryPlant()
        {
            Vector3 lane = Lane();
            // TestWorld.Plough returns the two ends of the strip it made; the player stands at the
            // midpoint.
            var (from, to) = TestWorld.Plough(lane + new Vector3(0f, 0f, -25f), 3f);
            Vector3 at = Vector3.Lerp(from, to, 0.5f);
            // A ripe carrot on the strip keeps its room as well.
            Pickable ripe = Spawn("Pickable_Carrot", at + new Vector3(0.3f, 0f, 1f));
            using var s = new Staffed(at);
            // A hundred carrot seeds in slot (2, 1), off the hotbar.
            s.Put("CarrotSeeds", 100, 2, 1);
            float eitr = s.P.GetEitr();
            using (TestWorld.Set(Cfg.StaffSowEitr, 12f))
                s.Cast(true);
            Assert.Equal(eitr - 12f, s.P.GetEitr());

            var sown = Plants(at, 8f, "sapling_carrot");
            // At least 50 shows the ground was sown widely; fewer than 100 shows the spacing left
            // seed in the pack.
            Assert.InRange(sown.Count, 50, 99);
            // Each sapling used exactly one seed.
            Assert.Equal(100 - sown.Count, s.Count("$item_carrotseeds"));
            CropSpacing room = Crops.BySeed("CarrotSeeds").Spacing;
            var spots = sown.Select(x => x.transform.position).Append(ripe.transform.position).ToList();
            // Smallest ground distance over every pair, each pair counted once by matching point i
            // only with those after it.
            float gap = spots.SelectMany((a, i) => spots.Skip(i + 1).Select(b => Utils.DistanceXZ(a, b))).Min();
            // The 0.01 allows for float error in the positions.
            Assert.True(gap >= CropRoom.MinDistance(room, room) - 0.01f, $"gap {gap}");
            // No sapling lies beyond the sow radius.
            Assert.All(sown, x => Assert.True(Utils.DistanceXZ(x.transform.position, at) <= Cfg.StaffSowRadius.Value + 0.01f));
            // Every sapling stands on soil that Crops.SoilGood accepts.
            Assert.All(sown, x => Assert.True(Crops.SoilGood(Heightmap.FindHeightmap(x.transform.position), x.transform.position)));
        }

        [Fact]
        public void ItSowsNonFoodSeedFirstThenFoodOffTheHotbarAndSaysWhenItCarriesNone()
        {
            Vector3 lane = Lane();
            var (from, to) = TestWorld.Plough(lane + new Vector3(0f, 0f, -25f), 4f);
            Vector3 Spot(float t) => Vector3.Lerp(from, to, t);
            // Starts 15% of the way along the strip.
            using var s = new Staffed(Spot(0.15f));
            // Carrots on the hotbar row (y = 0), more carrots in the pack (y = 1), and turnip
            // seeds on the hotbar.
            var hotbarFood = s.Put("Carrot", 4, 1, 0);
            var packFood = s.Put("Carrot", 3, 0, 1);
            s.Put("TurnipSeeds", 5, 6, 0);
            // A 2 m sow radius keeps each cast to its own part of the strip, the three spots being
            // 35% of its length apart.
            using (TestWorld.Set(Cfg.StaffSowRadius, 2f))
            {
                // The turnip seed on the hotbar before the carrots in the pack.
                s.Cast(true);
                // All five turnip seeds were sown and none are left.
                Assert.Equal((5, 0), (Plants(Spot(0.15f), 3f, "sapling_turnip").Count, s.Count("$item_turnipseeds")));
                // No carrots used: 4 on the hotbar plus 3 in the pack.
                Assert.Equal(7, s.Count("$item_carrot"));

                // Then the carrots in the pack, for seed; those on the hotbar are kept to eat.
                s.P.TeleportTo(Spot(0.5f), Quaternion.identity, false);
                s.P.AddEitr(999f);
                s.Cast(true);
                // The three carrots from the pack became seed-carrot saplings.
                Assert.Equal(3, Plants(Spot(0.5f), 3f, "sapling_seedcarrot").Count);
                // Read from the item objects themselves: the hotbar stack is whole and the pack
                // stack is used up.
                Assert.Equal((4, 0), (hotbarFood.m_stack, packFood.m_stack));

                s.P.TeleportTo(Spot(0.85f), Quaternion.identity, false);
                s.P.AddEitr(999f);
                // Only the hotbar carrots are left, and they are kept to eat, so this cast has no
                // seed.
                var log = TestWorld.LogOf(() => s.Cast(true));
                Assert.Contains(log, l => l.Contains("[Message] You carry no seed that grows here."));
                Assert.Empty(Plants(Spot(0.85f), 3f, "sapling_seedcarrot"));
                // The four hotbar carrots are still there.
                Assert.Equal(4, s.Count("$item_carrot"));
            }
        }
    }
}
