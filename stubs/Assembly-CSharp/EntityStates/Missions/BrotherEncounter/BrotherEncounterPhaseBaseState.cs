// Stand-in for the game: the phases of Mithrix's fight, each with its scripted encounter.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterPhaseBaseState : EntityState
    {
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();
    }

    public class Phase4 : BrotherEncounterPhaseBaseState
    {
    }
}
