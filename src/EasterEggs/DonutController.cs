/*
 * A clickable physics donut that loses one bite per short click. Sync must run first to set its
 * sprite sequence and spawner. Each quick click advances to the next sprite and notifies the
 * spawner. The object destroys itself once the bite count reaches the number of sprites.
 */
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EasterEggs
{
    public class DonutController : PhysicsObjectBase
    {
        [SerializeField] private Image donutImage;

        private DonutDataAsset.DonutData donutData;
        private DonutSpawner donutSpawner;

        private int donutChomps = 0;
        private int donutChompsMax = 0;

        public void Sync(DonutDataAsset.DonutData donutData, DonutSpawner donutSpawner)
        {
            this.donutData = donutData;
            this.donutSpawner = donutSpawner;

            donutChomps = 0;
            donutChompsMax = donutData.donutSprites.Count;
            donutImage.sprite = donutData.donutSprites[0];
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            // A press released within 0.1 s of startClickTime counts as a chomp; longer presses
            // only reach the base handler.
            if (Time.time - startClickTime < 0.1f)
            {
                OnChomp();
            }

            base.OnPointerUp(eventData);
        }

        private void OnChomp()
        {
            donutChomps++;

            donutSpawner.OnChomp();

            // Example: with three sprites, the third chomp makes the count 3 and destroys the
            // donut, so index 3 is never read.
            if (donutChomps >= donutChompsMax)
            {
                Destroy(gameObject);

                return;
            }

            donutImage.sprite = donutData.donutSprites[donutChomps];
        }
    }
}
