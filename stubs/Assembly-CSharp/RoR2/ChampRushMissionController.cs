// Stand-in for the game: the Anima Harvester's mission, which hexes every player at its second phase.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class ChampRushMissionController : MonoBehaviour
    {
        // The hexes drawn from, three at random for each player.
        public List<ItemDef> hexes = new List<ItemDef>();

        public void TryGiveHexes(CharacterBody reaperBody)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                for (int i = 0; i < 3 && hexes.Count > 0; i++)
                    player.master.inventory.GiveItemPermanent(hexes[Random.Range(0, hexes.Count)].itemIndex, 1);
        }
    }
}
