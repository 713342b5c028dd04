// Stand-in for Michsky.MUIP.WindowManager (tabbed windows of the Michsky UI kit): shows one window of its list at a time, by name or index.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.MUIP
{
    public class WindowManager : MonoBehaviour
    {
        [Serializable]
        public class WindowItem
        {
            public string windowName = "My Window";
            public GameObject windowObject;
        }

        [Serializable]
        public class WindowChangeEvent : UnityEvent<int> { }

        public List<WindowItem> windows = new List<WindowItem>();
        public int currentWindowIndex = 0;
        public WindowChangeEvent onWindowChange = new WindowChangeEvent();

        private void Start()
        {
            if (windows.Count == 0) return;
            if (currentWindowIndex < 0 || currentWindowIndex >= windows.Count) currentWindowIndex = 0;
            for (int i = 0; i < windows.Count; i++)
            {
                if (windows[i].windowObject != null) windows[i].windowObject.SetActive(i == currentWindowIndex);
            }
        }

        /// <summary>Shows the window of that name and hides the current one; an unknown or current name does nothing.</summary>
        public void OpenWindow(string newWindow)
        {
            int index = windows.FindIndex(w => w.windowName == newWindow);
            if (index < 0 || index == currentWindowIndex) return;

            WindowItem current = currentWindowIndex >= 0 && currentWindowIndex < windows.Count ? windows[currentWindowIndex] : null;
            if (current?.windowObject != null) current.windowObject.SetActive(false);

            currentWindowIndex = index;
            if (windows[index].windowObject != null) windows[index].windowObject.SetActive(true);
            onWindowChange.Invoke(index);
        }

        public void OpenWindowByIndex(int windowIndex)
        {
            if (windowIndex < 0 || windowIndex >= windows.Count) return;
            OpenWindow(windows[windowIndex].windowName);
        }

        public void NextWindow()
        {
            if (currentWindowIndex < windows.Count - 1) OpenWindowByIndex(currentWindowIndex + 1);
        }
    }
}
