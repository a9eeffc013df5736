/*
 * Collects the mod's base names for RPCs, patch groups and ZDO keys. All turns each one through
 * ModInfo into the full RPC name, Harmony id or ZDO key, yielding fourteen in a fixed order.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Every RPC name, Harmony id and ZDO key this mod registers, in one list.
    internal static class Names
    {
        public const string PullRpc = "Pull";
        public const string PullResultRpc = "PullResult";
        public const string SetLabelRpc = "SetLabel";

        /// <summary>
        /// Plugin.Start passes these same constants as the names of its patch groups.
        /// </summary>
        public const string RequirementsGroup = "Requirements";
        public const string BuildingGroup = "Building";
        public const string CraftingGroup = "Crafting";
        public const string SmeltersGroup = "Smelters";
        public const string FireplacesGroup = "Fireplaces";
        public const string CookingGroup = "Cooking";
        public const string WoodStacksGroup = "WoodStacks";
        public const string NetworkGroup = "Network";
        public const string LabelsGroup = "Labels";

        /// <summary>
        /// These are the base names for a chest's label and its author, mapped through
        /// ModInfo.ZdoKey like every key that All lists.
        /// </summary>
        public const string LabelKey = "Label";
        public const string LabelAuthorKey = "LabelAuthor";

        /// <summary>
        /// This is an iterator: nothing runs until the result is enumerated, and each enumeration
        /// calls the ModInfo methods again.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(PullRpc);
            yield return mod.RpcName(PullResultRpc);
            yield return mod.RpcName(SetLabelRpc);
            yield return mod.HarmonyId(RequirementsGroup);
            yield return mod.HarmonyId(BuildingGroup);
            yield return mod.HarmonyId(CraftingGroup);
            yield return mod.HarmonyId(SmeltersGroup);
            yield return mod.HarmonyId(FireplacesGroup);
            yield return mod.HarmonyId(CookingGroup);
            yield return mod.HarmonyId(WoodStacksGroup);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(LabelsGroup);
            yield return mod.ZdoKey(LabelKey);
            yield return mod.ZdoKey(LabelAuthorKey);
        }
    }
}
