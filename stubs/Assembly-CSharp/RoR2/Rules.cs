// Stand-in for the game: the lobby's rules (categories, rules and their choices), the catalog that
// builds them and a run's rule book of chosen choices.
using System;
using System.Collections.Generic;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum StageOrder { Normal, Random }

    public class RuleChoiceMask
    {
    }

    public class RuleCategoryDef
    {
        public string displayToken;
        public Func<bool> hiddenTest;
        public RuleCatalog.RuleCategoryType ruleCategoryType;
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleDef
    {
        public readonly string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleDef(string globalName, string displayToken) => this.globalName = globalName;

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null, bool excludeByDefault = false)
        {
            var choice = new RuleChoiceDef { ruleDef = this, localName = choiceName, extraData = extraData };
            choices.Add(choice);
            return choice;
        }

        public void MakeNewestChoiceDefault() => defaultChoiceIndex = choices.Count - 1;
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName;
        public object extraData;
        public Sprite sprite;
        public string tooltipNameToken;
        public string tooltipBodyToken;
        public Color tooltipNameColor;
        public string selectionUISound;
        public bool onlyShowInGameBrowserIfNonDefault;
        public ExpansionDef requiredExpansionDef;
        public EntitlementDef requiredEntitlementDef;
        public Func<RuleChoiceDef, string> getTooltipName;

        public static string GetOffTooltipNameFromToken(RuleChoiceDef ruleChoiceDef)
            => Language.GetString(ruleChoiceDef.tooltipNameToken) + " (Off)";
    }

    public static class RuleCatalog
    {
        public enum RuleCategoryType { VoteResultGrid, StripVote }

        public static readonly List<RuleCategoryDef> allCategoryDefs = new List<RuleCategoryDef>();
        public static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();

        // The game's own categories and rules; here only the stage order, Normal by default. It ends
        // on a plain AddRule call.
        public static void Init()
        {
            allCategoryDefs.Clear();
            allRuleDefs.Clear();
            AddCategory("RULE_HEADER_MISC", null, Color.gray, null, null, () => false, RuleCategoryType.VoteResultGrid, null);
            var stageOrder = new RuleDef("Misc.StageOrder", "RULE_MISC_STAGE_ORDER");
            stageOrder.AddChoice("Normal", StageOrder.Normal);
            stageOrder.MakeNewestChoiceDefault();
            stageOrder.AddChoice("Random", StageOrder.Random);
            AddRule(stageOrder);
        }

        public static RuleCategoryDef AddCategory(string displayToken, string subtitleToken, Color color, string emptyTipToken,
            string editToken, Func<bool> hiddenTest, RuleCategoryType ruleCategoryType, string helpToken)
        {
            // Color and the subtitle, tip, edit and help tokens are not stored in this stub, while
            // the game's category keeps them.
            var category = new RuleCategoryDef { displayToken = displayToken, hiddenTest = hiddenTest, ruleCategoryType = ruleCategoryType };
            allCategoryDefs.Add(category);
            return category;
        }

        // The rule joins the latest category.
        public static void AddRule(RuleDef ruleDef)
        {
            allCategoryDefs[allCategoryDefs.Count - 1].children.Add(ruleDef);
            allRuleDefs.Add(ruleDef);
        }
    }

    // One chosen choice per rule.
    public class RuleBook
    {
        readonly List<RuleChoiceDef> chosen = new List<RuleChoiceDef>();

        public StageOrder stageOrder
            => chosen.Find(c => c.ruleDef.globalName == "Misc.StageOrder")?.extraData is StageOrder order ? order : StageOrder.Normal;

        public void ApplyChoice(RuleChoiceDef choiceDef)
        {
            chosen.RemoveAll(c => c.ruleDef == choiceDef.ruleDef);
            chosen.Add(choiceDef);
        }

        public bool IsChoiceActive(RuleChoiceDef choiceDef) => chosen.Contains(choiceDef);
    }
}
