using HarmonyLib;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// Hover text and mode switching for a cart that carries an Implement.
    /// </summary>
    static class ImplementPatches
    {
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
        static class HoverText
        {
            static void Postfix(Vagon __instance, ref string __result)
            {
                Implement imp = __instance.GetComponent<Implement>();
                if (imp == null)
                {
                    return;
                }

                // The vanilla hover text is replaced outright, not appended to.
                __result = Localization.instance.Localize(imp.HoverName + "\n" + imp.HoverLines());
            }
        }

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        static class SwitchMode
        {
            static bool Prefix(Vagon __instance, bool hold, bool alt, ref bool __result)
            {
                // Only the alternate key is taken over; normal use still reaches the cart's own
                // Interact.
                if (!alt)
                {
                    return true;
                }

                Implement imp = __instance.GetComponent<Implement>();
                if (imp == null)
                {
                    return true;
                }

                // Handled here so the game's own interaction does not run on
                // top of the mode switch. Holding the key does nothing.
                __result = false;
                if (!hold)
                {
                    imp.SwitchMode();
                }

                // Returning false skips the original Interact, so __result set above is what the
                // caller sees.
                return false;
            }
        }
    }
}
