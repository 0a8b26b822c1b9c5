// Stand-in for the game: the objective panel and its trackers, each giving an objective's text.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class ObjectivePanelController : MonoBehaviour
    {
        public abstract class ObjectiveTracker
        {
            public string baseToken;
            public string cachedString;

            // The text is rebuilt when it changed.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsDirty() => cachedString != GenerateString();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GenerateString() => Language.GetString(baseToken);
        }
    }
}
