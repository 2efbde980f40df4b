/*
 * Turns a parsed program tree into lines of intermediate assembly-style text: one buffer for main
 * code and one per user function, each line tagged with its source line. TranslateNodes resets
 * every static table, clears Addresser aliases, rebuilds the handler dictionary in
 * initializeTranslations and then calls TranslateNodesRecursively on the root in the "main" scope.
 * TranslateNodesRecursively picks a handler by the node's key, or else by its grammar type name.
 * Handlers translate children first, emit text through IntermediateCodeAdd, and leave on the node
 * either a folded constant (hasValue with decimalValue) or the name of the variable holding the
 * result (allocatedVariable), which the parent then reads. Generated label and temporary names are
 * numbered from the current counts of LabelIdentifiers and VariablesIdentifiers, so these lists
 * only grow during a run. A false result from any handler ends the whole translation with an empty
 * result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// Every field is static and TranslateNodes reinitializes them, so one translation is in
    /// progress at a time and its tables stay readable through the public members until the next
    /// call. The class also holds the string and decimal extension methods SafeSplit, Normalize and
    /// NormalizeToString that the handlers use throughout.
    /// </summary>
    public static class Translator
    {
        #region debug
        /// <summary>
        /// When set, a successful TranslateNodes logs every buffered line of main code and of each
        /// function, with its source line, through ShowResultCodeInDebug; it does not change the
        /// produced code.
        /// </summary>
        private static bool LOG_ENABLED = false;
        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign, and
        /// AllowDecimalPoint adds the point, so "-12.5" and " 3 " parse while "1,000" and "1e3" do
        /// not; used for numeric tokens and for hashed string values.
        /// </summary>
        public static NumberStyles NUMBER_STYLE = NumberStyles.Integer | NumberStyles.AllowDecimalPoint;
        /// <summary>
        /// The invariant culture makes "." the decimal separator for both parsing and
        /// NormalizeToString output whatever the machine's regional settings, so one half is
        /// written "0.5" and not "0,5".
        /// </summary>
        public static IFormatProvider NUMBER_CULTURE = CultureInfo.InvariantCulture;
        #endregion debug

        #region declarations

        /// <summary>
        /// Kinds reported by GetVariableType; isVariableUsed treats every kind other than UNDEFINED
        /// as a name already taken, which is how duplicates and reserved words are refused across
        /// labels, variables, constants, arrays and aliases.
        /// </summary>
        public enum VariableType
        {
            UNDEFINED,
            /// <summary>
            /// Returned when the name, after its generated prefix is stripped, is in
            /// reservedVariablesNames; this test runs before all others, so a reserved word wins
            /// even if the same name was also registered.
            /// </summary>
            RESERVED,
            LABEL,
            CONST,
            VAR,
            ARRAY,
            ALIAS
        }

        /// <summary>
        /// A handler receives the node, may translate its children, emits code and stores its
        /// result on the node; returning false makes its caller return false in turn, so the first
        /// failure unwinds the whole tree walk.
        /// </summary>
        private delegate bool Translate(ProgramNode _node);
        // Translation dictionary
        private static Dictionary<string, Translate> dico = new Dictionary<string, Translate>();

        // List of functions handled by this language !!! List will be used to check name conflicts !!!!
        public static Dictionary<string, int> mipsFunctions = new Dictionary<string, int>();
        // Bitwise functions supported. The actual command is the function name without its bit_ prefix !!
        public static Dictionary<string, int> mipsBitwiseFunctions = new Dictionary<string, int>();
        // Function Ref to apply to set above References.
        public static Dictionary<string, string> mipsFunctions_fromMeta = new Dictionary<string, string>();
        /// <summary>
        /// True unless the meta setting "useputgetstackcommands" is on; it decides whether function
        /// arguments and FOREACH elements travel through sp with PUSH/POP, or through PUT/GET
        /// addressed on db. Read once per run in initializeTranslations.
        /// </summary>
        public static bool useLegacyStack { get; private set; }

        /// <summary>
        /// Saved outer CONTINUE targets: each loop pushes the current target before its body and
        /// pops it back afterwards, so CONTINUE inside nested loops jumps to the innermost loop's
        /// label.
        /// </summary>
        private static Stack<string> loopsLabels_continue = new Stack<string>();
        /// <summary>
        /// Saved outer BREAK targets, pushed and popped in step with loopsLabels_continue by WHILE,
        /// FOR and FOREACH.
        /// </summary>
        private static Stack<string> loopsLabels_end = new Stack<string>();
        /// <summary>
        /// CONTINUE target of the innermost loop being translated; the empty string means no loop
        /// is open, and that is the test BREAK and CONTINUE use to refuse use outside a loop.
        /// </summary>
        private static string currentLabel_continue = "";
        /// <summary>
        /// End label of the innermost loop, the jump target for BREAK; set and restored together
        /// with currentLabel_continue.
        /// </summary>
        private static string currentLabel_end = "";
        /// <summary>
        /// Holds the end label of each open IF that has ELSEIF branches; ELSEIF_STRUCTURE peeks the
        /// top to jump past the remaining branches, and a nested IF of that kind pushes its own
        /// label above it.
        /// </summary>
        private static Stack<string> elseifLabels_end = new Stack<string>();

        // Functions protype : https://en.wikibooks.org/wiki/MIPS_Assembly/Instruction_Set#Floating_Point_Instructions

        public const string AutoVariableNameFormat = "Var{0}";
        public const string VariableIndirectDeviceNameFormat = "Ind_{0}";
        /// <summary>
        /// Prefix given to every user-chosen name (variables, arrays, constants, aliases, loop
        /// variables, parameters and function results), e.g. "count" becomes "uVar_count", which
        /// keeps them apart from the automatic "Var{n}" temporaries.
        /// </summary>
        public const string UserVariableNameFormat = "uVar_{0}";
        /// <summary>
        /// {0} is LabelIdentifiers.Count when a structure starts and {1} a role suffix, so all
        /// labels of one structure share a number: with 6 labels already registered, an IF gets
        /// "Lab6_else", "Lab6_end" and "Lab6_elseif".
        /// </summary>
        const string AutoLabelNameFormat = "Lab{0}{1}";
        /// <summary>
        /// Applied both where a label is defined and in GOTO and GOSUB targets, so "loop:" and
        /// "goto loop" both resolve to "uLab_loop".
        /// </summary>
        const string UserLabelNameFormat = "uLab_{0}";
        /// <summary>
        /// Lowercased and passed through UserVariableNameFormat, it names the GOSUB depth counter
        /// "uVar_routinesp"; written as-is, it is also the index text in
        /// "routineSPArray[routineSP]" handed to Addresser.
        /// </summary>
        const string RoutineSPVar_Suffix = "routineSP";
        /// <summary>
        /// Array holding one saved return address per open GOSUB level; it is registered in
        /// ArrayIdentifiers, lowercased, on the first GOSUB.
        /// </summary>
        const string RoutineSPArray = "routineSPArray";
        /// <summary>
        /// Declared size given to the return-address array when the first GOSUB registers it.
        /// </summary>
        const int RoutineSPArray_Size = 50;
        /// <summary>
        /// Becomes true at the first GOSUB, so the counter, its initialization and the address
        /// array are created once per run; a bare RETURN in main code is refused while it is still
        /// false.
        /// </summary>
        public static bool RoutineSPVar_used = false;
        /// <summary>
        /// Set when main code translates a bare RETURN; reset together with RoutineSPVar_used at
        /// the start of each TranslateNodes.
        /// </summary>
        public static bool RoutineSPVar_returnDone = false;
        /// <summary>
        /// Every label created so far, generated or user-named; its Count numbers the next
        /// generated labels, so entries are only added during a run, and a name is added only after
        /// isVariableUsed found it free.
        /// </summary>
        public static List<string> LabelIdentifiers = new List<string>();
        /// <summary>
        /// Declared user variables and automatic temporaries together; GetNewAutoVarDeclared
        /// numbers each new temporary by the current Count and appends it, so user declarations
        /// also advance the numbering.
        /// </summary>
        public static List<string> VariablesIdentifiers = new List<string>();
        /// <summary>
        /// Maps a constant's name to its normalized value text; each run starts with the built-in
        /// color names, user constants are keyed with the "uVar_" prefix, and
        /// DumpAllConstantsDefinitions writes each pair as a DEFINE line.
        /// </summary>
        public static Dictionary<string,string> ConstantsIdentifiers = new Dictionary<string, string>();
        /// <summary>
        /// Subset of constants declared with a leading "@", keyed like ConstantsIdentifiers (e.g.
        /// "uVar_@max") and mapped to the name without "@"; DumpAllConstantsDefinitions can leave
        /// these out.
        /// </summary>
        public static Dictionary<string, string> ProtectedConstantsIdentifiers = new Dictionary<string, string>();
        /// <summary>
        /// Maps an array name to its declared size; no code is emitted at declaration, and
        /// DumpAllConstantsDefinitions later gives each array size + 1 consecutive offset names.
        /// </summary>
        public static Dictionary<string, int> ArrayIdentifiers = new Dictionary<string, int>();
        /// <summary>
        /// Main-scope output as (source line, code) pairs in emission order, except lines that
        /// IntermediateCodeAdd inserts at index 0.
        /// </summary>
        static List<KeyValuePair<int, string>> MainIntermediateCode = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// Per-function output keyed by the lowercased function name; a buffer is created the first
        /// time code is added for that name.
        /// </summary>
        static Dictionary<string, List<KeyValuePair<int, string>>> FunctionsIntermediateCode = new Dictionary<string, List<KeyValuePair<int, string>>>();
        /// <summary>
        /// Scope name of top-level code; handlers compare it with the node's functionScope, which
        /// TranslateNodesRecursively lowercases and trims.
        /// </summary>
        const string MainCodeProgramName = "main";
        /// <summary>
        /// Compared by GetVariableType after the generated prefix is removed, so a user variable
        /// "if" (stored as "uVar_if") is reported RESERVED; the match is case-sensitive on the
        /// stripped text, and user variable names are lowercased before they get here.
        /// </summary>
        static List<string> reservedVariablesNames = new List<string>
        {
            "if","then","else","endif",
            "while","endwhile",
            "function","endfunction",
            "for","to","step","next",
            "foreach","in",
            "continue","break",
            "goto","gosub","return",
            "var","const","alias","batch","name","array","channel","db","ic","this","pin","device","slot","reagent",
            "pin0","pin1","pin2","pin3","pin4","pin5",
            "d0","d1","d2","d3","d4","d5",
            "dr0","dr1","dr2","dr3","dr4","dr5",
            "r0","r1","r2","r3","r4","r5"
        };

        #endregion declarations


        /// <summary>
        /// Builds per-run translation state: empties the structure label stacks, reads the stack
        /// mode, rebuilds both built-in function tables with their argument counts, applies the
        /// meta overrides, and defines one handler per node key or grammar type. TranslateNodes
        /// calls it after resetting the identifier tables, so the handlers see that run's fresh
        /// tables.
        /// </summary>
        private static void initializeTranslations()
        {
            loopsLabels_continue = new Stack<string>();
            loopsLabels_end = new Stack<string>();
            elseifLabels_end = new Stack<string>();

            // Inverted here: a true meta value selects PUT/GET on db, a false one keeps sp with
            // PUSH and POP.
            useLegacyStack = !Meta.GetMetaValue<bool>("useputgetstackcommands");

            // List of functions handled by this language !!! List will be used to check name conflicts !!!!
            // Functions and number of argument to pass, from standard library : https://en.wikibooks.org/wiki/MIPS_Assembly/Instruction_Set#Floating_Point_Instructions
            mipsFunctions = new Dictionary<string, int>
            {
                { "abs", 1 },
                { "acos", 1 },
                { "asin", 1 },
                { "atan", 1 },
                { "ceil", 1 },
                { "cos", 1 },
                { "exp", 1 },
                { "floor", 1 },
                { "log", 1 },
                { "max", 2 },
                { "min", 2 },
                { "mod", 2 },
                { "rand", 0 },
                { "round", 1 },
                { "sin", 1 },
                { "sqrt", 1 },
                { "tan", 1 },
                { "trunc", 1 },
                { "nor", 2 },
                { "xor", 2 },
                { "sap", 3 },   // abs(val - hot) <= max(V(maxDiff), RefVal x maxDiff_threshold)
                { "sna", 3 },   // abs(val - hot) > max(V(maxDiff), RefVal x maxDiff_threshold)
                { "snan", 1 }   // is NaN (Not a Numbers)
            };
            // Argument counts for bitwise calls; the FUNCTION handler drops the "bit_" prefix and
            // upper-cases the rest, so bit_sll with arguments Var2 and 2 is emitted as "SLL VarN
            // Var2 2".
            mipsBitwiseFunctions = new Dictionary<string, int>
            {
                { "bit_not", 1 },
                { "bit_and", 2 },
                { "bit_or", 2 },
                { "bit_xor", 2 },
                { "bit_nor", 2 },
                { "bit_sla", 2 },
                { "bit_sll", 2 },
                { "bit_sra", 2 },
                { "bit_srl", 2 }
            };
            // Runs after both tables are rebuilt, so overrides apply fresh each run. A value that
            // parses as an integer of 0 or more adds the name or replaces its argument count, e.g.
            // {"max","3"} makes max take 3 arguments. Anything else, such as "-1" or "two", only
            // logs a warning and leaves the table as it is.
            foreach (KeyValuePair<string, string> kvp in mipsFunctions_fromMeta)
            {
                int foundArgs;
                if (int.TryParse(kvp.Value, out foundArgs) && foundArgs >= 0)
                {
                    mipsFunctions[kvp.Key] = foundArgs;
                }
                else
                {
                    // The warning names both the function and the text that failed to parse, and
                    // translation goes on.
                    ErrorMessages.LogWarningFormat("Impossible to set function '{0}' to be used with '{1}' arguments ! Define it with a number >= 0.", kvp.Key, kvp.Value);
                }
            }

            // Handler table keyed by the node key or grammar type name each handler serves;
            // TranslateNodesRecursively compares the keys case-insensitively.
            dico = new Dictionary<string, Translate>
            {
                { "MAIN_PROGRAM", (_node) =>
                {
                    // Top-level program: children are translated in order in the node's own scope,
                    // and the first failure stops the rest.
                    foreach (ProgramNode inode in _node.childs)
                    {
                        if (!TranslateNodesRecursively(inode, _node.functionScope))
                            return false;
                    }
                    return true;
                }},
                {
                    "PROGRAM", (_node) =>
                    {
                        // Nested statement list, translated in order like MAIN_PROGRAM; the scope
                        // passed on is the one TranslateNodesRecursively set on this node, so
                        // statements inside a function body stay in that function's buffer.
                        foreach (ProgramNode inode in _node.childs)
                        {
                            if (!TranslateNodesRecursively(inode, _node.functionScope))
                                return false;
                        }
                        return true;
                    }
                },
                { "STRUCTURE", (_node) =>
                    {
                        // Control structures are recognised by the first child's keyword and the
                        // child count; each supported shape has its own branch, and an unsupported
                        // count for a known keyword is refused with a message naming the expected
                        // layout.
                        if (_node.childs.Count == 0)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !",_node.text, _node.sourceLine);
                            return false;
                        }

                        // With 8 children the indices used are: condition 1, THEN body 3, ELSEIF
                        // branches 4, ELSE body 6 and ENDIF 7. A runtime condition gives BEQZ cond
                        // _elseif, THEN body, J _end, _elseif:, the branches, _else:, ELSE body,
                        // _end:.
                        if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 8)
                        {
                            // IF
                            string ifLabel_else = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_else");
                            // All three names take the same number because none is registered yet;
                            // e.g. with 4 labels already known they are Lab4_else, Lab4_end and
                            // Lab4_elseif. They are registered together, and only after all three
                            // checks pass.
                            string ifLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            string ifLabel_elseIf = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_elseif");
                            // Pushed before any branch is translated, so the ELSEIF branches under
                            // child 4 can Peek it; popped once the end label is written, which
                            // leaves the stack as it was for an outer IF.
                            elseifLabels_end.Push(ifLabel_end);
                            
                            // isVariableUsed also reports reserved names; a generated label that
                            // is already present means the numbering collided, and translation
                            // stops.
                            if(isVariableUsed(ifLabel_else))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_else);
                                return false;
                            }
                            if(isVariableUsed(ifLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_end);
                                return false;
                            }
                            if(isVariableUsed(ifLabel_elseIf))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_elseIf);
                                return false;
                            }

                            LabelIdentifiers.Add(ifLabel_else);
                            LabelIdentifiers.Add(ifLabel_end);
                            LabelIdentifiers.Add(ifLabel_elseIf);

                            // The condition is translated before any branch code so its computing
                            // lines come first; afterwards the node carries either a folded
                            // constant or the name of the variable holding it.
                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            // A runtime condition yields a temporary such as "Var7"; a constant
                            // one such as 1 < 2 is folded and rendered "1"; an empty string means
                            // neither was produced.
                            string ifComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (ifComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // A constant condition counts as true only when it equals exactly 1;
                            // comparison and logical operators fold to 1 or 0, so a folded 2, for
                            // example, takes the false path here.
                            bool ifComparison_isValue = _node.childs[1].hasValue;
                            bool ifComparison_value = false;
                            if(ifComparison_isValue)
                                ifComparison_value = _node.childs[1].decimalValue == 1m;

                            // Only a runtime condition gets a test: when its value is zero,
                            // control jumps to the ELSEIF chain.
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + ifComparison + " " + ifLabel_elseIf,_node.functionScope);
                            // With a constant condition no test is written and only the bodies of
                            // the chosen path are translated, so a dead body emits nothing and
                            // declares none of its variables.
                            if(!ifComparison_isValue || (ifComparison_isValue & ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                    return false;
                                // After the THEN body, a runtime IF must skip the ELSEIF tests and
                                // ELSE body; with a constant-true condition those bodies are not
                                // translated, so no jump is needed.
                                if(!ifComparison_isValue)
                                    IntermediateCodeAdd(_node.sourceLine,"J " + ifLabel_end,_node.functionScope);
                            }
                            // The _elseif label is written even for constant conditions; it is the
                            // BEQZ target and the point where the branch tests start.
                            IntermediateCodeAdd(_node.childs[4].sourceLine,ifLabel_elseIf + ":",_node.functionScope);
                            if(!ifComparison_isValue || (ifComparison_isValue && !ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[4], _node.functionScope))
                                    return false;
                            }
                            // The _else label marks where the ELSE body begins once every ELSEIF
                            // test has failed.
                            IntermediateCodeAdd(_node.childs[5].sourceLine,ifLabel_else + ":",_node.functionScope);
                            if(!ifComparison_isValue || (ifComparison_isValue && !ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[6], _node.functionScope))
                                    return false;
                            }
                            // Written last, on the ENDIF's source line; the THEN body and every
                            // taken ELSEIF branch jump here.
                            IntermediateCodeAdd(_node.childs[7].sourceLine,ifLabel_end + ":",_node.functionScope);
                            // Popped only after the end label, so a later sibling IF starts from
                            // the same stack depth.
                            elseifLabels_end.Pop();
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 7)
                        {
                            // IF
                            string ifLabel_else = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_else");
                            // Seven children: condition 1, THEN body 3, ELSE keyword 4, ELSE body
                            // 5, ENDIF 6. A runtime condition Var2 with label number N gives BEQZ
                            // Var2 LabN_else, THEN body, J LabN_end, LabN_else:, ELSE body,
                            // LabN_end:.
                            string ifLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            
                            if(isVariableUsed(ifLabel_else))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_else);
                                return false;
                            }
                            // Each label is registered right after its own check here; both still
                            // share one number, because both names were formatted before the first
                            // Add.
                            LabelIdentifiers.Add(ifLabel_else);
                            if(isVariableUsed(ifLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(ifLabel_end);

                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            string ifComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (ifComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            bool ifComparison_isValue = _node.childs[1].hasValue;
                            bool ifComparison_value = false;
                            if(ifComparison_isValue)
                                ifComparison_value = _node.childs[1].decimalValue == 1m;
                            
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + ifComparison + " " + ifLabel_else,_node.functionScope);
                            // A constant-true condition translates only the THEN body, and a
                            // constant-false one only the ELSE body below.
                            if(!ifComparison_isValue || (ifComparison_isValue & ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                    return false;
                            }

                            // The ELSE keyword node supplies the source line tagged on the jump
                            // and on the _else label.
                            int ifIndexNodeElse = 4;
                            // With a constant condition neither the jump nor the labels are
                            // written, so the output is just the chosen body.
                            if(!ifComparison_isValue)
                            {
                                IntermediateCodeAdd(_node.childs[ifIndexNodeElse].sourceLine,"J " + ifLabel_end,_node.functionScope);
                                IntermediateCodeAdd(_node.childs[ifIndexNodeElse].sourceLine,ifLabel_else + ":",_node.functionScope);
                            }
                            if(!ifComparison_isValue || (ifComparison_isValue && !ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[5], _node.functionScope))
                                    return false;
                            }
                            
                            if(!ifComparison_isValue)
                            {
                                // The last child is the ENDIF keyword, whose source line tags the
                                // end label.
                                int ifIndexNodeEndif = _node.childs.Count-1;
                                IntermediateCodeAdd(_node.childs[ifIndexNodeEndif].sourceLine,ifLabel_end + ":",_node.functionScope);
                            }
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 6)
                        {
                            // IF
                            string ifLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            // Six children: condition 1, THEN body 3, ELSEIF branches 4, ENDIF 5.
                            // There is no ELSE, so a failed test goes to _elseif and, if no branch
                            // matches, falls through to _end.
                            string ifLabel_elseIf = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_elseif");
                            // Pushed for the branches' Peek and popped after _end, as in the
                            // eight-child form.
                            elseifLabels_end.Push(ifLabel_end);

                            if(isVariableUsed(ifLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_end);
                                return false;
                            }
                            if(isVariableUsed(ifLabel_elseIf))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_elseIf);
                                return false;
                            }
                            LabelIdentifiers.Add(ifLabel_end);
                            LabelIdentifiers.Add(ifLabel_elseIf);

                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            string ifComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (ifComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            bool ifComparison_isValue = _node.childs[1].hasValue;
                            bool ifComparison_value = false;
                            if(ifComparison_isValue)
                                ifComparison_value = _node.childs[1].decimalValue == 1m;
                            
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + ifComparison + " " + ifLabel_elseIf,_node.functionScope);
                            if(!ifComparison_isValue || (ifComparison_isValue & ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                    return false;
                            }
                            // Only a runtime condition needs the jump over the ELSEIF tests after
                            // the THEN body.
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"J " + ifLabel_end,_node.functionScope);
                            IntermediateCodeAdd(_node.childs[4].sourceLine,ifLabel_elseIf + ":",_node.functionScope);
                            // Unlike the bodies above, the ELSEIF chain is translated whatever a
                            // constant condition is, so its branches always get their tests and
                            // labels.
                            if (!TranslateNodesRecursively(_node.childs[4], _node.functionScope))
                                return false;
                            IntermediateCodeAdd(_node.childs[5].sourceLine,ifLabel_end + ":",_node.functionScope);
                            // Restores the label stack for any enclosing IF that has ELSEIF
                            // branches.
                            elseifLabels_end.Pop();
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "if" && _node.childs.Count == 5)
                        {
                            // IF
                            string ifLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");

                            // Five children: condition 1, THEN body 3, ENDIF 4; a runtime
                            // condition Var3 gives BEQZ Var3 LabN_end, body, LabN_end:.
                            if(isVariableUsed(ifLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(ifLabel_end);

                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            string ifComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (ifComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            bool ifComparison_isValue = _node.childs[1].hasValue;
                            bool ifComparison_value = false;
                            if(ifComparison_isValue)
                                ifComparison_value = _node.childs[1].decimalValue == 1m;
                            
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + ifComparison + " " + ifLabel_end,_node.functionScope);
                            // A constant-false IF of this shape produces no code at all: no test,
                            // body or label.
                            if(!ifComparison_isValue || (ifComparison_isValue & ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                    return false;
                            }
                            
                            if(!ifComparison_isValue)
                            {
                                int ifIndexNodeEndif = _node.childs.Count-1;
                                IntermediateCodeAdd(_node.childs[ifIndexNodeEndif].sourceLine,ifLabel_end + ":",_node.functionScope);
                            }
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "if")
                        {
                            // Any other child count with IF as the first keyword is refused.
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 5 (IF-VALUE-THEN-PROGRAM-ENDIF) or 7 (IF-VALUE-THEN-PROGRAM-ELSE-PROGRAM-ENDIF) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                        else if (_node.childs[0].key.ToLower() == "while" && _node.childs.Count == 4)
                        {
                            // WHILE
                            string whileLabel_start = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_start");
                            // Four children: condition 1, body 2, ENDWHILE 3. Layout: _start:,
                            // condition code, BEQZ cond _end, body, _continue:, J _start, _end:.
                            // With label number 3 and x < 10 computed into Var5 this reads
                            // Lab3_start:, SLT Var5 … 10, BEQZ Var5 Lab3_end, body,
                            // Lab3_continue:, J Lab3_start, Lab3_end:.
                            string whileLabel_continue = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_continue");
                            string whileLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");

                            if(isVariableUsed(whileLabel_start))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, whileLabel_start);
                                return false;
                            }
                            if(isVariableUsed(whileLabel_continue))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, whileLabel_continue);
                                return false;
                            }
                            if(isVariableUsed(whileLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, whileLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(whileLabel_start);
                            LabelIdentifiers.Add(whileLabel_continue);
                            LabelIdentifiers.Add(whileLabel_end);

                            // The start label comes before the condition code, so every pass
                            // recomputes the condition.
                            IntermediateCodeAdd(_node.sourceLine,whileLabel_start + ":",_node.functionScope);

                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            string whileComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (whileComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            bool whileComparison_isValue = _node.childs[1].hasValue;
                            bool whileComparison_value = false;
                            if(whileComparison_isValue)
                                whileComparison_value = _node.childs[1].decimalValue == 1m;
                            
                            if(!whileComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + whileComparison + " " + whileLabel_end,_node.functionScope);

                            // The outer loop's targets are saved and this loop's targets set
                            // before the body, so BREAK and CONTINUE inside refer to this loop;
                            // they are restored right after the body, before the closing labels.
                            loopsLabels_continue.Push(currentLabel_continue);
                            currentLabel_continue = whileLabel_continue;
                            loopsLabels_end.Push(currentLabel_end);
                            currentLabel_end = whileLabel_end;
                            if(!whileComparison_isValue || (whileComparison_isValue & whileComparison_value))
                            {
                                // A constant-false condition skips the body entirely, leaving only
                                // the three labels.
                                if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope))
                                    return false;
                            }
                            currentLabel_continue = loopsLabels_continue.Pop();
                            currentLabel_end = loopsLabels_end.Pop();

                            int whileIndexNodeEndwhile = _node.childs.Count-1;
                            // CONTINUE lands on this label, just ahead of the jump back, so the
                            // condition is tested again.
                            IntermediateCodeAdd(_node.childs[whileIndexNodeEndwhile].sourceLine,whileLabel_continue + ":",_node.functionScope);
                            // A constant-true condition has no exit test, so the jump back makes
                            // an endless loop that only BREAK leaves; a constant-false one gets no
                            // jump back.
                            if(!whileComparison_isValue || (whileComparison_isValue & whileComparison_value))
                                IntermediateCodeAdd(_node.childs[whileIndexNodeEndwhile].sourceLine,"J " + whileLabel_start,_node.functionScope);
                            IntermediateCodeAdd(_node.childs[whileIndexNodeEndwhile].sourceLine,whileLabel_end + ":",_node.functionScope);
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "while")
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 4 (WHILE-VALUE-PROGRAM-ENDWHILE) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                        else if (_node.childs[0].key.ToLower() == "for" && (_node.childs.Count == 8 || _node.childs.Count == 6))
                        {
                            // FOR
                            string variableName = _node.childs[1].childs[0].key.ToLower().Trim();
                            // FOR reads the loop variable name from the assignment at child 1, the
                            // limit from child 3, the step from child 5 when there are 8 children,
                            // the body from the second-to-last child and NEXT from the last.
                            if (variableName == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must declare a variable (example: FOR i = 10) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // The loop variable is declared by the FOR itself, so an earlier
                            // declaration of the same name is refused; e.g. FOR i = 0 TO 3
                            // declares "uVar_i" with a VAR line.
                            string uVarName = string.Format(UserVariableNameFormat,variableName);
                            if (isVariableUsed(uVarName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' has already been declared before line {1} !",variableName, _node.sourceLine);
                                return false;
                            }
                            VariablesIdentifiers.Add(uVarName);
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + uVarName,_node.functionScope);

                            // Translating the assignment child emits the initial write to the loop
                            // variable, after its VAR line.
                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;

                            // Labels are numbered after the assignment, so any labels created
                            // while translating it are counted first.
                            string forLabel_start = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_start");
                            string forLabel_continue = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_continue");
                            string forLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            if(isVariableUsed(forLabel_start))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, forLabel_start);
                                return false;
                            }
                            if(isVariableUsed(forLabel_continue))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, forLabel_continue);
                                return false;
                            }
                            if(isVariableUsed(forLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, forLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(forLabel_start);
                            LabelIdentifiers.Add(forLabel_continue);
                            LabelIdentifiers.Add(forLabel_end);

                            // Layout: _start:, body, _continue:, limit code, BEQ var limit _end,
                            // ADD var var step, J _start, _end:. The body runs before the first
                            // test, and the loop ends when the variable equals the limit after a
                            // pass: FOR i = 0 TO 3 runs the body with i = 0, 1, 2 and 3.
                            IntermediateCodeAdd(_node.sourceLine,forLabel_start + ":",_node.functionScope);

                            loopsLabels_continue.Push(currentLabel_continue);
                            currentLabel_continue = forLabel_continue;
                            loopsLabels_end.Push(currentLabel_end);
                            currentLabel_end = forLabel_end;
                            // The body is the second-to-last child in both the 6- and the 8-child
                            // form.
                            if (!TranslateNodesRecursively(_node.childs[_node.childs.Count-2], _node.functionScope))
                                return false;
                            currentLabel_continue = loopsLabels_continue.Pop();
                            currentLabel_end = loopsLabels_end.Pop();
                            int forIndexNodeEndfor = _node.childs.Count-1;
                            IntermediateCodeAdd(_node.childs[forIndexNodeEndfor].sourceLine,forLabel_continue + ":",_node.functionScope);

                            // The limit is translated after the body and the _continue label, so
                            // its code repeats on every pass just before the test.
                            if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                return false;
                            string forLimit = _node.childs[3].hasValue ? _node.childs[3].decimalValue.NormalizeToString() : _node.childs[3].allocatedVariable;
                            if (forLimit == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            IntermediateCodeAdd(_node.childs[forIndexNodeEndfor].sourceLine,string.Format("BEQ {0} {1} {2}",uVarName,forLimit,forLabel_end),_node.functionScope);

                            // Without STEP (6 children) the variable grows by "1"; with it, the
                            // step expression is translated here, inside the loop, like the limit.
                            string forValueStep = "1";
                            if(_node.childs.Count == 8)
                            {
                                if (!TranslateNodesRecursively(_node.childs[5], _node.functionScope))
                                    return false;
                                forValueStep = _node.childs[5].hasValue ? _node.childs[5].decimalValue.NormalizeToString() : _node.childs[5].allocatedVariable;
                                if (forValueStep == "")
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                    return false;
                                }
                            }
                            // Increment and jump back follow the test, all tagged with the NEXT
                            // node's source line.
                            IntermediateCodeAdd(_node.childs[forIndexNodeEndfor].sourceLine,string.Format("ADD {0} {0} {1}",uVarName,forValueStep),_node.functionScope);
                            IntermediateCodeAdd(_node.childs[forIndexNodeEndfor].sourceLine,string.Format("J {0}",forLabel_start),_node.functionScope);
                            IntermediateCodeAdd(_node.childs[forIndexNodeEndfor].sourceLine,forLabel_end + ":",_node.functionScope);
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "for")
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 3 or 4 (FOR-TO-(STEP: default 1)-NEXT) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                        else if (_node.childs[0].key.ToLower() == "foreach" && _node.childs.Count == 6)
                        {
                            // FOREACH
                            string iteratorName = _node.childs[1].key.ToLower().Trim();
                            // FOREACH takes the iterator name from child 1, the array from child
                            // 3, the body from child 4 and NEXT from child 5.
                            if (iteratorName == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must declare a variable (example: FOREACH i IN ...) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // As with FOR, the iterator is declared by the loop and must be a new
                            // name.
                            string uIteratorName = string.Format(UserVariableNameFormat,iteratorName);
                            if (isVariableUsed(uIteratorName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' has already been declared before line {1} !",iteratorName, _node.sourceLine);
                                return false;
                            }
                            VariablesIdentifiers.Add(uIteratorName);
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + uIteratorName,_node.functionScope);
                            
                            // Array search if specified
                            string arrayName = _node.childs[3].key.ToLower().Trim();
                            // The array is looked up under its prefixed name; the value read back
                            // is the array's declared size, which seeds the counter below.
                            arrayName = string.Format(UserVariableNameFormat,arrayName);
                            int ArrayIdentifiers_start = 0;
                            if(!ArrayIdentifiers.TryGetValue(arrayName, out ArrayIdentifiers_start))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must refer to an array (example: FOREACH i IN arrayName) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            
                            // Prepare code
                            string itCountVar = GetNewAutoVarDeclared();
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + uIteratorName,_node.functionScope);
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + itCountVar,_node.functionScope);
                            // Counter start: the declared size with the legacy stack, one less
                            // with GET.
                            if(useLegacyStack)
                            {
                                IntermediateCodeAdd(_node.sourceLine,string.Format("MOVE {0} {1}",itCountVar,ArrayIdentifiers_start),_node.functionScope);
                            }
                            else
                            {
                                IntermediateCodeAdd(_node.sourceLine,string.Format("MOVE {0} {1}",itCountVar,ArrayIdentifiers_start-1),_node.functionScope);
                            }

                            // Let's build our loop.
                            string foreachLabel_start = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_start");
                            string foreachLabel_continue = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_continue");
                            string foreachLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            if(isVariableUsed(foreachLabel_start))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, foreachLabel_start);
                                return false;
                            }
                            if(isVariableUsed(foreachLabel_continue))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, foreachLabel_continue);
                                return false;
                            }
                            if(isVariableUsed(foreachLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, foreachLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(foreachLabel_start);
                            LabelIdentifiers.Add(foreachLabel_continue);
                            LabelIdentifiers.Add(foreachLabel_end);

                            // Each pass reads one element into the iterator and decrements the
                            // counter before the body runs.
                            IntermediateCodeAdd(_node.sourceLine,foreachLabel_start + ":",_node.functionScope);
                            if(useLegacyStack)
                            {
                                // "{array}_offset0" is not declared here; it matches the DEFINE
                                // names that DumpAllConstantsDefinitions writes for each array
                                // offset. sp is set to offset 0 plus the counter before the POP.
                                IntermediateCodeAdd(_node.sourceLine,string.Format("ADD sp {0}_offset0 {1}",arrayName,itCountVar),_node.functionScope);
                                IntermediateCodeAdd(_node.sourceLine,string.Format("POP {0}",uIteratorName),_node.functionScope);
                            }
                            else
                            {
                                // USE ADD for Device/Stack. It allows arithmetic operations on dynamic device addresses!
                                string tempCalcAddr = GetNewAutoVarDeclared();
                                // The address offset0 + counter is computed into a fresh
                                // temporary, then GET reads db at that address into the iterator.
                                IntermediateCodeAdd(_node.sourceLine,string.Format("ADD {2} {0}_offset0 {1}",arrayName,itCountVar,tempCalcAddr),_node.functionScope);
                                IntermediateCodeAdd(_node.sourceLine,string.Format("GET {0} db {1}",uIteratorName,tempCalcAddr),_node.functionScope);
                            }
                            // The counter is decremented after each read, and the loop repeats
                            // while it stays above 0 with the legacy stack, or at 0 or above with
                            // GET, so that offset 0 is read too.
                            IntermediateCodeAdd(_node.sourceLine,string.Format("SUB {0} {0} 1",itCountVar),_node.functionScope);

                            // Same save-and-restore of loop targets as WHILE and FOR.
                            loopsLabels_continue.Push(currentLabel_continue);
                            currentLabel_continue = foreachLabel_continue;
                            loopsLabels_end.Push(currentLabel_end);
                            currentLabel_end = foreachLabel_end;
                            if (!TranslateNodesRecursively(_node.childs[4], _node.functionScope))
                                return false;
                            currentLabel_continue = loopsLabels_continue.Pop();
                            currentLabel_end = loopsLabels_end.Pop();
                            int foreachIndexNodeEndForeach = _node.childs.Count-1;
                            // CONTINUE lands on the exit test, so the next element is read without
                            // running the rest of the body.
                            IntermediateCodeAdd(_node.childs[foreachIndexNodeEndForeach].sourceLine,foreachLabel_continue + ":",_node.functionScope);
                            // With GET and size 3 the counter starts at 2, and the reads hit
                            // offset0 + 2, + 1 and + 0; the counter is then -1 and BGE fails,
                            // giving three passes. With the legacy stack and size 3, sp is offset0
                            // + 3, + 2 and + 1 before each POP, then the counter reaches 0 and BGT
                            // fails, also giving three passes.
                            IntermediateCodeAdd(_node.childs[foreachIndexNodeEndForeach].sourceLine,string.Format(useLegacyStack ? "BGT {0} 0 {1}" : "BGE {0} 0 {1}",itCountVar,foreachLabel_start),_node.functionScope);
                            IntermediateCodeAdd(_node.childs[foreachIndexNodeEndForeach].sourceLine,foreachLabel_end + ":",_node.functionScope);
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "foreach")
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 3 (FOREACH-IN-NEXT) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                        else if (_node.childs[0].key.ToLower() == "function" && (_node.childs.Count == 3 || _node.childs.Count == 4))
                        {
                            // FUNCTION
                            string functionName = _node.childs[1].childs[0].key.ToLower().Trim();
                            // A FUNCTION definition reads the name from the first child of the
                            // header at child 1; when that header has 4 children, its child 2
                            // lists the parameters. Child 2 of this node is the body and the last
                            // child is ENDFUNCTION. All of its code goes to a buffer named after
                            // the function, starting with a "name:" label.
                            if (FunctionsIntermediateCode.ContainsKey(functionName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' line {1} already exists !", functionName, _node.sourceLine);
                                return false;
                            }
                            // Definitions are accepted only at top level; the body is then
                            // translated with the function's own name as its scope.
                            if(_node.functionScope != MainCodeProgramName)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be declared inside another function at line {1} !", functionName, _node.sourceLine);
                                return false;
                            }

                            //VARIABLE
                            string returnVarName = string.Format(UserVariableNameFormat,functionName+"_result");
                            // The result variable "uVar_{name}_result" is registered now, so calls
                            // and RETURN can refer to it; no VAR line for it is written here.
                            if(isVariableUsed(returnVarName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Cannot duplicate variable name that is already used '{0}' at line {1}.", functionName + "_result", _node.sourceLine);
                                return false;
                            }
                            VariablesIdentifiers.Add(returnVarName);

                            //LABEL
                            IntermediateCodeAdd(_node.sourceLine,functionName + ":",functionName);

                            //INPUTS
                            if(_node.childs[1].childs.Count == 4)
                            {
                                // Parameter names are collected in order, each prefixed and
                                // registered as a variable.
                                List<string> listOfVarsToInit = new List<string>();
                                // VARIABLE DECLARATION,
                                foreach(ProgramNode listOfVarN in _node.childs[1].childs[2].childs)
                                {
                                    // Search for Identifier
                                    ProgramNode pnIdentifier = listOfVarN;
                                    // Each parameter node is followed down its first children
                                    // until an identifier appears; a parameter with no identifier
                                    // on that path is skipped without a message.
                                    while(pnIdentifier.grammarType != Parser.GRAMMARTYPE.NODE_IDENTIFIER && pnIdentifier.childs.Count > 0)
                                    {
                                        pnIdentifier = pnIdentifier.childs[0];
                                    }
                                    if(pnIdentifier.grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                                    {
                                        string inputVarName = pnIdentifier.key.ToLower().Trim();
                                        inputVarName = string.Format(UserVariableNameFormat,inputVarName);
                                        if(isVariableUsed(inputVarName))
                                        {
                                            ErrorMessages.LogWarningFormat("Translator: Cannot duplicate variable name that is already used '{0}' at line {1}.", pnIdentifier.key, _node.sourceLine);
                                            return false;
                                        }
                                        VariablesIdentifiers.Add(inputVarName);
                                        listOfVarsToInit.Add(inputVarName);
                                    }
                                }
                                // All VAR lines come before any value is transferred into the
                                // parameters.
                                foreach(string varN in listOfVarsToInit)
                                {
                                    IntermediateCodeAdd(_node.sourceLine,"VAR " + varN,functionName);
                                }
                                // Legacy mode sets sp to the parameter count and pops in reverse
                                // of the caller's PUSH order, e.g. parameters a, b give MOVE sp 2,
                                // POP uVar_b, POP uVar_a.
                                if(useLegacyStack)
                                {
                                    IntermediateCodeAdd(_node.sourceLine,"MOVE sp " + listOfVarsToInit.Count.ToString(),functionName);
                                    listOfVarsToInit.Reverse();
                                    foreach(string varN in listOfVarsToInit)
                                    {
                                        IntermediateCodeAdd(_node.sourceLine,"POP " + varN,functionName);
                                    }
                                }
                                else
                                {
                                    // With PUT/GET the i-th parameter is read from db address i,
                                    // the same addresses the caller writes with PUT db 0, 1, …
                                    for(int i = 0 ; i < listOfVarsToInit.Count ; i++)
                                    {
                                        IntermediateCodeAdd(_node.sourceLine,string.Format("GET {0} db {1}",listOfVarsToInit[i],i),functionName);
                                    }
                                }
                            }

                            // PROGRAM,
                            if (!TranslateNodesRecursively(_node.childs[2], functionName))
                                return false;

                            // ENDFUNCTION,
                            int programEndNode = _node.childs[2].childs.Count-1;
                            int endFunctionNode = _node.childs.Count-1;
                            // If the body's last statement text does not begin with "return", a
                            // default exit is appended that sets the result variable to 1 and
                            // jumps to ra; e.g. a function ending in an assignment yields 1.
                            if (!_node.childs[2].childs[programEndNode].text.ToLower().Trim().StartsWith("return"))
                            {
                                IntermediateCodeAdd(_node.childs[endFunctionNode].sourceLine,"MOVE " + returnVarName + " 1",functionName);
                                IntermediateCodeAdd(_node.childs[endFunctionNode].sourceLine,"J ra",functionName);
                            }
                            return true;
                        }
                        else if (_node.childs[0].key.ToLower() == "function")
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 4 (FUNCTION-NAME-PROGRAM-ENDFUNCTION) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                        else
                        {
                            // Any other keyword: children are translated in order, with no extra
                            // code.
                            foreach (ProgramNode inode in _node.childs)
                            {
                                if (!TranslateNodesRecursively(inode, _node.functionScope))
                                    return false;
                            }
                        }
                        return true;
                    }
                },
                {
                    "ELSEIF_STRUCTURE_REPEATED", (_node) =>
                    {
                        // The ELSEIF branches are translated in source order; a failed test falls
                        // through to the next branch's code.
                        for (int i = 0 ; i < _node.childs.Count ; i++)
                        {
                            ProgramNode inode = _node.childs[i];
                            if (!TranslateNodesRecursively(inode, _node.functionScope))
                                return false;
                        }
                        
                        return true;
                    }
                },
                { "ELSEIF_STRUCTURE", (_node) =>
                    {
                        // Four children: condition 1, body 3. A runtime condition gives BEQZ cond
                        // own _end, body, J to the enclosing IF's end, own _end:. It relies on the
                        // enclosing IF having pushed onto elseifLabels_end.
                        if (_node.childs[0].key.ToLower() == "elseif" && _node.childs.Count == 4)
                        {
                            // IF
                            string ifLabel_end = string.Format(AutoLabelNameFormat,LabelIdentifiers.Count,"_end");
                            // One label per branch, numbered from the count at this point, so
                            // successive branches get increasing numbers.
                            if(isVariableUsed(ifLabel_end))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has a duplicated label '{2}' at line {1} !",_node.text, _node.sourceLine, ifLabel_end);
                                return false;
                            }
                            LabelIdentifiers.Add(ifLabel_end);

                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            string ifComparison = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            if (ifComparison == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to check at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            bool ifComparison_isValue = _node.childs[1].hasValue;
                            bool ifComparison_value = false;
                            if(ifComparison_isValue)
                                ifComparison_value = _node.childs[1].decimalValue == 1m;
                            
                            if(!ifComparison_isValue)
                                IntermediateCodeAdd(_node.sourceLine,"BEQZ " + ifComparison + " " + ifLabel_end,_node.functionScope);
                            if(!ifComparison_isValue || (ifComparison_isValue & ifComparison_value))
                            {
                                if (!TranslateNodesRecursively(_node.childs[3], _node.functionScope))
                                    return false;
                                // After a taken branch, the jump to the IF's end skips the later
                                // branches and any ELSE body.
                                IntermediateCodeAdd(_node.sourceLine,"J " + elseifLabels_end.Peek(),_node.functionScope);
                            }

                            // A constant condition writes no label: constant-true gives the body
                            // plus the jump, constant-false gives nothing.
                            if(!ifComparison_isValue)
                            {
                                int ifIndexNodeEndif = _node.childs.Count-1;
                                IntermediateCodeAdd(_node.childs[ifIndexNodeEndif].sourceLine,ifLabel_end + ":",_node.functionScope);
                            }
                            return true;
                        }
                        else
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' should have 4 (ELSEIF-VALUE-THEN-PROGRAM) identifiers at line {1} !", _node.childs[0].key, _node.sourceLine);
                            return false;
                        }
                    }
                },
                { "COMMAND_LINE", (_node) =>
                    {
                        // A command line just translates each child in order.
                        foreach (ProgramNode inode in _node.childs)
                        {
                            if (!TranslateNodesRecursively(inode, _node.functionScope))
                                return false;
                        }
                        return true;
                    }
                },
                {
                    "TOKEN_LABEL", (_node) =>
                    {
                        // Surrounding ':' characters are removed and the name prefixed, e.g.
                        // "loop:" becomes "uLab_loop:". The name keeps its letter case, and GOTO
                        // builds its target the same way, so the two must be spelled alike.
                        string labelName = _node.key.Trim(':');
                        labelName = string.Format(UserLabelNameFormat,labelName);
                        if (isVariableUsed(labelName))
                        {
                            ErrorMessages.LogWarningFormat("Translator: Label '{0}' is duplicated line {1} !",_node.key.Trim(':'), _node.sourceLine);
                            return false;
                        }
                        LabelIdentifiers.Add(labelName);
                        IntermediateCodeAdd(_node.sourceLine,labelName + ":",_node.functionScope);
                        return true;
                    }
                },
                {
                    "TOKEN_COMMENT", (_node) =>
                    {
                        // '#' characters at both ends are removed, then whitespace, and the text
                        // is re-emitted after a single "# ", so "## note" becomes "# note".
                        string commentText = _node.key.Trim('#').Trim();
                        IntermediateCodeAdd(_node.sourceLine,"# " + commentText,_node.functionScope);
                        return true;
                    }
                },
                {
                    "DECLARATION", (_node) =>
                    {
                        // The first child's grammar type selects a VAR, ARRAY, CONST or ALIAS
                        // declaration; any other type is refused.
                        if(_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_VAR)
                        {
                            if(_node.childs.Count != 2)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have 2 identifiers (VAR-NAME) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // VAR accepts either a bare identifier or an assignment whose first
                            // child is the name, as in VAR x or VAR x = 5.
                            ProgramNode variableNode = null;
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                            {
                                variableNode = _node.childs[1];
                            }
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.ASSIGNATION)
                            {
                                variableNode = _node.childs[1].childs[0];
                            }
                            if(variableNode == null)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have a variable name at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            
                            // Simple Variable
                            string variableName = variableNode.key.ToLower().Trim();
                            // The '@' prefix is kept for protected constants, so variables, arrays
                            // and aliases cannot start with it.
                            if(variableName.StartsWith("@"))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' cannot be declared using '@' at line {1} ! Only CONST declaration can protect a value.", variableName, _node.sourceLine);
                                return false;
                            }
                            string uVariableName = string.Format(UserVariableNameFormat,variableName);
                            if (isVariableUsed(uVariableName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' has already been declared before line {1} !",variableName, _node.sourceLine);
                                return false;
                            }
                            VariablesIdentifiers.Add(uVariableName);
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + uVariableName,_node.functionScope);

                            // Initialize value in MOVE command.
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.ASSIGNATION)
                            {
                                // For VAR x = 5 the assignment is translated after the VAR line,
                                // so the variable is declared before its first write.
                                if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                    return false;
                            }
                        }
                        else if(_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_ARRAY)
                        {
                            // Array Assignation
                            if(_node.childs.Count != 2)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have 2 identifiers (ARRAY-NAME[SIZE]) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // ARRAY takes a single identifier child whose text carries the size,
                            // such as buf[8].
                            ProgramNode arrayNode = null;
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                            {
                                arrayNode = _node.childs[1];
                            }
                            if(arrayNode == null)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have an array name at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // SafeSplit pads its result, so element [1] is an empty string when
                            // there is no '[', and the parse fails; "buf[8]" splits into "buf" and
                            // "8]", the ']' is trimmed, and the size is 8.
                            string arrayNameFull = arrayNode.key.Trim();
                            int arrayNameSize = 0;
                            if(!int.TryParse(arrayNameFull.SafeSplit('[')[1].Trim(']'),out arrayNameSize))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' has an incorrect array size at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // Name the variable !
                            string arrayName = arrayNameFull.SafeSplit('[')[0].ToLower().Trim();
                            if(arrayName.StartsWith("@"))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' cannot be declared using '@' at line {1} ! Only CONST declaration can protect a value.", arrayName, _node.sourceLine);
                                return false;
                            }
                            // The stored name is prefixed, e.g. "uVar_buf"; arrays get no VAR
                            // line, only offset names later from DumpAllConstantsDefinitions.
                            arrayName = string.Format(UserVariableNameFormat,arrayName);
                            if (isVariableUsed(arrayName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' is duplicating an existing array name at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // no VAR created here, Allocationg just the array size !
                            ArrayIdentifiers.Add(arrayName,arrayNameSize);
                        }
                        else if(_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_CONST)
                        {
                            // Constant
                            if(_node.childs.Count != 4)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have 4 identifiers (CONST-NAME-EQUALS-VALUE) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // CONST needs four children (CONST name = value), with an identifier
                            // at child 1.
                            ProgramNode constantNode = null;
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                            {
                                constantNode = _node.childs[1];
                            }
                            if(constantNode == null)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have a constant name at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // The value must fold to a constant at translation time: CONST k = 2 *
                            // 3 stores "6", while a value that ends up in a variable is refused.
                            ProgramNode valueNode = _node.childs[_node.childs.Count-1];
                            if (!TranslateNodesRecursively(valueNode, _node.functionScope))
                                return false;
                            if(valueNode.allocatedVariable != "" || !valueNode.hasValue)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must declare a constant value and not a variable at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // Constant
                            string constantName = constantNode.key.ToLower().Trim();
                            // The name is prefixed with any '@' kept, so "@max" is stored as
                            // "uVar_@max".
                            string uConstantName = string.Format(UserVariableNameFormat,constantName);
                            if (isVariableUsed(uConstantName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Constant '{0}' has already been declared before line {1} !",constantName, _node.sourceLine);
                                return false;
                            }
                            // Stored as normalized text, e.g. 1.50 becomes "1.5" and 0.1234567
                            // becomes "0.12346".
                            ConstantsIdentifiers.Add(uConstantName,valueNode.decimalValue.NormalizeToString());
                            // For a protected constant, the extra entry maps the stored key to the
                            // bare name, "uVar_@max" to "max".
                            if(constantName.StartsWith("@")) // PROTECTED !
                            {
                                ProtectedConstantsIdentifiers.Add(uConstantName,constantName.Substring(1));
                            }
                        }
                        else if(_node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_DECLARATION_ALIAS)
                        {
                            // AliasDevice
                            if(_node.childs.Count < 3 || _node.childs.Count > 4)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have 3 identifiers (ALIAS-NAME-PIN) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // ALIAS takes 3 or 4 children, with the alias name at child 1 and the
                            // target as the last child.
                            ProgramNode aliasNode = null;
                            if(_node.childs[1].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                            {
                                aliasNode = _node.childs[1];
                            }
                            if(aliasNode == null)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have an alias name at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // The target's raw key, such as a pin name, is passed on unchanged.
                            int valueNodeIndex = _node.childs.Count-1;
                            string aliasValID = _node.childs[valueNodeIndex].key;
                            
                            string aliasName = aliasNode.key.ToLower().Trim();
                            if(aliasName.StartsWith("@"))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Variable '{0}' cannot be declared using '@' at line {1} ! Only CONST declaration can protect a value.", aliasName, _node.sourceLine);
                                return false;
                            }
                            aliasName = string.Format(UserVariableNameFormat,aliasName);
                            if (isVariableUsed(aliasName))
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' declare an already declared alias at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // Aliases live in Addresser rather than in these lists;
                            // GetVariableType finds them through Addresser.isRegisteredAlias.
                            Addresser.RegisterIdentifierAlias(aliasName,aliasValID);
                        }
                        else
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' is an incorrect declaration type at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        return true;
                    }
                },
                {
                    "ASSIGNATION", (_node) =>
                    {
                        // An assignment has the target at child 0, the operator at 1 and the value
                        // at 2.
                        if(_node.childs.Count != 3)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' must have 3 identifiers (VARIABLE-EQUALS-VALUE) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // The value is translated first, so its computing lines come before the
                        // write.
                        if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope))
                                return false;

                        // Constant values are written as normalized text, e.g. 2.50 as "2.5".
                        string valueToMoveIn = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                        if (valueToMoveIn == "")
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify the value to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        // Addresser turns the raw target text and the value into one or more write
                        // lines, added in the order it yields them.
                        foreach(string translatedVal in Addresser.GenerateIdentifierAccess_WRITE(_node.childs[0].key,valueToMoveIn))
                        {
                            IntermediateCodeAdd(_node.sourceLine,translatedVal,_node.functionScope);
                        }
                        
                        return true;
                    }
                },
                {
                    "DIRECT_INCREMENT", (_node) =>
                    {
                        // Expects three children such as x, +, + for x++; both operator tokens
                        // must be equal and either '+' or '-', e.g. x-- gives "SUB uVar_x uVar_x
                        // 1".
                        if(_node.childs.Count != 3)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // Only the part before any '[' and then before any '.' is used,
                        // lowercased, e.g. "x.y" gives "x".
                        string variableName = _node.childs[0].key.SafeSplit("[")[0].SafeSplit(".")[0].ToLower().Trim();
                        string uVariableName = string.Format(UserVariableNameFormat,variableName);

                        // Any known kind of name passes this check, not only VAR, since
                        // isVariableUsed accepts every type except UNDEFINED.
                        if (!isVariableUsed(uVariableName))
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' can only be used on variables declared with VAR at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        // Mixed operators such as "+-" are refused here, before the operator
                        // itself is examined.
                        if(_node.childs[1].key != _node.childs[2].key)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be executed at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        if(_node.childs[1].key == "+")
                        {
                            IntermediateCodeAdd(_node.sourceLine,string.Format("ADD {0} {0} 1",uVariableName),_node.functionScope);
                        }
                        else if(_node.childs[1].key == "-")
                        {
                            IntermediateCodeAdd(_node.sourceLine,string.Format("SUB {0} {0} 1",uVariableName),_node.functionScope);
                        }
                        else
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be executed at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        return true;
                    }
                },
                { "FUNCTION", (_node) =>
                    {
                        // A call node has the name at child 0; calls with arguments have 4
                        // children with the arguments under child 2, and calls without arguments
                        // have 3.
                        if(_node.childs.Count == 0)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // The name is lowercased and trimmed, so MAX and Max find the same table
                        // entry.
                        string operatorForFunction = _node.childs[0].key.ToLower().Trim();

                        // USER FUNCTIONS USAGE
                        if(operatorForFunction == "return" && _node.childs.Count == 2)
                        {
                            // RETURN with a value inside a function declares the result variable,
                            // evaluates the value, copies it into "uVar_{function}_result" and
                            // jumps to ra.
                            if(_node.functionScope == MainCodeProgramName)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must be used in function declarations only at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // Result variable 
                            string returnVarName = string.Format(UserVariableNameFormat,_node.functionScope + "_result");
                            // The variable may already have been registered by the FUNCTION
                            // definition; a VAR line is still written at each RETURN.
                            if (!isVariableUsed(returnVarName))
                            {
                                VariablesIdentifiers.Add(returnVarName);
                            }
                            IntermediateCodeAdd(_node.sourceLine,"VAR " + returnVarName,_node.functionScope);
                            // Trigger parameter's code
                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            if(_node.childs[1].allocatedVariable == "" && !_node.childs[1].hasValue)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify returned value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            string toSet = _node.childs[1].hasValue ? _node.childs[1].decimalValue.NormalizeToString() : _node.childs[1].allocatedVariable;
                            IntermediateCodeAdd(_node.sourceLine,string.Format("MOVE {0} {1}",returnVarName,toSet),_node.functionScope);
                            IntermediateCodeAdd(_node.sourceLine,"J ra",_node.functionScope);
                            return true;
                        }
                        else if(operatorForFunction == "return" && _node.childs.Count == 1)
                        {
                            // A bare RETURN in main code ends a GOSUB routine by jumping to ra,
                            // which the GOSUB sequence set; it is accepted only after some GOSUB
                            // has been translated earlier in the tree.
                            if(_node.functionScope == MainCodeProgramName)
                            {
                                // Using RETURN in main code to EXIT a sub-routine !
                                if(!RoutineSPVar_used)
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' used without 'GoSub' command before it at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                    return false;
                                }
                                RoutineSPVar_returnDone = true;
                                IntermediateCodeAdd(_node.sourceLine,"J ra",_node.functionScope);
                                return true; 
                            }
                        }
                        // Logs which RETURN form fits the current scope.
                        if(operatorForFunction == "return")
                        {
                            if(_node.functionScope == MainCodeProgramName)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot sepcify variable or value to return from a sub-routine at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' should specify only 1 variable or value to return from a function at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            }
                        }


                        // BREAK and CONTINUE take no argument and jump to the innermost loop's end
                        // label or continue label.
                        if((operatorForFunction == "break" || operatorForFunction == "continue"))
                        {
                            if(_node.childs.Count != 1)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' should not have any argument at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // Only the continue label is tested, because every loop sets both
                            // labels together.
                            if(currentLabel_continue == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be used outside of a FOR, FOREACH or WHILE loop, at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // BREAK goes to the label after the loop; CONTINUE goes to the loop's
                            // continue label.
                            string labelValue = (operatorForFunction == "break") ? currentLabel_end : currentLabel_continue;
                            IntermediateCodeAdd(_node.sourceLine,"J " + labelValue,_node.functionScope);
                        }
                        else if(operatorForFunction == "goto")
                        {
                            // GOTO needs a target and builds the label name as TOKEN_LABEL does,
                            // e.g. goto loop gives "J uLab_loop"; whether that label exists is not
                            // checked here.
                            if(_node.childs.Count != 2)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' should specify destination label at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            string gotoLabelName = _node.childs[1].key.Trim(':');
                            gotoLabelName = string.Format(UserLabelNameFormat,gotoLabelName);
                            IntermediateCodeAdd(_node.sourceLine,"J " + gotoLabelName,_node.functionScope);
                        }
                        else if(operatorForFunction == "gosub")
                        {
                            if(_node.childs.Count != 2)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' should specify destination label at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // GOSUB is accepted only in main code.
                            if(_node.functionScope != MainCodeProgramName)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be executed in a Custom Function (not implemented yet) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            
                            // Setup SP variables
                            string routineSPVar = string.Format(UserVariableNameFormat, RoutineSPVar_Suffix.ToLower().Trim());
                            // On the first GOSUB the counter is registered and two lines are
                            // inserted at index 0 of main code. Because each insert goes to the
                            // front, the later one ends up first, giving "VAR uVar_routinesp"
                            // followed by "MOVE uVar_routinesp 0" at the top.
                            if(!RoutineSPVar_used)
                            {
                                RoutineSPVar_used = true;
                                VariablesIdentifiers.Add(routineSPVar);
                                // Add VAR/MOVE commands at begining of MAIN CODE !
                                IntermediateCodeAdd(_node.sourceLine,string.Format("MOVE {0} {1}",routineSPVar,0),MainCodeProgramName,true);
                                IntermediateCodeAdd(_node.sourceLine,string.Format("VAR {0}",routineSPVar),MainCodeProgramName,true);
                                // allocate stack if not already done.
                                ArrayIdentifiers.Add(RoutineSPArray.ToLower().Trim(),RoutineSPArray_Size);
                            }
                            
                            // Adress registering GoSub destination on subroutine stack pointer.
                            string gotoLabelName = _node.childs[1].key.Trim(':');
                            // The destination label is built as for GOTO.
                            gotoLabelName = string.Format(UserLabelNameFormat,gotoLabelName);

                            // Register adress to subrotine stack on current stack Pointer placeholder.
                            foreach(string intermCommand in Addresser.GenerateIdentifierAccess_WRITE(string.Format("{0}[{1}]",RoutineSPArray,RoutineSPVar_Suffix),"ra"))
                            {
                                // The current ra is saved in the array slot selected by the
                                // counter before JAL replaces it, so nested GOSUBs can each get
                                // back to their caller.
                                IntermediateCodeAdd(_node.sourceLine,intermCommand,_node.functionScope);
                            }

                            // The counter rises before the jump and falls after the return, so it
                            // tracks the nesting depth: the first GOSUB from main writes slot 0
                            // and runs the routine with the counter at 1.
                            IntermediateCodeAdd(_node.sourceLine,string.Format("ADD {0} {0} 1",routineSPVar),_node.functionScope);  // add(var,var,const)
                            // JAL jumps to the user label and records the return point in ra; the
                            // routine comes back with a bare RETURN.
                            IntermediateCodeAdd(_node.sourceLine,string.Format("JAL {0} #SUBROUTINE",gotoLabelName),_node.functionScope);
                            IntermediateCodeAdd(_node.sourceLine,string.Format("SUB {0} {0} 1",routineSPVar),_node.functionScope); // sub(var,var,const)

                            bool returnIsValue;
                            string returnVar;
                            decimal returnValue;
                            // After the return, the slot for this depth is read back and moved
                            // into ra, so an enclosing routine's own RETURN still reaches its
                            // caller.
                            foreach(string intermCommand in Addresser.GenerateIdentifierAccess_READ(string.Format("{0}[{1}]",RoutineSPArray,RoutineSPVar_Suffix),out returnVar, out returnIsValue, out returnValue))
                            {
                                IntermediateCodeAdd(_node.sourceLine,intermCommand,_node.functionScope);
                            }
                            IntermediateCodeAdd(_node.sourceLine,string.Format("MOVE ra {0}",returnVar),_node.functionScope);
                        }
                        else if(mipsFunctions.ContainsKey(operatorForFunction))      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // Built-in call: the argument count comes from mipsFunctions, which
                            // meta settings may have changed.
                            int checkForArgs = mipsFunctions[operatorForFunction];
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            // Only VALUE children under child 2 are counted, so separators are
                            // skipped; each argument is translated as it is found.
                            if(_node.childs.Count == 4 || (_node.childs.Count == 3 && checkForArgs == 0))
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take {2} arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            // The counted arguments must match the table exactly, e.g. max with a
                            // single argument is refused.
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            // Each argument becomes normalized constant text or a variable name.
                            List<string> foundArgsString = new List<string>();
                            foreach(ProgramNode argu2 in foundArgsNode)
                            {
                                if(argu2.hasValue)
                                {
                                    foundArgsString.Add(argu2.decimalValue.NormalizeToString());
                                }
                                else if(argu2.allocatedVariable != "")
                                {
                                    foundArgsString.Add(argu2.allocatedVariable);
                                }
                                else
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not process argument {2} at line {1} !", _node.tokenErrorRef, _node.sourceLine,argu2.tokenErrorRef);
                                    return false;
                                }
                            }

                            // Store in new auto var
                            string returnVarName = GetNewAutoVarDeclared();
                            string argsString = string.Join(" ", foundArgsString);
                            // The command is the upper-cased name followed by a new temporary and
                            // the arguments, e.g. max with Var2 and 3 gives "MAX Var4 Var2 3";
                            // nothing is folded here, even when every argument is constant.
                            IntermediateCodeAdd(_node.sourceLine,string.Format("{0} {1} {2}",operatorForFunction.ToUpper(),returnVarName,argsString),_node.functionScope);
                            // The call's value is this temporary, which the parent reads from
                            // allocatedVariable.
                            _node.allocatedVariable = returnVarName;
                        }
                        else if(mipsBitwiseFunctions.ContainsKey(operatorForFunction))      // MIPS BITWISE FUNCTIONS USAGE
                        {
                            // Actual command is the name without its bit_ prefix
                            string bitwiseCommand = operatorForFunction.Substring("bit_".Length);
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // Same argument gathering as the built-in calls above, with the counts
                            // taken from mipsBitwiseFunctions.
                            int checkForArgs = mipsBitwiseFunctions[operatorForFunction];
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            if(_node.childs.Count == 4 || (_node.childs.Count == 3 && checkForArgs == 0))
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take {2} arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            List<string> foundArgsString = new List<string>();
                            foreach(ProgramNode argu2 in foundArgsNode)
                            {
                                if(argu2.hasValue)
                                {
                                    foundArgsString.Add(argu2.decimalValue.NormalizeToString());
                                }
                                else if(argu2.allocatedVariable != "")
                                {
                                    foundArgsString.Add(argu2.allocatedVariable);
                                }
                                else
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not process argument {2} at line {1} !", _node.tokenErrorRef, _node.sourceLine,argu2.tokenErrorRef);
                                    return false;
                                }
                            }

                            // Store in new auto var
                            string returnVarName = GetNewAutoVarDeclared();
                            string argsString = string.Join(" ", foundArgsString);
                            // E.g. bit_and with arguments Var2 and 12 gives "AND Var5 Var2 12".
                            IntermediateCodeAdd(_node.sourceLine,string.Format("{0} {1} {2}",bitwiseCommand.ToUpper(),returnVarName,argsString),_node.functionScope);
                            _node.allocatedVariable = returnVarName;
                        }
                        else if(operatorForFunction == "not")      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // NOT takes exactly one argument.
                            int checkForArgs = 1;
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            if(_node.childs.Count == 4)
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take 1 argument at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} argument at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            // A constant argument folds: 0 becomes 1 and any other value becomes
                            // 0.
                            if(foundArgsNode[0].hasValue)
                            {
                                decimal inverseBool = (foundArgsNode[0].decimalValue == 0) ? 1m : 0m;
                                _node.hasValue = true;
                                _node.decimalValue = inverseBool;
                            }
                            else if(foundArgsNode[0].allocatedVariable != "")
                            {
                                string returnVarName = GetNewAutoVarDeclared();
                                // For a runtime argument, SEQ sets the new temporary to 1 when the
                                // argument equals 0 and to 0 otherwise.
                                IntermediateCodeAdd(_node.sourceLine,string.Format("SEQ {0} {1} 0",returnVarName,foundArgsNode[0].allocatedVariable),_node.functionScope);
                                _node.allocatedVariable = returnVarName;
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify returned value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                        }
                        else if(operatorForFunction == "yield")      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            if(_node.childs.Count != 3)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take 0 argument at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            // YIELD takes no arguments; the call itself gets the constant value 1,
                            // so it can stand inside an expression.
                            IntermediateCodeAdd(_node.sourceLine,"YIELD",_node.functionScope);
                            _node.hasValue = true;
                            _node.decimalValue = 1m;
                        }
                        else if(operatorForFunction == "wait")      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // WAIT takes one argument and emits SLEEP with it; its own value is
                            // the constant 1.
                            int checkForArgs = 1;
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            if(_node.childs.Count == 4)
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take 1 argument at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} argument at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            if(foundArgsNode[0].hasValue)
                            {
                                
                                // A constant duration is written as normalized text, e.g. 0.50 as
                                // "SLEEP 0.5".
                                IntermediateCodeAdd(_node.sourceLine,"SLEEP " + foundArgsNode[0].decimalValue.NormalizeToString(),_node.functionScope);
                                _node.hasValue = true;
                                _node.decimalValue = 1m;
                            }
                            else if(foundArgsNode[0].allocatedVariable != "")
                            {
                                IntermediateCodeAdd(_node.sourceLine,"SLEEP " + foundArgsNode[0].allocatedVariable,_node.functionScope);
                                _node.hasValue = true;
                                _node.decimalValue = 1m;
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify returned value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                        }
                        else if(operatorForFunction == "iif")      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // IIF takes a condition, the value if true and the value if false.
                            int checkForArgs = 3;
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            if(_node.childs.Count == 4)
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take 3 arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} argument at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }
                            // When all three are constant, the call folds at translation time, and
                            // any non-zero condition picks the second argument, e.g. iif(2, 5, 7)
                            // gives 5.
                            if(foundArgsNode[0].hasValue && foundArgsNode[1].hasValue && foundArgsNode[2].hasValue)
                            {
                                decimal returnVal = ((foundArgsNode[0].decimalValue != 0m) ? foundArgsNode[1].decimalValue : foundArgsNode[2].decimalValue);
                                _node.hasValue = true;
                                _node.decimalValue = returnVal;
                            }
                            else
                            {
                                // Each operand is rendered as normalized constant text or a
                                // variable name.
                                string ifInput = foundArgsNode[0].hasValue ? foundArgsNode[0].decimalValue.NormalizeToString() : foundArgsNode[0].allocatedVariable;
                                string ifVarTrue = foundArgsNode[1].hasValue ? foundArgsNode[1].decimalValue.NormalizeToString() : foundArgsNode[1].allocatedVariable;
                                string ifVarFalse = foundArgsNode[2].hasValue ? foundArgsNode[2].decimalValue.NormalizeToString() : foundArgsNode[2].allocatedVariable;
                                // A constant condition picks a branch without code, and the chosen
                                // text goes into allocatedVariable even when it is a number, e.g.
                                // iif(0, Var3, 7) yields "7".
                                if(foundArgsNode[0].hasValue)
                                {
                                    _node.allocatedVariable = ((foundArgsNode[0].decimalValue != 0m) ? ifVarTrue : ifVarFalse);
                                }
                                else
                                {
                                    // Store in new auto var
                                    string returnVarName = GetNewAutoVarDeclared();
                                    // A runtime condition uses SELECT into a new temporary, with
                                    // the three operands in argument order.
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SELECT {0} {1} {2} {3}",returnVarName,ifInput,ifVarTrue,ifVarFalse),_node.functionScope);
                                    _node.allocatedVariable = returnVarName;
                                }
                            }
                        }
                        else if(operatorForFunction == "inrange")      // MIPS FUNCTIONS USAGE
                        {
                            // GATHERING ARGUMENTS
                            int foundArgs = 0;
                            // INRANGE tests reference - tolerance ≤ value ≤ reference + tolerance,
                            // with the arguments in the order value, reference, tolerance.
                            int checkForArgs = 3;
                            List<ProgramNode> foundArgsNode = new List<ProgramNode>();
                            if(_node.childs.Count == 4)
                            {
                                foreach(ProgramNode argu in _node.childs[2].childs)
                                {
                                    if(argu.grammarType == Parser.GRAMMARTYPE.VALUE)
                                    {
                                        if (!TranslateNodesRecursively(argu, _node.functionScope))
                                            return false;
                                        foundArgsNode.Add(argu);
                                        foundArgs++;
                                    }
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take 3 arguments at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                            if(foundArgs != checkForArgs)
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' must take exactly {2} argument at line {1} !", _node.tokenErrorRef, _node.sourceLine,checkForArgs);
                                return false;
                            }

                            
                            // x >= y-z && x <= y+z
                            ProgramNode n_y_is_ref = foundArgsNode[1];
                            ProgramNode n_z_is_above_ref = foundArgsNode[2];
                            ProgramNode n_x_is_value = foundArgsNode[0];


                            // When all arguments are constant the call folds, e.g. inrange(9, 10,
                            // 2) checks 8 ≤ 9 ≤ 12 and gives 1; the result text is also stored in
                            // allocatedVariable.
                            if(n_y_is_ref.hasValue && n_z_is_above_ref.hasValue && n_x_is_value.hasValue)
                            {
                                _node.hasValue = true;
                                _node.decimalValue = (( n_x_is_value.decimalValue <= n_y_is_ref.decimalValue + n_z_is_above_ref.decimalValue ) && ( n_x_is_value.decimalValue >= n_y_is_ref.decimalValue - n_z_is_above_ref.decimalValue )) 
                                ? 1m : 0m;
                                _node.allocatedVariable = _node.decimalValue.NormalizeToString();
                            }
                            else if(n_y_is_ref.hasValue && n_y_is_ref.decimalValue == 0m)
                            {
                                // SAP's threshold is relative to |y|, so a reference of 0 has none:
                                // the range [-z, z] is checked as |x| <= z.
                                string returnVarName = GetNewAutoVarDeclared();
                                // For a reference of constant 0, e.g. inrange(Var3, 0, 0.5), the
                                // output is ABS VarN Var3 followed by SLE VarN VarN 0.5.
                                string n_x_string_output = (n_x_is_value.hasValue) ? n_x_is_value.decimalValue.NormalizeToString() : n_x_is_value.allocatedVariable;
                                string n_z_string_output = (n_z_is_above_ref.hasValue) ? n_z_is_above_ref.decimalValue.NormalizeToString() : n_z_is_above_ref.allocatedVariable;
                                IntermediateCodeAdd(_node.sourceLine,string.Format("ABS {0} {1}",returnVarName,n_x_string_output),_node.functionScope);
                                IntermediateCodeAdd(_node.sourceLine,string.Format("SLE {0} {0} {1}",returnVarName,n_z_string_output),_node.functionScope);
                                _node.allocatedVariable = returnVarName;
                            }
                            else
                            {
                                // General case: the tolerance is divided by the reference's
                                // absolute value, and the ratio becomes SAP's third operand.
                                string var_y_is_ref       = GetNewAutoVarDeclared();                    // ClassicRef
                                string var_z_is_above_ref = GetNewAutoVarDeclared();                    // MaxDiff

                                decimal dec_abs_y_is_ref = 0m;
                                if(n_y_is_ref.hasValue)
                                {
                                    // A constant reference has its absolute value taken now; a
                                    // runtime one gets an ABS line into the first temporary.
                                    dec_abs_y_is_ref = (n_y_is_ref.decimalValue < 0m) ? -n_y_is_ref.decimalValue : n_y_is_ref.decimalValue;
                                }
                                else
                                {
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("ABS {0} {1}",var_y_is_ref,n_y_is_ref.allocatedVariable),_node.functionScope);
                                }

                                decimal var_z_is_above_value = 0m;
                                // With both reference and tolerance constant, the ratio is
                                // computed now, e.g. reference -4 and tolerance 1 give 0.25.
                                if(n_y_is_ref.hasValue && n_z_is_above_ref.hasValue)
                                {
                                    var_z_is_above_value = n_z_is_above_ref.decimalValue / dec_abs_y_is_ref;
                                }
                                else
                                {
                                    string s_n_z_is_above_ref = (n_z_is_above_ref.hasValue) ? n_z_is_above_ref.decimalValue.NormalizeToString() : n_z_is_above_ref.allocatedVariable;
                                    string s_dec_abs_y_is_ref = (n_y_is_ref.hasValue) ? dec_abs_y_is_ref.NormalizeToString() : var_y_is_ref;
                                    // Otherwise a DIV line computes the ratio at runtime into the
                                    // second temporary.
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("DIV {0} {1} {2}",var_z_is_above_ref,s_n_z_is_above_ref,s_dec_abs_y_is_ref),_node.functionScope); // maxDiff_threshold / ref
                                }

                                string returnVarName = GetNewAutoVarDeclared();
                                string n_y_string_output = (n_y_is_ref.hasValue)            ? n_y_is_ref.decimalValue.NormalizeToString()       : n_y_is_ref.allocatedVariable;
                                string n_x_string_output = (n_x_is_value.hasValue)          ? n_x_is_value.decimalValue.NormalizeToString()     : n_x_is_value.allocatedVariable;
                                // SAP gets the reference, the value and the ratio in that order,
                                // e.g. inrange(Var3, 10, 2) gives "SAP VarN 10 Var3 0.2".
                                string n_sap_output      = (n_y_is_ref.hasValue && n_z_is_above_ref.hasValue)    ? var_z_is_above_value.NormalizeToString() : var_z_is_above_ref;
                                IntermediateCodeAdd(_node.sourceLine,string.Format("SAP {0} {1} {2} {3}",returnVarName,n_y_string_output,n_x_string_output,n_sap_output),_node.functionScope);
                                _node.allocatedVariable = returnVarName;
                            }
                        }
                        else
                        {
                            //FUNCTION CALL
                            if(_node.childs.Count == 3 || _node.childs.Count == 4)
                            {
                                // A user function call is accepted only from main code. Its
                                // arguments are handed over the way the function's definition
                                // reads them, and after JAL the call's value is read from
                                // "uVar_{name}_result".
                                if(_node.functionScope != MainCodeProgramName)
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' cannot be called from inside another function at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                    return false;
                                }
                                // Store params
                                string paramsString = "";
                                if(_node.childs.Count == 4)
                                {
                                    // Every argument is translated before any transfer line, so
                                    // their computing lines come first.
                                    foreach(ProgramNode param in _node.childs[2].childs)
                                    {
                                        if(param.grammarType == Parser.GRAMMARTYPE.VALUE)
                                        {
                                            if (!TranslateNodesRecursively(param, _node.functionScope))
                                                return false;
                                        }
                                    }
                                    // paramsString collects the names of argument variables (only
                                    // arguments with a variable name add to it) and is appended as
                                    // trailing text to the transfer and JAL lines.
                                    foreach(ProgramNode param in _node.childs[2].childs)
                                    {
                                        if(param.grammarType == Parser.GRAMMARTYPE.VALUE)
                                        {
                                            if(param.allocatedVariable != "") paramsString += " " + param.allocatedVariable;
                                        }
                                    }
                                    paramsString = paramsString.Trim();
                                    if(useLegacyStack)
                                    {
                                        // Legacy mode resets sp to 0 and pushes each valued
                                        // argument in source order; the callee pops them in
                                        // reverse.
                                        IntermediateCodeAdd(_node.sourceLine,"MOVE sp 0 " + paramsString,_node.functionScope);
                                        foreach(ProgramNode paramSet in _node.childs[2].childs)
                                        {
                                            if(paramSet.grammarType == Parser.GRAMMARTYPE.VALUE)
                                            {
                                                if(paramSet.hasValue || paramSet.allocatedVariable != "")
                                                {
                                                    string paramSetStringVal = paramSet.hasValue ? paramSet.decimalValue.NormalizeToString() : paramSet.allocatedVariable;
                                                    // Each PUSH carries the argument's normalized
                                                    // constant text or variable name.
                                                    IntermediateCodeAdd(_node.sourceLine,string.Format("PUSH {0} {1}",paramSetStringVal,paramsString),_node.functionScope);
                                                }
                                                else
                                                {
                                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' has an argument without value ('{2}') at line {1} !", _node.tokenErrorRef, _node.sourceLine,paramSet.text);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // i2 counts only arguments that produced a value, so the
                                        // PUT addresses stay consecutive from 0, matching the
                                        // callee's GET db 0, 1, …
                                        int i2 = 0;
                                        foreach(ProgramNode paramSet2 in _node.childs[2].childs)
                                        {
                                            if(paramSet2.grammarType == Parser.GRAMMARTYPE.VALUE)
                                            {
                                                if(paramSet2.hasValue || paramSet2.allocatedVariable != "")
                                                {
                                                    string paramSetStringVal = paramSet2.hasValue ? paramSet2.decimalValue.NormalizeToString() : paramSet2.allocatedVariable;
                                                    // The i-th valued argument is written to db address
                                                    // i.
                                                    IntermediateCodeAdd(_node.sourceLine,string.Format("PUT db {0} {1} {2}",i2,paramSetStringVal,paramsString),_node.functionScope);
                                                    i2++;
                                                }
                                                else
                                                {
                                                    ErrorMessages.LogWarningFormat("Translator: Function '{0}' has an argument without value ('{2}') at line {1} !", _node.tokenErrorRef, _node.sourceLine,paramSet2.text);
                                                }
                                            }
                                        }
                                    }
                                }

                                // PUT is NOT stack-change safe !! little complex to transfer arguments then ALSO transfer computation.
                                IntermediateCodeAdd(_node.sourceLine,string.Format("JAL {0} {1}",operatorForFunction,paramsString),_node.functionScope);
                                // result variable
                                _node.allocatedVariable = string.Format(UserVariableNameFormat, operatorForFunction + "_result");
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' format and name not recognized at line {1} !", _node.childs[0].key, _node.sourceLine);
                                return false;
                            }
                        }

                        return true;
                    }
                },
                { "VALUE", (_node) =>
                    {
                        // VALUE nodes have either one child, passed through, or three children:
                        // left operand, operator, right operand.
                        if(_node.childs.Count == 0)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        // A single child passes up its constant or its variable name unchanged.
                        if(_node.childs.Count == 1)
                        {
                            if (!TranslateNodesRecursively(_node.childs[0], _node.functionScope))
                                return false;
                            if(_node.childs[0].hasValue)
                            {
                                _node.hasValue = true;
                                _node.decimalValue = _node.childs[0].decimalValue;
                                return true;
                            }
                            if(_node.childs[0].allocatedVariable != "")
                            {
                                _node.allocatedVariable = _node.childs[0].allocatedVariable;
                                return true;
                            }
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        if(_node.childs.Count == 3)
                        {
                            if (!TranslateNodesRecursively(_node.childs[0], _node.functionScope))
                                return false;
                            if (!TranslateNodesRecursively(_node.childs[2], _node.functionScope))
                                return false;
                            string autVarName = "";
                            // A temporary is allocated only when the result cannot be folded; e.g.
                            // 2 + 3 folds to 5, while Var1 + 3 gives "ADD Var6 Var1 3".
                            if(!_node.childs[0].hasValue || !_node.childs[2].hasValue)
                            {
                                autVarName = GetNewAutoVarDeclared();
                            }
                            string mathOperator = _node.childs[1].key;
                            if(mathOperator == "+")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = _node.childs[0].decimalValue + _node.childs[2].decimalValue;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("ADD {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "-")
                            {
                                // Subtraction keeps operand order: Var1 - 3 gives "SUB VarN Var1
                                // 3".
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = _node.childs[0].decimalValue - _node.childs[2].decimalValue;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SUB {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "||")
                            {
                                // Logical OR folds to 1 or 0 from non-zero tests; otherwise OR is
                                // emitted on the two operands.
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (
                                        (_node.childs[0].decimalValue != 0m) || (_node.childs[2].decimalValue != 0m)
                                        ) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("OR {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "<")
                            {
                                // Comparisons fold to 1 or 0; at runtime <, <=, ==, >=, > and !=
                                // map to SLT, SLE, SEQ, SGE, SGT and SNE.
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue < _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SLT {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "<=")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue <= _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SLE {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "==")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue == _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SEQ {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == ">=")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue >= _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SGE {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == ">")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue > _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SGT {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            else if(mathOperator == "!=")
                            {
                                if(_node.childs[0].hasValue && _node.childs[2].hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (_node.childs[0].decimalValue != _node.childs[2].decimalValue) ? 1m : 0m;
                                    return true;
                                }
                                else
                                {
                                    string toAdd1 = _node.childs[0].hasValue ? _node.childs[0].decimalValue.NormalizeToString() : _node.childs[0].allocatedVariable;
                                    string toAdd2 = _node.childs[2].hasValue ? _node.childs[2].decimalValue.NormalizeToString() : _node.childs[2].allocatedVariable;
                                    if(toAdd1 == "" || toAdd2 == "")
                                    {
                                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                        return false;
                                    }
                                    IntermediateCodeAdd(_node.sourceLine,string.Format("SNE {0} {1} {2}",autVarName,toAdd1,toAdd2),_node.functionScope);
                                    _node.allocatedVariable = autVarName;
                                    return true;
                                }
                            }
                            // Any other operator in a three-child VALUE is refused.
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' format and name not recognized at line {1} !", _node.childs[0].key, _node.sourceLine);
                        return false;
                    }
                },
                { "EXPRESSION", (_node) =>
                    {
                        // EXPRESSION nodes cover bracketed values, single calls or variables, and
                        // the '*', '/' and '&&' operators.
                        if(_node.childs.Count == 0)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // BUILD EXPRESSIONS FIRST !!
                        foreach(ProgramNode inode in _node.childs)
                        {
                            // Operand children are translated first; operator and bracket tokens
                            // are left alone.
                            if(inode.grammarType == Parser.GRAMMARTYPE.VALUE || inode.grammarType == Parser.GRAMMARTYPE.VARIABLE || inode.grammarType == Parser.GRAMMARTYPE.FUNCTION || inode.grammarType == Parser.GRAMMARTYPE.EXPRESSION)
                            {
                                if (!TranslateNodesRecursively(inode, _node.functionScope))
                                    return false;
                            }
                        }


                        // VALUE
                        if(_node.childs.Count == 3 && _node.childs[1].grammarType == Parser.GRAMMARTYPE.VALUE) // if value only ... don't process.
                        {
                            // Three children with a VALUE in the middle form a bracketed value
                            // such as ( a + 1 ), whose result passes up unchanged.
                            if(_node.childs[1].hasValue)
                            {
                                _node.hasValue = true;
                                _node.decimalValue = _node.childs[1].decimalValue;
                                return true;
                            }
                            if(_node.childs[1].allocatedVariable != "")
                            {
                                _node.allocatedVariable = _node.childs[1].allocatedVariable;
                                return true;
                            }
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // A single function or variable child passes its result up.
                        if(_node.childs.Count == 1 && (_node.childs[0].grammarType == Parser.GRAMMARTYPE.FUNCTION || _node.childs[0].grammarType == Parser.GRAMMARTYPE.VARIABLE))
                        {
                            if(_node.childs[0].hasValue)
                            {
                                _node.hasValue = true;
                                _node.decimalValue = _node.childs[0].decimalValue;
                                return true;
                            }
                            if(_node.childs[0].allocatedVariable != "")
                            {
                                _node.allocatedVariable = _node.childs[0].allocatedVariable;
                                return true;
                            }
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }


                        // EXPRESSION
                        ProgramNode expressionVal1 = null;
                        ProgramNode expressionVal2 = null;
                        string expressionType = "";
                        // With three children (a op b) the operands are children 0 and 2; with
                        // five children whose child 3 is the operator, they are children 1 and 4.
                        if(_node.childs.Count == 3 && _node.childs[1].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_PRIO)
                        {
                            expressionVal1 = _node.childs[0];
                            expressionType = _node.childs[1].key;
                            expressionVal2 = _node.childs[2];
                        }
                        if(_node.childs.Count == 5 && _node.childs[3].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_PRIO)
                        {
                            expressionVal1 = _node.childs[1];
                            expressionType = _node.childs[3].key;
                            expressionVal2 = _node.childs[4];
                        }

                        if(expressionVal1 != null && expressionVal2 != null)
                        {
                            string autVarName = "";
                            // As in VALUE, a temporary is taken only when at least one operand is
                            // not constant.
                            if(!expressionVal1.hasValue || !expressionVal2.hasValue)
                            {
                                autVarName = GetNewAutoVarDeclared();
                            }
                            string exp1 = expressionVal1.hasValue ? expressionVal1.decimalValue.NormalizeToString() : expressionVal1.allocatedVariable;
                            string exp2 = expressionVal2.hasValue ? expressionVal2.decimalValue.NormalizeToString() : expressionVal2.allocatedVariable;

                            // An operand that produced neither a constant nor a variable name
                            // stops the translation.
                            if(exp1 == "" || exp2 == "")
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify one of the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }

                            // Multiplication and division fold when both operands are constant,
                            // e.g. 6 / 4 gives 1.5; otherwise MUL or DIV writes into the
                            // temporary.
                            if(expressionType == "*")
                            {
                                if(expressionVal1.hasValue && expressionVal2.hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (expressionVal1.decimalValue * expressionVal2.decimalValue);
                                    return true;
                                }
                                IntermediateCodeAdd(_node.sourceLine,string.Format("MUL {0} {1} {2}",autVarName,exp1,exp2),_node.functionScope);
                                _node.allocatedVariable = autVarName;
                                return true;
                            }
                            
                            if(expressionType == "/")
                            {
                                if(expressionVal1.hasValue && expressionVal2.hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (expressionVal1.decimalValue / expressionVal2.decimalValue);
                                    return true;
                                }
                                IntermediateCodeAdd(_node.sourceLine,string.Format("DIV {0} {1} {2}",autVarName,exp1,exp2),_node.functionScope);
                                _node.allocatedVariable = autVarName;
                                return true;
                            }

                            // Logical AND folds to 1 or 0 from non-zero tests; otherwise AND is
                            // emitted.
                            if(expressionType == "&&")
                            {
                                if(expressionVal1.hasValue && expressionVal2.hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = (
                                        (expressionVal1.decimalValue != 0m) && (expressionVal2.decimalValue != 0m)
                                        ) ? 1m : 0m;
                                    return true;
                                }
                                IntermediateCodeAdd(_node.sourceLine,string.Format("AND {0} {1} {2}",autVarName,exp1,exp2),_node.functionScope);
                                _node.allocatedVariable = autVarName;
                                return true;
                            }
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }
                        ErrorMessages.LogWarningFormat("Translator: Function '{0}' format and name not recognized at line {1} !", _node.childs[0].key, _node.sourceLine);
                        return false;
                    }
                },
                {
                    "VARIABLE", (_node) =>
                    {
                        // VARIABLE nodes are literals, identifiers, numbers with a unit, or a
                        // negated variable.
                        if(_node.childs.Count == 0)
                        {
                            ErrorMessages.LogWarningFormat("Translator: Function '{0}' has no identifier at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                            return false;
                        }

                        // Check Values are right.
                        foreach(ProgramNode inode in _node.childs)
                        {
                            // Literal children are translated here and must produce a constant, so
                            // a bad number or bool fails before any shape is chosen.
                            if(inode.grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE || inode.grammarType == Parser.GRAMMARTYPE.TOKEN_BOOL || inode.grammarType == Parser.GRAMMARTYPE.TOKEN_STRING)
                            {
                                if (!TranslateNodesRecursively(inode, _node.functionScope))
                                    return false;
                                if(!inode.hasValue)
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Expression '{0}' must be a value at line {1} !", inode.tokenErrorRef, inode.sourceLine);
                                    return false;
                                }
                            }
                        }

                        // Unary minus is '-' followed by a VARIABLE. A literal number, alone or
                        // with a unit, is rebuilt with the minus inside it and translated again,
                        // so -5 folds to -5 and the sign applies before the unit: -20 C gives -20
                        // + 273.15 = 253.15.
                        if(_node.childs.Count == 2 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_OPERATOR_LESS && _node.childs[1].grammarType == Parser.GRAMMARTYPE.VARIABLE)
                        {
                            ProgramNode numberHookToMinusSign = null;
                            ProgramNode unitType = null;
                            if(_node.childs[1].childs.Count == 2)
                            {
                                // Unit nodes are recognised by their grammar type's enum name
                                // starting with "NODE_UNIT_".
                                if(_node.childs[1].childs[1].grammarType.ToString().StartsWith("NODE_UNIT_"))
                                {
                                    if(_node.childs[1].childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE)
                                    {
                                        numberHookToMinusSign = _node.childs[1].childs[0];
                                    }

                                    unitType = _node.childs[1].childs[1];
                                }
                            }
                            if(_node.childs[1].childs.Count == 1)
                            {
                                if(_node.childs[1].childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE)
                                {
                                    numberHookToMinusSign = _node.childs[1].childs[0];
                                }
                            }
                            if(numberHookToMinusSign != null)
                            {
                                // Rebuild like it would have been without minus sign.
                                numberHookToMinusSign.key = "-" + numberHookToMinusSign.key;
                                numberHookToMinusSign.tokenErrorRef = "-" + numberHookToMinusSign.tokenErrorRef;
                                
                                // A new VARIABLE node wraps the signed number, plus its unit if
                                // any, so that the single-number or unit branch below handles it.
                                ProgramNode forRebuildNode = new ProgramNode(numberHookToMinusSign.text,Parser.GRAMMARTYPE.VARIABLE);
                                forRebuildNode.tokenErrorRef = numberHookToMinusSign.tokenErrorRef;
                                forRebuildNode.sourceLine = numberHookToMinusSign.sourceLine;
                                forRebuildNode.tokenPosition = numberHookToMinusSign.tokenPosition;
                                forRebuildNode.childs.Add(numberHookToMinusSign);
                                if(unitType != null)
                                {
                                    forRebuildNode.childs.Add(unitType);
                                    forRebuildNode.text = forRebuildNode.text + unitType.text;
                                    forRebuildNode.tokenErrorRef = forRebuildNode.tokenErrorRef + unitType.tokenErrorRef;
                                }
                                if (!TranslateNodesRecursively(forRebuildNode, _node.functionScope))
                                    return false;
                                if(forRebuildNode.hasValue)
                                {
                                    _node.hasValue = true;
                                    _node.decimalValue = forRebuildNode.decimalValue;
                                    return true;
                                }
                            }
                            
                            // compute value
                            if (!TranslateNodesRecursively(_node.childs[1], _node.functionScope))
                                return false;
                            // Any other operand is translated and negated at runtime: SUB0 with 0
                            // and the operand, into a new temporary.
                            if(_node.childs[1].allocatedVariable != "")
                            {
                                string returnVarName = GetNewAutoVarDeclared();
                                string toAdd = _node.childs[1].allocatedVariable;
                                if(toAdd == "")
                                {
                                    ErrorMessages.LogWarningFormat("Translator: Expression '{0}' could not identify the values to process at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                    return false;
                                }
                                IntermediateCodeAdd(_node.sourceLine,string.Format("SUB0 {0} 0 {1}",returnVarName,toAdd),_node.functionScope);
                                _node.allocatedVariable = returnVarName;
                                return true;
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Function '{0}' could not identify or process a value at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                                return false;
                            }
                        }
                        // A number followed by a unit is converted at translation time: C adds
                        // 273.15, Pa multiplies by 0.001, MPa by 1000 and % by 0.01, while K and
                        // kPa leave it as is; e.g. 25 C gives 298.15, 50 % gives 0.5 and 2 MPa
                        // gives 2000.
                        if(_node.childs.Count == 2 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE && _node.childs[1].grammarType.ToString().StartsWith("NODE_UNIT_"))
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue;
                            // The unit is lowercased and trimmed, so "KPa" and "kpa" match the
                            // same case.
                            string val = _node.childs[1].key.ToLower().Trim();
                            decimal mul = 1.0m;
                            decimal add = 0.0m;
                            if(val == "c")
                            {
                                add = 273.15m;
                            }
                            else if(val == "k")
                            {
                                add = 0.0m;
                            }
                            else if(val == "kpa")
                            {
                                mul = 1.0m;
                            }
                            else if(val == "pa")
                            {
                                mul = 0.001m;
                            }
                            else if(val == "mpa")
                            {
                                mul = 1000.0m;
                            }
                            else if(val == "%")
                            {
                                mul = 0.01m;
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Translator: Expression '{0}' conains an undefined unit '{2}' at line {1} !", _node.tokenErrorRef, _node.sourceLine,_node.childs[1].text);
                                return false;
                            }
                            _node.decimalValue = (_node.decimalValue * mul) + add;
                            return true;
                        }
                        // Plain number, bool and hashed string literals pass their value up.
                        if(_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_VALUE)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue;
                            return true;
                        }
                        if(_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_BOOL)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue;
                            return true;
                        }
                        if(_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.TOKEN_STRING)
                        {
                            _node.hasValue = true;
                            _node.decimalValue = _node.childs[0].decimalValue;
                            return true;
                        }
                        // An identifier is resolved by Addresser, which yields any lines needed to
                        // read it and reports either a numeric value or the name to read from.
                        if(_node.childs.Count == 1 && _node.childs[0].grammarType == Parser.GRAMMARTYPE.NODE_IDENTIFIER)
                        {
                            string valueIdentifier = "";
                            bool isNumericValue;
                            decimal numericValue;
                            foreach(string translatedVal in Addresser.GenerateIdentifierAccess_READ(_node.childs[0].key,out valueIdentifier,out isNumericValue,out numericValue))
                            {
                                IntermediateCodeAdd(_node.sourceLine,translatedVal,_node.functionScope);
                            }
                            if(isNumericValue)
                            {
                                _node.hasValue = true;
                                _node.decimalValue = numericValue;
                            }
                            else
                            {
                                _node.allocatedVariable = valueIdentifier;
                            }
                            return true;
                        }

                        ErrorMessages.LogWarningFormat("Translator: Unable to found Value or Variable '{0}' (of type {2}) at line {1} !", _node.childs[0].key, _node.sourceLine,_node.childs[0].grammarType.ToString());
                        return false;
                    }
                },
                {
                    "TOKEN_VALUE", (_node) =>
                    {
                        // Parsed with NUMBER_STYLE and the invariant culture, so "1.5" parses and
                        // "1,5" is refused.
                        decimal tokenValue = 0.0m;
                        if(decimal.TryParse(_node.key.Trim(),NUMBER_STYLE,NUMBER_CULTURE,out tokenValue))
                        {
                            _node.hasValue = true;
                            _node.decimalValue = tokenValue;
                            return true;
                        }
                        ErrorMessages.LogWarningFormat("Translator: Impossible to parse value '{0}'. Expected a value (ex: 123.45) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                        return false;
                    }
                },
                { "TOKEN_BOOL", (_node) =>
                    {
                        // Case and surrounding spaces are ignored: "TRUE" gives 1 and " false "
                        // gives 0.
                        if(_node.key.ToLower().Trim() == "true")
                        {
                            _node.hasValue = true;
                            _node.decimalValue = 1.0m;
                            return true;
                        }
                        else if(_node.key.ToLower().Trim() == "false")
                        {
                            _node.hasValue = true;
                            _node.decimalValue = 0.0m;
                            return true;
                        }
                        ErrorMessages.LogWarningFormat("Translator: Impossible to parse value '{0}'. Expected a Bool (true-false) at line {1} !", _node.tokenErrorRef, _node.sourceLine);
                        return false;
                    }
                },
                { "TOKEN_STRING", (_node) =>
                    {
                        // The first and last characters (the quotes) are removed, the inner text
                        // is hashed by Hasher, and the hash text must parse as a decimal to become
                        // the value.
                        string commentedVal = _node.key.Substring(1,_node.key.Length-2); // -2 to removed quoted marks.
                        commentedVal = Hasher.Hash(commentedVal);
                        decimal tokenValue = 0.0m;
                        if(decimal.TryParse(commentedVal,NUMBER_STYLE,NUMBER_CULTURE,out tokenValue))
                        {
                            _node.hasValue = true;
                            _node.decimalValue = tokenValue;
                            return true;
                        }
                        ErrorMessages.LogWarningFormat("Translator: Impossible to generate HASH for value '{0}'. Expected a value (ex: 123.45) at line {1} !", commentedVal, _node.sourceLine);
                        return false;
                    }
                }
            };
        }



        /// <summary>
        /// Traduit l'arbre de structure en code intermédiaire du programme principal
        /// </summary>
        /// <param name="_input">Noeud Racine Arbre de Structure</param>
        /// <returns>TRUE=SUCCESS FALSE=ERROR</returns>
        public static bool TranslateNodes(ProgramNode _input, out List<string> _result)
        {
            // Every table is replaced before translating, so nothing from an earlier run remains;
            // the label and variable lists restart empty, which restarts Lab{n} and Var{n}
            // numbering at 0.
            LabelIdentifiers = new List<string>();
            VariablesIdentifiers = new List<string>();                                          // VARIABLES
            // Built-in color names, keyed without the "uVar_" prefix, map to the listed numbers
            // and are written out as DEFINE lines together with the user constants.
            ConstantsIdentifiers = new Dictionary<string, string>()
            {
                {"blue", "0"},
                {"grey", "1"},
                {"gray", "1"},
                {"green", "2"},
                {"orange", "3"},
                {"red", "4"},
                {"yellow", "5"},
                {"white", "6"},
                {"black", "7"},
                {"brown", "8"},
                {"khaki", "9"},
                {"kaki", "9"},
                {"pink", "10"},
                {"purple", "11"}
            };
            ProtectedConstantsIdentifiers = new Dictionary<string, string>();
            // Every run starts with an array "function_calls" of size 5, so its offset names
            // appear among the DEFINE lines.
            ArrayIdentifiers = new Dictionary<string, int>()
            {
                // Default allocated stacks
                {"function_calls", 5}
            };
            RoutineSPVar_used = false;
            RoutineSPVar_returnDone = false;
            MainIntermediateCode = new List<KeyValuePair<int, string>>();
            FunctionsIntermediateCode = new Dictionary<string, List<KeyValuePair<int, string>>>();

            // Aliases registered in Addresser by an earlier run are cleared before the handler
            // table is built.
            Addresser.ResetAliases();
            initializeTranslations();

            // The root is translated in the "main" scope; a failure returns false with an empty
            // list.
            if (!TranslateNodesRecursively(_input, MainCodeProgramName))
            {
                _result = new List<string>();
                return false;
            }
            else
            {
                if(LOG_ENABLED) ShowResultCodeInDebug();
                // Only main code is returned; function bodies stay in FunctionsIntermediateCode,
                // reachable through GetFunctionCode with the function's name.
                _result = GetFunctionCode(MainCodeProgramName);
                return true;
            }
        }

        /// <summary>
        /// Debug dump of main code and then of each function buffer, one log entry per line as
        /// "source line : code".
        /// </summary>
        private static void ShowResultCodeInDebug()
        {
            foreach (KeyValuePair<int, string> codeLine in MainIntermediateCode)
            {
                ErrorMessages.LogFormat("{0} : {1}", codeLine.Key.ToString(), codeLine.Value);
            }
            foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> functionCodes in FunctionsIntermediateCode)
            {
                foreach (KeyValuePair<int, string> codeLine in functionCodes.Value)
                {
                    ErrorMessages.LogFormat("{0} : {1}", codeLine.Key.ToString(), codeLine.Value);
                }
            }
        }

        /// <summary>
        /// Returns the formatted lines of main code or of one function buffer; the name must match
        /// the stored key exactly, and stored keys are lowercased and trimmed. An unknown name
        /// yields an empty list.
        /// </summary>
        public static List<string> GetFunctionCode(string _functionName)
        {
            if (_functionName == MainCodeProgramName)
            {
                return JoinResultingCode(MainIntermediateCode);
            }
            else
            {
                List<KeyValuePair<int, string>> functionCodes;
                if (FunctionsIntermediateCode.TryGetValue(_functionName, out functionCodes))
                {
                    return JoinResultingCode(functionCodes);
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Each pair becomes "code #L&lt;source line&gt;", e.g. (12, "ADD Var0 Var1 1") gives "ADD
        /// Var0 Var1 1 #L12".
        /// </summary>
        private static List<string> JoinResultingCode(List<KeyValuePair<int, string>> _listOfCommand)
        {
            List<string> _result = new List<string>();
            foreach (KeyValuePair<int, string> codeLine in _listOfCommand)
            {
                _result.Add(string.Format("{1} #L{0}", codeLine.Key.ToString(), codeLine.Value));
            }
            return _result;
        }

        /// <summary>
        /// Sets the node's scope, then looks for a handler whose name equals the node's trimmed
        /// key, ignoring case, and only then for one named like its grammar type; a null node, or a
        /// node no handler matches, makes the translation fail.
        /// </summary>
        private static bool TranslateNodesRecursively(ProgramNode _input, string _programName)
        {
            if (_input == null)
                return false;

            // TRAVERSE TREE
            _input.functionScope = _programName.ToLower().Trim();   // Functions communicate source scope.
            // KEY detection (Ex IF bypass)
            if (_input.key.Length > 0)
            {
                // The key lookup comes first, so a node whose key text equals a handler name is
                // dispatched by key even if its grammar type differs; the search is linear over
                // the table for each node.
                foreach (KeyValuePair<string, Translate> kvp in dico)
                {
                    if (kvp.Key.ToLower() == _input.key.Trim().ToLower())
                    {
                        return kvp.Value(_input);
                    }
                }
            }
            // TYPE detection
            foreach (KeyValuePair<string, Translate> kvp in dico)
            {
                // The grammar type's enum name is matched, e.g. a node of type VALUE goes to the
                // VALUE handler.
                if (kvp.Key.ToLower() == _input.grammarType.ToString().ToLower())
                {
                    return kvp.Value(_input);
                }
            }
            ErrorMessages.LogErrorFormat("Translator: No translation found for node of type {0} : '{1}'.", _input.grammarType.ToString(), _input.tokenErrorRef);
            return false;
        }




        /// <summary>
        /// Appends to main code when the scope is "main", otherwise to the function's buffer,
        /// creating it on first use. With _addAtBegining the line goes to index 0, so several such
        /// lines appear in the reverse order of their calls.
        /// </summary>
        private static void IntermediateCodeAdd(int _sourceLine, string _code, string _programName, bool _addAtBegining = false)
        {
            if (_programName.ToLower().Trim() == MainCodeProgramName)
            {
                if (_addAtBegining)
                {
                    // Index-0 insertion places the line before everything already buffered,
                    // including earlier index-0 lines.
                    MainIntermediateCode.Insert(0, new KeyValuePair<int, string>(_sourceLine, _code));
                }
                else
                {
                    MainIntermediateCode.Add(new KeyValuePair<int, string>(_sourceLine, _code));
                }
            }
            else
            {
                List<KeyValuePair<int, string>> functionCodes;
                // The function buffer key is used as given; handlers pass either the lowercased
                // functionScope or the lowercased function name.
                if (!FunctionsIntermediateCode.TryGetValue(_programName, out functionCodes))
                {
                    functionCodes = new List<KeyValuePair<int, string>>();
                    FunctionsIntermediateCode.Add(_programName, functionCodes);
                }
                if (_addAtBegining)
                {
                    functionCodes.Insert(0, new KeyValuePair<int, string>(_sourceLine, _code));
                }
                else
                {
                    functionCodes.Add(new KeyValuePair<int, string>(_sourceLine, _code));
                }
            }
        }


        /// <summary>
        /// Retourne un nom de variable non encore associé automatiquement.
        /// </summary>
        /// <returns></returns>
        public static string GetNewAutoVarDeclared()
        {
            // The number is the list's Count before adding, e.g. with 7 names registered the
            // result is "Var7" and the list grows to 8; user declarations also advance the count.
            string _result = string.Format(AutoVariableNameFormat, VariablesIdentifiers.Count);
            VariablesIdentifiers.Add(_result);
            return _result;
        }

        /// <summary>
        /// True for any name already known in any role, including reserved words, for which a
        /// warning is logged.
        /// </summary>
        public static bool isVariableUsed(string _variableName)
        {
            return GetVariableType(_variableName, true) != VariableType.UNDEFINED;
        }
        /// <summary>
        /// One generated prefix of each kind is stripped in a fixed order (Lab, uLab_, Var, uVar_),
        /// and the stripped text is checked against the reserved words. The other checks use the
        /// full name, with the VAR check repeated on the stripped text. The first match wins, in
        /// the order RESERVED, LABEL, CONST, VAR, ARRAY, ALIAS.
        /// </summary>
        public static VariableType GetVariableType(string _variableName, bool _showReservedWarning = true)
        {
            string __variableName = _variableName;
            // With its placeholders removed the auto-label prefix is "Lab", so "Lab3_end" is
            // checked as "3_end".
            if (__variableName.StartsWith(AutoLabelNameFormat.Replace("{0}","").Replace("{1}",""))) __variableName = __variableName.Substring(AutoLabelNameFormat.Replace("{0}", "").Replace("{1}", "").Length);
            if (__variableName.StartsWith(UserLabelNameFormat.Replace("{0}",""))) __variableName = __variableName.Substring(UserLabelNameFormat.Replace("{0}", "").Length);
            if (__variableName.StartsWith(AutoVariableNameFormat.Replace("{0}",""))) __variableName = __variableName.Substring(AutoVariableNameFormat.Replace("{0}", "").Length);
            if (__variableName.StartsWith(UserVariableNameFormat.Replace("{0}",""))) __variableName = __variableName.Substring(UserVariableNameFormat.Replace("{0}", "").Length);
            if (reservedVariablesNames.Contains(__variableName))
            {
                if(_showReservedWarning) ErrorMessages.LogWarningFormat("Translator: '{0}' is a reserved keyword and cannot be used as a variable or label name.", __variableName);
                return VariableType.RESERVED;
            }
            // From here on the full, prefixed name is used.
            if (LabelIdentifiers.Contains(_variableName))
            {
                return VariableType.LABEL;
            }
            if(ConstantsIdentifiers.ContainsKey(_variableName))
            {
                return VariableType.CONST;
            }
            if (VariablesIdentifiers.Contains(_variableName))
            {
                return VariableType.VAR;
            }
            // A stripped name that is itself registered also counts as VAR, e.g. "uVar_Var3" when
            // "Var3" exists.
            if(VariablesIdentifiers.Contains(__variableName))
            {
                return VariableType.VAR;
            }
            if(ArrayIdentifiers.ContainsKey(_variableName))
            {
                return VariableType.ARRAY;
            }
            if(Addresser.isRegisteredAlias(_variableName))
            {
                return VariableType.ALIAS;
            }
            return VariableType.UNDEFINED;
        }

        /// <summary>
        /// Builds the final listing: a DEFINE per constant, then size + 1 offset names per array,
        /// numbered consecutively from 0 across all arrays in the dictionary's enumeration order,
        /// then the given lines unchanged. E.g. an array of size 2 listed after function_calls
        /// (size 5) gets offsets 6, 7 and 8.
        /// </summary>
        public static List<string> DumpAllConstantsDefinitions(List<string> _input, bool _addProtectedConst = true)
        {
            List<string> _result = new List<string>();
            for(int j = 0 ; j < ConstantsIdentifiers.Keys.Count ; j++)
            {
                string constKey = ConstantsIdentifiers.Keys.ElementAt(j);
                // Passing false leaves out the constants declared with '@'.
                if(!_addProtectedConst && ProtectedConstantsIdentifiers.ContainsKey(constKey))
                {
                    continue;
                }
                _result.Add(string.Format("DEFINE {0} {1}",constKey,ConstantsIdentifiers[constKey]));
            }
            int stackIndex = 0;
            for(int j2 = 0 ; j2 < ArrayIdentifiers.Keys.Count ; j2++)
            {
                string arrayName = ArrayIdentifiers.Keys.ElementAt(j2);
                // The loop runs while i <= size, so a declared size n gets n + 1 names, offset0 to
                // offsetn.
                for(int i =0 ; i <= ArrayIdentifiers[arrayName]; i++)
                {
                    _result.Add(string.Format("DEFINE {0}_offset{1} {2}",arrayName,i,stackIndex++));
                }
            }
            foreach(string s in _input)
            {
                _result.Add(s);
            }
            return _result;
        }

        /// <summary>
        /// Char overload that delegates to the string version.
        /// </summary>
        public static string[] SafeSplit(this string _input, char _separator)
        {
            return SafeSplit(_input,_separator.ToString());
        }
        /// <summary>
        /// Always returns 10 elements: each part is trimmed, parts past the tenth are dropped and
        /// missing ones are filled with "", so callers can index [1] without a length check; e.g.
        /// "buf[8]" split on "[" gives "buf", "8]" and eight empty strings.
        /// </summary>
        public static string[] SafeSplit(this string _input, string _separator)
        {
            string[] output = new string[10];
            int index = 0;
            // StringSplitOptions.None keeps empty parts between adjacent separators, so their
            // positions are preserved.
            foreach(string element in _input.Split(_separator, StringSplitOptions.None))
            {
                if(index < 10)
                {
                    output[index++] = element.Trim();
                }
            }
            while(index < 10)
            {
                output[index++] = "";
            }
            return output;
        }



        /// <summary>
        /// Rounds a decimal value to 5 decimals and strips its trailing zeros.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal Normalize(this decimal value)
        {
            // Math.Round on a decimal rounds half to even at 5 places, and dividing by 1 written
            // with 28 decimal places yields the smallest scale that holds the exact result; e.g.
            // 2.500000 gives 2.5 and 1.234565 gives 1.23456.
            return Math.Round(value, 5) / 1.0000000000000000000000000000m;
        }
        public static string NormalizeToString(this decimal value)
        {
            // Same normalization, rendered with the invariant culture: 3.10 gives "3.1", 0.000001
            // gives "0" and -2.0 gives "-2".
            return (Math.Round(value, 5) / 1.0000000000000000000000000000m).ToString(NUMBER_CULTURE);
        }
    }
}
