// Stand-in for the game: the HG namespace, which a part names in a using; nothing in it is called.
namespace HG
{
    public static class ArrayUtils
    {
    }
}
