// Stand-in for the game: the game modes (a run's kind) by index, and the lobby that picks one.
using UnityEngine;

namespace RoR2
{
    public enum GameModeIndex { Invalid = -1 }

    public static class GameModeCatalog
    {
        static string[] gameModeNames = new string[0];

        public static void SetGameModes(string[] newGameModeNames) => gameModeNames = newGameModeNames;

        public static string GetGameModeName(GameModeIndex gameModeIndex)
            => gameModeIndex >= 0 && (int)gameModeIndex < gameModeNames.Length ? gameModeNames[(int)gameModeIndex] : null;
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance;

        public GameModeIndex gameModeIndex;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
