// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): a plain replacement so the plug-in's code runs here; not the real library.
// The components hold their text, value and options and call their listeners when the host presses,
// chooses, types or points; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { _calls.Add(call); }

        public void Invoke() {
            foreach (UnityAction call in _calls.ToArray()) {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }

        public void Invoke(T0 arg0) {
            foreach (UnityAction<T0> call in _calls.ToArray()) {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler {
    }

    public interface IPointerClickHandler : IEventSystemHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler {
        void OnPointerExit(PointerEventData eventData);
    }

    public class PointerEventData {
        public enum InputButton { Left, Right, Middle }

        public InputButton button { get; set; }
    }

    // For the host: sends pointer events to the handlers on an object and its parents. A click goes,
    // as Unity bubbles it, to the handlers of the first object up the parent chain that has any;
    // enter and exit go to every object of the chain (Unity sends them to each object the pointer
    // enters or leaves). Only enabled behaviours on active objects receive them.
    public static class Pointer {
        public static void Enter(GameObject go) {
            Send<IPointerEnterHandler>(go, PointerEventData.InputButton.Left, false, (h, e) => h.OnPointerEnter(e));
        }

        public static void Exit(GameObject go) {
            Send<IPointerExitHandler>(go, PointerEventData.InputButton.Left, false, (h, e) => h.OnPointerExit(e));
        }

        // True when some handler received the click.
        public static bool Click(GameObject go, PointerEventData.InputButton button) {
            return Send<IPointerClickHandler>(go, button, true, (h, e) => h.OnPointerClick(e));
        }

        private static bool Send<T>(GameObject go, PointerEventData.InputButton button, bool firstOnly,
            Action<T, PointerEventData> call) where T : class {
            var data = new PointerEventData { button = button };
            bool any = false;
            for (Transform t = go != null && go.activeInHierarchy ? go.transform : null; t != null; t = t.parent) {
                foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>()) {
                    if (mb.isActiveAndEnabled && mb is T handler) {
                        call(handler, data);
                        any = true;
                    }
                }
                if (any && firstOnly) {
                    break;
                }
            }
            return any;
        }
    }
}

namespace UnityEngine.UI {
    public class Text : MonoBehaviour {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public Color color = Color.black;
        public TextAnchor alignment;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : MonoBehaviour {
        public Sprite sprite;
        public Color color = Color.white;
        public bool preserveAspect;
        public bool raycastTarget = true;
    }

    public class Button : MonoBehaviour, IPointerClickHandler {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();

        // A left click on an interactable, active button runs its listeners.
        public void OnPointerClick(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) {
                onClick.Invoke();
            }
        }
    }

    public class InputField : MonoBehaviour {
        public enum ContentType { Standard }

        public ContentType contentType;
        public Text textComponent;
        public Text placeholder;
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public string m_Text = "";

        // Shown in textComponent; the placeholder is enabled only while the text is empty.
        public string text {
            get => m_Text;
            set {
                m_Text = value ?? "";
                if (textComponent != null) {
                    textComponent.text = m_Text;
                }
                if (placeholder != null) {
                    placeholder.enabled = m_Text == "";
                }
            }
        }

        // For the host: the user finished typing (Enter or focus lost).
        public void EndEdit() {
            onEndEdit.Invoke(m_Text);
        }
    }

    public class Dropdown : MonoBehaviour, IPointerClickHandler {
        [Serializable]
        public class OptionData {
            public string text;

            public OptionData() {
            }

            public OptionData(string text) {
                this.text = text;
            }
        }

        // A row of the shown list: a left click chooses its option and closes the list.
        public class DropdownItem : MonoBehaviour, IPointerClickHandler {
            public Dropdown dropdown;
            public int index;

            public void OnPointerClick(PointerEventData eventData) {
                if (eventData.button == PointerEventData.InputButton.Left && dropdown != null) {
                    dropdown.value = index;
                    dropdown.Hide();
                }
            }
        }

        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        public Text itemText;
        public RectTransform template;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        public int m_Value;
        private GameObject _list;

        // As in Unity: a change (with options present) is clamped, shown and sent to the listeners.
        public int value {
            get => m_Value;
            set {
                if (value == m_Value || options.Count == 0) {
                    return;
                }
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(m_Value);
            }
        }

        public void AddOptions(List<string> texts) {
            foreach (string s in texts) {
                options.Add(new OptionData(s));
            }
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> list) {
            options.AddRange(list);
            RefreshShownValue();
        }

        public void ClearOptions() {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue() {
            if (captionText != null) {
                captionText.text = m_Value < options.Count ? options[m_Value].text : "";
            }
        }

        // Copies the template as "Dropdown List" under the dropdown; the row under it that matches
        // itemText's parent stays first (inactive) and a copy named "Item N: text" is made per option.
        public void Show() {
            if (_list != null || template == null || itemText == null || itemText.transform.parent == null) {
                return;
            }
            string path = itemText.transform.parent.name;
            for (Transform t = itemText.transform.parent.parent; t != null && t != template.transform; t = t.parent) {
                path = t.name + "/" + path;
            }
            _list = Instantiate(template.gameObject, transform, false);
            _list.name = "Dropdown List";
            Transform proto = _list.transform.Find(path);
            _list.SetActive(true);
            for (int i = 0; proto != null && i < options.Count; i++) {
                GameObject row = Instantiate(proto.gameObject, proto.parent, false);
                row.name = "Item " + i + ": " + options[i].text;
                Text label = row.GetComponentInChildren<Text>(true);
                if (label != null) {
                    label.text = options[i].text;
                }
                DropdownItem di = row.AddComponent<DropdownItem>();
                di.dropdown = this;
                di.index = i;
            }
            if (proto != null) {
                proto.gameObject.SetActive(false);
            }
        }

        public void Hide() {
            if (_list != null) {
                Destroy(_list);
            }
            _list = null;
        }

        public void OnPointerClick(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left) {
                Show();
            }
        }
    }
}
