// Stand-in for the game: a map's graph of navigation nodes.
using UnityEngine;

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public struct Node
        {
            public Vector3 position;
        }

        public Node[] nodes = new Node[0];
    }
}
