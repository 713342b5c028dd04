/*
 * Keeps a scrollbar handle from shrinking below a set size by checking it every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ScrollbarHandleMinSize : MonoBehaviour
    {
        [SerializeField] private Scrollbar scrollbar;
        [SerializeField] private float minHandleSize = 0.15f;

        private void LateUpdate()
        {
            // For example, with the default minimum a size of 0.05 becomes 0.15, while larger
            // sizes are left alone.
            if (scrollbar.size < minHandleSize)
            {
                scrollbar.size = minHandleSize;
            }
        }
    }
}
