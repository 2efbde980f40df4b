/*
 * Builds a coloured rich-text copy of a UI Toolkit text field into an overlay label, polling every
 * 50 ms of real time. Each line is split into tokens by trying the Tokenizer regexes in order
 * against the remaining text; a matched token is wrapped in a colour tag chosen by its type, and
 * identifiers are also checked against a keyword table. Coloured lines are cached by line index,
 * so a pass usually recolours only the line at processingLine, which advances each pass and wraps
 * to zero. A full pass recolours every line when the line count changes, more than 15 characters
 * are added, or a second has passed since the last full pass.
 */
using jalledex.basicIC10Compiler.Compiler;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using System.Text.RegularExpressions;
using System.Text;
using System;

namespace jalledex.basicIC10Compiler.UI
{
    public class KeywordsHighlighter_V2 : MonoBehaviour
    {
        public string textFieldName;
        private VisualElement currentVisualElement = null;

        private TextField inputField = null;
        private Label codeHighlight = null;

        /// <summary>
        /// A token type missing from this table is logged and left uncoloured; an empty colour
        /// marks identifiers, which go through the keyword table and bracket colouring instead.
        /// </summary>
        static readonly Dictionary<Tokenizer.TOKENTYPE, string> highlightsTokensColors = new Dictionary<Tokenizer.TOKENTYPE, string>
        {
            { Tokenizer.TOKENTYPE.COMMENT, "#5C5470"},
            { Tokenizer.TOKENTYPE.STRING, "#5f61d4"},
            { Tokenizer.TOKENTYPE.VALUE, "#39A7FF"},
            { Tokenizer.TOKENTYPE.BOOL, "#87C4FF"},
            { Tokenizer.TOKENTYPE.OPERATOR_LOW, "#61ff7c"},
            { Tokenizer.TOKENTYPE.ASSIGNER, "#1b8dca"},
            { Tokenizer.TOKENTYPE.OPERATOR_PRIO, "#61ff7c"},
            { Tokenizer.TOKENTYPE.OPERATOR_LESS, "#61ff7c"},
            { Tokenizer.TOKENTYPE.PARENTHESIS_BEGIN, "#Edff68"},
            { Tokenizer.TOKENTYPE.PARENTHESIS_END, "#Edff68"},
            { Tokenizer.TOKENTYPE.COMMA,"#Edff68" },
            { Tokenizer.TOKENTYPE.LABEL, "#7752FE"},
            { Tokenizer.TOKENTYPE.IDENTIFIER, ""},
        };

        /// <summary>
        /// Matched case-insensitively against the whole identifier, so "endif" and "EndIf" both get
        /// the block-keyword colour.
        /// </summary>
        static readonly Dictionary<string, string> highlightsIdentifiers = new Dictionary<string, string>
        {
            { "VAR","#1b8dca" },
            { "CONST","#1b8dca" },
            { "ALIAS","#1b8dca" },
            { "BATCH","#1b8dca" },
            { "NAME","#1b8dca" },
            { "ARRAY","#1b8dca" },
            { "IF","#De8923" },
            { "THEN","#De8923" },
            { "ELSE","#De8923" },
            { "ENDIF","#De8923" },
            { "WHILE","#De8923" },
            { "ENDWHILE","#De8923" },
            { "FUNCTION","#De8923" },
            { "ENDFUNCTION","#De8923" },

        };
        /// <summary>
        /// Applied only to the "[" and "]" characters inside identifiers that are not keywords.
        /// </summary>
        static readonly string highlightIndexesInIdentifiers = "#Fd8900";

