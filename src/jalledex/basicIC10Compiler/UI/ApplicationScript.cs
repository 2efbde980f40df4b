/*
 * Recompiles the text of codeInput into codeOutput on a two-second poll. The Start coroutine
 * compiles only once the text has stayed the same across two polls, and only once per unchanged
 * text. CompileCode runs the stages in order: tokenizer, lexer, parser, translator, optimizer and
 * code generator, each stage's output feeding the next.
 */
using jalledex.basicIC10Compiler.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

// This script require an object with this hierarchy
/*
 * MainUI
 *  codeInput (TMP_InputField)
 *  codeOutput (TMP_InputField)
*/


namespace jalledex.basicIC10Compiler.UI
{
    public class ApplicationScript : MonoBehaviour
    {
        private string lastInput = "";
        private bool processed = false;

        public TMP_InputField codeInput;
        public TMP_InputField codeOutput;

        private IEnumerator Start()
        {
            while (true)
            {
                yield return new WaitForSeconds(2.0f);
                // E.g. an edit at 1 s is seen at the 2 s poll and only recorded; the 4 s poll
                // finds it unchanged and compiles, so compiling lands 2 to 4 s after the last
                // edit.
                if (lastInput == codeInput.text)
                {
                    if (!processed)
                    {
                        // Empty text is never compiled, so codeOutput keeps its last result.
                        if (codeInput.text != "")
                        {
                            CompileCode(codeInput.text);
                            processed = true;
                        }
                    }
                }
                else
                {
                    processed = false;
                    lastInput = codeInput.text;
                }
            }
        }

        private void CompileCode(string _input)
        {            
            List<ProgramNode> nodes = Tokenizer.ProcessInputString(new List<string>(_input.Split("\n", System.StringSplitOptions.None)));
            // Any stage returning null, an empty list or false stops compilation and leaves
            // codeOutput as it was.
            if (nodes == null) return;
            if (nodes.Count == 0) return;

            nodes = Lexer.ProcessNodes(nodes);
            if (nodes == null) return;
            if (nodes.Count == 0) return;

            if (!Parser.ParseNodes(nodes, out ProgramNode programNode))
                return;

            if (!Translator.TranslateNodes(programNode, out List<string> instructions))
                return;
            instructions = Optimizer.OptimizeCode(instructions);
            List<string> finalSetOfInstructions = Codegen.GenerateFinalCode(instructions);

            StringBuilder finalOutput = new StringBuilder();
            foreach (string oneLine in finalSetOfInstructions)
            {
                finalOutput.AppendFormat("{0}\n", oneLine);
            }
            finalOutput.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"));
            codeOutput.text = finalOutput.ToString().Trim();
        }
    }
}
