/*
 * Tracks a per-stage set of activation points. The server keeps their positions and on flags, and
 * it turns a point on when a living player's feet come within the configured radius. It announces
 * progress in chat and sends every point's state as a network effect, both when something changes
 * and otherwise about every 1.5 seconds. Clients rebuild a cached visual per point from those
 * effects and play feedback only on a real off-to-on change. ServerInit must come before
 * ServerTick does anything, and Reset clears both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Stage3AccessNodes
{
    internal static class CustomNodes
    {
        static int count;
        static List<Vector3> sPts;
        static bool[] sOn;
        static float lastBroadcast;

        internal static bool ServerActive;

        /// <summary>
        /// Client cache keyed by node index; entries persist until Reset, so repeated broadcasts
        /// update them in place.
        /// </summary>
        static readonly Dictionary<int, Vis> vis = new Dictionary<int, Vis>();
        class Vis { public Vector3 pos; public bool on; public GameObject go; }

        internal static void Reset()
        {
            foreach (var v in vis.Values) if (v.go) UnityEngine.Object.Destroy(v.go);
            vis.Clear(); count = 0; sPts = null; sOn = null;
            ServerActive = false;
        }

        internal static bool AllActive()
        {
            if (NetworkServer.active && sOn != null) return sOn.All(x => x);
            // count comes from received broadcasts, so zero means no node state has arrived and is
            // treated as all active.
            if (count <= 0) return true;                // none added this stage
            // Every index must have been received, not just the ones seen so far; with count 3 and
            // two entries this returns false.
            return vis.Count >= count && vis.Values.All(v => v.on);
        }

        // ---------------- server ----------------

        internal static void ServerInit(List<Vector3> pts)
        {
            sPts = pts; sOn = new bool[pts.Count];
            ServerActive = pts.Count > 0;
            Broadcast();
        }

        internal static void ServerTick()
        {
            if (sPts == null) return;
            float r = Stage3AccessNodesPlugin.CustomRadius.Value;
            bool any = false;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var b = pc && pc.master ? pc.master.GetBody() : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                for (int i = 0; i < sPts.Count; i++)
                    if (!sOn[i] && Vector3.Distance(b.footPosition, sPts[i]) <= r) { sOn[i] = true; any = true; }
            }
            if (any)
            {
                int n = sOn.Count(x => x);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#8fd4ff>Access Node activated (" + n + "/" + sOn.Length + ")</color>" });
                // Flags only go from off to on, so this message fires once, on the tick the last
                // flag flips.
                if (n == sOn.Length) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#8fd4ff>All Access Nodes activated - the teleporter is unlocked.</color>" });
            }
            // The periodic re-send lets clients that missed an effect or joined later catch up.
            if (any || Time.time - lastBroadcast > 1.5f) Broadcast();
        }

        static void Broadcast()
        {
            lastBroadcast = Time.time;
            if (!Stage3AccessNodesPlugin.FxPrefab || sPts == null) return;
            for (int i = 0; i < sPts.Count; i++)
            {
                // Packs the index into bits 0–7, the on flag into bit 8 and the total into bits
                // 16–23. Node 2 of 5 that is on gives 2 | 0x100 | 0x50000 = 0x50102. S3NodeFx
                // unpacks it with the same masks.
                uint packed = (uint)((i & 0xFF) | (sOn[i] ? 0x100 : 0) | ((sPts.Count & 0xFF) << 16));
                try { EffectManager.SpawnEffect(Stage3AccessNodesPlugin.FxPrefab, new EffectData { origin = sPts[i], genericUInt = packed }, true); }
                catch { }
            }
        }

        // ---------------- client ----------------

        internal static void ClientUpdate(int idx, Vector3 pos, bool on, int total)
        {
            count = total;
            if (!vis.TryGetValue(idx, out var st)) { st = new Vis { pos = pos }; vis[idx] = st; }
            // Repeated broadcasts of an unchanged state stop here.
            if (st.go && st.on == on) return;                       // no state change, keep visual (avoids double spawn of the interactable)

            // On first arrival there is no object yet, so a node that is already on shows the on
            // visual without sound or effect.
            bool fire = on && st.go && !st.on;                      // real activation transition
            if (st.go) UnityEngine.Object.Destroy(st.go);
            // Uses the off template when no on template exists.
            var tpl = on ? Stage3AccessNodesPlugin.OnTemplate ?? Stage3AccessNodesPlugin.OffTemplate : Stage3AccessNodesPlugin.OffTemplate;

            if (tpl)
            {
                st.go = UnityEngine.Object.Instantiate(tpl, pos, Quaternion.identity);
                st.go.SetActive(true);
            }
            else
            {
                // With no template at all, a 2x1x2 cube raised one unit marks the node.
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.transform.position = pos + Vector3.up;
                g.transform.localScale = new Vector3(2f, 1f, 2f);
                st.go = g;
            }
            st.on = on;
            if (!fire) return;
            if (Stage3AccessNodesPlugin.SuccessVfx) { try { UnityEngine.Object.Instantiate(Stage3AccessNodesPlugin.SuccessVfx, pos, Quaternion.identity); } catch { } }
            try { Util.PlaySound("Play_UI_artifactSelect", st.go); } catch { }
        }
    }
}
