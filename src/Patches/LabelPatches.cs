using System;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches;

// Alt-use on a labelable container opens the label prompt; the hover text is
// decorated with the label as a postfix on its return value.
internal static class LabelPatches
{
    /// <summary>
    /// One flag per patch, shared by all containers, so a repeating failure logs once per session
    /// rather than every frame.
    /// </summary>
    static bool _altUseLogged;
    static bool _hoverLogged;

    public static Type[] All => new[] { typeof(AltUse), typeof(HoverText) };

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    static class AltUse
    {
        static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            try
            {
                // Hold is ignored too, so a held key never opens the prompt again and again.
                if (!alt || hold) return true; // unchanged: a plain click keeps the stock path
                Player player = Player.m_localPlayer;
                if (player == null || character != player || !ChestLabels.FeatureOn) return true;
                if (!ChestLabels.IsLabelable(__instance)) return true;
                // The prompt's result becomes the Interact result, and returning false keeps the
                // container from opening.
                __result = ChestLabels.OpenPrompt(player, __instance);
                return false;
            }
            catch (Exception e)
            {
                // A failing label prompt must not eat the container's normal alt-use.
                if (!_altUseLogged)
                {
                    _altUseLogged = true;
                    Log.Error("Chest label prompt failed; the game handles this use (logged once). " + e);
                }

                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    static class HoverText
    {
        static void Postfix(Container __instance, ref string __result)
        {
            // Kept so the catch can restore the game's text.
            string before = __result;
            try { __result = ChestLabels.Hover(__instance, before); }
            catch (Exception e)
            {
                // Never publish a half-built string.
                __result = before;
                if (!_hoverLogged)
                {
                    _hoverLogged = true;
                    Log.Error("Chest label hover failed; showing the game's text (logged once). " + e);
                }
            }
        }
    }
}
