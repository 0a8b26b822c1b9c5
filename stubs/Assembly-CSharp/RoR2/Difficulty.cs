// Stand-in for the game: the difficulties' names, empty until SetDifficultyDefs fills it.
namespace RoR2
{
    public class DifficultyDef
    {
        public string nameToken;

        /// <summary>
        /// Unlike the game's constructor, this one takes only the name token.
        /// </summary>
        public DifficultyDef(string nameToken) => this.nameToken = nameToken;
    }

    public static class DifficultyCatalog
    {
        static DifficultyDef[] difficultyDefs = new DifficultyDef[0];

        public static void SetDifficultyDefs(DifficultyDef[] newDifficultyDefs) => difficultyDefs = newDifficultyDefs;

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex)
            => difficultyIndex >= 0 && (int)difficultyIndex < difficultyDefs.Length ? difficultyDefs[(int)difficultyIndex] : null;
    }
}
