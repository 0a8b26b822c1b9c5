// Stand-in for the game: an entitlement (an owned DLC) that content can require.
using UnityEngine;

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : ScriptableObject
    {
    }
}
