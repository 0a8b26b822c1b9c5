// Stand-in for the game: the statues (Newt Altars and others) that call a portal.
using UnityEngine;

namespace RoR2
{
    public class PortalStatueBehavior : MonoBehaviour
    {
        public enum PortalType { Shop, Goldshores, MS }

        public PortalType portalType;
    }
}
