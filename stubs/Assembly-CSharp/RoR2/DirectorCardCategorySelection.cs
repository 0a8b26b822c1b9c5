// Stand-in for the game: a scene's director cards, by category.
using System;
using UnityEngine;

namespace RoR2
{
    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
        }

        public Category[] categories = new Category[0];

        // Keeps only the cards that pass.
        public void RemoveCardsThatFailFilter(Predicate<DirectorCard> predicate)
        {
            for (int i = 0; i < categories.Length; i++)
                categories[i].cards = Array.FindAll(categories[i].cards, predicate);
        }
    }
}
