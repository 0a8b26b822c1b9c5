/*
 * Unity component that stores an accumulated damage total and a part index, which starts at -1.
 */
using RoR2;
using UnityEngine;
using BepInEx.Configuration;

namespace BossSuperArmor
{
    public class SuperArmorTracker : MonoBehaviour
    {
        public float damageAccumulated;
        public int part = -1;
    }
}
