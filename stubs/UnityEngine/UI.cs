/*
 * Stand-in for Unity's UI and TextMeshPro controls (UnityEngine.UI, UnityEngine.Events, TMPro):
 * plain state that the scripts read and write and the player shows. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        public readonly List<Action> listeners;
        public UnityEvent(IEnumerable<Action> listeners = null) { this.listeners = new List<Action>(listeners ?? new Action[0]); }
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() => listeners.ForEach(a => a());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// Unity's Toggle raises onValueChanged with the new bool when isOn is set; here isOn is a
        /// plain field and the event takes no argument.
        /// </summary>
        public bool isOn;
        public UnityEvent onValueChanged = new UnityEvent();
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public int value;
    }
}
