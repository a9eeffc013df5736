using System;
using System.Reflection;

namespace PeldeBex.ZoneStorage
{
    // The link to another mod's item lock: a static IsLocked(ItemDrop.ItemData) on a type bound at
    // run time, so this plug-in builds and runs without that mod. Unbound, nothing is locked.
    internal static class BaggiLink
    {
        private static Func<ItemDrop.ItemData, bool> _isLocked;

        public static bool Present { get { return _isLocked != null; } }

        // Binds the type's static IsLocked(ItemDrop.ItemData) returning bool; false when it has none.
        public static bool BindForTest(Type type)
        {
            MethodInfo method = type?.GetMethod("IsLocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(ItemDrop.ItemData) }, null);
            _isLocked = method != null && method.ReturnType == typeof(bool)
                ? (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), method)
                : null;
            return Present;
        }

        public static bool IsLocked(ItemDrop.ItemData data)
        {
            return data != null && _isLocked != null && _isLocked(data);
        }
    }
}
