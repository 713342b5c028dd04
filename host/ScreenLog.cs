// The screen, as lines: which window each window manager shows, the modals (again when their text changes while open) and notifications
// as they open and close, and each shown text as it shows and changes (read once a second).
using System.Collections.Generic;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class ScreenLog
    {
        static readonly Dictionary<int, int> s_Windows = new Dictionary<int, int>();
        static readonly HashSet<int> s_Open = new HashSet<int>();
        static readonly Dictionary<int, string> s_Modals = new Dictionary<int, string>();
        static Dictionary<int, string> s_Texts = new Dictionary<int, string>();
        static float s_NextRead = 1;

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
                string text = $"{Text(m.windowTitle?.text ?? m.titleText)} | {Text(m.windowDescription?.text ?? m.descriptionText)}";
                if (m.isOn && !(s_Modals.TryGetValue(id, out var last) && last == text))
                {
                    s_Modals[id] = text;
                    Scene.Say($"screen: modal {m.name} opens: {text}");
                }
                else if (!m.isOn && s_Modals.Remove(id)) Scene.Say($"screen: modal {m.name} closes");
            }
            foreach (var n in Object.FindObjectsByType<NotificationManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                int id = n.GetInstanceID();
                if (n.isOn && s_Open.Add(id)) Scene.Say($"screen: notification {n.name}: {Text(n.title)} | {Text(n.description)}");
                else if (!n.isOn) s_Open.Remove(id);
            }
            if (Time.realtimeSinceStartup < s_NextRead) return;
            s_NextRead = Time.realtimeSinceStartup + 1;
            // the texts of modals and notifications are in their lines above
            var shown = new Dictionary<int, string>();
            foreach (var t in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID))
            {
                string text = Text(t.text);
                if (text.Length == 0 || t.GetComponentInParent<ModalWindowManager>() != null || t.GetComponentInParent<NotificationManager>() != null) continue;
                shown[t.GetInstanceID()] = text;
                if (!(s_Texts.TryGetValue(t.GetInstanceID(), out var last) && last == text)) Scene.Say($"screen: {t.transform.parent?.name}/{t.name}: {text}");
            }
            s_Texts = shown;
        }

        static string Text(string s) => string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s.Replace("\n", " ").Replace("<br>", " "), "<[^>]*>", "").Trim();
    }
}
