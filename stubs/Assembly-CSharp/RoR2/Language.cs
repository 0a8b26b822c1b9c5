// Stand-in for the game: a language's strings. The game's texts are not shipped, so a token stands for itself.
namespace RoR2
{
    public class Language
    {
        public string GetLocalizedStringByToken(string token) => token;
    }
}
