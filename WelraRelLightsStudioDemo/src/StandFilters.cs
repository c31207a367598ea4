using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Sets one light's filters and shade from a few plain values, so the panel's switches
    /// just hand the light a different population each.
    /// </summary>
    [RequireComponent(typeof(StudioLight))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Filters")]
    public sealed class StandFilters : MonoBehaviour
    {
        public Vector2Int lightOrders = new(50, 59);
        public Vector2Int shadowOrders = new(30, 39);
        public StudioOccluder[] shade = new StudioOccluder[0];

        /// <summary>
        /// Fetched on every use. The component is required, so it is there.
        /// </summary>
        private StudioLight Light => GetComponent<StudioLight>();

        /// <summary>Light only from the lights-order range.</summary>
        public bool lightsOnly
        {
            get => Light.lightFilter.enabled;
            // Off hands back StudioSpriteFilter.Everything and drops the range.
            set => Light.lightFilter = value ? Range(lightOrders) : StudioSpriteFilter.Everything;
        }

        /// <summary>Cast only from the shadows-order range.</summary>
        public bool shadowsOnlyFrom
        {
            get => Light.shadowFilter.enabled;
            set => Light.shadowFilter = value ? Range(shadowOrders) : StudioSpriteFilter.Everything;
        }

        /// <summary>Ignore the stand's <see cref="shade"/> occluders.</summary>
        public bool ignoreShade
        {
            // True only when the list is non-empty, so with no shade set, turning this on reads
            // back false.
            get => Light.ignoreOccluders != null && Light.ignoreOccluders.Length > 0;
            set => Light.ignoreOccluders = value ? shade : new StudioOccluder[0];
        }

        /// <summary>
        /// Starts from Everything so the other fields keep their defaults. Only the order range
        /// narrows, for example to 50..59.
        /// </summary>
        private static StudioSpriteFilter Range(Vector2Int orders)
        {
            var filter = StudioSpriteFilter.Everything;
            filter.enabled = true;
            filter.orderChoice = StudioOrderChoice.Range;
            filter.orders = orders;
            return filter;
        }
    }
}
