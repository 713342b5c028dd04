// The screen, as lines: which window each window manager shows, and the modals and notifications as they open and close.
using System.Collections.Generic;
using Michsky.MUIP;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class ScreenLog
    {
        static readonly Dictionary<int, int> s_Windows = new Dictionary<int, int>();
        static readonly HashSet<int> s_Open = new HashSet<int>();

        // Called once a frame by the loop.
        public static void Poll()
        {
            foreach (var wm in Object.FindObjectsByType<WindowManager>(FindObjectsSortMode.None))
            {
                int id = wm.GetInstanceID();
                int index = wm.currentWindowIndex;
                if (s_Windows.TryGetValue(id, out int last) && last == index) continue;
                s_Windows[id] = index;
                if (index >= 0 && index < wm.windows.Count) Scene.Say($"screen: {wm.name} shows {wm.windows[index].windowName}");
            }
            // a closed modal or notification is hidden, so hidden ones are looked at too
            foreach (var m in Object.FindObjectsByType<ModalWindowManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                int id = m.GetInstanceID();
                if (m.isOn && s_Open.Add(id))
                    Scene.Say($"screen: modal {m.name} opens: {Text(m.windowTitle?.text ?? m.titleText)} | {Text(m.windowDescription?.text ?? m.descriptionText)}");
                else if (!m.isOn && s_Open.Remove(id)) Scene.Say($"screen: modal {m.name} closes");
            }
            foreach (var n in Object.FindObjectsByType<NotificationManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                int id = n.GetInstanceID();
                if (n.isOn && s_Open.Add(id)) Scene.Say($"screen: notification {n.name}: {Text(n.title)} | {Text(n.description)}");
                else if (!n.isOn) s_Open.Remove(id);
            }
        }

        static string Text(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\n", " ").Replace("<br>", " ");
    }
}
