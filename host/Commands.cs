// What the player's mouse and keyboard would deliver, from lines of standard input: click, type, slide, choose, key, wait, quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Commands
    {
        public const string Help = "commands: click <object>, type <object> <text>, slide <slider> <value>, choose <dropdown> <item>, "
            + "key <action | Map/Action | <Device>/control | KeyCode>, wait <seconds>, quit";

        static readonly System.Collections.Concurrent.ConcurrentQueue<string> s_Lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        static System.Collections.IEnumerator s_Current;

        public static void Enqueue(string line) => s_Lines.Enqueue(line);

        // Called on the main thread between frames: runs the commands one after the other, a step (and at most one command) a frame.
        public static void Pump()
        {
            if (s_Current == null)
            {
                if (!s_Lines.TryDequeue(out var line)) return;
                s_Current = Run(line);
            }
            bool more;
            try { more = s_Current.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) s_Current = null;
        }

        // Reads lines on a background thread and queues each command for the main thread; the end of input quits.
        public static Thread StartReading(System.IO.TextReader input)
        {
            var t = new Thread(() =>
            {
                string line;
                while ((line = SafeRead(input)) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("wait ") && double.TryParse(line.Substring(5), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, seconds)));
                        continue;
                    }
                    Enqueue(line);
                    if (line == "quit") return;
                }
                Enqueue("quit");
            }) { IsBackground = true, Name = "stdin" };
            t.Start();
            return t;
        }

        static string SafeRead(System.IO.TextReader input)
        {
            try { return input.ReadLine(); }
            catch (Exception) { return null; }
        }

        // One command, run on the main thread; it yields where it waits for the next frame.
        public static System.Collections.IEnumerator Run(string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "click":
                    if (rest.StartsWith("\"")) rest = NameAndRest(rest).name;
                    if (Find(rest, out _) != null) { Click(rest); break; }
                    // no object of that name: the immediate-mode button of that label, pressed in the next GUI pass
                    Scene.Say("click " + rest);
                    GUI.pressedButton = rest;
                    yield return null;
                    if (GUI.pressedButton == rest) { GUI.pressedButton = null; Scene.Say($"no object or button named '{rest}'"); }
                    break;
                case "type":
                    {
                        var (name, text) = NameAndRest(rest);
                        if (Find(name, out _) == null)
                        {
                            // the immediate-mode text field after the caption of that name takes the text in the next GUI pass
                            Scene.Say($"type {name} \"{text}\"");
                            (GUI.typedCaption, GUI.typedText) = (name, text);
                            yield return null;
                            if (GUI.typedCaption == name) { GUI.typedCaption = null; Scene.Say($"no object or text field named '{name}'"); }
                            break;
                        }
                        var steps = Type(name, text);
                        while (steps.MoveNext()) yield return null;
                        break;
                    }
                case "slide":
                    {
                        var (name, value) = NameAndRest(rest);
                        Slide(name, value);
                        break;
                    }
                case "choose":
                    {
                        var (name, item) = NameAndRest(rest);
                        Choose(name, item);
                        break;
                    }
                case "key":
                    {
                        var steps = Key(rest);
                        while (steps.MoveNext()) yield return null;
                        break;
                    }
                case "quit":
                    Scene.Say("quit");
                    PlayerLoop.Quit();
                    break;
                default:
                    Scene.Say("unknown command '" + line + "'; " + Help);
                    break;
            }
        }

        // The object's name (in quotes when it holds spaces), then the rest of the line.
        static (string name, string rest) NameAndRest(string line)
        {
            int end = line.StartsWith("\"") ? line.IndexOf('"', 1) : -1;
            if (end > 0) return (line.Substring(1, end - 1), line.Substring(end + 1).Trim());
            int sp = line.IndexOf(' ');
            return sp < 0 ? (line, "") : (line.Substring(0, sp), line.Substring(sp + 1));
        }

        // The live object of that name (or path ending "parent/child"), shown ones first; "Owner.field.field" is the part an
        // object's script holds in that field (two parts of one name, such as the options' two voice-quality dropdowns).
        public static GameObject Find(string name, out bool hidden)
        {
            hidden = false;
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.Split('/');
            GameObject hiddenMatch = null;
            foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (!Matches(go.transform, parts)) continue;
                if (Shown(go)) return go;
                hiddenMatch ??= go;
            }
            hidden = hiddenMatch != null;
            if (hiddenMatch == null && name.Contains('.')) return Part(name, out hidden);
            return hiddenMatch;
        }

        static GameObject Part(string name, out bool hidden)
        {
            string[] fields = name.Split('.');
            var owner = Find(fields[0], out hidden);
            if (owner == null) return null;
            foreach (var script in owner.GetComponents<MonoBehaviour>())
            {
                object o = script;
                for (int i = 1; i < fields.Length && o != null; i++)
                    o = o.GetType().GetField(fields[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(o);
                if (o is Component part && part != null)
                {
                    hidden = !Shown(part.gameObject);
                    return part.gameObject;
                }
            }
            return null;
        }

        // Shown: active, within no modal that is not open, within no main window's panel while its window is not open (a panel the
        // code finds stays awake beside the windows), and while a shown modal is open, within an open one (a modal covers the rest).
        static bool Shown(GameObject go, bool covered = true)
        {
            if (!go.activeInHierarchy) return false;
            var main = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).FirstOrDefault(m => m.GetType().FullName == "UI.MainInterface");
            var wm = main?.GetType().GetField("windowManger", Instance)?.GetValue(main) as WindowManager;
            string open = wm != null && wm.currentWindowIndex >= 0 && wm.currentWindowIndex < wm.windows.Count ? wm.windows[wm.currentWindowIndex].windowName : null;
            for (var t = go.transform; t != null; t = t.parent)
            {
                var modal = t.GetComponent<ModalWindowManager>();
                if (modal != null && !modal.isOn) return false;
                foreach (var (window, field) in SceneContent.MainWindows)
                    if (wm != null && field != null && window != open && main.GetType().GetField(field, Instance)?.GetValue(main) is Component panel
                        && panel != null && panel.transform == t) return false;
            }
            return !covered || go.GetComponentInParent<ModalWindowManager>() != null
                || !Object.FindObjectsByType<ModalWindowManager>(FindObjectsSortMode.None).Any(m => m.isOn && Shown(m.gameObject, false));
        }

        const System.Reflection.BindingFlags Instance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        static bool Matches(Transform t, string[] parts)
        {
            for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
            {
                if (t == null) return false;
                string n = t.name.EndsWith("(Clone)") ? t.name.Substring(0, t.name.Length - 7) : t.name;
                if (n != parts[i] && t.name != parts[i]) return false;
            }
            return true;
        }

        static GameObject Target(string name)
        {
            var go = Find(name, out bool hidden);
            if (go == null) Scene.Say($"no object named '{name}'");
            else if (hidden) { Scene.Say($"'{name}' is not shown"); return null; }
            return go;
        }

        static PointerEventData Pointer() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };

        public static void Click(string name)
        {
            var go = Target(name);
            if (go == null) return;
            Scene.Say("click " + name);
            var selectable = go.GetComponent<UnityEngine.UI.Selectable>();
            if (selectable != null && !selectable.IsInteractable()) { Scene.Say($"'{name}' is not interactable"); return; }
            var data = Pointer();
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerUpHandler);
            if (!ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler))
                Scene.Say($"'{name}' takes no clicks");
        }

        // Drags the slider to the value (kept to its range, as a drag is); the slider raises onValueChanged as in Unity.
        public static void Slide(string name, string value)
        {
            var go = Target(name);
            if (go == null) return;
            var slider = go.GetComponent<UnityEngine.UI.Slider>();
            if (slider == null) { Scene.Say($"'{name}' is not a slider"); return; }
            if (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
            {
                Scene.Say($"'{value}' is not a number");
                return;
            }
            if (!slider.IsInteractable()) { Scene.Say($"'{name}' is not interactable"); return; }
            Scene.Say($"slide {name} {value}");
            slider.value = v;
        }

        // Opens the dropdown and clicks the item of that name: the dropdown selects it and raises the item's and its own events.
        public static void Choose(string name, string item)
        {
            var go = Target(name);
            if (go == null) return;
            var dropdown = go.GetComponent<CustomDropdown>();
            if (dropdown == null) { Scene.Say($"'{name}' is not a dropdown"); return; }
            int index = dropdown.items.FindIndex(i => string.Equals(i.itemName, item, StringComparison.OrdinalIgnoreCase));
            if (index < 0) { Scene.Say($"'{name}' has no item '{item}' (items: {string.Join(", ", dropdown.items.Select(i => i.itemName))})"); return; }
            Scene.Say($"choose {name} {dropdown.items[index].itemName}");
            dropdown.ChangeDropdownInfo(index);
        }

        // Focuses the field as a click would, types the text over what it holds (over the next frames, as keys arrive), then moves
        // the focus away so the field ends its edit.
        public static System.Collections.IEnumerator Type(string name, string text)
        {
            var go = Target(name);
            if (go == null) yield break;
            var field = go.GetComponentInChildren<TMP_InputField>();
            if (field == null) { Scene.Say($"'{name}' is not a text field"); yield break; }
            Scene.Say($"type {name} \"{text}\"");
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            ExecuteEvents.Execute(field.gameObject, Pointer(), ExecuteEvents.pointerClickHandler);
            yield return null;
            // the field took the focus: select what it holds, then the keys arrive
            field.selectionStringAnchorPosition = 0;
            field.selectionStringFocusPosition = field.text.Length;
            Input.TypeText(text.Length == 0 ? "\b" : text);
            yield return null;
            if (EventSystem.current.currentSelectedGameObject == field.gameObject) EventSystem.current.SetSelectedGameObject(null);
        }

        static readonly Dictionary<Key, KeyCode> s_LegacyKeys = new Dictionary<Key, KeyCode>
        {
            [UnityEngine.InputSystem.Key.Enter] = KeyCode.Return, [UnityEngine.InputSystem.Key.NumpadEnter] = KeyCode.KeypadEnter,
            [UnityEngine.InputSystem.Key.LeftCtrl] = KeyCode.LeftControl, [UnityEngine.InputSystem.Key.RightCtrl] = KeyCode.RightControl,
            [UnityEngine.InputSystem.Key.Backquote] = KeyCode.BackQuote, [UnityEngine.InputSystem.Key.Digit0] = KeyCode.Alpha0,
            [UnityEngine.InputSystem.Key.Digit1] = KeyCode.Alpha1, [UnityEngine.InputSystem.Key.Digit2] = KeyCode.Alpha2,
            [UnityEngine.InputSystem.Key.Digit3] = KeyCode.Alpha3, [UnityEngine.InputSystem.Key.Digit4] = KeyCode.Alpha4,
            [UnityEngine.InputSystem.Key.Digit5] = KeyCode.Alpha5, [UnityEngine.InputSystem.Key.Digit6] = KeyCode.Alpha6,
            [UnityEngine.InputSystem.Key.Digit7] = KeyCode.Alpha7, [UnityEngine.InputSystem.Key.Digit8] = KeyCode.Alpha8,
            [UnityEngine.InputSystem.Key.Digit9] = KeyCode.Alpha9,
        };

        // An action of the enabled input actions (by name or Map/Action) is pressed and released through its first binding; a control
        // path ("<Joystick>/trigger") is pressed and released; a key name presses that key on the keyboard (for both input systems).
        public static System.Collections.IEnumerator Key(string name)
        {
            if (string.IsNullOrEmpty(name)) { Scene.Say(Help); yield break; }
            Scene.Say("key " + name);
            if (name.Contains("<"))
            {
                InputSystem.PressControl(name);
                yield return null;
                InputSystem.ReleaseControl(name);
                yield break;
            }
            if (name.Contains("/") || IsEnabledAction(name))
            {
                InputSystem.TriggerAction(name);
                yield break;
            }
            bool isKey = Enum.TryParse(name, true, out Key key) && key != UnityEngine.InputSystem.Key.None;
            bool isCode = Enum.TryParse(name, true, out KeyCode code) && code != KeyCode.None;
            if (isKey && !isCode && !s_LegacyKeys.TryGetValue(key, out code)) code = KeyCode.None;
            if (!isKey && isCode)
            {
                foreach (var pair in s_LegacyKeys) if (pair.Value == code) { key = pair.Key; isKey = true; break; }
            }
            if (!isKey && code == KeyCode.None) { Scene.Say($"no action or key named '{name}'"); yield break; }
            if (code != KeyCode.None) Input.PressKey(code);
            if (!isKey) yield break;
            // the keyboard's control of the key: its name in camel case, a digit's by its number
            string n = key.ToString();
            string path = "<Keyboard>/" + (n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1));
            InputSystem.PressControl(path);
            yield return null;
            InputSystem.ReleaseControl(path);
        }

        static bool IsEnabledAction(string name)
        {
            foreach (var input in PlayerInput.all)
                if (input.actions != null && input.actions.FindAction(name) is InputAction a && a.enabled) return true;
            return false;
        }
    }
}
