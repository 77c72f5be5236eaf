// Stand-in for the engine's UI packages (UnityEngine.UI, UnityEngine.EventSystems, Canvas) and
// TextMeshPro (TMPro): the widgets keep their values; clicks come from the example's console.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        /// <summary>
        /// Unity gives the target graphic cast to Image here, not a GetComponent lookup, so the two
        /// can differ when the target graphic sits on another object.
        /// </summary>
        public Image image { get { return GetComponent<Image>(); } }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public GameObject pointerPress;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>RaycastAll answers the object the console's click pointed at, if any.</summary>
    public class EventSystem : Behaviour
    {
        private static EventSystem instance;
        public static GameObject pointedObject;

        public static EventSystem current
        {
            get
            {
                // Unlike Unity, where current is null while no EventSystem exists, this finds one
                // or creates one on first use.
                if (instance == null) { instance = FindObjectOfType<EventSystem>() ?? new GameObject("EventSystem").AddComponent<EventSystem>(); }
                return instance;
            }
        }

        internal static void reset() { instance = null; pointedObject = null; }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            if (pointedObject != null && pointedObject.activeInHierarchy)
            {
                raycastResults.Add(new RaycastResult { gameObject = pointedObject });
            }
        }

        /// <summary>Presses and releases the pointer on the object, as a user's click does.</summary>
        public static void click(GameObject target)
        {
            pointedObject = target;
            RectTransform rectTransform = (RectTransform) target.transform;
            Input.pressMouse(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Input.releaseMouse(new Vector2(Screen.width / 2f, Screen.height / 2f));
            UnityEngine.UI.Button button = target.GetComponents<UnityEngine.UI.Button>().Length > 0 ? target.GetComponent<UnityEngine.UI.Button>() : null;
            if (button != null && button.interactable && button.isActiveAndEnabled) { button.onClick.Invoke(); }
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(new PointerEventData(current) { pointerPress = target });
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36;
        public float alpha { get { return color.a; } set { UnityEngine.Color c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        private string value = "";
        public TMP_Text textComponent;
        public TMP_Text placeholder;
        public bool isFocused;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        /// <summary>Shown in the text component. Setting it from code raises no listeners; the console's typing does.</summary>
        public string text
        {
            get { return value; }
            // TextMeshPro's own setter raises onValueChanged; this one leaves that to type.
            set
            {
                this.value = value ?? "";
                if (textComponent != null) { textComponent.text = this.value; }
            }
        }

        public void type(string newText)
        {
            text = newText;
            onValueChanged.Invoke(value);
            onEndEdit.Invoke(value);
        }

        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
    }
}
