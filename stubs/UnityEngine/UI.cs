// Stand-in for Unity's UI package (UnityEngine.UI), TextMeshPro (TMPro) and the event system's
// pointer interfaces (UnityEngine.EventSystems), not Unity: the members this project's scripts use.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public UnityEvent onClick = new UnityEvent();

        public bool interactable = true;
    }

    public class Image : Component
    {
        public Color color = new Color(1f, 1f, 1f);

        public Sprite sprite;
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text = "";
    }

    /// <summary>
    /// A text field: setting its text calls onValueChanged; onEndEdit is called with the text
    /// when an edit ends, as when Enter is pressed in it.
    /// </summary>
    public class TMP_InputField : Component
    {
        string content = "";

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public string text
        {
            get => content;
            set
            {
                if (content == value) return;
                content = value ?? "";
                onValueChanged.Invoke(content);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
