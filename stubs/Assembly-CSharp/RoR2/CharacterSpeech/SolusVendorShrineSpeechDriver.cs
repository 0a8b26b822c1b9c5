// Stand-in for the game: the Computational Exchange vendor's lines, said in the chat.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.CharacterSpeech
{
    public class SolusVendorShrineSpeechDriver : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SayGetOut() => Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "SOLUSVENDOR_GET_OUT" });
    }
}
