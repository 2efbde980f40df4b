/*
 * Keeps a line-number label beside a UI Toolkit text field in step with the field's text,
 * rebuilding it every 0.2 seconds.
 */
using InGameTextEditor;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace jalledex.basicIC10Compiler.UI
{
    public class ShowLineNumbers_V2 : MonoBehaviour
    {
        public string textFieldName = "";
        public int lineStartAt = 1;
        private VisualElement currentVisualElement = null;
        private Label lineNb = null;
        private TextField inputField = null;
        public bool editableField = true;

        IEnumerator Start()
        {
            currentVisualElement = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(textFieldName);
            lineNb = currentVisualElement.Q<Label>("LineNumbers");
            inputField = currentVisualElement.Q<TextField>("CodeDisplay");
            // Read-only state is applied once at start; changing editableField later has no
            // effect.
            inputField.isReadOnly = !editableField;

            StringBuilder sb = new StringBuilder();
            while (true)
            {
                yield return new WaitForSeconds(0.2f);
                // Counts "\n"-separated pieces, so empty text still gets a "1", and a trailing
                // newline adds a number for the empty last line.
                int numberOfLines = inputField.text.Split("\n").Length;
                sb.Clear();
                for (int i = 0; i < numberOfLines; i++)
                {
                    // Numbers start at lineStartAt; with 3 lines and lineStartAt 0 the label reads
                    // 0, 1, 2, each followed by a newline.
                    sb.AppendFormat("{0}\n", i + lineStartAt);
                }
                lineNb.text = sb.ToString();
            }
        }

    }
}
