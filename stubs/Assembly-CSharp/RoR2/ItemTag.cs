// Stand-in for the game: the tags of an item (the parts name them by number).
namespace RoR2
{
    public enum ItemTag { Any }
}
