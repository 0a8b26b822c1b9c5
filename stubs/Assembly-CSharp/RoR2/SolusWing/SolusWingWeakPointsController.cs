// Stand-in for the game: Solus Wing's weak points, held by its core.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.SolusWing
{
    public class SolusWingWeakPointsController : MonoBehaviour
    {
        public List<CharacterBody> WeakpointBodies = new List<CharacterBody>();
        public int totalWeakPoints;
    }
}
