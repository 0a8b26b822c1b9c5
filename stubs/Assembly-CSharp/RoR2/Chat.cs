// Stand-in for the game: the chat, keeping the lines sent to everyone.
using System.Collections.Generic;

namespace RoR2
{
    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        public static void SendBroadcastChat(ChatMessageBase message) => log.Add(message.ConstructChatString());

        // No language is loaded, so a token reads as itself.
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;

            public override string ConstructChatString() => baseToken;
        }
    }
}
