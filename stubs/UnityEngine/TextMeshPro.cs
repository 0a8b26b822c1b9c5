// Stand-in for TextMeshPro: a UI text component as plain data.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
    }
}
