// Stand-in for the game: namespaces that a part names in a using and takes nothing from (017's StormboundArmor.cs, 006's RoR2.ConVar, 019's Restore.cs).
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

namespace RoR2.Artifacts
{
    public static class Namespace { }
}

namespace RoR2.CharacterAI
{
    public static class Namespace { }
}

namespace RoR2.ConVar
{
    public static class Namespace { }
}
