// Stand-in for the game: the current stage, which announces its start.
using System;
using UnityEngine;

namespace RoR2
{
    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        public void Start() => onStageStartGlobal?.Invoke(this);
    }
}
