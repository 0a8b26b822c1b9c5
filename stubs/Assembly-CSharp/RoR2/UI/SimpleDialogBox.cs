// Stand-in for the game: a dialog box on its own canvas (header, description, a button template and
// the buttons added to it), the event system of a player's UI that owns it, the multiplayer button,
// the tooltip and the lobby screen.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
    }

    public class MPButton : Button
    {
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string overrideBodyText = "";
    }

    // The lobby's character select screen.
    public class CharacterSelectController : MonoBehaviour
    {
        public void Awake() { }
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;

            public TokenParamsPair(string token) => this.token = token;
        }

        public GameObject rootObject;
        public TextMeshProUGUI headerLabel;
        public TextMeshProUGUI descriptionLabel;
        // Inactive template of the dialog's buttons: an MPButton with its label below it.
        public GameObject buttonPrefab;

        TokenParamsPair header, description;

        public TokenParamsPair headerToken { get => header; set { header = value; headerLabel.text = Language.GetString(value.token); } }
        public TokenParamsPair descriptionToken { get => description; set { description = value; descriptionLabel.text = Language.GetString(value.token); } }

        // The root canvas spans a 1920x1080 screen; the box's panel stacks the header, the
        // description and the buttons.
        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            var root = new GameObject("SimpleDialogBox", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(root.transform, false);
            panel.AddComponent<VerticalLayoutGroup>();
            panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var box = panel.AddComponent<SimpleDialogBox>();
            box.rootObject = root;
            box.headerLabel = Label("Header", panel.transform);
            box.descriptionLabel = Label("Description", panel.transform);
            box.buttonPrefab = new GameObject("Button", typeof(RectTransform), typeof(MPButton));
            box.buttonPrefab.transform.SetParent(panel.transform, false);
            Label("Text", box.buttonPrefab.transform);
            box.buttonPrefab.SetActive(false);
            return box;
        }

        static TextMeshProUGUI Label(string name, Transform parent)
        {
            var label = new GameObject(name, typeof(RectTransform));
            label.transform.SetParent(parent, false);
            label.AddComponent<LanguageTextMeshController>();
            return label.AddComponent<TextMeshProUGUI>();
        }

        // A button that closes the dialog.
        public MPButton AddCancelButton(string token)
        {
            var button = Object.Instantiate(buttonPrefab, transform);
            button.SetActive(true);
            button.GetComponentInChildren<TextMeshProUGUI>().text = Language.GetString(token);
            var mpButton = button.GetComponent<MPButton>();
            mpButton.onClick.AddListener(() => Destroy(rootObject));
            return mpButton;
        }
    }
}
