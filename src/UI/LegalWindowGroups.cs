/*
 * Switches between two groups of objects so that only one is active; each method shows one group
 * and hides the other.
 */
using UnityEngine;

namespace UI
{
    public class LegalWindowGroups : MonoBehaviour
    {
        [SerializeField] private GameObject group1;
        [SerializeField] private GameObject group2;

        public void SetFirstGroup()
        {
            group1.SetActive(true);
            group2.SetActive(false);
        }

        public void SetSecondGroup()
        {
            group1.SetActive(false);
            group2.SetActive(true);
        }
    }
}
