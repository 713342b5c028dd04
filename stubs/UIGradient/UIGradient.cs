// Stand-in for UIGradient (a UI effect that tints its graphic with a colour gradient): holds the gradient and its offset; no drawing here.
using UnityEngine;

public class UIGradient : MonoBehaviour
{
    [SerializeField] [Range(-1f, 1f)] private float offset;

    /// <summary>Where the gradient sits across the graphic, from -1 to 1.</summary>
    public float Offset
    {
        get => offset;
        set => offset = Mathf.Clamp(value, -1f, 1f);
    }
}
