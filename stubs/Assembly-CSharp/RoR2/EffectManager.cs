// Stand-in for the game: effects, their catalog (filled from the content packs) and their spawning.
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation;
        public float scale;
        public GameObject rootObject;
        public uint genericUInt;
        public float genericFloat;
        public Color32 color = new Color32(255, 255, 255, 255);
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }

        public enum VFXIntensity { Low, Medium, High }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public bool shouldPool = true;

        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectCatalog
    {
        static EffectDef[] entries = new EffectDef[0];

        public static void SetEntries(EffectDef[] newEntries) => entries = newEntries;

        public static EffectDef FindEffectDef(GameObject prefab) => entries.FirstOrDefault(d => d.prefab == prefab);
    }

    public static class EffectManager
    {
        // The host is server and client at once: a registered effect is made here, with its data;
        // an unregistered one is refused, as the game does.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (EffectCatalog.FindEffectDef(effectPrefab) == null)
            {
                Debug.LogError("EffectManager: " + effectPrefab + " is not a registered effect.");
                return;
            }
            // The effect always faces Quaternion.identity here and effectData.rotation is ignored,
            // unlike the game's spawn, which applies that rotation.
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position }, transmit);

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            // muzzleName is ignored and the object's own position is used, unlike the game, which
            // places the flash at that muzzle child of the model.
            if (obj) SpawnEffect(effectPrefab, new EffectData { origin = obj.transform.position }, transmit);
        }
    }
}
