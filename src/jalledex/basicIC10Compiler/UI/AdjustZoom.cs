/*
 * Zooms a set of in-game text editors while Ctrl (Command on macOS) is held: each frame the scroll
 * wheel and the plus/minus keys adjust a fractional size, and the editors are refreshed only when
 * its rounded value changes.
 */
using InGameTextEditor;
using System.Collections.Generic;
using UnityEngine;
using TextEditor = InGameTextEditor.TextEditor;

namespace jalledex.basicIC10Compiler.UI
{
    public class AdjustZoom : MonoBehaviour
    {
        /// <summary>
        /// Every editor in this list receives the same rounded font size.
        /// </summary>
        public List<TextEditor> editors = new List<TextEditor>();

        public float scrollZoomFactor = 1f;

        /// <summary>
        /// Kept as a float so small scroll steps add up; with scrollZoomFactor 0.3, 14 becomes 14.3
        /// (still 14), then 14.6, which rounds to 15 and triggers an update.
        /// </summary>
        float textSize = 14;

        void Update()
        {
            bool ctrlOrCmd = false;

            // AltGr is excluded because on many layouts it reports as Ctrl+Alt, so typing AltGr
            // characters would otherwise zoom.
            if (Util.IsMacOS())
            {
                if ((Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) && !Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt)) ctrlOrCmd = true;
            }
            else
            {
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && !Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt)) ctrlOrCmd = true;
            }

            if (ctrlOrCmd)
            {
                // Old textReference.fontSize 
                float oldSize = Mathf.RoundToInt(textSize);
                // Increment
                textSize = textSize + (Input.mouseScrollDelta.y * scrollZoomFactor);
                if (Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Equals)) textSize = textSize + 1; // Ctrl + shift + = pour avoir un +
                if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) textSize = textSize - 1; // Ctrl - pour avoir un - (pas de shift)
                // The text stays at least 1 in size.
                if (textSize < 1) textSize = 1;
                // If size changed
                if (oldSize != Mathf.RoundToInt(textSize))
                {
                    foreach (TextEditor editor in editors)
                    {
                        // The flag is raised only while the font is swapped and lowered right
                        // after.
                        editor.blockVerticalScrollingInteraction = true;
                        editor.fontSize = Mathf.RoundToInt(textSize);
                        editor.UpdateFont();
                        editor.blockVerticalScrollingInteraction = false;
                    }
                }
            }
        }
    }
}
