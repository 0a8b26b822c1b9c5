/*
 * Swaps the hexes that ChampRushMissionController.TryGiveHexes would hand out for a configured mix
 * of Blindness and LowerHealing items. Awake binds the settings and installs a Harmony prefix on
 * that method. On the server, the prefix tags the controller with a HexesGranted marker so later
 * calls are skipped. It then builds the item list and starts the GiveHexes coroutine on the
 * controller, which grants one item to one player every 0.25 seconds. If the prefix throws, the
 * original method runs instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using ItemTransferOrb = RoR2.Orbs.ItemTransferOrb;

namespace HarvesterHexes
{
    [BepInPlugin("custom.HarvesterHexes", "HarvesterHexes", "1.0.0")]
    public class HarvesterHexesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static prefix and coroutine can log.
        /// </summary>
        internal static ManualLogSource Log;
        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<int> blindnessCount;
        private static ConfigEntry<int> famineCount;

        private void Awake()
        {
            Log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true,
                "Replace the 3 random hexes the Anima Harvester gives each player at the start of its " +
                "second phase with the fixed hexes below.");
            blindnessCount = Config.Bind("General", "HexOfBlindnessCount", 1,
                "Hex of Blindness given to each player.");
            famineCount = Config.Bind("General", "HexOfFamineCount", 6,
                "Hex of Famine given to each player.");

            try
            {
                // If the method lookup or patching throws, the error is logged and the game keeps
                // its own behaviour.
                new Harmony("custom.HarvesterHexes").Patch(
                    AccessTools.Method(typeof(ChampRushMissionController),
                        nameof(ChampRushMissionController.TryGiveHexes)),
                    prefix: new HarmonyMethod(typeof(HarvesterHexesPlugin),
                        nameof(TryGiveHexesPrefix)));
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook the Anima Harvester hexes: " + e);
            }
        }

        private static bool TryGiveHexesPrefix(ChampRushMissionController __instance, CharacterBody reaperBody)
        {
            // Returning true lets the original TryGiveHexes run, so clients and the disabled
            // setting keep the unpatched behaviour.
            if (!modEnabled.Value || !NetworkServer.active || !__instance)
            {
                return true;
            }

            try
            {
                // The marker component makes the grant happen once per controller; a repeat call
                // returns false and gives nothing.
                if (__instance.GetComponent<HexesGranted>())
                {
                    return false;
                }
                __instance.gameObject.AddComponent<HexesGranted>();

                List<ItemDef> hexes = new List<ItemDef>();
                ItemDef blindness = Resolve(DLC4Content.Items.Blindness, "Blindness");
                ItemDef famine = Resolve(DLC4Content.Items.LowerHealing, "LowerHealing");
                // Negative counts clamp to 0, and an unresolved item ends its loop at once. With
                // the defaults 1 and 6 the list holds 7 items.
                for (int i = 0; i < Mathf.Max(0, blindnessCount.Value) && blindness; i++)
                {
                    hexes.Add(blindness);
                }
                for (int i = 0; i < Mathf.Max(0, famineCount.Value) && famine; i++)
                {
                    hexes.Add(famine);
                }

                Log.LogInfo("Anima Harvester phase 2: giving each player " + blindnessCount.Value +
                            "x Hex of Blindness and " + famineCount.Value + "x Hex of Famine.");

                // The coroutine runs on the controller's own MonoBehaviour, so it stops along with
                // that object.
                __instance.StartCoroutine(GiveHexes(__instance, reaperBody, hexes));
            }
            catch (Exception e)
            {
                Log.LogError("Anima Harvester hexes failed, falling back to the vanilla hexes: " + e);
                return true;
            }
            // False tells Harmony to skip the original method.
            return false;
        }

        /// <summary>
        /// Prefers the given content field and otherwise looks the item up in ItemCatalog by name.
        /// It returns null with a warning when neither finds it.
        /// </summary>
        private static ItemDef Resolve(ItemDef field, string name)
        {
            if (field)
            {
                return field;
            }
            ItemIndex index = ItemCatalog.FindItemIndex(name);
            ItemDef def = index == ItemIndex.None ? null : ItemCatalog.GetItemDef(index);
            if (!def)
            {
                Log.LogWarning("Could not find item " + name + ".");
            }
            return def;
        }

        private static IEnumerator GiveHexes(ChampRushMissionController controller,
            CharacterBody reaperBody, List<ItemDef> hexes)
        {
            WaitForSeconds wait = new WaitForSeconds(0.25f);
            // Copies the player list once, so players joining or leaving during the waits don't
            // change what is iterated.
            List<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances.ToList();
            // Items are given in list order, with each item going to every player before the next
            // item starts. Seven items and two players make 14 grants and 3.5 seconds of waits.
            foreach (ItemDef hex in hexes)
            {
                foreach (PlayerCharacterMasterController player in players)
                {
                    if (!player || !player.master || !player.master.inventory)
                    {
                        continue;
                    }
                    Inventory inventory = player.master.inventory;
                    CharacterBody body = player.master.GetBody();
                    // The orb flies from the reaper if it still exists, otherwise from the
                    // player's own body. With neither, the item is added directly.
                    if (reaperBody || body)
                    {
                        ItemTransferOrb.DispatchItemTransferOrb(new ItemTransferOrb.DispatchArgs
                        {
                            origin = reaperBody ? reaperBody.corePosition : body.corePosition,
                            inventoryToGrantTo = inventory,
                            itemIndex = hex.itemIndex,
                            permanentCount = 1,
                            isPickup = true,
                            travelDuration = 1f
                        });
                    }
                    else
                    {
                        inventory.GiveItemPermanent(hex.itemIndex, 1);
                    }
                    yield return wait;
                    // Ends the grants early once the controller object has been destroyed.
                    if (!controller)
                    {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Empty component whose presence alone marks a controller as already handled.
        /// </summary>
        private class HexesGranted : MonoBehaviour
        {
        }
    }
}
