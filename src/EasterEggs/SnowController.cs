/*
 * Fades a snow image out and then destroys its object: nothing changes until snowMeltDuration
 * seconds after Start, then alpha falls by one fifth per second.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

namespace EasterEggs
{
    public class SnowController : MonoBehaviour
    {
        [SerializeField] private Image snowImage;

        [SerializeField] private float snowMeltDuration = 10.0f;
        private float snowMeltTimer;
        private float alpha = 1.0f;
        
        private void Update()
        {
            //Snow isn't gone yet, wait for more time to pass
            if (Mathf.Clamp01((Time.time - snowMeltTimer) / snowMeltDuration) < 1.0f) return;

            //Snow melts...
            alpha = Mathf.MoveTowards(alpha, 0f, Time.deltaTime / 5f);
            // With the default 10 seconds, fading starts at 10 s and alpha reaches 0 about 5 s
            // later; the tint stays white, so only opacity changes.
            snowImage.color = new Color(1.0f, 1.0f, 1.0f, alpha);

            //Becomes invisible
            if(alpha <= 0) Destroy(gameObject);
        }
        
        private void Start()
        {
            alpha = 1.0f;
            snowMeltTimer = Time.time;
        }
    }
}
