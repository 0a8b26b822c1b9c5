// Stand-in for the game: the equipment slot's targeting (Trophy Hunter's Tricorn and the like), hurt boxes, the search that finds them, and who gives boss rewards.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class EquipmentSlot : MonoBehaviour
    {
        public UserTargetInfo currentTarget;
        public BullseyeSearch targetFinder = new BullseyeSearch();
        public Indicator targetIndicator = new Indicator();

        public struct UserTargetInfo
        {
            public HurtBox hurtBox;

            public UserTargetInfo(HurtBox source) { hurtBox = source; }
        }

        // The target is the search's first result, and the indicator follows it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget)
        {
            targetFinder.searchOrigin = transform.position;
            currentTarget = new UserTargetInfo(targetFinder.GetResults().FirstOrDefault());
            targetIndicator.active = currentTarget.hurtBox;
            targetIndicator.targetTransform = currentTarget.hurtBox ? currentTarget.hurtBox.transform : null;
        }
    }

    public class Indicator
    {
        public bool active;
        public Transform targetTransform;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    // Finds the scene's hurt boxes, nearest first.
    public class BullseyeSearch
    {
        public Vector3 searchOrigin;

        public IEnumerable<HurtBox> GetResults()
            => Object.FindObjectsOfType<HurtBox>().OrderBy(h => (h.transform.position - searchOrigin).sqrMagnitude);
    }

    public class DeathRewards : MonoBehaviour
    {
        public PickupDropTable bossDropTable;
    }

    public static class BrotherKarmaUtils
    {
        // Mithrix, in either of his bodies.
        public static bool IsBrother(CharacterBody body)
        {
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            return name == "BrotherBody" || name == "BrotherHurtBody";
        }
    }
}
