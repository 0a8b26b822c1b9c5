using RoR2;
using UnityEngine;

namespace Stage3AccessNodes
{
    // Client side: runs once when a node-state effect arrives, updates the visuals, then removes itself.
    public class S3NodeFx : MonoBehaviour
    {
        void Start()
        {
            try
            {
                var ec = GetComponent<EffectComponent>();
                var d = ec ? ec.effectData : null;
                // Unpacks the layout written by CustomNodes.Broadcast.
                if (d != null)
                    CustomNodes.ClientUpdate((int)(d.genericUInt & 0xFFu), d.origin, (d.genericUInt & 0x100u) != 0, (int)((d.genericUInt >> 16) & 0xFFu));
            }
            catch (System.Exception e) { Stage3AccessNodesPlugin.Log.LogWarning("Node fx: " + e.Message); }
            // Runs even after a failure, so effect objects never accumulate.
            Destroy(gameObject);
        }
    }
}
