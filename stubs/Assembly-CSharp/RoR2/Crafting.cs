// Stand-in for the game: craftable items, their recipes, and the crafting catalog with its lookup tables and queries.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class CraftableDef : ScriptableObject
    {
        public class Ingredient
        {
            public PickupIndex pickupIndex;
        }

        public class Recipe
        {
            public Ingredient[] ingredients = new Ingredient[0];
        }

        public ItemIndex itemIndex = ItemIndex.None;
        public Recipe[] recipes = new Recipe[0];
    }

    public static class CraftableCatalog
    {
        public class IngredientSlotEntry
        {
            public PickupIndex[] pickups;
        }

        public class RecipeEntry
        {
            public PickupIndex result;
            public IngredientSlotEntry[] possibleIngredients;
        }

        public static CraftableDef[] craftableDefs = new CraftableDef[0];
        public static List<RecipeEntry> allRecipes = new List<RecipeEntry>();
        public static Dictionary<PickupIndex, List<RecipeEntry>> pickupToIngredientSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
        public static Dictionary<PickupIndex, List<RecipeEntry>> resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();

        // The game's content is given through SetCraftableDefs.
        public static void Init() { }

        // One recipe entry per recipe of each def, found by its result and by each ingredient.
        public static void SetCraftableDefs(CraftableDef[] newCraftableDefs)
        {
            craftableDefs = newCraftableDefs;
            allRecipes = new List<RecipeEntry>();
            pickupToIngredientSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
            resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
            foreach (CraftableDef def in craftableDefs)
                foreach (CraftableDef.Recipe recipe in def.recipes)
                {
                    var entry = new RecipeEntry
                    {
                        result = PickupCatalog.FindPickupIndex(def.itemIndex),
                        possibleIngredients = recipe.ingredients.Select(i => new IngredientSlotEntry { pickups = new[] { i.pickupIndex } }).ToArray(),
                    };
                    allRecipes.Add(entry);
                    Add(resultToRecipeSearchTable, entry.result, entry);
                    foreach (CraftableDef.Ingredient i in recipe.ingredients) Add(pickupToIngredientSearchTable, i.pickupIndex, entry);
                }
        }

        static void Add(Dictionary<PickupIndex, List<RecipeEntry>> table, PickupIndex key, RecipeEntry entry)
        {
            if (!table.TryGetValue(key, out List<RecipeEntry> list)) table[key] = list = new List<RecipeEntry>();
            list.Add(entry);
        }

        static RecipeEntry[] Lookup(Dictionary<PickupIndex, List<RecipeEntry>> table, PickupIndex key)
            => table.TryGetValue(key, out List<RecipeEntry> list) ? list.ToArray() : new RecipeEntry[0];

        public static RecipeEntry[] GetAllRecipes() => allRecipes.ToArray();

        // The recipes with a slot that takes this ingredient.
        public static RecipeEntry[] FindRecipesThatCanAcceptIngredients(PickupIndex ingredient) => Lookup(pickupToIngredientSearchTable, ingredient);

        // The recipes that make or take this pickup.
        public static RecipeEntry[] FindAllRelatedRecipes(PickupIndex pickupIndex)
            => Lookup(resultToRecipeSearchTable, pickupIndex).Union(Lookup(pickupToIngredientSearchTable, pickupIndex)).ToArray();

        // The recipes whose every slot can be filled from these ingredients.
        public static RecipeEntry[] FindApplicableRecipesByIngredients(PickupIndex[] ingredients)
            => allRecipes.Where(r => r.possibleIngredients.All(s => s.pickups.Any(ingredients.Contains))).ToArray();
    }
}
