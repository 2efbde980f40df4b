// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: a tree of elements built
// from a UXML layout file, queries by name, and key events that trickle down from the root to
// their target, then bubble back up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown
    }

    public class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        public void PreventDefault() => isDefaultPrevented = true;
    }

    public class KeyDownEvent : EventBase
    {
        public KeyCode keyCode { get; set; }
    }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<(Action<EventBase> callback, bool trickleDown)> callbacks = new List<(Action<EventBase>, bool)>();

        public string name { get; set; } = "";

        public VisualElement parent { get; private set; }

        public void Add(VisualElement child)
        {
            child.parent = this;
            children.Add(child);
        }

        /// <summary>
        /// The first element, this one or below it, of the type and, when given, the name.
        /// </summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T found && (name == null || this.name == name)) return found;
            return children.Select(c => c.Q<T>(name)).FirstOrDefault(c => c != null);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            // Every call adds another entry, so registering the same callback twice in this stub
            // runs it twice, unlike Unity, where a repeat registration for the same phase has no
            // effect.
            callbacks.Add((evt => { if (evt is TEventType typed) callback(typed); }, useTrickleDown == TrickleDown.TrickleDown));
        }

        public void SendEvent(EventBase evt)
        {
            var path = new List<VisualElement>();
            for (VisualElement element = this; element != null; element = element.parent) path.Insert(0, element);
            foreach (VisualElement element in path)
                if (element.Notify(evt, true)) return;
            path.Reverse();
            foreach (VisualElement element in path)
                if (element.Notify(evt, false)) return;
        }

        bool Notify(EventBase evt, bool trickleDown)
        {
            foreach (var entry in callbacks.Where(c => c.trickleDown == trickleDown).ToList())
            {
                entry.callback(evt);
                // In this stub, stopping propagation also skips the rest of this element's
                // callbacks for the phase, unlike Unity, where StopPropagation lets the current
                // element's other handlers run and only StopImmediatePropagation skips them.
                if (evt.isPropagationStopped) return true;
            }
            return false;
        }
    }

    public class TextField : VisualElement
    {
        public string value { get; set; } = "";

        public string text { get => value; set => this.value = value; }

        public bool isReadOnly { get; set; }
    }

    public class Label : VisualElement
    {
        public string text { get; set; } = "";
    }

    /// <summary>
    /// A UXML layout file: its ui:VisualElement, ui:TextField and ui:Label elements with their
    /// name attributes.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        readonly string path;

        public VisualTreeAsset(string uxmlPath) => path = uxmlPath;

        public VisualElement Instantiate()
        {
            var root = new VisualElement();
            foreach (XElement element in XDocument.Load(path).Root.Elements()) root.Add(Build(element));
            return root;
        }

        static VisualElement Build(XElement element)
        {
            VisualElement built = element.Name.LocalName switch
            {
                "TextField" => new TextField { value = (string)element.Attribute("value") ?? "" },
                "Label" => new Label { text = (string)element.Attribute("text") ?? "" },
                _ => new VisualElement()
            };
            built.name = (string)element.Attribute("name") ?? "";
            foreach (XElement child in element.Elements()) built.Add(Build(child));
            return built;
        }
    }

    public class UIDocument : Component
    {
        [NonSerialized] VisualElement root;

        public VisualTreeAsset visualTreeAsset;

        public VisualElement rootVisualElement => root ??= visualTreeAsset.Instantiate();
    }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>
    /// Unity's easing curves for UI animations; none of this project's scripts calls one.
    /// </summary>
    public static class Easing
    {
    }
}
