/*
 * Rewrites a list of assembly text lines (upper-case opcodes, temporary names beginning with
 * "Var") into a shorter final program through a fixed sequence of passes. First it makes sure a
 * backward jump loop and a YIELD or SLEEP exist, appends the code of called functions, turns
 * HASH("...") literals into hash values, inlines constants and strips comments and never-taken
 * branches. Then it repeats a round of peephole passes that fuse adjacent instruction pairs until
 * a round removes no line. After register allocation it inlines constants again, drops redundant
 * stack-pointer and push/pop lines, removes jumps that land on the next line and finally swaps
 * label names for line numbers. CollapseVariables fills the shared static collapsables list, which
 * RemoveUnnecessarySPChanges reads later, so that order of calls matters.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Optimizer
    {
        /// <summary>
        /// Gates only the diagnostic LogFormat calls; warnings and errors are logged whether or not
        /// it is set.
        /// </summary>
        static bool LOG_ENABLED = false;

        /// <summary>
        /// Opcodes whose first operand is the destination, so a following MOVE out of that
        /// destination can be folded into them. CollapseVariables rebuilds it on every call, and
        /// RemoveUnnecessarySPChanges reads it afterwards; in OptimizeCode the collapse loop always
        /// runs at least once before that read.
        /// </summary>
        public static List<string> collapsables = new List<string>();
        /// <summary>
        /// Maps each set-on-condition opcode to the branch that jumps when the condition is false.
        /// "SLT Var1 a b" followed by "BEQZ Var1 L" jumps when a &lt; b is false, which is exactly
        /// "BGE a b L".
        /// </summary>
        public static Dictionary<string, string> inverseBranchFunction = new Dictionary<string, string>()
        {
            { "SLT", "BGE" },
            { "SLE", "BGT" },
            { "SEQ", "BNE" },
            { "SGE", "BLT" },
            { "SGT", "BLE" },
            { "SNE", "BEQ" },
        };

        /// <summary>
        /// Each pass takes the list produced by the previous one, so the order below is
        /// significant; most passes build and return a new list, ImportFunctions appends to the
        /// list it is given.
        /// </summary>
        public static List<string> OptimizeCode(List<string> _inputCode)
        {
            // CheckMainLoop runs before CheckYield because CheckYield places its YIELD after the
            // target of the last backward jump, which may be the StartAuto label CheckMainLoop
            // just added.
            _inputCode = CheckMainLoop(_inputCode);
            _inputCode = CheckYield(_inputCode);

            // Optimizations
            _inputCode = ImportFunctions(_inputCode);
            // Runs before ReplaceConstants, which only collects the DEFINE lines present in the
            // list it receives.
            _inputCode = Translator.DumpAllConstantsDefinitions(_inputCode, true);
            _inputCode = EncodeHashs(_inputCode);

            _inputCode = ReplaceConstants(_inputCode);

            // Whole-line comments are removed before the collapse loop because every peephole pass
            // compares strictly adjacent lines, and a comment between two instructions would keep
            // them from matching. Line-ending comments stay until the later call with eolComments
            // set.
            _inputCode = RemoveComments(_inputCode);
            _inputCode = RemoveNopOperations(_inputCode);

            // Fixed-point loop: one pass can create a new adjacent pair for another, for example a
            // MOVE_GET that becomes MOVE can then be folded by CollapseVariables. None of these
            // passes adds lines, so the count falls on every repeated round and the loop ends;
            // e.g. 40 lines shrinking to 37 loops again, and 37 staying at 37 stops.
            bool codeShrank = true;
            while (codeShrank)
            {
                int initialCount = _inputCode.Count;
                _inputCode = CollapseMovePutGetOperations(_inputCode);
                _inputCode = CollapseAddSubOperations(_inputCode);
                _inputCode = CollapseVariables(_inputCode);
                _inputCode = CollapseConditionalBranch(_inputCode);
                codeShrank = (initialCount > _inputCode.Count);
            }

            // The passes from here on match concrete register names such as sp, ra and rN, so they
            // must follow register allocation.
            _inputCode = Allocator.DefineRegisters(_inputCode);
            _inputCode = Translator.DumpAllConstantsDefinitions(_inputCode, false);
            _inputCode = ReplaceConstants(_inputCode);

            // RemoveUnnecessarySPChanges relies on collapsables having been filled by
            // CollapseVariables in the loop above.
            _inputCode = RemoveUnnecessarySPChanges(_inputCode);
            _inputCode = RemoveUnnecessaryPopPushRa(_inputCode);
            _inputCode = CollapseIndirectPushToStack(_inputCode);
            _inputCode = RemoveComments(_inputCode, true);
            // One call only checks jumps against the labels that follow them in its input, so
            // removing a jump can expose an earlier one. In "J A", "B:", "J C", "C:", "A:" the
            // first call removes "J C", and the second then sees "B:", "C:", "A:" after "J A" and
            // removes it too. Three calls handle chains up to three deep.
            _inputCode = CollapseJumpToNextLine(_inputCode);
            _inputCode = CollapseJumpToNextLine(_inputCode);
            _inputCode = CollapseJumpToNextLine(_inputCode);
            // Runs last so the line numbers it writes match the final code with all labels
            // removed.
            _inputCode = ReplaceLabels(_inputCode);

            return _inputCode;
        }

        /// <summary>
        /// Finds the last line that is neither a comment nor a label. If it is "J x" and x is a
        /// label defined earlier, the program already loops and is returned unchanged. If it is any
        /// other instruction, the whole program is wrapped between "StartAuto:" and "J StartAuto".
        /// A "J" to a later or unknown label lets the scan continue to earlier lines. A program
        /// made only of comments and labels is returned unchanged.
        /// </summary>
        static List<string> CheckMainLoop(List<string> _inputCode)
        {
            // Label names must be unique here: a repeated name makes Dictionary.Add throw
            // ArgumentException.
            Dictionary<string, int> labels = GetAllLabels(_inputCode);
            labels.Add("ra", 0);

            for (int i = _inputCode.Count - 1; i >= 0; i--)
            {
                string line = _inputCode[i];
                if (line.StartsWith("#")) continue;
                
                if (labels.ContainsValue(i)) continue;
                if (line.StartsWith("J "))
                {
                    string[] codeSplitted = Translator.SafeSplit(line, " ");
                    // Example: for "Start:", "YIELD", "J Start", the scan stops at index 2, Start
                    // maps to 0, and 0 < 2 confirms the loop.
                    if (labels.TryGetValue(codeSplitted[1], out int gotoLine))
                    {
                        if (gotoLine < i)
                        {
                            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: Main loop identified by label '{0}' going to line {1}.", codeSplitted[1], gotoLine);
                            return _inputCode;
                        }
                    }
                }
                else
                {
                    ErrorMessages.LogWarning("Optimizer: No main loop identified. We will force the loop from the begining to end of the code.");
                    List<string> mainLoop = new List<string>();
                    mainLoop.Add("StartAuto: # Added automatically by CheckMainLoop");
                    foreach (string l in _inputCode)
                    {
                        mainLoop.Add(l);
                    }
                    mainLoop.Add("J StartAuto # Added automatically by CheckMainLoop");

                    return mainLoop;
                }
            }

            return _inputCode;
        }

        /// <summary>
        /// A YIELD or SLEEP anywhere in the program leaves it unchanged. Otherwise the same
        /// backward-jump search as CheckMainLoop is used, but here a non-jump line does not stop
        /// it: the scan keeps going up until some J targets an earlier label. The YIELD is inserted
        /// right after that label line, as the first statement of the loop. With no such jump, only
        /// the warning is logged and the code is returned as is.
        /// </summary>
        static List<string> CheckYield(List<string> _inputCode)
        {
            foreach (string line in _inputCode)
            {
                if (line.StartsWith("YIELD")) return _inputCode;
                if (line.StartsWith("SLEEP")) return _inputCode;
            }

            ErrorMessages.LogWarning("Optimizer: No yield or wait command found in code. It will be automatically added to the main loop.");
            // Unlike CheckMainLoop, ra is not added, so "J ra" is skipped and the scan moves on to
            // earlier lines.
            Dictionary<string, int> labels = GetAllLabels(_inputCode);
            for (int i = _inputCode.Count - 1; i >= 0; i--)
            {
                string line = _inputCode[i];
                if (line.StartsWith("#")) continue;
                
                if (labels.ContainsValue(i)) continue;
                if (line.StartsWith("J "))
                {
                    string[] codeSplitted = Translator.SafeSplit(line, " ");
                    if (labels.TryGetValue(codeSplitted[1], out int gotoLine))
                    {
                        if (gotoLine < i)
                        {
                            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: Adding YIELD after label '{0}' at line {1}.", codeSplitted[1], gotoLine + 1);

                            List<string> mainLoop = new List<string>();
                            for (int j = 0; j < _inputCode.Count; j++)
                            {
                                mainLoop.Add(_inputCode[j]);
                                // gotoLine is the index of the label line itself; for "StartAuto:"
                                // at index 0 the YIELD becomes the new index 1.
                                if (j == gotoLine)
                                {
                                    mainLoop.Add("YIELD # Added automatically by CheckYield");
                                }
                            }
                            return mainLoop;
                        }
                    }
                }
            }

            return _inputCode;
        }

        /// <summary>
        /// Collects the target of every JAL line and appends each named function's code once at the
        /// end of the program, since the HashSet removes duplicate calls. Only the incoming lines
        /// are scanned, so JAL lines inside the appended code do not trigger further imports. The
        /// lines are added directly to the list passed in, so the caller's list changes too.
        /// </summary>
        static List<string> ImportFunctions(List<string> _inputCode)
        {
            HashSet<string> importedFunctions = new HashSet<string>();
            foreach (string line in _inputCode)
            {
                string[] code_splitted = Translator.SafeSplit(line, " ");
                if (code_splitted[0] == "JAL")
                {
                    // Do not auto import if #SUBROUTINE is in comment
                    if (line.Contains("#SUBROUTINE")) continue;

                    importedFunctions.Add(code_splitted[1]);
                }
            }

            foreach (string f in importedFunctions)
            {
                if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: Importing funtion '{0}'.", f);
                List<string> mipsProgram = Translator.GetFunctionCode(f);
                // On a missing or short function the method returns at once: functions appended
                // before it stay in the program, and those later in the set are not imported.
                if (mipsProgram.Count < 2)
                {
                    ErrorMessages.LogWarningFormat("Optimizer: Function '{0}' is not found or incomplete! Aborting import!", f);
                    return _inputCode;
                }

                foreach (string line in mipsProgram)
                {
                    _inputCode.Add(line);
                }
            }

            return _inputCode;
        }

        /// <summary>
        /// Drops lines that begin with "BEQZ 1 " or "BNEZ 0 ", branches on a constant that can
        /// never be taken, since 1 is never zero and 0 is never non-zero.
        /// </summary>
        static List<string> RemoveNopOperations(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            
            // The trailing space makes the match exact on the operand: "BEQZ 10 L" starts with
            // "BEQZ 1" but not with "BEQZ 1 ", so it is kept.
            List<string> nopActionHeaders = new List<string>(){ "BEQZ 1 ", "BNEZ 0 " };

            for (int i = 0; i < _inputCode.Count; i++)
            {
                string line = _inputCode[i];
                bool found = false;
                foreach (string header in nopActionHeaders)
                {
                    if (line.StartsWith(header))
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    optimizedCode.Add(_inputCode[i]);
                }
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: RemoveNopOperations code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// Handles MOVE_GET and MOVE_PUT lines whose first operand begins with "Var". If the next
        /// line is the matching GET or PUT that uses that name, both lines become one; otherwise
        /// the pseudo-opcode is simply renamed to MOVE. The last line of the list is never
        /// rewritten here, because the pair test needs a following line.
        /// </summary>
        static List<string> CollapseMovePutGetOperations(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 1)
                {
                    string[] code_1_splitted = Translator.SafeSplit(_inputCode[i], " ");
                    string[] code_2_splitted = Translator.SafeSplit(_inputCode[i + 1], " ");
                    
                    if (code_1_splitted[0] == "MOVE_GET" && code_1_splitted[1].StartsWith("Var"))
                    {
                        bool found = false;
                        if (code_2_splitted[0] == "GET")
                        {
                            // The GET's third operand must be the Var name. Example: "MOVE_GET
                            // Var1 x" and "GET r0 d0 Var1" become "GET r0 d0 x", and i is advanced
                            // past the consumed GET.
                            if (code_1_splitted[1] == code_2_splitted[3])
                            {
                                found = true;
                                code_1_splitted = Translator.SafeSplit(string.Format("GET {0} {1} {2}", code_2_splitted[1], code_2_splitted[2], code_1_splitted[2]), " ");
                                i++;
                            }
                        }
                        if (!found)
                        {
                            code_1_splitted[0] = "MOVE";
                        }
                        optimizedCode.Add(string.Join(" ", code_1_splitted).Trim());
                        continue;
                    }
                    if (code_1_splitted[0] == "MOVE_PUT" && code_1_splitted[1].StartsWith("Var"))
                    {
                        bool found = false;
                        if (code_2_splitted[0] == "PUT")
                        {
                            // Here it is the PUT's second operand that must be the Var name.
                            // Example: "MOVE_PUT Var2 r3" and "PUT d0 Var2 f" become "PUT d0 r3
                            // f".
                            if (code_1_splitted[1] == code_2_splitted[2])
                            {
                                found = true;
                                code_1_splitted = Translator.SafeSplit(string.Format("PUT {0} {1} {2}", code_2_splitted[1], code_1_splitted[2], code_2_splitted[3]), " ");
                                i++;
                            }
                        }
                        if (!found)
                        {
                            code_1_splitted[0] = "MOVE";
                        }
                        optimizedCode.Add(string.Join(" ", code_1_splitted).Trim());
                        continue;
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseMovePutGetOperations code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// Fuses "SUB0 VarN a b" with an immediately following "ADD x y VarN" into "SUB x y b": the
        /// ADD's last operand is replaced by the SUB0's last operand, and the SUB0's second source
        /// operand a is dropped. Example: "SUB0 Var3 0 5" and "ADD r1 r2 Var3" become "SUB r1 r2
        /// 5". The name must begin with "Var" and be the SUB0 destination.
        /// </summary>
        static List<string> CollapseAddSubOperations(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 1)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    if (_codeSplitted2[0] == "ADD")
                    {
                        if (_codeSplitted1[0] == "SUB0")
                        {
                            string var = _codeSplitted2[3];
                            if (_codeSplitted1[1] == var && var.StartsWith("Var"))
                            {
                                _codeSplitted2[3] = _codeSplitted1[3];
                                _codeSplitted2[0] = "SUB";
                                optimizedCode.Add(string.Join(" ", _codeSplitted2).Trim());
                                i++;
                                continue;
                            }
                        }
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseVariables code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// Folds "OP VarN ..." followed by "MOVE dst VarN" into "OP dst ...", for any OP listed in
        /// collapsables. Example: "ADD Var2 r1 r3" then "MOVE r0 Var2" becomes "ADD r0 r1 r3". Only
        /// the two adjacent lines are examined, and VarN must be the destination of OP and the
        /// source of the MOVE.
        /// </summary>
        static List<string> CollapseVariables(List<string> _inputCode)
        {
            collapsables = new List<string>()
            {
                "ABS",      "ROUND",
                "SEQZ",
                "ADD",      "SUB",      "MUL",      "DIV",
                "OR",       "AND",      
                "SLT",      "SLE",      "SEQ",      "SGE",      "SGT",      "SNE",      
                "PEEK",     "POP",      "GET",      "MOVE",     "MIN",      "MAX",      "SELECT",
                "LBN",      "LB",       "LS",       "LR",       "L",        "LBS",      "LBNS",
            };

            // Also treats every key of Translator.mipsFunctions as collapsable, upper-cased; the
            // Contains checks keep the list free of duplicates although it is rebuilt each call.
            foreach (string f in Translator.mipsFunctions.Keys)
            {
                string op = f.ToUpper();
                if (collapsables.Contains(op)) continue;
                collapsables.Add(op);
            }
            foreach (string f in Translator.mipsBitwiseFunctions.Keys)
            {
                // Bitwise keys lose their "bit_" prefix, so a key "bit_xor" adds "XOR"; a key
                // shorter than that prefix would make Substring throw.
                string op = f.Substring("bit_".Length).ToUpper();
                if (collapsables.Contains(op)) continue;
                collapsables.Add(op);
            }

            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 1)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    if (_codeSplitted2[0] == "MOVE")
                    {
                        if (collapsables.Contains(_codeSplitted1[0]))
                        {
                            string var = _codeSplitted2[2];
                            if (_codeSplitted1[1] == var && var.StartsWith("Var"))
                            {
                                _codeSplitted1[1] = _codeSplitted2[1];
                                optimizedCode.Add(string.Join(" ", _codeSplitted1).Trim());
                                i++;
                                continue;
                            }
                        }
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseVariables code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// For each non-comment line, the first token that begins with "HASH" makes the regex run
        /// over the whole line, and every HASH("text") match is replaced by Hasher.Hash of the text
        /// inside the quotes. Lines without such a token are rejoined with single spaces and
        /// trimmed; comment lines are copied as they are.
        /// </summary>
        static List<string> EncodeHashs(List<string> _inputCode)
        {
            List<string> mipsProgram = new List<string>();
            int hashCounter = 0;
            for (int i = 0; i < _inputCode.Count; i++)
            {
                // Ignore comments
                if (_inputCode[i].StartsWith("#"))
                {
                    // Add comment and return
                    mipsProgram.Add(_inputCode[i]);
                    continue;
                }

                string[] code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                bool hashFound = false;
                for (int j = 0; j < code_splitted.Length; j++)
                {
                    if (code_splitted[j] == "") continue;

                    // This token test is case-sensitive, while the regex below ignores case, so
                    // only tokens written as upper-case HASH start a replacement.
                    if (code_splitted[j].StartsWith("HASH"))
                    {
                        string input = _inputCode[i];

                        // The argument must be wrapped in one quote character from the set of
                        // straight single, straight double and curly double quotes, and may
                        // contain word characters, spaces and the listed punctuation; anything
                        // else leaves no match.
                        string pattern = @"HASH\(([""'“”]{1}[\*\w '´’,.;:?!%=()_\[\]-]+[""'“”]{1})\)";
                        System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        System.Text.RegularExpressions.MatchCollection matches = regex.Matches(input);
                        if (matches.Count == 0)
                        {
                            ErrorMessages.LogErrorFormat("Optimizer: Badly formatted Hash() in pre-compiled command '{0}' !", input);
                            // Breaking here leaves hashFound false, so the line falls through to
                            // the rejoin below and is kept without any replacement.
                            break;
                        }

                        foreach (System.Text.RegularExpressions.Match m in matches)
                        {
                            string found = m.Groups[1].Value;
                            // Strips the single opening and closing quote, so HASH("Door") hashes
                            // the text Door.
                            found = found.Substring(1, found.Length - 2);

                            string hash = Hasher.Hash(found);

                            input = input.Replace("HASH(" + m.Groups[1].Value + ")", hash);
                            hashCounter++;
                        }
                        mipsProgram.Add(input);
                        hashFound = true;
                        break;
                    }
                }
                if (!hashFound)
                {
                    // Nothing to do with this command
                    mipsProgram.Add(string.Join(" ", code_splitted).Trim());
                }
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: EncodeHashs found {0} value to encode.", hashCounter);

            return mipsProgram;
        }

        /// <summary>
        /// First collects every DEFINE not marked #PROTECTED into a name-to-replacement map, then
        /// drops those DEFINE lines and replaces every operand token equal to a defined name.
        /// Example: "DEFINE MaxTemp 300" is removed and "SGT Var1 r0 MaxTemp" becomes "SGT Var1 r0
        /// 300". The opcode token at index 0 is never replaced.
        /// </summary>
        static List<string> ReplaceConstants(List<string> _inputCode)
        {
            Dictionary<string, string> constantsByValue = new Dictionary<string, string>();

            // Add DEFINE constants
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].StartsWith("#")) { continue; }

                string[] _code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                if (_code_splitted[0].StartsWith("DEFINE") && !_inputCode[i].Contains("#PROTECTED"))
                {
                    // Names listed in Translator.ProtectedConstantsIdentifiers are replaced by
                    // their protected name instead of their value, so uses keep a symbolic
                    // reference.
                    if(Translator.ProtectedConstantsIdentifiers.TryGetValue(_code_splitted[1], out string protectedName))
                    {
                        constantsByValue.Add(_code_splitted[1], protectedName);
                    }
                    else
                    {
                        // The same name defined twice makes Dictionary.Add throw
                        // ArgumentException.
                        constantsByValue.Add(_code_splitted[1], _code_splitted[2]);
                    }
                }
            }

            // Remove undesired DEFINES and protect them from edition
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].StartsWith("#"))
                {
                    optimizedCode.Add(_inputCode[i]);
                    continue;
                }

                string[] _code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                // This must use the same test as the first loop so that exactly the collected
                // definitions are removed.
                if (_code_splitted[0].StartsWith("DEFINE") && !_inputCode[i].Contains("#PROTECTED"))
                {
                    // Ensure protectedness by replacing the name
                    if(Translator.ProtectedConstantsIdentifiers.TryGetValue(_code_splitted[1], out string protectedName))
                    {
                        // The re-emitted line carries #PROTECTED, so both loops skip it as a
                        // definition on the later call in OptimizeCode and it survives there; its
                        // value comes from Translator.ConstantsIdentifiers keyed by the original
                        // name.
                        optimizedCode.Add(string.Format("DEFINE {0} {1} #PROTECTED", protectedName, Translator.ConstantsIdentifiers[_code_splitted[1]]));
                    }
                    continue;
                }
                for (int j = 1; j < _code_splitted.Length; j++)
                {
                    if (_code_splitted[j] == "") continue;
                    foreach (KeyValuePair<string, string> kp in constantsByValue)
                    {
                        if (_code_splitted[j] == kp.Key)
                        {
                            _code_splitted[j] = kp.Value;
                        }
                    }
                }
                optimizedCode.Add(string.Join(" ", _code_splitted).Trim());
            }

            return optimizedCode;
        }

        /// <summary>
        /// Drops lines that start with "#" and cuts every other line at its first empty token; with
        /// eolComments it also cuts at the first token starting with "#". Example: "MOVE r0 1 #
        /// init" with eolComments becomes "MOVE r0 1". A line whose first token is cut away (j ==
        /// 0) is dropped altogether.
        /// </summary>
        static List<string> RemoveComments(List<string> _inputCode, bool eolComments = false)
        {
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].StartsWith("#")) continue;

                string[] _code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                int j = 0;
                for (j = 0; j < _code_splitted.Length; j++)
                {
                    string codeToken = _code_splitted[j].Trim();
                    if (codeToken == "")
                    {
                        break;
                    }
                    else if (eolComments && codeToken.StartsWith("#"))
                    {
                        break;
                    }
                }

                
                if (j > 0)
                {
                    optimizedCode.Add(string.Join(" ", _code_splitted, 0, j).Trim());
                }
            }

            return optimizedCode;
        }

        /// <summary>
        /// Replaces a set-on-condition writing VarN followed by "BEQZ VarN L" with one inverted
        /// branch, using inverseBranchFunction. Example: "SGT Var4 r1 10" and "BEQZ Var4 End"
        /// become "BLE r1 10 End". The set opcode's two source operands and the branch target are
        /// carried over, and the flag name must begin with "Var".
        /// </summary>
        static List<string> CollapseConditionalBranch(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 1)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    if (_codeSplitted2[0] == "BEQZ")
                    {
                        if (inverseBranchFunction.ContainsKey(_codeSplitted1[0]))
                        {
                            string var = _codeSplitted2[1];
                            if (_codeSplitted1[1] == var && var.StartsWith("Var"))
                            {
                                string code = string.Format("{0} {1} {2} {3}", inverseBranchFunction[_codeSplitted1[0]], _codeSplitted1[2], _codeSplitted1[3], _codeSplitted2[2]);
                                optimizedCode.Add(code);
                                i++;
                                continue;
                            }
                        }
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseConditionalBranch code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// Tracks what sp is known to hold as currentStringSPState (a base operand, empty for none)
        /// plus the number currentSPState, and removes "move sp" and "add sp" lines that would set
        /// sp to the value it already has. Labels and unrecognised commands make the state
        /// uncertain. When a run removes lines it calls itself again, and each repeat needs at
        /// least one removal, so the recursion ends.
        /// </summary>
        static List<string> RemoveUnnecessarySPChanges(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();

            HashSet<string> contextKeepingCommands = new HashSet<string>();
            foreach (string command in Allocator.contextKeepingCommands)
            {
                contextKeepingCommands.Add(command.ToLower().Trim());
            }

            // Model: sp equals the base operand (or nothing) plus currentSPState. "move sp r5"
            // gives ("r5", 0), a following push gives ("r5", 1).
            int currentSPState = 0;
            string currentStringSPState = "";
            bool uncertainState = false;

            for (int i = 0; i < _inputCode.Count; i++)
            {
                string[] codeSplitted = Translator.SafeSplit(_inputCode[i], " ");
                string chunck = codeSplitted[0].ToLower().Trim();

                // Ignore comments
                if (chunck.StartsWith("#"))
                {
                }
                // changes are not predictible
                else if (chunck.EndsWith(":"))
                {
                    // Control can arrive at a label from elsewhere, so nothing known about sp
                    // holds past it.
                    uncertainState = true;
                    currentStringSPState = "";
                }
                else if (chunck == "pop")
                {
                    currentSPState--;
                }
                else if (chunck == "push")
                {
                    currentSPState++;
                }
                // Contextual changes
                else if (_inputCode[i].ToLower().StartsWith("move sp"))
                {
                    if (int.TryParse(codeSplitted[2], out int newStackValue))
                    {
                        // A numeric move is dropped only when the state is certain, has no base,
                        // and the number already matches; e.g. "move sp 3" after "move sp 3" with
                        // no push or pop between.
                        if (!uncertainState && newStackValue == currentSPState && currentStringSPState == "") continue;

                        currentSPState = newStackValue;
                        uncertainState = false;
                        currentStringSPState = "";
                    }
                    else
                    {
                        // A move from an operand is modelled as that operand plus 0. After "move
                        // sp r5" and a push the state is ("r5", 1), so a second "move sp r5" does
                        // not match and is kept.
                        newStackValue = 0;
                        if (!uncertainState && newStackValue == currentSPState && currentStringSPState == codeSplitted[2]) continue;

                        currentSPState = newStackValue;
                        uncertainState = false;
                        currentStringSPState = codeSplitted[2];
                    }
                }
                else if (_inputCode[i].ToLower().StartsWith("add sp"))
                {
                    // "add sp N X" is modelled as X plus N and dropped only when the state is
                    // certain and equals exactly that pair; an add whose first operand is not an
                    // integer makes the state uncertain.
                    if (int.TryParse(codeSplitted[2], out int newStackValue))
                    {
                        if (!uncertainState && newStackValue == currentSPState && currentStringSPState == codeSplitted[3]) continue;

                        currentSPState = newStackValue;
                        uncertainState = false;
                        currentStringSPState = codeSplitted[3];
                    }
                    else
                    {
                        uncertainState = true;
                        currentStringSPState = "";
                    }
                }
                // Predictible variable context-safe changes
                else if (contextKeepingCommands.Contains(chunck))
                {
                    // A context-keeping command invalidates the state only when it is a
                    // collapsable opcode writing to the register that is the current sp base,
                    // because the base value has then changed.
                    if (currentStringSPState != "")
                    {
                        if (collapsables.Contains(chunck.ToUpper()))
                        {
                            if (currentStringSPState == codeSplitted[1])
                            {
                                uncertainState = true;
                                currentStringSPState = "";
                            }
                        }
                    }
                }
                // Other changed
                else
                {
                    if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: Command {0} is considered as context-changer at line {1}.", chunck, i);
                    uncertainState = true;
                    currentStringSPState = "";
                }

                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: RemoveUnnecessarySPChanges code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            if (startCount != optimizedCode.Count)
            {
                return RemoveUnnecessarySPChanges(optimizedCode);
            }

            return optimizedCode;
        }

        /// <summary>
        /// Removes a "POP ra" that is immediately followed by "PUSH ra", dropping both lines
        /// together; only this exact adjacent pair is matched.
        /// </summary>
        static List<string> RemoveUnnecessaryPopPushRa(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 1)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    if (_codeSplitted1[0] == "POP" && _codeSplitted2[0] == "PUSH")
                    {
                        if (_codeSplitted1[1] == "ra" && _codeSplitted2[1] == "ra")
                        {
                            i++;
                            continue;
                        }
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseConditionalBranch code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// First pass numbers the lines that will remain: label lines take the number of the next
        /// counted line and are not counted themselves, while every other line, comments included,
        /// is. Example: "Start:", "YIELD", "J Start" gives Start = 0 and the output "YIELD", "J 0".
        /// Operand tokens equal to a label name are then replaced by that number.
        /// </summary>
        static List<string> ReplaceLabels(List<string> _inputCode, bool _canIncludeAliases = true)
        {
            Dictionary<string, int> aliases = new Dictionary<string, int>();
            int realLineCount = 0;
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (!_inputCode[i].StartsWith("#"))
                {
                    string[] _code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                    if (_code_splitted[0].EndsWith(":"))
                    {
                        // A label defined twice makes Dictionary.Add throw ArgumentException.
                        aliases.Add(_code_splitted[0].Replace(":", "").Trim(), realLineCount);
                        continue;
                    }
                }
                realLineCount++;
            }

            if (_canIncludeAliases)
            {
                // The alias declarations are added only when they exist and the program stays
                // under 128 lines with them. The call then recurses with aliases disabled, so
                // labels are renumbered with the new lines counted and the declarations are never
                // added twice.
                int aliaseSize = Codegen.AddAlisesDeclarations_GetSize();
                if (realLineCount + aliaseSize < 128)
                {
                    if (aliaseSize > 0)
                    {
                        _inputCode = Codegen.AddAlisesDeclarations(_inputCode);
                        return ReplaceLabels(_inputCode, false);
                    }
                }
            }

            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].StartsWith("#"))
                {
                    optimizedCode.Add(_inputCode[i]);
                    continue;
                }

                string[] _code_splitted = Translator.SafeSplit(_inputCode[i], " ");
                if (_code_splitted[0].EndsWith(":")) continue;
                
                for (int j = 1; j < _code_splitted.Length; j++)
                {
                    if (_code_splitted[j] == "") continue;
                    foreach (KeyValuePair<string, int> kp in aliases)
                    {
                        if (_code_splitted[j] == kp.Key)
                        {
                            _code_splitted[j] = kp.Value.ToString();
                        }
                    }
                }
                optimizedCode.Add(string.Join(" ", _code_splitted).Trim());
            }
            return optimizedCode;
        }

        /// <summary>
        /// Bypasses a register that is loaded with a numeric literal only to be pushed. "MOVE rK
        /// lit", "MOVE sp N", "PUSH rK" become "MOVE sp N", "PUSH lit", and "MOVE rK lit", "PUSH
        /// rK" become "PUSH lit". The middle MOVE writes sp, not rK, so pushing the literal after
        /// it gives the same stack. rK is no longer assigned in the result.
        /// </summary>
        static List<string> CollapseIndirectPushToStack(List<string> _inputCode)
        {
            int startCount = _inputCode.Count;
            List<string> optimizedCode = new List<string>();
            List<string> immediateRegistersNames = new List<string>();
            for (int i = Allocator.maxImmediateRegisters; i < Allocator.maxImmediateRegisters + Allocator.maxPaginatedRegisters; i++)
            {
                immediateRegistersNames.Add("r" + i.ToString());
            }

            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (i < _inputCode.Count - 2)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    string[] _codeSplitted3 = Translator.SafeSplit(_inputCode[i + 2], " ");
                    if (_codeSplitted1[0] == "MOVE" && _codeSplitted2[0] == "MOVE" && _codeSplitted3[0] == "PUSH")
                    {
                        if (immediateRegistersNames.Contains(_codeSplitted1[1]) && _codeSplitted2[1] == "sp" && _codeSplitted3[1] == _codeSplitted1[1])
                        {
                            // The literal must parse with the translator's number style and
                            // culture, and for the three-line form sp's new value must be an
                            // integer; otherwise the lines fall through to the two-line check and
                            // then to a plain copy.
                            if (decimal.TryParse(_codeSplitted1[2], Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE, out decimal _))
                            {
                                if (int.TryParse(_codeSplitted2[2], out int _))
                                {
                                    optimizedCode.Add(string.Format("MOVE sp {0}", _codeSplitted2[2]));
                                    optimizedCode.Add(string.Format("PUSH {0}", _codeSplitted1[2]));
                                    i += 2;
                                    continue;
                                }
                            }
                        }
                    }
                }
                if (i < _inputCode.Count - 1)
                {
                    string[] _codeSplitted1 = Translator.SafeSplit(_inputCode[i], " ");
                    string[] _codeSplitted2 = Translator.SafeSplit(_inputCode[i + 1], " ");
                    if (_codeSplitted1[0] == "MOVE" && _codeSplitted2[0] == "PUSH")
                    {
                        if (immediateRegistersNames.Contains(_codeSplitted1[1]) && _codeSplitted2[1] == _codeSplitted1[1])
                        {
                            if (decimal.TryParse(_codeSplitted1[2], Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE, out decimal _))
                            {
                                optimizedCode.Add(string.Format("PUSH {0}", _codeSplitted1[2]));
                                i++;
                                continue;
                            }
                        }
                    }
                }
                optimizedCode.Add(_inputCode[i]);
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Optimizer: CollapseIndirectPushToStack code reduction from {0} to {1}.", startCount, optimizedCode.Count);

            return optimizedCode;
        }

        /// <summary>
        /// Drops "J x" when the lines immediately after it are labels and one of them is "x:",
        /// since execution would fall through to the same place. The look-ahead stops at the first
        /// line that is not a label, so a jump with any instruction between it and its target is
        /// kept.
        /// </summary>
        static List<string> CollapseJumpToNextLine(List<string> _inputCode, bool _canIncludeAliases = true)
        {
            Dictionary<string, int> aliases = new Dictionary<string, int>();
            List<string> optimizedCode = new List<string>();
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].StartsWith("J "))
                {
                    string[] _codeSplitted = Translator.SafeSplit(_inputCode[i], " ");

                    string labelToCheck = _codeSplitted[1];
                    bool addCode = true;

                    for (int j = i + 1; j < _inputCode.Count; j++)
                    {
                        string[] _otherCodeSplitted = Translator.SafeSplit(_inputCode[j], " ");

                        if (_otherCodeSplitted[0].EndsWith(":"))
                        {
                            if (_otherCodeSplitted[0] == labelToCheck + ":")
                            {
                                addCode = false;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (!addCode) continue;
                }

                optimizedCode.Add(_inputCode[i]);

            }

            return optimizedCode;
        }

        /// <summary>
        /// Maps each label name to the index of the line that defines it, as recognised by isLabel.
        /// </summary>
        static Dictionary<string, int> GetAllLabels(List<string> _inputCode)
        {
            Dictionary<string, int> labels = new Dictionary<string, int>();

            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (isLabel(_inputCode[i], out string label))
                {
                    labels.Add(label, i);
                }
            }
            return labels;
        }

        /// <summary>
        /// A line counts as a label if, after removing any "#" comment, it contains ":" and does
        /// not start with "S " or "L ". The name is the trimmed text before the first colon, so
        /// "Loop: # main" yields Loop. An empty line yields false and an empty name.
        /// </summary>
        static bool isLabel(string _inputLine, out string _label)
        {
            // Clean
            if (_inputLine != "")
            {
                if (_inputLine.Contains("#"))
                {
                    _inputLine = _inputLine.Split("#")[0].Trim();
                }

                // Identify Jump to label
                if (!_inputLine.StartsWith("S ") && !_inputLine.StartsWith("L "))
                {
                    if (_inputLine.Contains(":"))
                    {
                        _inputLine = _inputLine.Split(":")[0].Trim();
                        _label = _inputLine;
                        return true;
                    }
                }
            }
            
            _label = "";
            return false;
        }

    }
}
