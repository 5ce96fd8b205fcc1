// Stand-in for Unity's UI packages, which do not run here: UnityEvents, the uGUI controls the
// scripts use, the EventSystem's pointer-over-UI test, and TextMesh Pro's dropdown. Nothing is
// drawn; the host clicks buttons through EngineStandIn.ClickButton.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);

        public void RemoveListener(UnityAction call) => calls.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => calls.Add(call);

        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        private bool on;

        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        /// <summary>What the reader's click sets: listeners hear of a change.</summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (value == on) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class Dropdown : Selectable
    {
        private int selected;

        /// <summary>The options' texts.</summary>
        public List<string> options { get; } = new List<string>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        /// <summary>What the reader's choice sets: listeners hear of a change.</summary>
        public int value
        {
            get => selected;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            if (options.Count == 0 || input == selected) return;
            selected = Mathf.Clamp(input, 0, options.Count - 1);
            if (notify) onValueChanged.Invoke(selected);
        }

        public void ClearOptions()
        {
            options.Clear();
            selected = 0;
        }

        public void AddOptions(List<string> options) => this.options.AddRange(options);

        // Nothing is drawn here, so there is no caption to refresh.
        public void RefreshShownValue() { }
    }

    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        /// <summary>Where it lies on the screen, in pixels: the host's layout.</summary>
        public Rect screenRect { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>True while the mouse is over an active Graphic that takes raycasts.</summary>
        public bool IsPointerOverGameObject() => Mouse.current != null && IsOverGraphic(Mouse.current.position.ReadValue());

        /// <summary>The same for the pressed touch with that id.</summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            if (Touchscreen.current == null) return false;
            foreach (TouchControl touch in Touchscreen.current.touches)
            {
                if (touch.press.isPressed && touch.touchId.ReadValue() == pointerId) return IsOverGraphic(touch.position.ReadValue());
            }

            return false;
        }

        private static bool IsOverGraphic(Vector2 point)
        {
            foreach (Graphic graphic in FindObjectsByType<Graphic>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (graphic.enabled && graphic.raycastTarget && graphic.screenRect.Contains(point)) return true;
            }

            return false;
        }
    }
}

namespace TMPro
{
    public class TMP_Dropdown : Dropdown { }
}
