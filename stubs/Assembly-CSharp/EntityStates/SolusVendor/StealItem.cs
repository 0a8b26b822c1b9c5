// Stand-in for the game: the Computational Exchange's Extractor stealing an item; as it ends, the
// vendor says "get out", a Karma event counts, and the players are kicked out through the scene's
// KickOutOfShop object.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.CharacterSpeech;
using UnityEngine;

namespace EntityStates.SolusVendor
{
    public class StealItem : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            var speech = Object.FindObjectOfType<SolusVendorShrineSpeechDriver>();
            if (speech) speech.SayGetOut();
            Util.KarmaEventTrigger("KickedOutOfCompExchange");
            var kickOut = SceneInfo.instance ? SceneInfo.instance.transform.Find("KickOutOfShop") : null;
            if (kickOut) kickOut.gameObject.SetActive(true);
        }
    }
}
