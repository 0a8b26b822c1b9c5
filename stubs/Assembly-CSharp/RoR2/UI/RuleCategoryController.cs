// Stand-in for the game: the lobby's panel of one rule category, with a button per choice.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class UIElementAllocator<T> where T : Component
    {
        public readonly List<T> elements = new List<T>();
    }

    public class RuleChoiceController : MonoBehaviour
    {
        public RuleChoiceDef choiceDef;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateFromVotes() { }
    }

    public class RuleCategoryController : MonoBehaviour
    {
        public GameObject popoutRandomButtonContainer;
        public UIElementAllocator<RuleChoiceController> popoutButtonIconAllocator = new UIElementAllocator<RuleChoiceController>();

        // One button for each choice of the category's rules.
        public void SetData(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            foreach (RuleChoiceController element in popoutButtonIconAllocator.elements) Destroy(element.gameObject);
            popoutButtonIconAllocator.elements.Clear();
            // Availability and ruleBook are ignored here, so every choice gets a button; the
            // game's panel leaves out choices the mask makes unavailable.
            foreach (RuleDef rule in categoryDef.children)
                foreach (RuleChoiceDef choice in rule.choices)
                {
                    var button = new GameObject(choice.localName).AddComponent<RuleChoiceController>();
                    button.transform.SetParent(transform);
                    button.choiceDef = choice;
                    popoutButtonIconAllocator.elements.Add(button);
                }
        }
    }
}
