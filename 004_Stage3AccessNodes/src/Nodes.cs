/*
 * Runs walk-up Access Nodes on the server for maps that have no built-in mission. ServerInit
 * places an off-model and a hidden on-model copy at each given spot and gives each node its own
 * appearance time. The plugin's coroutine then calls ServerTick every quarter second. Each tick
 * reveals nodes whose time has come and activates any revealed node that a player-team body stands
 * near. The shared counters feed AllActive, which the plugin's teleporter lock reads.
 */
using HarmonyLib;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Stage3AccessNodes
{
    internal static class CustomNodes
    {
        /// <summary>
        /// Read by the plugin's coroutine as its loop condition, so Reset (called at every stage
        /// start) ends the tick loop on the next pass.
        /// </summary>
        internal static bool ServerActive;

        private static List<Vector3> spots = new List<Vector3>();
        private static List<GameObject> offNodes = new List<GameObject>();
        private static List<GameObject> onNodes = new List<GameObject>();
        /// <summary>
        /// Parallel to spots, offNodes and onNodes: index i in each list describes the same node.
        /// </summary>
        private static List<bool> done = new List<bool>();
        private static float[] appear;
        /// <summary>
        /// Each node raises this at most once, because Activate is only reached for nodes whose
        /// done flag is still false.
        /// </summary>
        private static uint completed;
        /// <summary>
        /// Seconds since ServerInit, counted by ServerTick rather than read from a clock.
        /// </summary>
        private static float time;

        internal static void Reset()
        {
            ServerActive = false;
            spots.Clear();
            offNodes.Clear();
            onNodes.Clear();
            done.Clear();
            completed = 0;
            time = 0f;
        }

        /// <summary>
        /// The completed &gt; 0 guard keeps an empty setup locked. Before ServerInit, done is
        /// empty, RequiredCount falls back to the config count (at least 1), and 0 &gt;= 1 fails.
        /// </summary>
        internal static bool AllActive()
        {
            return completed > 0 && completed >= RequiredCount();
        }

        private static int RequiredCount()
        {
            return done.Count > 0 ? done.Count : Mathf.Max(1, Stage3AccessNodesPlugin.CustomCount.Value);
        }

        /// <summary>
        /// Reset first, so a second call replaces the previous stage's node lists rather than
        /// appending to them.
        /// </summary>
        internal static void ServerInit(List<Vector3> locations)
        {
            Reset();

            foreach (var p in locations)
            {
                var off = UnityEngine.Object.Instantiate(Stage3AccessNodesPlugin.OffTemplate);
                off.transform.SetPositionAndRotation(p, Quaternion.identity);
                var on = UnityEngine.Object.Instantiate(Stage3AccessNodesPlugin.OnTemplate);
                on.transform.SetPositionAndRotation(p, Quaternion.identity);
                on.SetActive(false);
                spots.Add(p);
                offNodes.Add(off);
                onNodes.Add(on);
                done.Add(false);
            }

            appear = new float[spots.Count];
            for (int i = 0; i < appear.Length; i++)
            {
                // Staggers the reveals two seconds apart, starting at three. With three spots,
                // nodes appear at 3, 5 and 7 seconds.
                appear[i] = 3f + i * 2f;
            }

            ServerActive = true;
        }

        internal static void ServerTick()
        {
            // Assumes the caller ticks every 0.25 s, as the plugin's coroutine does, so time
            // tracks seconds.
            time += 0.25f;
            for (int i = 0; i < done.Count; i++)
            {
                if (done[i])
                {
                    continue;
                }

                // A positive value means the node is still waiting to appear. After it appears the
                // value is set to 0, and from then on the node is checked for players. A node is
                // never checked on the same tick it appears.
                if (appear[i] > 0f)
                {
                    if (time >= appear[i])
                    {
                        offNodes[i].SetActive(true);
                        appear[i] = 0f;
                    }

                    continue;
                }

                bool hit = false;
                foreach (var body in CharacterBody.readOnlyInstancesList)
                {
                    // Uses foot position and only player-team bodies. With the default radius of
                    // 6, standing 5.9 m away activates the node and standing 6 m away does not.
                    if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player &&
                        Vector3.Distance(body.footPosition, spots[i]) < Stage3AccessNodesPlugin.CustomRadius.Value)
                    {
                        hit = true;
                        break;
                    }
                }

                if (hit)
                {
                    Activate(i);
                }
            }
        }

        /// <summary>
        /// Marks node i done, swaps its off model for the on model, plays the success effect at its
        /// spot and logs once the last node is done.
        /// </summary>
        private static void Activate(int i)
        {
            done[i] = true;
            completed++;
            offNodes[i].SetActive(false);
            onNodes[i].SetActive(true);

            // SuccessVfx stays null if its asset failed to load, and the effect is then skipped.
            if (Stage3AccessNodesPlugin.SuccessVfx)
            {
                EffectManager.SpawnEffect(Stage3AccessNodesPlugin.SuccessVfx, new EffectData
                {
                    origin = spots[i],
                    scale = 1.5f
                }, true);
            }

            if (AllActive())
            {
                Stage3AccessNodesPlugin.Log.LogInfo("Access nodes completed - teleporter unlocked.");
            }
        }
    }

    /// <summary>
    /// Added as a component to the plugin's FxPrefab when assets are built.
    /// </summary>
    internal class S3NodeFx : MonoBehaviour
    {
    }
}
