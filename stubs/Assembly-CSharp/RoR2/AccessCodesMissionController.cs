// Stand-in for the game: the Access Codes mission, its controller and its nodes.
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public struct AccessCodesNodeData
    {
        public GameObject node;
        public int id;
    }

    public class AccessCodesMissionController : MonoBehaviour
    {
        public static AccessCodesMissionController instance;
        // Set, the mission is placed on every map that can have it.
        public static bool forceAccessNode;

        public int _currentCode;
        public int _finalCode;
        public AccessCodesNodeData[] nodes;
        public UnityEvent onTriggerAlternateFightServer = new UnityEvent();
        public ExpansionDef requiredExpansion;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void OnStartServer() { }

        public void ActivateCode() { }

        public bool RunHasRequiredExpansion() => Run.instance && (!requiredExpansion || Run.instance.IsExpansionEnabled(requiredExpansion));
    }
}
