// Stand-in for the game: the HUD, its countdown timers, the boss health bar and the chat box, as plain data.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
    }

    public class TimerText : MonoBehaviour
    {
        public TMP_Text targetLabel;
        public double seconds;
    }

    // Shows its container while there is a boss group.
    public class HUDBossHealthBarController : MonoBehaviour
    {
        public GameObject container;
        public BossGroup currentBossGroup;
        public HGTextMeshProUGUI bossNameLabel;
        public HGTextMeshProUGUI bossSubtitleLabel;
        public Image fillRectImage;

        public void LateUpdate()
        {
            if (container) container.SetActive(currentBossGroup);
        }
    }

    public class ChatBox : MonoBehaviour
    {
        public TMP_InputField messagesText;
    }
}
