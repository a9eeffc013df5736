using HarmonyLib;

namespace PeldeBex.ZoneStorage.Patches;

internal static class NetworkPatches
{
    // Registers the RPCs once the network object exists.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    internal static class RegisterRpcs
    {
        static void Postfix()
        {
            // Runs on every ZNet.Awake, so each new network session gets the handlers again.
            PullTransaction.Register();
            ChestLabels.Register();
        }
    }

    // Tracks every container that has an inventory.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class TrackContainers
    {
        static void Postfix(Container __instance)
        {
            // Containers without an inventory are never tracked.
            if (__instance.GetInventory() != null) ContainerRegistry.Add(__instance);
        }
    }
}
