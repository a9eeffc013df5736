using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Which storage containers stand in the station zone around a position,
    // nearest first, with the stored item of those that are wood stacks.
    internal static class StorageLookup
    {
        // True only while the pull patches are applied and the session's
        // version handshake holds.
        public static bool Answering
        {
            get { return Plugin.PullNetwork != null && Plugin.PullNetwork.Applied && VersionHandshake.SessionActive; }
        }

        public static int At(Vector3 position, List<Container> containers, List<string> pileItems)
        {
            // The lists are cleared even when nothing is answered, so a caller never reads entries
            // from an earlier call.
            containers?.Clear();
            pileItems?.Clear();
            // -1 means the lookup is off, which callers can tell apart from 0, meaning no zone or
            // no containers.
            if (!Answering) return -1;
            ZoneSet zones = ZoneResolver.ForInputPiece(position);
            // Any station whose range reaches the position counts here, not only workbenches.
            if (zones.IsEmpty) return 0;
            var found = new List<Found>();
            foreach (Container container in ContainerRegistry.Alive())
            {
                Piece piece = SourceFinder.StoragePiece(container);
                if (piece == null) continue;
                // Public and private containers only; group containers are never listed.
                if (container.m_privacy != Container.PrivacySetting.Public
                    && container.m_privacy != Container.PrivacySetting.Private)
                    continue;
                Vector3 at = container.transform.position;
                if (!zones.Contains(at)) continue;
                // pileItems stays index-aligned with containers; chests get null.
                string pile = null;
                if (WoodStackSetup.InfoFor(container.GetInventory()) != null)
                {
                    if (!WoodStackSetup.FeatureOn) continue; // a stack the owner turned off serves nothing
                    pile = WoodStackSetup.ItemFor(container.m_nview);
                }
                found.Add(new Found { Container = container, PileItem = pile, Distance = Vector3.Distance(position, at) });
            }
            // Nearest first.
            found.Sort((Found a, Found b) => a.Distance.CompareTo(b.Distance));
            foreach (Found hit in found)
            {
                containers?.Add(hit.Container);
                pileItems?.Add(hit.PileItem);
            }
            return found.Count;
        }

        private sealed class Found
        {
            public Container Container;
            public string PileItem;
            public float Distance;
        }
    }
}
