// Stand-in for Unity's engine: UnityEngine.EventSystems, the event system that owns the UI's input.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }
}
