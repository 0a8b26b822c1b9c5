// Stand-in for the ItemQualities mod: the quality tiers, lowest first.
namespace ItemQualities
{
    public enum QualityTier { Uncommon, Rare, Epic, Legendary }
}
