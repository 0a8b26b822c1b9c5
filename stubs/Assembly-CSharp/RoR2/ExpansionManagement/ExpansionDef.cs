// Stand-in for the game: an expansion (DLC) that content can require.
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }
}
