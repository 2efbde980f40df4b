// Stand-in for the In-game Text Editor asset (InGameTextEditor.TextEditor), not the asset: an
// editor that holds its text, takes typed characters from Input.inputString unless its input is
// disabled, and keeps a font size.
using UnityEngine;

namespace InGameTextEditor
{
    public class TextEditor : MonoBehaviour
    {
        string content = "";

        public bool disableInput;
        public int fontSize = 14;
        public bool blockVerticalScrollingInteraction;

        public string Text => content;

        /// <summary>
        /// Readies the editor for a change made by code; the stand-in keeps no undo history or
        /// selection, so there is nothing to settle.
        /// </summary>
        public void PrepareForChanges()
        {
        }

        public void SetText(string text) => SetText(text, false);

        /// <summary>
        /// The flag is the asset's own option; with no view to refresh, the stand-in ignores it.
        /// </summary>
        public void SetText(string text, bool flag)
        {
            content = text ?? "";
        }

        /// <summary>
        /// Applies fontSize; the stand-in has no glyphs to lay out again.
        /// </summary>
        public void UpdateFont()
        {
        }

        void Update()
        {
            if (disableInput) return;
            foreach (char typed in Input.inputString)
            {
                if (typed != '\b') content += typed;
                else if (content.Length > 0) content = content.Substring(0, content.Length - 1);
            }
        }
    }
}
