/*
 * Holds per-voice radio settings that Unity can serialize and that InitializeRandom fills with
 * random values.
 */
namespace ATC
{
    using UnityEngine;

    [System.Serializable]
    public class RadioCommunicationProperties
    {
        [field: SerializeField]
        public int AudioSnapshotIndex { get; private set; }
        [field: SerializeField]
        public int StaticIntensity { get; private set; }
        [field: SerializeField]
        public bool UseAudioTone { get; private set; }

        public void InitializeRandom()
        {
            // Integer Random.Range excludes its upper bound, giving snapshot index 0 to 4, static
            // intensity 1 to 5, and a one-in-six chance of the tone.
            int rand = Random.Range(0, 5);
            AudioSnapshotIndex = rand;
            rand = Random.Range(1, 6);
            StaticIntensity = rand;
            rand = Random.Range(0, 6);
            UseAudioTone = rand == 0;
        }
    }
}
