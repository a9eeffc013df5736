using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core;

/// <summary>
/// Patch classes that work only together, under one Harmony id. A group applies all its classes or
/// none: when one class fails, what the group already patched is taken back out.
/// </summary>
internal sealed class PatchGroup
{
    public string Name { get; }
    public bool Applied { get; private set; }

    private PatchGroup(string name) { Name = name; }

    public static PatchGroup Apply(ModInfo mod, string name, IEnumerable<Type> classes)
    {
        PatchGroup group = new PatchGroup(name);
        Harmony harmony = new Harmony(mod.HarmonyId(name));
        Type current = null;
        try
        {
            foreach (Type type in classes)
            {
                current = type;
                harmony.CreateClassProcessor(type).Patch();
            }
            group.Applied = true;
            Log.Debug("Patch group " + name + " applied.");
        }
        catch (Exception ex)
        {
            harmony.UnpatchAll(harmony.Id);
            Log.Error("Patch group " + name + " could not patch " + (current != null ? current.FullName : "?")
                + "; the group is off. " + ex.Message);
        }
        return group;
    }
}
