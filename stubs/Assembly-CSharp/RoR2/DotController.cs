// Stand-in for the game: damage-over-time stacks on a body; an attacker adds none past its stack limit.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public uint? maxStacksFromAttacker;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, LunarRuin }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
        }

        public readonly List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            InflictDotInfo info = inflictDotInfo;
            if (!info.victimObject) return;
            DotController controller = FindDotController(info.victimObject);
            if (!controller) controller = info.victimObject.AddComponent<DotController>();
            int fromAttacker = controller.dotStackList.FindAll(s => s.dotIndex == info.dotIndex && s.attackerObject == info.attackerObject).Count;
            if (info.maxStacksFromAttacker.HasValue && fromAttacker >= info.maxStacksFromAttacker.Value) return;
            // Stacks are only recorded here: their timers never run down and no damage ticks,
            // unlike the game's controller, which damages the victim at each interval.
            controller.dotStackList.Add(new DotStack { dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = info.duration, totalDuration = info.duration });
        }
    }
}
