// Stand-in for the game: MUL-T's Power Mode state, which gives its bonus buff while it lasts.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Toolbot
{
    public class ToolbotDualWieldBase : EntityState
    {
        public static BuffDef bonusBuff;
        public bool applyBonusBuff;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            if (applyBonusBuff && characterBody) characterBody.AddBuff(bonusBuff);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            if (applyBonusBuff && characterBody) characterBody.RemoveBuff(bonusBuff);
        }
    }
}
