// Stand-in for the game: the first expansion's content, blank defs named after their fields.
namespace RoR2
{
    public static class DLC1Content
    {
        public static class Equipment
        {
            public static EquipmentDef BossHunter;
            static Equipment() => RoR2Content.Blank(typeof(Equipment));
        }
    }
}
