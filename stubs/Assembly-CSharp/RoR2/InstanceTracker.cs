// Stand-in for the game: the live instances of a type, each added and removed by the instance itself.
using System.Collections.Generic;

namespace RoR2
{
    public static class InstanceTracker
    {
        static class Instances<T>
        {
            public static readonly List<T> list = new List<T>();
        }

        public static List<T> GetInstancesList<T>() => Instances<T>.list;

        public static void Add<T>(T instance) => Instances<T>.list.Add(instance);

        public static void Remove<T>(T instance) => Instances<T>.list.Remove(instance);
    }
}
