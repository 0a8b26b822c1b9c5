// Stand-in for the game: the Gilded Coast's mission states, the boss fight and its exit.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Missions.Goldshores
{
    public class GoldshoresBossfight : EntityState
    {
        public bool hasSpawnedBoss;
        public ScriptedCombatEncounter scriptedCombatEncounter;

        // The encounter's boss is not modelled: the fight only notes that it came.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBoss()
        {
            if (scriptedCombatEncounter) hasSpawnedBoss = true;
        }
    }

    // Aurelionite is beaten: the portal out opens.
    public class Exit : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            Run.instance.SetEventFlag("TitanGoldBossComplete");
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_GOLDSHORES_OPEN" });
        }
    }
}
