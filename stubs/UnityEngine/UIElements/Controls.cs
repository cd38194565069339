// Stands in for Unity's UI Toolkit controls (Label, Button, TextField) and the UIDocument component.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button()
        {
            // A disabled button takes clicks without reacting, as Unity's does.
            RegisterCallback<ClickEvent>(_ =>
            {
                if (enabledInHierarchy) clicked?.Invoke();
            });
        }
    }

    public class TextField : VisualElement
    {
        string current = "";

        public string value
        {
            get => current;
            set
            {
                if (value == current) return;
                var old = current;
                current = value;
                SendEvent(new ChangeEvent<string> { previousValue = old, newValue = value });
            }
        }

        public void SetValueWithoutNotify(string newValue) => current = newValue;

        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> callback) => RegisterCallback(callback);
    }

    public sealed class UIDocument : MonoBehaviour
    {
        VisualTreeAsset asset;
        VisualElement root;
        Panel ownPanel;

        public VisualTreeAsset visualTreeAsset
        {
            get => asset;
            set
            {
                asset = value;
                if (root != null) Fill();
            }
        }

        // Built on first use, so the asset may be set before or after other components read it.
        public VisualElement rootVisualElement
        {
            get
            {
                // Unity's UIDocument builds its root when it is enabled, under the panel named by
                // its PanelSettings, and gives null before that. Here each document makes a panel
                // of its own on the first read.
                if (root == null)
                {
                    ownPanel = new Panel();
                    root = new VisualElement();
                    ownPanel.visualTree.Add(root);
                    Fill();
                }
                return root;
            }
        }

        void Fill()
        {
            root.Clear();
            root.sheet = null;
            asset?.CloneTree(root);
        }

        void OnDestroy()
        {
            if (ownPanel != null) Panel.All.Remove(ownPanel);
        }
    }
}
