/*
 * Drives an iron plough through the TestWorld harness the way a player would. Each test places a
 * plough in a lane of its own, hitches or switches it through the vagon's Interact or SwitchMode,
 * and walks or runs simulated time. It then samples the ground with Share or TestWorld.Cultivated.
 * Stamina, the Farming skill accumulator and captured log lines are read back to check the costs
 * and refusals that go with ploughing. Lanes come from the static _lane counter, so no test
 * ploughs over another's ground whatever the run order, and wards a test sets up are destroyed
 * before it ends.
 */
using System.Collections.Generic;
using System.Linq;
using FarmingTools.Gameplay;
using UnityEngine;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The iron plough as a player uses it: placed, hitched, switched and pulled over fresh ground.</summary>
    public class PloughTests
    {
        /// <summary>
        /// Shared by every test in the class; each Place call takes the next value, so no lane is
        /// used twice in one run.
        /// </summary>
        private static int _lane;

        /// <summary>A plough in a lane of its own on untouched meadow, facing +z, and the player beside it.</summary>
        private static (Player Player, Plough Plough, Vagon Vagon) Place()
        {
            // Lanes sit 16 m apart along x, starting at -200 because of the post-increment, all at
            // z 60; the third call, for example, lands at x -168.
            var (plough, v) = TestWorld.Place<Plough>("ft_plough", new Vector3(-200f + 16f * _lane++, 0f, 60f));
            return (TestWorld.Player, plough, v);
        }

        /// <summary>Fraction of the line from a to b, at this offset beside it, that is cultivated.</summary>
        private static float Share(Vector3 a, Vector3 b, float side)
        {
            int n = 0, good = 0;
            // Samples run from 0.1 to 0.9 of the way in 0.05 steps, leaving out both ends where
            // the plough stood at start and stop; the offset is along world x, which is sideways
            // only because placed ploughs face +z.
            for (float t = 0.1f; t <= 0.9f; t += 0.05f, n++)
                if (TestWorld.Cultivated(Vector3.Lerp(a, b, t) + Vector3.right * side)) good++;
            // n is never zero, since the loop body runs at least once for t = 0.1; the result is 1
            // when every sample is cultivated and 0 when none is.
            return (float)good / n;
        }

        [Fact]
        public void UseHitchesAndUnhitchesAndTheHoverTextSaysSo()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            Assert.True(v.IsAttached());
            Assert.Same(p, plough.LocalPuller());
            var loc = Localization.instance;
            // While lifted, the hover text is the localized name, the hitch line and the
            // lower-shares hint, one per line; the next assertion pins the English rendering of
            // the same string.
            Assert.Equal(loc.Localize("$ft_plough\n" + Lang.T("ft_hover_hitch") + "\n" + Lang.T("ft_hover_plough_lower")), v.GetHoverText());
            Assert.Equal("Iron plough\n[<color=yellow><b>E</b></color>] Hitch / unhitch\n[<color=yellow><b>Left Shift + E</b></color>] Lower the shares",
                v.GetHoverText());
            // Use without the alternate flag toggles the hitch; a tenth of a second is run so the
            // release has taken effect before it is checked.
            v.Interact(p, false, false);
            TestWorld.Run(0.1f);
            Assert.False(v.IsAttached());
            Assert.Null(plough.LocalPuller());
        }

        [Fact]
        public void AlternateUseStepsTheModeAndEasesTheShareFrame()
        {
            var (p, plough, v) = Place();
            Assert.Equal(Plough.Lifted, plough.Mode);
            TestWorld.Run(0.5f);
            // Half a second after placing, the lifted share frame rests at about 28° about x,
            // checked to one decimal place.
            Assert.Equal(28f, plough.m_shareFrame.localEulerAngles.x, 1);
            // With the hold flag set, alternate use returns false and leaves the mode as it was.
            Assert.False(v.Interact(p, true, true));
            Assert.Equal(Plough.Lifted, plough.Mode);
            // A single alternate use lowers the shares without hitching the plough.
            v.Interact(p, false, true);
            Assert.Equal(Plough.Lowered, plough.Mode);
            Assert.False(v.IsAttached());
            TestWorld.Run(0.2f);
            float halfway = plough.m_shareFrame.localEulerAngles.x;
            // After 0.2 s the frame is partway between 28° and 0°, so the change is eased over
            // time rather than snapped.
            Assert.InRange(halfway, 1f, 27f);
            TestWorld.Run(0.3f);
            // By 0.5 s it has reached 0°, the lowered pose, and the hover text now offers lifting.
            Assert.Equal(0f, plough.m_shareFrame.localEulerAngles.x, 1);
            Assert.Contains(Lang.T("ft_hover_plough_lift"), v.GetHoverText());
            v.Interact(p, false, true);
            Assert.Equal(Plough.Lifted, plough.Mode);

            // Where the player may not build, the mode stays.
            var ward = TestWorld.Ward(plough.transform.position, 5f);
            // The ward has a radius of 5 m and is centred on the plough, so this alternate use is
            // refused.
            v.Interact(p, false, true);
            Assert.Equal(Plough.Lifted, plough.Mode);
            // The ward is destroyed and a tenth of a second run so it does not carry into later
            // tests.
            Object.Destroy(ward);
            TestWorld.Run(0.1f);
        }

        [Fact]
        public void PulledLoweredItCultivatesAStripBehindAtAStaminaCostAndTrainsFarming()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            plough.SwitchMode();
            float stamina = p.GetStamina();
            var farming = p.GetSkills().GetSkill(Skills.SkillType.Farming);
            // A fixed level of 50 and an empty accumulator give a known start, so the gain can be
            // read straight from the accumulator; the level check below shows the walk adds
            // progress without levelling up.
            farming.m_level = 50f;
            farming.m_accumulator = 0f;
            Vector3 a = plough.WorkCenter;
            TestWorld.Walk(2f);
            Vector3 b = plough.WorkCenter;
            float walked = Utils.DistanceXZ(a, b);
            // Two seconds of walking must move the work centre between 6 and 9 m.
            Assert.InRange(walked, 6f, 9f);
            // Cultivated on the centre line and at ±0.875 m, untouched at ±1.8 m: the strip is
            // wider than 1.75 m and narrower than 3.6 m.
            Assert.Equal(1f, Share(a, b, 0f));
            Assert.Equal(1f, Share(a, b, -0.875f));
            Assert.Equal(1f, Share(a, b, 0.875f));
            Assert.Equal(0f, Share(a, b, -1.8f));
            Assert.Equal(0f, Share(a, b, 1.8f));
            // One stamina a metre by default, and nothing comes back while it is spent.
            Assert.InRange(stamina - p.GetStamina(), walked - 0.5f, walked + 0.5f);
            Assert.Equal(50f, farming.m_level);
            float gained = farming.m_accumulator;
            // Two shares over each 0.6 m step, over the area of one hoe stroke.
            float r = Plough.CultivateOp.m_settings.m_paintRadius;
            // Each 0.6 m step counts two shares, divided by the disc a hoe stroke paints, πr². For
            // 7.5 m walked, walked / 0.6 is 12.5, so the accepted gain runs from 11 to 13 steps'
            // worth.
            float perStep = 2 * 0.6f / (Mathf.PI * r * r);
            Assert.InRange(gained, perStep * (int)(walked / 0.6f - 1), perStep * (int)(walked / 0.6f + 1));

            // Set to 0, ploughing is free; over ground already worked it teaches nothing.
            using (TestWorld.Set(Cfg.PloughStamina, 0f))
            {
                float before = p.GetStamina();
                // Backing for a second and then going forward for 0.8 s keeps the plough over
                // ground the first walk already worked.
                TestWorld.Walk(1f, -1f);
                TestWorld.Walk(0.8f);
                Assert.True(p.GetStamina() >= before);
                // Compared to four decimals, the accumulator must not have grown.
                Assert.Equal(gained, farming.m_accumulator, 4);
            }
        }

        [Fact]
        public void LiftedStandingOrBackingItCultivatesNothing()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            Vector3 a = plough.WorkCenter;
            // Hitched but lifted, a one-second walk of more than 3 m leaves nothing cultivated.
            TestWorld.Walk(1f);
            Vector3 b = plough.WorkCenter;
            Assert.True(Utils.DistanceXZ(a, b) > 3f);
            Assert.Equal(0f, Share(a, b, 0f));

            // Lowered, it then stands for a second and backs for 0.8 s; neither standing nor
            // reversing works the soil or spends stamina.
            plough.SwitchMode();
            float stamina = p.GetStamina();
            TestWorld.Run(1f);
            TestWorld.Walk(0.8f, -1f);
            Vector3 c = plough.WorkCenter;
            Assert.True(Utils.DistanceXZ(b, c) > 2f);
            Assert.Equal(0f, Share(b, c, 0f));
            // Even the spot where it stood lowered stays uncultivated.
            Assert.False(TestWorld.Cultivated(b));
            Assert.True(p.GetStamina() >= stamina);
        }

        [Fact]
        public void ShortOfStaminaItStopsUntilTheRecoverLevelIsBack()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            plough.SwitchMode();
            // Leaves the player 0.2 stamina, less than one 0.6 m step costs at one stamina a
            // metre.
            p.UseStamina(p.GetStamina() - 0.2f);
            Vector3 a = plough.WorkCenter;
            // LogOf captures the log lines written during the walk, so the refusal message can be
            // checked.
            var log = TestWorld.LogOf(() => TestWorld.Walk(0.5f));
            Vector3 b = plough.WorkCenter;
            Assert.Contains(log, l => l.Contains("[Message] Too tired to plough."));
            Assert.Equal(0f, Share(a, b, 0f));

            // Enough for a step, but short of the recover level: still too tired.
            p.AddStamina(5f - p.GetStamina());
            TestWorld.Walk(0.5f);
            Vector3 c = plough.WorkCenter;
            Assert.Equal(0f, Share(b, c, 0f));

            // At 12 it works again, so the recover level lies between 5 and 12.
            p.AddStamina(12f - p.GetStamina());
            TestWorld.Walk(0.8f);
            Assert.True(Share(c, plough.WorkCenter, 0f) > 0.5f);
        }

        [Fact]
        public void OnAnothersWardItSaysSoAndLeavesTheGround()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            plough.SwitchMode();
            // A ward of radius 3 m on the plough's path, its centre 9 m ahead.
            GameObject ward = TestWorld.Ward(plough.transform.position + new Vector3(0f, 0f, 9f), 3f);
            Vector3 a = plough.WorkCenter;
            var log = TestWorld.LogOf(() => TestWorld.Walk(4f));
            Vector3 b = plough.WorkCenter;
            Assert.Contains(log, l => l.Contains("[Message] This land is warded."));
            // No share works inside the ward, so only its rim, within a share's paint radius, may be touched.
            Vector3 centre = ward.transform.position;
            // The grid covers ±1.9 m along the path and ±0.8 m across it, all well inside the
            // ward; none of it may be cultivated.
            for (float dz = -1.9f; dz <= 1.9f; dz += 0.2f)
                for (float dx = -0.8f; dx <= 0.8f; dx += 0.4f)
                    Assert.False(TestWorld.Cultivated(centre + new Vector3(dx, 0f, dz)));
            // At 5 m before and after the centre, outside the 3 m ward, the ground is worked, so
            // ploughing resumes past the ward.
            Assert.True(TestWorld.Cultivated(centre - new Vector3(0f, 0f, 5f)));
            Assert.True(TestWorld.Cultivated(centre + new Vector3(0f, 0f, 5f)));
            // The plough ends more than 6 m past the centre, so the ward stopped the work but not
            // the pulling.
            Assert.True(b.z > centre.z + 6f);
            Object.Destroy(ward);
            TestWorld.Run(0.1f);
        }

        [Fact]
        public void AJumpReanchorsWithoutWorkingTheGroundBetween()
        {
            var (p, plough, v) = Place();
            TestWorld.Hitch(v);
            plough.SwitchMode();
            TestWorld.Walk(0.5f);
            Vector3 a = plough.WorkCenter;
            // Plough and player are moved 6 m together at once, like a jump, and after a tenth of
            // a second it must still be hitched.
            plough.transform.position += new Vector3(0f, 0f, 6f);
            p.TeleportTo(p.transform.position + new Vector3(0f, 0f, 6f), p.transform.rotation, false);
            TestWorld.Run(0.1f);
            Assert.True(v.IsAttached());
            Vector3 b = plough.WorkCenter;
            // The gap is trimmed by 1.2 m at each end so the strips worked before and after are
            // not sampled; the middle stays unworked because the plough takes the new spot as its
            // anchor instead of drawing a line across.
            Assert.Equal(0f, Share(a + new Vector3(0f, 0f, 1.2f), b - new Vector3(0f, 0f, 1.2f), 0f));
            TestWorld.Walk(0.8f);
            // Over half rather than all of the new walk is checked, which allows for the start of
            // the strip.
            Assert.True(Share(b, plough.WorkCenter, 0f) > 0.5f);
        }
    }
}
