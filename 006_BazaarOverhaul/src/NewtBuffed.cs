/*
 * Defines a Unity component that declares no fields or methods of its own.
 */
using UnityEngine;

namespace BazaarOverhaul;

public class NewtBuffed : MonoBehaviour
{
}
