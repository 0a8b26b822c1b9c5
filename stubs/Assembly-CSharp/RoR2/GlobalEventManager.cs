// Stand-in for the game: the global death event and the report it carries.
using System;

namespace RoR2
{
    public class DamageReport
    {
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
    }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onCharacterDeathGlobal;
    }
}
