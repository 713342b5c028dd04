/*
 * Drops a randomly chosen donut from above the screen and plays a sound when one is chomped. The
 * spawned controller receives this spawner in Sync, and each spawn is also reported to the toolbar
 * server.
 */
using EasterEggs;
using UnityEngine;

namespace UI
{
    public class DonutSpawner : MonoBehaviour
    {
        [SerializeField] private DonutController donutPrefab;
        [SerializeField] private DonutDataAsset donutDataAsset;
        [SerializeField] private Transform donutHolder;
        [SerializeField] private AudioSource audioSource;

        public void OnSpawnDonut()
        {
            // The int overload of Random.Range excludes its maximum, so the index stays within the
            // entries list.
            int randomDonutIndex = Random.Range(0, donutDataAsset.DonutDataEntires.Count);
            DonutDataAsset.DonutData donutData = donutDataAsset.DonutDataEntires[randomDonutIndex];

            // Both bounds are ints, so the x value is a whole number. For a width of 1920, it
            // falls between 200 and 1719.
            float randomXPos = Random.Range(200, Screen.width - 200);

            DonutController donutController = Instantiate(donutPrefab, donutHolder);
            // The donut starts 200 units above the top edge of the screen.
            donutController.transform.position = new Vector3(randomXPos, Screen.height + 200, 0f);
            donutController.Sync(donutData, this);
            
            Singleton<ToolbarServer>.main.SendDonut();
        }

        public void OnChomp()
        {
            audioSource.Play();
        }
    }
}
