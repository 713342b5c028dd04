/*
 * Plays voice clips shuffle-bag style: each play picks a random clip from a working copy of the
 * list and removes it. The copy is refilled once it empties, so no clip repeats until all have
 * played. A stop event halts whatever is playing.
 */
using System.Linq;
using UnityEngine;

    /// <summary>
    /// Plays a random clip from a pool without repeating until the whole pool has been played.
    /// </summary>
    namespace UI {
        public class VoiceSamplePool : MonoBehaviour
        {
            [SerializeField]
            private AudioSource audioSource;
            [SerializeField]
            private System.Collections.Generic.List<AudioClip> clips = new System.Collections.Generic.List<AudioClip>();
            [SerializeField]
            private VoidEvent onStopAllVoiceSamples;

            private System.Collections.Generic.List<AudioClip> clipPool = new System.Collections.Generic.List<AudioClip>();

            private void Start()
            {
                // The working pool is a copy, so removing clips from it leaves the serialized list
                // intact as the refill source.
                clipPool = clips.ToList();
            }

            private void OnStopSample()
            {
                audioSource.Stop();
            }

            public void OnPlayFromPool()
            {
                OnStopSample();

                // The integer overload of Random.Range excludes its upper bound, so a pool of 3
                // yields index 0, 1 or 2.
                int index = Random.Range(0, clipPool.Count);
                audioSource.clip = clipPool[index];
                clipPool.RemoveAt(index);

                audioSource.Play();

                // Refilling right after the last removal means the next call draws from the full
                // list again.
                if (clipPool.Count == 0)
                {
                    clipPool = clips.ToList();
                }
            }

            private void OnEnable()
            {
                onStopAllVoiceSamples.OnEvent += OnStopSample;
            }

            private void OnDisable()
            {
                onStopAllVoiceSamples.OnEvent -= OnStopSample;
            }
        }
    }
