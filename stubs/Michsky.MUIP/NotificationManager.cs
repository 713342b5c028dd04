// Stand-in for Michsky.MUIP.NotificationManager (a pop-up notification of the Michsky UI kit): opens with its title and description, closes after its timer.
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class NotificationManager : MonoBehaviour
    {
        public Sprite icon;
        public string title = "Notification Title";
        [TextArea] public string description = "Notification description";
        public Image iconObj;
        public TextMeshProUGUI titleObj;
        public TextMeshProUGUI descriptionObj;

        public float timer = 3f;
        public bool isOn;

        public UnityEvent onOpen = new UnityEvent();
        public UnityEvent onClose = new UnityEvent();

        public void Open()
        {
            if (isOn) return;
            gameObject.SetActive(true);
            isOn = true;
            UpdateUI();
            onOpen.Invoke();
            StartCoroutine(CloseAfterTimer());
        }

        public void Close()
        {
            if (!isOn) return;
            isOn = false;
            StopAllCoroutines();
            onClose.Invoke();
            gameObject.SetActive(false);
        }

        public void UpdateUI()
        {
            if (iconObj != null && icon != null) iconObj.sprite = icon;
            if (titleObj != null) titleObj.text = title;
            if (descriptionObj != null) descriptionObj.text = description;
        }

        private IEnumerator CloseAfterTimer()
        {
            yield return new WaitForSeconds(timer);
            Close();
        }
    }
}
