// Stand-in for the game: the phases of the Echo of Providence fight, each with its scripted encounter.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class ProvidenceBossEncounterPhaseBaseState : EntityState
    {
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();
    }

    public class Phase4 : ProvidenceBossEncounterPhaseBaseState
    {
    }
}
