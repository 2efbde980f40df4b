/*
 * Fills a TextMeshPro input field with one number per line of another input field, starting at
 * startAt and refreshed once a second.
 */
using InGameTextEditor;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace jalledex.basicIC10Compiler.UI
{
    public class ShowLinesNumbers : MonoBehaviour
    {
        public TMP_InputField codeInput;
        public TMP_InputField lineNumbers;

        public int startAt = 1;

        IEnumerator Start()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                yield return new WaitForSeconds(1);
                // Splitting on "\n" counts empty text as one line, so at least one number is
                // always shown.
                int numberOfLines = codeInput.text.Split("\n").Length;
                sb.Clear();
                for (int i = 0; i < numberOfLines; i++)
                {
                    sb.AppendFormat("{0}\n", i + startAt);
                }
                lineNumbers.text = sb.ToString();
            }
        }

    }
}
