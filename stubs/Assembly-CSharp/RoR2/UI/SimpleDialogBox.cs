// Stand-in for the game: a dialog box with a header, a description and buttons, and the event system
// of a player's UI that owns it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;

            public TokenParamsPair(string token) => this.token = token;
        }

        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        public readonly List<string> buttonTokens = new List<string>();

        public static SimpleDialogBox Create(MPEventSystem owner = null) => new GameObject("SimpleDialogBox").AddComponent<SimpleDialogBox>();

        public void AddCancelButton(string token) => buttonTokens.Add(token);
    }
}
