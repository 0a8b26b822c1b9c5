using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates.ShrineHalcyonite;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaveSlots
{
    // What the run has already used. A chest, shop terminal or shrine that has paid
    // out stays open after the scene is loaded back - it is not "used by me", it is
    // used. On a checkpoint reload it is rebuilt from scratch, somebody opens it
    // again, and that costs real money. So the ones that are gone are removed, and
    // the ones that can still be seen are shut down.
    internal static class Interactables
    {
        // Everything that is put somewhere on the map. Regenerated, they keep their name
        // and position.
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Instance IDs already recorded, so repeated scans add no duplicates. IDs only hold within
        /// one scene load.
        /// </summary>
        static readonly HashSet<int> seen = new HashSet<int>();
        // The seeds taken this save.
        static readonly HashSet<int> clearedSeeds = new HashSet<int>();

        public static void Reset() { entries.Clear(); seen.Clear(); clearedSeeds.Clear(); }

        static GameObject Root(GameObject go)
        {
            // This climbs to the nearest networked ancestor, because Add drops anything without a
            // NetworkIdentity. With none found, the object itself is returned and later excluded.
            NetworkIdentity identity = go ? go.GetComponentInParent<NetworkIdentity>() : null;
            return identity ? identity.gameObject : go;
        }

        // The seed is not taken out at this moment. It only remembers which one was
        // taken, so that it counts as used.
        internal static void MarkVoidSeedCleared(GameObject go)
        {
            GameObject root = Root(go);
            if (root && clearedSeeds.Add(root.GetInstanceID())) Add(root);
        }

        static bool IsVoidSeed(GameObject go) { return go && go.GetComponentInChildren<CampDirector>(); }

        // A seed is a camp, not a chest: the camp belongs to it, and its Void monsters
        // are spawned by that camp. Removing only the seed leaves the camp on a reload,
        // so the monsters are cut down with it and the actual - empty - campfire is
        // destroyed.
        static void RemoveVoidSeed(GameObject go)
        {
            CampDirector camp = go.GetComponentInChildren<CampDirector>();
            Vector3 center = camp && camp.campCenterTransform ? camp.campCenterTransform.position : go.transform.position;
            // The search reaches 35 units past the camp radius. Without a camp it is 40 + 35 = 75
            // units. The comparison uses squares to avoid a root.
            float reach = (camp ? camp.campMaximumRadius : 40f) + 35f;
            int removed = 0;
            // The team list is copied, because destroying bodies while walking it would change the
            // list underneath the loop.
            foreach (TeamComponent team in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToArray())
            {
                CharacterBody body = team ? team.body : null;
                if (!body || (body.corePosition - center).sqrMagnitude > reach * reach) continue;
                CharacterMaster master = body.master;
                NetworkServer.Destroy(body.gameObject);
                if (master) NetworkServer.Destroy(master.gameObject);
                removed++;
            }
            NetworkServer.Destroy(go);
            SaveSlotsPlugin.Log.LogInfo("Void seed cleared before the checkpoint removed (with " + removed + " of its monsters).");
        }

        public static void Scan()
        {
            foreach (PurchaseInteraction p in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>()) if (p) Add(p.gameObject);
            foreach (BarrelInteraction b in UnityEngine.Object.FindObjectsOfType<BarrelInteraction>()) if (b) Add(b.gameObject);
            foreach (CampDirector c in UnityEngine.Object.FindObjectsOfType<CampDirector>()) if (c) Add(Root(c.gameObject));
        }

        // Teleporters and portals are left alone, as is anything without a
        // NetworkIdentity.
        static void Add(GameObject go)
        {
            if (!go || Excluded(go) || !seen.Add(go.GetInstanceID())) return;
            entries.Add(new Entry { go = go, name = Clean(go.name), pos = go.transform.position });
        }

        static bool Excluded(GameObject go)
        {
            if (go.GetComponent<TeleporterInteraction>() || !go.GetComponent<NetworkIdentity>()) return true;
            return go.name.IndexOf("Portal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool IsUsed(GameObject go)
        {
            // A cleared seed has no purchase or barrel state, so this set is the only thing that
            // marks it as used.
            if (clearedSeeds.Contains(go.GetInstanceID())) return true;
            PurchaseInteraction p = go.GetComponent<PurchaseInteraction>();
            if (p && !p.available) return true;
            BarrelInteraction b = go.GetComponent<BarrelInteraction>();
            return b && b.opened;
        }

        // Used, and gone - so that it is not opened again and paid for.
        static bool ShouldRemove(GameObject go)
        {
            return go.GetComponent<ChestBehavior>()
                || go.GetComponent<RouletteChestController>()
                || go.GetComponent<OptionChestBehavior>()
                || go.GetComponent<BarrelInteraction>()
                || go.GetComponent<ShopTerminalBehavior>()
                || go.GetComponent<SummonMasterBehavior>();
        }

        /// <summary>
        /// Spawned copies carry a "(Clone)" suffix. Stripping it lets a name recorded earlier match
        /// the rebuilt object. Null becomes empty.
        /// </summary>
        internal static string Clean(string name) { return (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim(); }

        // What has been used by now: name + position.
        public static List<KeyValuePair<string, Vector3>> Used(GameObject exclude)
        {
            // Rescanning first catches objects spawned since the last scan.
            Scan();
            List<KeyValuePair<string, Vector3>> used = new List<KeyValuePair<string, Vector3>>();
            foreach (Entry e in entries)
            {
                if (exclude && e.go == exclude) continue;
                // A thing that no longer exists is used by definition - a chest the
                // scene never paid out, or a terminal that was destroyed. Leaving it
                // out of the list puts the original one back on the next reload, and
                // it can be opened again.
                if (e.go && !IsUsed(e.go)) continue;
                used.Add(new KeyValuePair<string, Vector3>(e.name, e.pos));
            }
            return used;
        }

        public static void Apply(List<KeyValuePair<string, Vector3>> used)
        {
            Scan();
            // Only objects that exist in the reloaded scene can be matched. Destroyed ones are
            // dropped here.
            List<Entry> pool = entries.Where(e => e.go).ToList();
            int removed = 0, kept = 0;
            foreach (KeyValuePair<string, Vector3> u in used)
            {
                Entry best = null;
                // The threshold is a squared distance: 2.25 means a candidate must lie closer than
                // 1.5 units to the recorded position. Among objects with the same name, the
                // nearest one wins.
                float bestDist = 2.25f;
                foreach (Entry e in pool)
                {
                    if (!e.go || e.name != u.Key) continue;
                    float d = (e.go.transform.position - u.Value).sqrMagnitude;
                    if (d >= bestDist) continue;
                    bestDist = d;
                    best = e;
                }
                if (best == null) continue;
                // Taking the match out of the pool stops two records with the same name and nearby
                // positions from both landing on one object.
                pool.Remove(best);
                // A failure on one object is logged, and the remaining records are still applied.
                try
                {
                    // A seed takes its camp and monsters with it, so it skips the remove-or-linger
                    // choice below.
                    if (IsVoidSeed(best.go)) { RemoveVoidSeed(best.go); removed++; continue; }
                    if (ShouldRemove(best.go)) { NetworkServer.Destroy(best.go); removed++; }
                    else { Linger(best.go); kept++; }
                }
                catch (Exception e) { SaveSlotsPlugin.Log.LogWarning("Used interactable " + best.name + ": " + e.Message); }
            }
            SaveSlotsPlugin.Log.LogInfo("Used before the checkpoint: " + removed + " removed, " + kept + " kept as used (" + used.Count + " recorded).");
        }

        // Still visible, but dead: it cannot be opened, paid for again, or start the
        // shrine's event.
        static void Linger(GameObject go)
        {
            PurchaseInteraction p = go.GetComponent<PurchaseInteraction>();
            if (p && p.available) p.SetAvailable(false);
            HalcyoniteShrineInteractable h = go.GetComponent<HalcyoniteShrineInteractable>();
            // Only a shrine that has not already finished is moved to the finished state.
            if (h && h.stateMachine && !(h.stateMachine.state is ShrineHalcyoniteFinished))
                h.stateMachine.SetNextState(new ShrineHalcyoniteFinished());
            // Any symbol a component keeps in a "symbolTransform" field is hidden.
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb) continue;
                System.Reflection.FieldInfo f = mb.GetType().GetField("symbolTransform", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Transform t = f != null ? f.GetValue(mb) as Transform : null;
                // The first test catches a missing or non-Transform value; the second catches a
                // destroyed one.
                if (t != null && t) t.gameObject.SetActive(false);
            }
            ShrineBehavior s = go.GetComponent<ShrineBehavior>();
            if (s) s.CallRpcSetPingable(false);
        }

        /// <summary>
        /// Name and position are copied at the moment the object is first seen, so the record
        /// outlives the object.
        /// </summary>
        class Entry
        {
            public GameObject go;
            public string name;
            public Vector3 pos;
        }
    }
}