        IEnumerator Start()
        {
            // The named container must hold a TextField called CodeDisplay and a Label called
            // CodeHighlights.
            currentVisualElement = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(textFieldName);
            inputField = currentVisualElement.Q<TextField>("CodeDisplay");
            codeHighlight = currentVisualElement.Q<Label>("CodeHighlights");

            int processingLine = 0;
            int totalLines = 0;
            // Text length seen on the last pass that got past the idle check; growth of more than
            // 15 characters since then forces a full pass.
            int lastLength = 0;
            bool processAll = false;

            string[] allCodeProcessed = new string[0];
            StringBuilder sb = new StringBuilder();
            // Set to one second after each full pass, so the whole text is recoloured at least
            // once a second while the loop runs.
            float nextCompleteUpdate = 0;

            while (true)
            {
                yield return new WaitForSecondsRealtime(0.05f);

                string[] allCodeOutput = inputField.value.Split("\n");
                int lineCount = allCodeOutput.Length;

                processAll = (lineCount != totalLines || Time.unscaledTime > nextCompleteUpdate) || inputField.value.Length - lastLength > 15;

                // Assure la bonne taille pour allCodeProcessed.
                if (lineCount > allCodeProcessed.Length)
                {
                    // The cache only grows; after lines are deleted the extra entries remain but
                    // are never read, because the loop stops at lineCount.
                    Array.Resize(ref allCodeProcessed, lineCount);
                }

                // Si rien de nouveau alors on fait rien.
                if (processAll == false && ((inputField.value.Length == lastLength && processingLine == 0))) continue;

                lastLength = inputField.value.Length;

                // Remplacer tous les retours à la ligne.
                if (processAll == true)
                {
                    // Strips carriage returns from the field itself, not just the overlay, so
                    // lines are split on "\n" alone.
                    inputField.value = inputField.value.Replace("\r", "");
                    nextCompleteUpdate = Time.unscaledTime + 1;
                }

                sb.Clear();

                for (int j = 0; j < lineCount; j++)
                {
                    // Seulement processer la ligne en cours d'écriture,
                    if ((j == processingLine) | processAll)
                    {
                        // Yields a frame per recoloured line, so a full pass over n lines spans n
                        // frames while a pass over one line takes one.
                        yield return null;
                        // Valeur temporaire pour comparer le nombre de character matchés.
                        int size_before = 0;
                        int size_after = 0;

                        string resultString = allCodeOutput[j];

                        // output de la ligne processée
                        StringBuilder processedOutput = new StringBuilder();

                        bool found = true;

                        Tokenizer.TOKENTYPE lastTokenType = Tokenizer.TOKENTYPE.UNDEFINED;

                        // Temps qu'on a matché qqch
                        while (found)
                        {
                            found = false;

                            string inputData = resultString;

                            if (inputData.Length == 0) break;
                            // Spaces and tabs are copied one at a time without colour, so
                            // indentation survives in the overlay.
                            if (inputData[0] == ' ' || inputData[0] == '\t')
                            {
                                processedOutput.Append(inputData[0]);
                                resultString = inputData.Substring(1);
                                found = true;
                                continue;
                            }
                            // Cherche dans toutes les regex.
                            foreach (var oneTokenType in Tokenizer.regex_types)
                            {
                                // The length lost by the replacement is taken as the match length,
                                // and that many leading characters become the token; if a pattern
                                // turns "VAR x" into " x", size_before 5 and size_after 2 make
                                // "VAR" the token, and " x" is what the next round scans.
                                size_before = inputData.Length;
                                resultString = Regex.Replace(inputData, oneTokenType.Value, "", RegexOptions.IgnoreCase);
                                size_after = resultString.Length;
                                // On a trouvé le token
                                if (size_after < size_before)
                                {
                                    found = true;
                                    lastTokenType = oneTokenType.Key;
                                    break;
                                }
                            }
                            // When no pattern shortens the text, found stays false and the loop
                            // ends; the unmatched rest is appended uncoloured after the loop.
                            if (found)
                            {
                                string matchedString = inputData.Substring(0, size_before - size_after);

                                // Récupère la couleur.
                                if (!highlightsTokensColors.TryGetValue(lastTokenType, out string color))
                                {
                                    Debug.LogWarningFormat("Highlighter: No color found for token type {0}.", lastTokenType.ToString());
                                    processedOutput.Append(matchedString);
                                }
                                else
                                {
                                    // Si c'est une vars normale.
                                    if (color != "") processedOutput.AppendFormat("<color={0}>{1}</color>", color, matchedString);
                                    // sinon x[y] ou [x+y]
                                    else
                                    {
                                        bool done = false;
                                        foreach (var keyWordColors in highlightsIdentifiers)
                                        {
                                            if (keyWordColors.Key.ToLower() == matchedString.ToLower())
                                            {
                                                processedOutput.AppendFormat("<color={0}>{1}</color>", keyWordColors.Value, matchedString);
                                                done = true;
                                                break;
                                            }
                                        }
                                        // Skips bracket colouring for keywords; found is still
                                        // true, so scanning resumes on the remaining text.
                                        if (done) continue;

                                        // A non-keyword identifier such as "x[2]" keeps its text,
                                        // but both of its brackets get the index colour.
                                        processedOutput.Append(matchedString.Replace("[", "<color=" + highlightIndexesInIdentifiers + ">[</color>")
                                            .Replace("]", "<color=" + highlightIndexesInIdentifiers + ">]</color>"));
                                    }
                                }
                            }

                        }

                        // Ajoute le texte final.
                        processedOutput.Append(resultString);

                        // Cached so later passes can reuse this line without rescanning it.
                        allCodeProcessed[j] = processedOutput.ToString();

                        sb.Append(allCodeProcessed[j]);
                        if (j < lineCount - 1) sb.Append("\n");
                    }
                    else
                    {
                        if (j < allCodeProcessed.Length) sb.Append(allCodeProcessed[j]);
                        else sb.Append(allCodeOutput[j]);
                        if (j < lineCount - 1) sb.Append("\n");
                    }

                }

                // Go to next line
                processingLine++;
                // The cursor is advanced and wrapped after full passes too, so incremental
                // recolouring keeps moving through the lines.
                if (processingLine >= lineCount) processingLine = 0;

                totalLines = lineCount;
                codeHighlight.text = sb.ToString();

            }
        }
    }
}
