// Stand-in for the game: namespaces that a part names in a using and takes nothing from (017's StormboundArmor.cs, 006's RoR2.ConVar).
namespace RoR2.Mecanim
{
    public static class Namespace { }
}

namespace RoR2.Networking
{
    public static class Namespace { }
}

namespace RoR2.UI
{
    public static class Namespace { }
}

namespace RoR2.ConVar
{
    public static class Namespace { }
}
