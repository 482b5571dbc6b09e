// Stands in for the engine's UI components and events, with the members that the scripts call.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events {
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { lock (listeners) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { lock (listeners) listeners.Remove(call); }
        public void Invoke(T0 arg0) {
            UnityAction<T0>[] calls;
            lock (listeners) calls = listeners.ToArray();
            foreach (UnityAction<T0> call in calls) call(arg0);
        }
    }

    public class UnityEvent<T0, T1> {
        private readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { lock (listeners) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { lock (listeners) listeners.Remove(call); }
        public void Invoke(T0 arg0, T1 arg1) {
            UnityAction<T0, T1>[] calls;
            lock (listeners) calls = listeners.ToArray();
            foreach (UnityAction<T0, T1> call in calls) call(arg0, arg1);
        }
    }
}

namespace UnityEngine.EventSystems {
    // The scripts import this namespace and call nothing in it: the start calls their pointer handlers.
    internal class PointerEvents { }
}

namespace UnityEngine.UI {
    public class Text : MonoBehaviour {
        private string value = "";
        public string text {
            get { return value; }
            set { if (this.value != value) { this.value = value; Engine.Shown(this, value); } }
        }
    }

    public class Image : MonoBehaviour {
        public Color color = new Color(1, 1, 1, 1);
    }

    public class RawImage : MonoBehaviour {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour {
        public bool interactable = true;
    }

    public class Button : Selectable { }

    public class Toggle : Selectable {
        private bool on;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        public bool isOn {
            get { return on; }
            set { if (on != value) { on = value; onValueChanged.Invoke(value); } }
        }
    }

    public class InputField : Selectable {
        private string value = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public string text {
            get { return value; }
            set { if (this.value != value) { this.value = value; Engine.Shown(this, value); onValueChanged.Invoke(value); } }
        }
        /// <summary>
        /// These three do nothing here. In Unity they focus the field, move the caret and unfocus
        /// it.
        /// </summary>
        public void ActivateInputField() { }
        public void MoveTextEnd(bool shift) { }
        public void DeactivateInputField() { }
    }

    public class Dropdown : Selectable {
        public class OptionData {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        private int index;
        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        public int value {
            get { return index; }
            // The index is neither clamped to the options nor reported through an event here,
            // unlike Unity's Dropdown.
            set { index = value; RefreshShownValue(); }
        }

        public void RefreshShownValue() {
            if (captionText != null) captionText.text = index < options.Count ? options[index].text : "";
        }
    }
}
