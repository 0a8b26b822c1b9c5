// Stand-in for the game: an expansion (DLC) that content can require, and the entitlement it needs.
using RoR2.EntitlementManagement;
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public EntitlementDef requiredEntitlement;
    }
}
