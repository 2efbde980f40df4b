/*
 * Watches the source text field of a UI document and, once the text stops changing, runs it
 * through a staged compiler and shows the result and any errors in two other fields. Start polls
 * once a second and launches CompileCode, which runs the tokenizer, lexer, parser, translator,
 * optimizer and code generator in order, yielding a frame between stages. The static ErrorMessages
 * store is reset at the start of each compile and copied into the error field at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using jalledex.basicIC10Compiler.Compiler;
using UnityEngine.UIElements;
using System;

namespace jalledex.basicIC10Compiler.UI
{
    public class ApplicationScript_V2 : MonoBehaviour
    {
        public UIDocument AppUIDocument = null;
        private VisualElement currentVisualElement = null;

        private TextField InputCode = null;
        private TextField ErrorCode = null;
        private TextField OutputCode = null;

        bool processed = false;
        string lastInput;

        IEnumerator Start()
        {
            currentVisualElement = AppUIDocument.rootVisualElement;
            // Each of the three containers holds its own child named CodeDisplay, so each lookup
            // is first scoped to its container.
            InputCode = currentVisualElement.Q<VisualElement>("InputCode").Q<TextField>("CodeDisplay");
            ErrorCode = currentVisualElement.Q<VisualElement>("ErrorCode").Q<TextField>("CodeDisplay");
            OutputCode = currentVisualElement.Q<VisualElement>("OutputCode").Q<TextField>("CodeDisplay");

            // Registered in the trickle-down phase so Escape is stopped at the root before any
            // text field inside can handle it.
            currentVisualElement.RegisterCallback<KeyDownEvent>(ev =>
            {
                if(ev.keyCode == KeyCode.Escape)
                {
                    ev.StopPropagation();
                    ev.PreventDefault();
                }
            },TrickleDown.TrickleDown);


            while (true)
            {
                yield return new WaitForSeconds(1.0f);
                // A compile starts only when the text matches the previous poll and has not been
                // compiled yet, so it runs one to two seconds after typing stops; empty text is
                // never compiled.
                if(lastInput == InputCode.text)
                {
                    if(!processed)
                    {
                        if(InputCode.text != "")
                        {
                            StartCoroutine(CompileCode(InputCode.text));
                            processed = true;
                        }
                    }
                } 
                else
                {
                    processed = false;
                    lastInput = InputCode.text;
                }
            }
        }

        IEnumerator CompileCode(string _input)
        {
            ErrorCode.value = "";
            ErrorMessages.ResetMessages();
            // Input is split on "\n" only, so each line reaches the tokenizer with any "\r" still
            // attached.
            List<ProgramNode> codeNodes = Tokenizer.ProcessInputString(new List<string>(_input.Split("\n")));
            // If any stage returns null or nothing, the output field keeps its previous content
            // and only the errors are shown.
            if (codeNodes != null && codeNodes.Count > 0)
            {
                yield return null;
                //* separe les tokens dans des nodes de code.
                codeNodes = Lexer.ProcessNodes(codeNodes);
                if (codeNodes != null && codeNodes.Count > 0)
                {
                    yield return null;
                    // Analyse la syntaxe des nodes de code.
                    ProgramNode parsedMain;
                    if (Parser.ParseNodes(codeNodes, out parsedMain))
                    {
                        yield return null;
                        //* Convertit les nodes du language de programmation en node plus proches du MIPS et compile des infos sur le programme.
                        if (!Translator.TranslateNodes(parsedMain, out List<string> translatedCode))
                        {
                            ErrorCode.value = ErrorMessages.getAllErrors();
                            // Leaves early, so the optimizer and code generator never see partly
                            // translated code.
                            yield break;
                        }

                        yield return null;
                        //* Optimise le code, supprime les nodes vide, raccourcit les calculs, etc...
                        translatedCode = Optimizer.OptimizeCode(translatedCode);

                        yield return null;
                        //* Finalise les registres, gère les migration de valeurs 
                        List<string> finalCode = Codegen.GenerateFinalCode(translatedCode);

                        yield return null;
                        StringBuilder sb = new StringBuilder();

                        foreach (string oneLine in finalCode)
                        {
                            sb.AppendFormat("{0}\n", oneLine);
                        }

                        yield return null;
                        sb.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"));
                        // Trim drops the trailing newline left after the footer line.
                        OutputCode.value = sb.ToString().Trim();
                    }
                }
            }

            ErrorCode.value = ErrorMessages.getAllErrors();
        }

    }
}
