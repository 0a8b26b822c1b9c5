/*
 * Ties a destructible weak point to the armor pool it feeds.
 */
using UnityEngine;
namespace BossSuperArmor {
    public class WeakPointLink : MonoBehaviour {
        public RoR2.DestructibleWeakPoint dwp;
        public WeakPointArmorPool pool;
    }
}
