// Stand-in for the game: the debuff-immunity check; with no immunity item it blocks nothing.
using System.Runtime.CompilerServices;

namespace RoR2.Items
{
    public class ImmuneToDebuffBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryApplyOverride(CharacterBody body) => false;
    }
}
