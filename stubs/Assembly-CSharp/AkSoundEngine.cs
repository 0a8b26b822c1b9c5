// Stand-in for the game's sound engine (Wwise): there is no sound, so an emitter's position is not kept.
using UnityEngine;

public static class AkSoundEngine
{
    public static void SetObjectPosition(GameObject gameObject, Transform transform) { }
}
