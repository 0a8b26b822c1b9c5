// Stand-in for the game: who interacts, and whether an interactable can be used.
using UnityEngine;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
    }

    public class Interactor : MonoBehaviour
    {
    }
}
