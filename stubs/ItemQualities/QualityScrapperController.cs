// Stand-in for the ItemQualities mod: the Quality Scrapper's controller, which marks a Quality Scrapper in the scene.
using UnityEngine;

namespace ItemQualities
{
    public class QualityScrapperController : MonoBehaviour
    {
    }
}
