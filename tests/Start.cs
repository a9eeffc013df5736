using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.ZoneStorage;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZoneStorage.Tests
{
    // Starts the plug-in the way the host does, in a fresh config folder: Chainloader.Load runs
    // Awake, the first frame runs Start; the world is built after that, as the game wakes it.
    internal static class Start
    {
        public static World Game(Action beforeStart = null, params Type[] alsoLoaded)
        {
            Load(alsoLoaded);
            beforeStart?.Invoke();
            Host.Frame();
            World world = new World();
            Host.Frame();
            return world;
        }

        public static void Load(params Type[] alsoLoaded)
        {
            new Harmony("zonestorage.tests").UnpatchAll();
            Host.Reset();
            foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(PatchGroup)))
                field.SetValue(null, null);
            ((FaultLimit)typeof(Plugin).GetField("TickFaults", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Reset();
            BaggiLink.BindForTest(null);
            // The pile map subscribes to the first Synced it sees; each start here makes a new one.
            typeof(PeldeBex.ZoneStorage.Patches.WoodStackPatches).GetNestedType("SetupPrefabs", BindingFlags.NonPublic)
                .GetField("_subscribed", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            BepInEx.Logging.Logger.Lines.Clear();
            BepInEx.Logging.Logger.Echo = false;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "zonestorage-tests", Guid.NewGuid().ToString("N"));
            Chainloader.Load(alsoLoaded.Concat(new[] { typeof(Plugin) }).ToArray());
        }

        public static string[] PatchOwners()
        {
            return Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();
        }

        public static bool Logged(string part)
        {
            return BepInEx.Logging.Logger.Lines.Any(l => l.Contains(part));
        }
    }
}
