/*
 * On start, picks one sprite at random from the serialized list and spins the inherited body with
 * a random torque between -100 and 100. The integer Random.Range excludes the count, so every
 * index is valid, but an empty list throws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EasterEggs
{
    public class ChristmasOrnamentController : PhysicsObjectBase
    {
        [Space]
        [SerializeField] private List<Sprite> ornamentSprites = new List<Sprite>();
        [SerializeField] private Image ornamentImage;

        private void Start()
        {
            int randomOrnament = Random.Range(0, ornamentSprites.Count);
            ornamentImage.sprite = ornamentSprites[randomOrnament];

            rb.AddTorque(Random.Range(-100f, 100f));
        }
    }
}
