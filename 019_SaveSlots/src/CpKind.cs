/*
 * Enumerates the CpKind values; None comes first, so it is the zero default.
 */
namespace SaveSlots
{
    internal enum CpKind
    {
        None,
        Shrine,
        Teleporter,
        Mithrix,
        FalseSon,
        Voidling,
    }
}
