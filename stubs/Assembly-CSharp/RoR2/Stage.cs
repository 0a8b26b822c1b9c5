// Stand-in for the game: the current stage, which announces its start (to the server too).
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;

        public void Start()
        {
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }
    }
}
