/*
 * Runs the reaper through the TestWorld harness as a player would. Each test grows pickables from
 * scene prefabs in its own lane and places a reaper a few metres south of them. It then hitches
 * the reaper and walks it north, and inspects the plants, the crop box, the player's pack and the
 * items left lying in the lane. The crop box is the vagon container's inventory, returned by
 * Place. Alternate use steps the header mode; the hover text, checked against the Head prefix,
 * reports that mode and, when sowing, the seed in the box. Captured log lines confirm the messages
 * for a full box, missing seed and a ward.
 */
using System.Collections.Generic;
using System.Linq;
using FarmingTools.Gameplay;
using UnityEngine;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The reaper as a player uses it: placed, stocked, switched and pulled over ripe crops.</summary>
    public class ReaperTests
    {
        /// <summary>
        /// The fixed English start of every hover text; each test appends the wording for the mode
        /// it expects.
        /// </summary>
        private const string Head = "Reaper\n[<color=yellow><b>E</b></color>] Hitch / unhitch\n[<color=yellow><b>Left Shift + E</b></color>] Header: ";
        private static int _lane;

        /// <summary>A lane of its own for each test, 16 m apart, in the strip z 220 … 300, in the entered world.</summary>
        private static float Lane()
        {
            // Reading the Player first makes sure the world has been entered before any lane is
            // handed out; the value itself is discarded.
            _ = TestWorld.Player;
            // -200 for the first lane, -184 for the second, and so on along x.
            return -200f + 16f * _lane++;
        }

        private static (Reaper Reaper, Vagon Vagon, Inventory Box) Place(float x, float z)
        {
            var (r, v) = TestWorld.Place<Reaper>("ft_reaper", new Vector3(x, 0f, z));
            return (r, v, v.m_container.GetInventory());
        }

        /// <summary>A grown plant or find from the scene's prefabs, standing on the ground, as the reaper scene places them.</summary>
        private static Pickable Grown(string prefab, float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            // The prefab is set at the terrain height for that spot, so it stands on the ground.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Pickable>();
        }

        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

        private static int Pack(string token) => TestWorld.Player.GetInventory().CountItems(token);

        /// <summary>Drops of this item lying in the lane.</summary>
        private static int Lying(float x, string token) => ItemDrop.s_instances.Count(d => d != null
            && d.m_itemData.m_shared.m_name == token && Mathf.Abs(d.transform.position.x - x) < 3f && d.transform.position.z > 220f);

        [Fact]
        public void PulledOverRipeCropsItCutsWhatTheScytheTakesIntoTheCropBox()
        {
            float x = Lane();
            var carrots = new List<Pickable>();
            // Fifteen carrots: five rows 1 m apart from z 226 to 230, each with three plants at
            // -1.1, 0 and +1.1 m across the lane.
            for (float z = 226f; z <= 230f; z += 1f)
                foreach (float dx in new[] { -1.1f, 0f, 1.1f })
                    carrots.Add(Grown("Pickable_Carrot", x + dx, z));
            // The mushroom, stone and bush among the carrots show what the header takes: the
            // mushroom is picked, while the stone and bush are left standing.
            Pickable mushroom = Grown("Pickable_Mushroom", x + 0.55f, 228.5f);
            Pickable stone = Grown("Pickable_Stone", x - 0.55f, 227.5f);
            Pickable bush = Grown("RaspberryBush", x + 0.6f, 231.5f);
            var (r, v, box) = Place(x, 222f);
            int carried = Pack("$item_carrot");
            TestWorld.Hitch(v);
            // Three seconds of walking, then half a second more before anything is checked.
            TestWorld.Walk(3f);
            TestWorld.Run(0.5f);

            // The work centre has passed z 232.5, beyond the bush at 231.5, so every plant has
            // been under it.
            Assert.True(r.WorkCenter.z > 232.5f);
            // Destroyed carrots compare equal to null through Unity's overloaded equality.
            Assert.All(carrots, c => Assert.True(c == null));
            Assert.Equal(carrots.Count, box.CountItems("$item_carrot"));
            // The mushroom may still exist but can no longer be picked, and exactly one is in the
            // box.
            Assert.False(mushroom != null && mushroom.CanBePicked());
            Assert.Equal(1, box.CountItems("$item_mushroomcommon"));
            Assert.True(stone != null && stone.CanBePicked());
            Assert.True(bush != null && bush.CanBePicked());
            Assert.Equal(0, box.CountItems("$item_stone") + box.CountItems("$item_raspberry"));
            // Nothing into the puller's pack, nothing left lying on the field.
            Assert.Equal(carried, Pack("$item_carrot"));
            Assert.Equal(0, Lying(x, "$item_carrot"));
        }

        [Fact]
        public void AlternateUseStepsReapSowAndOffAndOffCutsNothing()
        {
            float x = Lane();
            var carrots = new List<Pickable>();
            for (float z = 226f; z <= 229f; z += 1f)
                carrots.Add(Grown("Pickable_Carrot", x, z));
            var (r, v, box) = Place(x, 222f);
            Player p = TestWorld.Player;
            // A placed reaper starts at Reap. Each alternate use steps Reap, ReapAndSow, Off, and
            // the hover text ends in "reaping", "reaping and sowing again" plus a seed line, then
            // "lifted".
            Assert.Equal(ReapMode.Reap, r.Reaping);
            Assert.Equal(Head + "reaping", v.GetHoverText());
            v.Interact(p, false, true);
            Assert.Equal(ReapMode.ReapAndSow, r.Reaping);
            Assert.StartsWith(Head + "reaping and sowing again\n", v.GetHoverText());
            v.Interact(p, false, true);
            Assert.Equal(ReapMode.Off, r.Reaping);
            Assert.Equal(Head + "lifted", v.GetHoverText());

            TestWorld.Hitch(v);
            // Set to Off, it is walked past all four carrots; they stay pickable and the box stays
            // empty.
            TestWorld.Walk(3f);
            Assert.True(r.WorkCenter.z > 230f);
            Assert.All(carrots, c => Assert.True(c != null && c.CanBePicked()));
            Assert.Empty(box.GetAllItems());

            // Hitched, the puller steps it on round to reaping.
            v.Interact(p, false, true);
            // One step on from Off closes the cycle, whether the reaper is hitched or not.
            Assert.Equal(ReapMode.Reap, r.Reaping);
        }

        [Fact]
        public void AFullCropBoxSpillsOnTheFieldAndSaysSo()
        {
            float x = Lane();
            var carrots = new List<Pickable>();
            for (float z = 226f; z <= 228f; z += 1f)
                carrots.Add(Grown("Pickable_Carrot", x, z));
            var (r, v, box) = Place(x, 222f);
            // The box is stocked with stone before hitching so no carrot can fit.
            box.AddItem(Item("Stone"), 18 * 50);
            int carried = Pack("$item_carrot");
            TestWorld.Hitch(v);
            var log = TestWorld.LogOf(() => TestWorld.Walk(3f));

            Assert.Contains(log, l => l.Contains("[Message] The crop box is full."));
            // It keeps cutting; the yield stays on the ground, out of the box and out of the pack.
            Assert.All(carrots, c => Assert.True(c == null));
            Assert.Equal(0, box.CountItems("$item_carrot"));
            // The stone stays exactly as stocked: nothing was pushed out to make room.
            Assert.Equal(18 * 50, box.CountItems("$item_stone"));
            // Every cut carrot lies in the lane instead.
            Assert.Equal(carrots.Count, Lying(x, "$item_carrot"));
            Assert.Equal(carried, Pack("$item_carrot"));
        }

        [Fact]
        public void ReapAndSowPutsTheSameCropBackOnItsSpotOneSeedEachUntilTheSeedRunsOut()
        {
            float x = Lane();
            // Plough cultivates a 3 m strip from z 223 and returns its two ends; it must run over
            // 8 m to hold the six crops.
            var (from, to) = TestWorld.Plough(new Vector3(x, 0f, 223f), 3f);
            Assert.True(to.z - from.z > 8f);
            // Carrot, turnip, carrot, turnip, carrot, carrot along the strip, a metre apart.
            var crops = new List<(string Crop, Vector3 At)>();
            string[] order = { "carrot", "turnip", "carrot", "turnip", "carrot", "carrot" };
            for (int i = 0; i < order.Length; i++)
            {
                // Crops stand on the strip's centre line, 1 m apart, from 1.5 m into it.
                Pickable c = Grown(order[i] == "carrot" ? "Pickable_Carrot" : "Pickable_Turnip", from.x, from.z + 1.5f + i);
                crops.Add((order[i], c.transform.position));
            }
            // The reaper starts 1.5 m before the strip, 3 m south of the first crop.
            var (r, v, box) = Place(from.x, from.z - 1.5f);
            // Two carrot seeds and five turnip seeds: enough for both turnips, but only for the
            // first two carrots.
            box.AddItem(Item("CarrotSeeds"), 2);
            box.AddItem(Item("TurnipSeeds"), 5);
            // Alternate use before hitching switches Reap to ReapAndSow.
            v.Interact(TestWorld.Player, false, true);
            TestWorld.Hitch(v);
            // The two seconds run after the walk give the sown crops time to appear before the
            // plants are searched.
            var log = TestWorld.LogOf(() => { TestWorld.Walk(3f); TestWorld.Run(2f); });

            var plants = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(pl => Mathf.Abs(pl.transform.position.x - from.x) < 3f && pl.transform.position.z > 220f).ToList();
            // Returns the single plant within 5 cm of a crop's spot, or null when there is none.
            Plant At(Vector3 spot) => plants.SingleOrDefault(pl => Utils.DistanceXZ(pl.transform.position, spot) < 0.05f);
            // The two carrots cut first and both turnips come back as saplings of their own crop.
            for (int i = 0; i < 4; i++)
                Assert.Equal("sapling_" + crops[i].Crop, Utils.GetPrefabName(At(crops[i].At).gameObject));
            Assert.Null(At(crops[4].At));
            Assert.Null(At(crops[5].At));
            // Four plants in all, so nothing was sown away from the cut crops.
            Assert.Equal(4, plants.Count);
            // Seed counts trace the sowing: carrot 2 − 2 = 0 and turnip 5 − 2 = 3. The yield
            // counts are four carrots and two turnips from the six crops cut.
            Assert.Equal(0, box.CountItems("$item_carrotseeds"));
            Assert.Equal(3, box.CountItems("$item_turnipseeds"));
            Assert.Equal(4, box.CountItems("$item_carrot"));
            Assert.Equal(2, box.CountItems("$item_turnip"));
            Assert.Contains(log, l => l.Contains("[Message] No Carrot seeds left in the crop box to sow again."));
            // Turnip seed never ran out, so its message is never shown.
            Assert.DoesNotContain(log, l => l.Contains("No Turnip seeds"));
        }

        [Fact]
        public void OnAnothersWardItCutsNothingAndSaysSo()
        {
            float x = Lane();
            var warded = new List<Pickable>();
            for (float z = 226f; z <= 228f; z += 1f)
                warded.Add(Grown("Pickable_Carrot", x, z));
            Pickable outside = Grown("Pickable_Carrot", x, 233f);
            // The ward's radius is 4.5 m, centred 4 m east of the lane at z 227. It covers the
            // carrots at z 226 to 228, at most about 4.1 m from its centre, but not the one at z
            // 233, about 7.2 m away.
            GameObject ward = TestWorld.Ward(new Vector3(x + 4f, 0f, 227f), 4.5f);
            var (r, v, box) = Place(x, 222f);
            TestWorld.Hitch(v);
            var log = TestWorld.LogOf(() => TestWorld.Walk(3.5f));

            Assert.Contains(log, l => l.Contains("[Message] This land is warded."));
            Assert.All(warded, c => Assert.True(c != null && c.CanBePicked()));
            // Past the ward it cuts again.
            Assert.True(outside == null);
            Assert.Equal(1, box.CountItems("$item_carrot"));
            // The ward is removed and a tenth of a second run so later tests do not meet it.
            Object.Destroy(ward);
            TestWorld.Run(0.1f);
        }

        [Fact]
        public void SetToSowTheHoverTextListsTheSeedInTheBoxOrSaysThereIsNone()
        {
            float x = Lane();
            var (r, v, box) = Place(x, 222f);
            // One alternate use sets ReapAndSow, whose hover text adds a seed line.
            v.Interact(TestWorld.Player, false, true);
            string head = Head + "reaping and sowing again\n";
            Assert.Equal(head + "No seed in the crop box", v.GetHoverText());
            box.AddItem(Item("MushroomCommon"), 3);
            // Mushrooms in the box are not seed, so the line still says there is none.
            Assert.Equal(head + "No seed in the crop box", v.GetHoverText());

            // Stacks of one seed are summed, and at most three kinds are listed.
            box.AddItem(Item("CarrotSeeds"), 130);
            box.AddItem(Item("TurnipSeeds"), 5);
            box.AddItem(Item("Barley"), 4);
            box.AddItem(Item("OnionSeeds"), 2);
            // Barley is listed as seed, while onion seeds, the fourth kind and the smallest count,
            // are left off the list.
            Assert.Equal(head + "Seed in the crop box: Carrot seeds 130, Turnip seeds 5, Barley 4", v.GetHoverText());
        }
    }
}
