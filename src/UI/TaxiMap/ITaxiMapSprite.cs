using UnityEngine;

namespace UI.TaxiMap {
    /// <summary>
    /// A label on the taxi map, placed on screen at its world position each frame.
    /// </summary>
    public interface ITaxiMapSprite
    {
        RectTransform RectTransform { get; }
        WorldPosition WorldPos { get; }
        string TextValue { get; }
    }
}
