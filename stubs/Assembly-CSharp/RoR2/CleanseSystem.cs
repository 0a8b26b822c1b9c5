// Stand-in for the game: cleansing a body of its debuffs and damage-over-time stacks.
using System.Linq;

namespace RoR2
{
    public static class CleanseSystem
    {
        /// <summary>
        /// Ignores removeStun and removeNearbyProjectiles; the game ends stuns and destroys nearby
        /// enemy projectiles.
        /// </summary>
        public static void CleanseBodyServer(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (removeDebuffs)
                foreach (BuffIndex buff in characterBody.activeBuffsList.Where(b => BuffCatalog.GetBuffDef(b) && BuffCatalog.GetBuffDef(b).isDebuff))
                    characterBody.SetBuffCount(buff, 0);
            DotController dots = DotController.FindDotController(characterBody.gameObject);
            if (removeDots && dots) dots.dotStackList.Clear();
        }
    }
}
