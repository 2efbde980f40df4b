/*
 * Assigns machine registers to the named variables of a line-based intermediate program and
 * rewrites each operand to the register that holds it. It first drops VAR lines and marks reset
 * points: labels, and commands outside contextKeepingCommands, where held values are not assumed
 * to survive. A backward scan then finds each variable's first and last line and its number of
 * separate use clusters, and variables are ranked by clusters per line of span. The densest
 * variables get a fixed register from r0 upward for their whole span. The rest, and every
 * temp-prefixed variable, get a numbered slot in an "indirect_registers" array that is paged into
 * a pool of higher registers, with loads and write-backs emitted around the lines that use it.
 * Limits are read from Meta on every call, and an allocation failure is logged through
 * ErrorMessages and returned as an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// All members are static, so the limits and command set below hold whatever the most recent
    /// DefineRegisters call stored.
    /// </summary>
    public static class Allocator
    {

        // Variables Defines

        // Configuration
        private static bool LOG_ENABLED { get; set; } = false;

        /// <summary>
        /// Number of registers, r0 upward, handed out to a variable for its whole live range; set
        /// from the ImmediateRegisters meta value at the start of each call.
        /// </summary>
        public static int maxImmediateRegisters { get; private set; }
        /// <summary>
        /// Size of the pool used to page in slot-backed variables, numbered straight after the
        /// immediate ones: with 8 immediate and 4 paginated, the pool is r8 to r11.
        /// </summary>
        public static int maxPaginatedRegisters { get; private set; }
        /// <summary>
        /// Window in lines: a repeat use inside it joins the same use cluster, and two uses of a
        /// paged variable inside it keep the variable resident between them.
        /// </summary>
        public static int deferredVariableLines { get; private set; }

        /// <summary>
        /// Commands after which held register values are still trusted; any other command starts a
        /// new context. Rebuilt on each call from Optimizer.collapsables plus a fixed list.
        /// </summary>
        public static HashSet<string> contextKeepingCommands = new HashSet<string>();

        // Methods Defines
        public static List<string> DefineRegisters(List<string> _inputCode)
        {

            // Method Variables
            Dictionary<int, HashSet<string>> currentLineVariables = new Dictionary<int, HashSet<string>>();
            // During the backward scan a variable stays in unusedCounter for deferredVariableLines
            // scanned lines after its latest use, so a use found while it is still there joins the
            // same cluster instead of adding to usageCounter.
            Dictionary<string, int> unusedCounter = new Dictionary<string, int>();
            Dictionary<string, int> usageCounter = new Dictionary<string, int>();
            // Lowest and highest line where each variable appears as an operand; lastLine can
            // later be widened to the last line of the program.
            Dictionary<string, int> firstLine = new Dictionary<string, int>();
            Dictionary<string, int> lastLine = new Dictionary<string, int>();

            // Formatting the name templates with an empty name leaves only their prefixes, which
            // StartsWith uses to recognise variable operands; the temp prefix is the user template
            // applied to "iii".
            string variablePrefix = string.Format(Translator.UserVariableNameFormat, "");
            string tempVariablePrefix = string.Format(Translator.UserVariableNameFormat, "iii");
            string autoVariablePrefix = string.Format(Translator.AutoVariableNameFormat, "");
            string indirectPrefix = string.Format(Translator.VariableIndirectDeviceNameFormat, "");

            // A new set is built on each call, so the static field never keeps entries from an
            // earlier call.
            contextKeepingCommands = new HashSet<string>(Optimizer.collapsables);
            contextKeepingCommands.Add("PUSH");
            contextKeepingCommands.Add("PUT");
            contextKeepingCommands.Add("DEFINE");
            contextKeepingCommands.Add("S");
            contextKeepingCommands.Add("SS");
            contextKeepingCommands.Add("SB");
            contextKeepingCommands.Add("SBS");
            contextKeepingCommands.Add("SBN");
            contextKeepingCommands.Add("YIELD");
            contextKeepingCommands.Add("SLEEP");


            // The first operand of these commands is handled as a destination: it may be left
            // unloaded before the line, it is marked for write-back after it, and a user variable
            // whose last appearance is such a write stays live to the end of the program.
            HashSet<string> expectedSavedCommands = new HashSet<string>(Optimizer.collapsables);

            // Configuration
            maxImmediateRegisters = Meta.GetMetaValue<int>("ImmediateRegisters");
            maxPaginatedRegisters = Meta.GetMetaValue<int>("PaginatedRegisters");
            deferredVariableLines = Meta.GetMetaValue<int>("DeferredVariableLines");
            // Selects between the sp with PUSH/POP spill form and the PUT/GET on db form in the
            // code generated below.
            bool useLegacy = Translator.useLegacyStack;

            // Remove VAR definitions
            List<string> tempCode = new List<string>();
            // VAR lines are removed before any indexing, so every line index below refers to this
            // filtered list.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                var words = Translator.SafeSplit(_inputCode[i], " ");
                if (words[0] != "VAR")
                {
                    tempCode.Add(_inputCode[i]);
                }
            }
            _inputCode = tempCode;

            HashSet<int> resetLines = new HashSet<int>();
            // A line is a reset point when it is a label or its command is not context-keeping;
            // comment lines never are. Ranges crossing one are widened, use clusters restart at
            // it, and dirty paged values are written back before it.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                var line = _inputCode[i];
                var words = Translator.SafeSplit(line, " ");
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (words[0].EndsWith(":"))
                {
                    resetLines.Add(i);
                }
                if (!contextKeepingCommands.Contains(words[0]))
                {
                    resetLines.Add(i);
                }

            }

            // Count usage backward
            for (int i = _inputCode.Count - 1; i >= 0; i--)
            {
                var line = _inputCode[i];
                // Every index gets a set before the comment skip, because the range fill below
                // writes into the sets of any later line, comment lines included.
                currentLineVariables[i] = new HashSet<string>();
                if (line.StartsWith("#"))
                {
                    continue;
                }

                var words = Translator.SafeSplit(line, " ");

                // Crossing a reset point backward closes every open cluster, so the next use found
                // starts a new one.
                if (resetLines.Contains(i))
                {
                    unusedCounter.Clear();
                }

                // Word 0 is the command; only the operands from index 1 are examined.
                for (int j = 1; j < words.Length; j++)
                {
                    var word = words[j];
                    if (word == "")
                    {
                        continue;
                    }

                    if (word.StartsWith(variablePrefix) || word.StartsWith(autoVariablePrefix) || word.StartsWith(indirectPrefix))
                    {

                        // The indirect form counts as a use of the plain variable.
                        if (word.StartsWith(indirectPrefix))
                        {
                            word = word.Substring(indirectPrefix.Length);
                        }

                        // Still inside the window of a later use: the lines from here up to, but
                        // not including, the variable's last line record it as held, and
                        // usageCounter is left unchanged.
                        if (unusedCounter.ContainsKey(word))
                        {
                            for (int k = i; k < lastLine[word]; k++)
                            {
                                currentLineVariables[k].Add(word);
                            }
                        }
                        else
                        {
                            if (!usageCounter.ContainsKey(word))
                                usageCounter[word] = 0;
                            usageCounter[word]++;
                        }
                        // Every use, whether it opens a cluster or not, restarts the window.
                        unusedCounter[word] = deferredVariableLines;

                        currentLineVariables[i].Add(word);

                        // The scan runs backward, so the last assignment leaves firstLine at the
                        // lowest line seen.
                        firstLine[word] = i;
                        // In a backward scan the first sighting is the highest line, so lastLine
                        // is set only once here.
                        if (!lastLine.ContainsKey(word))
                        {
                            lastLine[word] = i;
                            // Applies to user-prefixed names only, after the indirect prefix is
                            // stripped, and only when the variable is the first operand of a
                            // collapsable command.
                            if (word.StartsWith(variablePrefix))
                            {
                                if (expectedSavedCommands.Contains(words[0]))
                                {
                                    if (j == 1)
                                    {
                                        // We expect this line to be saved at the end of the program, extend everything
                                        lastLine[word] = _inputCode.Count - 1;
                                        for (int k = i; k < _inputCode.Count; k++)
                                        {
                                            currentLineVariables[k].Add(word);
                                        }
                                    }
                                }


                            }
                        }
                    }



                }
                // Ages every open window once per non-comment line and closes it at 0; comment
                // lines return early above and do not age windows. The keys are copied because
                // entries are removed while iterating.
                foreach (var word in new List<string>(unusedCounter.Keys))
                {
                    unusedCounter[word]--;
                    if (unusedCounter[word] <= 0)
                    {
                        unusedCounter.Remove(word);
                    }
                }
            }

            // Fix the lastLine counter to consider nested functions
            foreach (var variable in firstLine.Keys)
            {
                // If any reset point lies between firstL and lastL-1, the variable stays live to
                // the last line: firstL 3, lastL 7 and a label at 5 give lastLine = Count-1. The
                // line lastL itself is not checked.
                int firstL = firstLine[variable];
                int lastL = lastLine[variable];
                for (int i = lastL - 1; i >= firstL; i--)
                {
                    if (resetLines.Contains(i))
                    {
                        lastLine[variable] = _inputCode.Count - 1;
                        break;
                    }
                }

            }

            List<KeyValuePair<string, float>> densityCounter = new List<KeyValuePair<string, float>>();

            foreach (var item in usageCounter)
            {
                var density = (float)item.Value / (lastLine[item.Key] - firstLine[item.Key] + 1);
                densityCounter.Add(new KeyValuePair<string, float>(item.Key, density));
            }

            var orderedCounter = new List<KeyValuePair<string, float>>(densityCounter);


            // Descending density, so the most concentrated variables claim immediate registers
            // first. List.Sort is not stable, so equal densities come out in no fixed order.
            orderedCounter.Sort((a, b) => b.Value.CompareTo(a.Value));

            // variableLines maps a line index to the register names live on it (rN or iN),
            // registerUsage maps each variable to its register, and currentIndirectLine counts the
            // iN slots handed out.
            var variableLines = new Dictionary<int, HashSet<string>>();
            var registerUsage = new Dictionary<string, string>();
            int currentIndirectLine = 0;

            foreach (var item in orderedCounter)
            {
                var name = item.Key;

                var found = false;
                // Temp-prefixed variables skip the immediate search and always get a slot.
                if (!name.StartsWith(tempVariablePrefix))
                {
                    // Try store on the r0-rX registers
                    for (int j = 0; j <= maxImmediateRegisters - 1; j++)
                    {
                        var register = "r" + j;
                        var regFound = false;
                        for (int i = firstLine[name]; i <= lastLine[name]; i++)
                        {
                            if (variableLines.ContainsKey(i))
                            {
                                if (variableLines[i].Contains(register))
                                {
                                    regFound = true;
                                    //We already use this register in this line, find another
                                    break;
                                }
                            }
                        }

                        if (regFound)
                            continue;
                        // Set this register for all these lines in the variableLines
                        registerUsage[name] = register;
                        for (int i = firstLine[name]; i <= lastLine[name]; i++)
                        {
                            if (!variableLines.ContainsKey(i))
                                variableLines[i] = new HashSet<string>();
                            variableLines[i].Add(register);

                        }
                        found = true;
                        break;
                    }
                    if (found)
                    {
                        continue;
                    }
                }
                // Try store on a indirect register
                var currentIndirectRegister = "i" + currentIndirectLine++;
                registerUsage[name] = currentIndirectRegister;
                int lastIndirectLine = -1;
                // Unlike immediate registers, a slot is marked only on lines that name the
                // variable, searched from firstLine to the end of the program rather than to
                // lastLine.
                for (int i = firstLine[name]; i < _inputCode.Count; i++)
                {
                    var words = Translator.SafeSplit(_inputCode[i], " ");
                    // After a reset point the previous occurrence no longer bridges to the next
                    // one.
                    if (resetLines.Contains(i))
                        lastIndirectLine = -1;
                    for (int j = 1; j < words.Length; j++)
                    {
                        var word = words[j];

                        if (word == "")
                            continue;

                        if (word.StartsWith("#"))
                            continue;

                        // Matches the plain or indirect form exactly; the break handles a line
                        // once even if it names the variable twice.
                        if (word == name || word == indirectPrefix + name)
                        {
                            if (!variableLines.ContainsKey(i))
                                variableLines[i] = new HashSet<string>();
                            variableLines[i].Add(currentIndirectRegister);

                            // Two occurrences fewer than deferredVariableLines apart keep the slot
                            // marked on every line between them, so it stays loaded rather than
                            // being released and reloaded. With window 5, uses on 10 and 13 also
                            // mark 11 and 12.
                            if (lastIndirectLine > -1)
                            {
                                if (i - lastIndirectLine < deferredVariableLines)
                                {
                                    for (int k = i; k > lastIndirectLine; k--)
                                    {
                                        if (!variableLines.ContainsKey(k))
                                            variableLines[k] = new HashSet<string>();
                                        variableLines[k].Add(currentIndirectRegister);
                                    }
                                }
                            }

                            lastIndirectLine = i;

                            break;

                        }
                    }
                }
            }

            // Line-ordered copy, read only by the log output below.
            var orderedLines = new List<KeyValuePair<int, HashSet<string>>>(variableLines);

            orderedLines.Sort((a, b) => a.Key.CompareTo(b.Key));

            if (LOG_ENABLED)
            {
                ErrorMessages.Log("Allocator: Variables density:");
                foreach (var item in orderedCounter)
                {
                    ErrorMessages.LogFormat("Allocator: Variable {0} density: {1:F2}", item.Key, item.Value);
                }


                ErrorMessages.Log("Allocator: Variables usage:");
                foreach (var item in registerUsage)
                {
                    ErrorMessages.LogFormat("Allocator: Variable '{0}' set to register '{1}', used {2} times, from L{3} to L{4}.", item.Key, item.Value, usageCounter[item.Key], firstLine[item.Key], lastLine[item.Key]);
                }

                ErrorMessages.Log("Allocator: Variables in lines:");
                foreach (var item in orderedLines)
                {
                    ErrorMessages.LogFormat("Allocator: L{0} : {1}.", item.Key.ToString(), string.Join(", ", item.Value));
                }
            }
            // Finds the line with the most registers live, for the failure warning; its location
            // is the text after '#' on that line.
            int mostRegistersAllocated = 0;
            string mostRegistersLocation = "";

            foreach (var item in variableLines)
            {
                if (mostRegistersAllocated < item.Value.Count)
                {
                    mostRegistersAllocated = item.Value.Count;
                    mostRegistersLocation = Translator.SafeSplit(_inputCode[item.Key], "#")[1];
                }
            }

            if (LOG_ENABLED)
                ErrorMessages.LogFormat("Allocator: Maximum allocation of {0} registers at {1}.", mostRegistersAllocated.ToString(), mostRegistersLocation);

            // Generate the code

            var result = new List<string>();

            // Paging pass, run only when some slot exists. It walks each line plus one past the
            // end and compares the slots live on the previous and current line to emit loads,
            // write-backs and operand renames.
            if (currentIndirectLine > 0)
            {
                //We have indirect register to PUSH and PULL and reallocate
                Translator.ArrayIdentifiers.Add("indirect_registers", currentIndirectLine);

                // Reverse map from slot name (iN) to the variable it stands for.
                Dictionary<string, string> currentIndirect = new Dictionary<string, string>();
                foreach (var item in registerUsage)
                {
                    if (item.Value.StartsWith("i"))
                        currentIndirect[item.Value] = item.Key;
                }

                var oldVariables = new List<string>();
                var newVariables = new List<string>();
                var variableActions = new List<string>();

                // alreadyUsed gathers the slots live on the previous or current line. inStack
                // holds registers whose value was written and still has to be stored back.
                var alreadyUsed = new HashSet<string>();

                var inStack = new HashSet<string>();

                // The paging pool: each key is a register from r{maxImmediateRegisters} upward,
                // and its value is the variable currently loaded, or "" when free.
                var registers = new Dictionary<string, string>();
                for (int i = maxImmediateRegisters; i < maxImmediateRegisters + maxPaginatedRegisters; i++)
                {
                    registers.Add("r" + i, "");
                }

                result = new List<string>();

                // The extra iteration at i == Count uses empty words and releases every slot still
                // loaded, so dirty values are stored at the end of the output.
                for (int i = 0; i <= _inputCode.Count; i++)
                {
                    string[] words = null;
                    if (i < _inputCode.Count)
                    {
                        words = Translator.SafeSplit(_inputCode[i], " ");
                    }
                    else
                    {
                        words = Translator.SafeSplit("", " ");
                    }

                    if (!variableLines.ContainsKey(i))
                        variableLines[i] = new HashSet<string>();

                    alreadyUsed.Clear();


                    foreach (var variable in oldVariables)
                    {
                        if (variable.StartsWith("i"))
                            alreadyUsed.Add(variable);
                    }

                    if (i < _inputCode.Count)
                    {
                        foreach (var variable in variableLines[i])
                        {
                            if (variable.StartsWith("i"))
                                alreadyUsed.Add(variable);
                        }
                    }

                    newVariables.Clear();
                    variableActions.Clear();

                    // A slot live now but not on the previous line must be loaded (newVariables);
                    // one live before but not now is released (variableActions).
                    if (i < _inputCode.Count)
                    {
                        foreach (var variable in alreadyUsed)
                        {
                            if (!variable.StartsWith("i")) continue;
                            if (!oldVariables.Contains(variable) && variableLines[i].Contains(variable))
                                newVariables.Add(variable);
                            if (oldVariables.Contains(variable) && !variableLines[i].Contains(variable))
                                variableActions.Add(variable);
                        }
                    }
                    else
                    {
                        foreach (var variable in oldVariables)
                        {
                            if (variable.StartsWith("i"))
                            {
                                variableActions.Add(variable);
                            }

                        }
                    }


                    // Releases run before loads, so a register freed at this line can be reused by
                    // a slot that starts on it.
                    foreach (var item in variableActions)
                    {
                        string realVariable;
                        string theRegister;
                        if (!currentIndirect.TryGetValue(item, out realVariable))
                        {
                            continue;
                        }

                        theRegister = "";
                        // Locates the pool register currently holding the variable.
                        foreach (var pair in registers)
                        {
                            if (pair.Value == realVariable)
                                theRegister = pair.Key;

                        }

                        // Only a dirty slot is stored back; an unmodified one is simply dropped
                        // from its register.
                        if (inStack.Contains(item))
                        {
                            var index = 0;
                            if (!int.TryParse(Translator.SafeSplit(item, "i")[1], out index))
                            {
                                ErrorMessages.LogErrorFormat("Allocator: Unable to parse '{0}' to get index value !", item);
                            }

                            // Slots map to offsets in reverse order: with 3 slots, i0 maps to
                            // offset 2 and i2 to offset 0.
                            index = currentIndirectLine - index - 1;

                            if (useLegacy)
                            {
                                result.Add(string.Format("MOVE sp {0}_offset{1}", "indirect_registers", index));
                                result.Add(string.Format("PUSH {0} # {1} into stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, "")));
                            }
                            else
                            {
                                result.Add(string.Format("PUT db {2}_offset{3} {0} # {1} into stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, ""), "indirect_registers", index));
                            }


                            inStack.Remove(item);
                        }

                        registers[theRegister] = "";

                    }


                    foreach (var item in newVariables)
                    {

                        var realVariable = currentIndirect[item];
                        var theRegister = "";
                        // Picks the last free pool register in the dictionary's enumeration order.
                        foreach (var pair in registers)
                        {
                            if (pair.Value == "") theRegister = pair.Key;
                        }

                        // With no free pool register, two warnings are logged and an empty list is
                        // returned, so the caller receives no code at all.
                        if (theRegister == "")
                        {
                            var CompilerError = Translator.SafeSplit(_inputCode[i], "#")[1];
                            ErrorMessages.LogWarningFormat("Allocator: Impossible to allocate variable '{0}' to an indirect register at {1}.", realVariable, CompilerError);
                            ErrorMessages.LogWarningFormat("Allocator: {0} registers allocated at {1}. Try to simplify the script !", mostRegistersAllocated.ToString(), mostRegistersLocation);
                            return new List<string>();
                        }
                        registers[theRegister] = realVariable;

                        // A slot is loaded unless this line's collapsable command writes it as the
                        // first operand without also reading it. For such a command, "CMD x y 1"
                        // skips loading x, while "CMD x x 1" loads it.
                        var mustPull = true;

                        if (expectedSavedCommands.Contains(words[0]))
                        {
                            if (words[1] == realVariable)
                            {
                                mustPull = false;
                            }

                            for (int j = 2; j < words.Length; j++)
                            {
                                if (words[j] == realVariable)
                                {
                                    mustPull = true;
                                    break;
                                }
                            }

                        }


                        if (mustPull)
                        {
                            var index = 0;
                            if (!int.TryParse(Translator.SafeSplit(item, "i")[1], out index))
                            {
                                ErrorMessages.LogErrorFormat("Allocator: Unable to parse '{0}' to get index value !", item);
                            }

                            index = currentIndirectLine - index - 1;
                            // The legacy load points sp at index + 1 before POP, while the store
                            // points it at index before PUSH. This matches a push that writes and
                            // then advances, and a pop that steps back and then reads.
                            if (useLegacy)
                            {
                                result.Add(string.Format("MOVE sp {0}_offset{1}", "indirect_registers", index + 1));
                                result.Add(string.Format("POP {0} # {1} from stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, "")));
                            }
                            else
                            {
                                result.Add(string.Format("GET {0} db {2}_offset{3} # {1} from stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, ""), "indirect_registers", index));
                            }

                        }
                    }


                    // After the loads, a collapsable command marks the register recorded in
                    // registerUsage for its first operand as dirty; label lines are excluded.
                    if (!words[0].EndsWith(":"))
                    {
                        if (expectedSavedCommands.Contains(words[0]))
                        {
                            var currentIndirectVar = words[1];

                            if (registerUsage.ContainsKey(currentIndirectVar))
                            {
                                var theRegister = registerUsage[currentIndirectVar];

                                inStack.Add(theRegister);

                            }

                        }
                    }

                    if (i < _inputCode.Count)
                    {
                        // Replaces each paged variable's name with the register that currently
                        // holds it, and its "Ind_" form with the device that register points at.
                        for (int j = 1; j < words.Length; j++)
                        {
                            var word = words[j];
                            foreach (var pair in registers)
                            {
                                if (pair.Value == "")
                                    continue;
                                if (pair.Value == word)
                                    words[j] = pair.Key;
                                if (indirectPrefix + pair.Value == word)
                                    words[j] = "d" + pair.Key;
                            }
                        }

                        result.Add(string.Join(" ", words).Trim());
                    }

                    // Before the next line opens a new context, each dirty slot is stored and
                    // cleared from inStack. Its pool register stays assigned, so the value remains
                    // loaded after the store.
                    if (resetLines.Contains(i + 1))
                    {
                        foreach (var item in new List<string>(inStack))
                        {
                            string realVariable;
                            string theRegister;
                            // Dirty entries that are not slots, such as immediate rN registers
                            // added above, are skipped and stay in inStack.
                            if (!currentIndirect.TryGetValue(item, out realVariable))
                            {
                                continue;
                            }
                            theRegister = "";
                            foreach (var pair in registers)
                            {
                                if (pair.Value == realVariable)
                                    theRegister = pair.Key;

                            }


                            var index = 0;
                            if (!int.TryParse(Translator.SafeSplit(item, "i")[1], out index))
                            {
                                ErrorMessages.LogErrorFormat("Allocator: Unable to parse '{0}' to get index value !", item);
                            }

                            index = currentIndirectLine - index - 1;
                            if (useLegacy)
                            {
                                result.Add(string.Format("MOVE sp {0}_offset{1}", "indirect_registers", index));
                                result.Add(string.Format("PUSH {0} # {1} into stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, "")));
                            }
                            else
                            {
                                result.Add(string.Format("PUT db {2}_offset{3} {0} # {1} into stack", theRegister, realVariable.Replace(variablePrefix, "").Replace(autoVariablePrefix, ""), "indirect_registers", index));
                            }

                            inStack.Remove(item);
                        }
                    }

                    // Becomes the previous line's live set for the next iteration's comparison.
                    oldVariables = new List<string>(variableLines[i]);

                }

                // The paged code replaces the input for the final pass, which renames any variable
                // still written by name.
                _inputCode = result;
            }


            result = new List<string>();

            // Final pass: each operand naming a variable in registerUsage becomes its register,
            // and its indirect form becomes d plus that register. Immediate variables are renamed
            // only here, so a variable given r2 and written in indirect form becomes dr2.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                string[] words = Translator.SafeSplit(_inputCode[i], " ");

                for (int j = 1; j < words.Length; j++)
                {

                    var word = words[j];

                    var isSP = false;

                    if (word.StartsWith(indirectPrefix))
                    {
                        word = word.Substring(indirectPrefix.Length);
                        isSP = true;
                    }

                    // Words that name no variable pass through unchanged, as does word 0, which
                    // this loop never visits.
                    if (!registerUsage.TryGetValue(word, out string usedRegister))
                    {
                        continue;
                    }

                    words[j] = (isSP ? "d" : "") + usedRegister;

                }

                result.Add(string.Join(" ", words).Trim());

            }

            return result;


        }

    }
}
