/*
 * Turns dotted identifier text such as IC.Pin[0].Setting, Arr[i] or
 * IC.Device[...].Name[...].Slot[...] into command lines that read or write the value it addresses.
 * The two public Generate methods clear the shared CommandsResult list, call TryParse, and return
 * that same list, so a caller must use or copy it before the next call. TryParse tokenizes with
 * GetNextToken and resolves the leading name against registered aliases and Translator's
 * constants, variables and arrays. It then parses each bracket's contents recursively, applies
 * them as modifiers, and hands the filled Identifier to GenerateReadFunction or
 * GenerateWriteFunction. Alias tables persist between calls until ResetAliases rebuilds the
 * built-in db, pinN and dN entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler 
{
    /// <summary>
    /// All members are static, so every call shares CommandsResult and the alias tables, and one
    /// call's output and registrations are visible to the next.
    /// </summary>
    public static class Addresser
    {
        // Return commands
        private static List<string> CommandsResult = new List<string>();
        // ALIASES: declaredAliases store the aliases names to converted them into a full identifier when used in the code
        private static Dictionary<string, string> declaredAliases = new Dictionary<string, string>();
        /// <summary>
        /// Maps a pin register such as d2 to the first user alias name found pointing at it, with
        /// the user-variable prefix removed. RegisterIdentifierAlias fills it and ResetAliases
        /// clears it.
        /// </summary>
        public static Dictionary<string, string> usedPinAliases= new Dictionary<string, string>();
        // Batch modes
        private static Dictionary<string, int> batchModes = new Dictionary<string, int>
        {
            { "average", 0 }, { "sum", 1 }, { "minimum", 2 }, { "min", 2 }, { "maximum", 3 }, { "max", 3 }
        };

        /// <summary>
        /// READ emits load commands and WRITE emits a store. NOP only builds the Identifier and is
        /// used when expanding aliases, so the alias target itself produces no commands.
        /// </summary>
        private enum Mode
        {
            NOP, READ, WRITE
        }
        /// <summary>
        /// GetNextToken only produces NAME, DOT and SQUARE_ARG. The keyword types are assigned
        /// afterwards in TryParse by comparing lower-cased text, and the same enum is reused as the
        /// special parse model passed into bracket contents.
        /// </summary>
        private enum TOKEN_TYPE
        {
            UNDEFINED, NAME, SQUARE_ARG, DOT, IC_KEYWORD, PIN_KEYWORD, REAGENT_KEYWORD, SLOT_KEYWORD, DEVICE_KEYWORD, NAME_KEYWORD, NAME_PORT, NAME_CHANNEL
        }
        private class Token
        {
            public string text;
            public TOKEN_TYPE type = TOKEN_TYPE.UNDEFINED;
            /// <summary>
            /// Links each token to the one before it, so a SQUARE_ARG can tell which keyword or
            /// name it modifies. It is null for the first token.
            /// </summary>
            public Token previousToken = null;
            public Token(string _text, TOKEN_TYPE _type) { text = _text; type = _type; }
        }
        /// <summary>
        /// Collects what TryParse learns about one identifier: its destination, optional slot,
        /// reagent, batch mode and device variable. resultVariable holds a literal when
        /// isNumericValue or isStringValue is set, and otherwise the name that holds the read
        /// value.
        /// </summary>
        public class Identifier
        {
            public string resultVariable = "";
            public Destination destination = new Destination();
            public bool isNumericValue = false;
            public decimal numericValueResult = 0.0M;
            public bool isIntValue = false;
            public bool isStringValue = false;
            /// <summary>
            /// Empty means no slot. Otherwise it holds number text, a slot word's number or a
            /// variable name; the generators treat it as constant only when int.TryParse succeeds.
            /// </summary>
            public string slot = "";
            public string reagent = "";
            public string batchMode = "";
            /// <summary>
            /// The device property to access, such as Setting or Quantity. When left empty, the
            /// generator fills in a default that depends on the kind of access.
            /// </summary>
            public string variable = "";
        }
        /// <summary>
        /// Describes the target. isSet marks that the leading name was resolved, and the modifier
        /// checks in TryParse read these flags to reject modifiers placed where they do not belong.
        /// </summary>
        public class Destination
        {
            public bool isSet = false;
            public bool isConst = false, isVar = false;
            public bool isChannel = false, isPort = false;
            public bool isIC = false, isAlias = false, isArray = false;
            public bool isBatch = false, isName = false;
            public string varName = "";
            /// <summary>
            /// Device register text: db for the IC itself, dN for a constant pin, or
            /// Translator.VariableIndirectDeviceNameFormat applied to a variable's register for a
            /// computed pin.
            /// </summary>
            public string pin = "";
            /// <summary>
            /// Device type hash and name hash. A string argument is stored as HASH("...") text; any
            /// other argument is stored as its resolved variable or number.
            /// </summary>
            public string hash = "", hashName = "";
            public string channel = "";
            public string channelPort = "";
        }

        
        /// <summary>
        /// Parses the identifier in READ mode and returns the commands that load its value, with
        /// _readValue receiving the register or literal that holds the result. For a plain integer
        /// such as 42, no commands are emitted, _isNumericValue is true and _numericValueResult is
        /// 42. On failure it returns a new empty list and _readValue stays empty.
        /// </summary>
        public static List<string> GenerateIdentifierAccess_READ(string _identifierText, out string _readValue, out bool _isNumericValue, out decimal _numericValueResult )
        {
            // Return commands
            _readValue = "";
            // Not used in READ mode, but TryParse takes it as an argument.
            string writingValue = "";
            // Clearing the shared list drops the previous call's output, so the list returned by
            // the previous call is emptied too.
            CommandsResult.Clear();
            Identifier result = new Identifier();
            _isNumericValue = false;
            _numericValueResult = 0.0M;

            // TryParse may have replaced result through ref with an alias's identifier, so the
            // values below are read after the call.
            if (!TryParse(_identifierText, ref result, Mode.READ, writingValue))
            {
                return new List<string>();
            }

            // Copy the operations
            _readValue = result.resultVariable;
            _isNumericValue = result.isNumericValue;
            _numericValueResult = result.numericValueResult;

            return CommandsResult;
        }

        /// <summary>
        /// Parses the identifier in WRITE mode and returns the store that places _writingValue, as
        /// text, at the target. Array targets get an address command in front of the store. Any
        /// parse or validation failure returns a new empty list.
        /// </summary>
        public static List<string> GenerateIdentifierAccess_WRITE(string _identifierText, string _writingValue = "")
        {
            // Return commands
            CommandsResult.Clear();
            Identifier result = new Identifier();

            if (!TryParse(_identifierText, ref result, Mode.WRITE, _writingValue))
            {
                return new List<string>();
            }

            return CommandsResult;
        }

        /** Aliases **/
        public static void RegisterIdentifierAlias(string _identifierText, string _aliasOf)
        {
            // Registers _identifierText as standing for the identifier text _aliasOf, which
            // TryParse expands whenever the name is used. A repeated name keeps its first
            // definition and only logs a warning.
            if (declaredAliases.ContainsKey(_identifierText))
            {
                ErrorMessages.LogWarningFormat("Addresser : Identifier alias '{0}' is declared more than 1 time and will be ignored !", _identifierText);
            }
            else
            {
                declaredAliases.Add(_identifierText, _aliasOf);

                // Search if a pin is used
                Match results = Regex.Match(_aliasOf, "([Pp]in\\[?(?'id'\\d)\\]?|d(?'id'\\d))");
                if (results.Success)
                {
                    // Groups[2] is the named id group, because .NET numbers named groups after the
                    // unnamed outer group. Both alternatives share that name, so it holds the
                    // digit whichever form matched; e.g. IC.Pin[3] gives d3.
                    string pinId = "d" + results.Groups[2].Value;

                    // Only the first alias registered for a given pin is remembered here.
                    if (usedPinAliases.ContainsKey(pinId)) return;

                    // remove technical prefixes
                    string prefixCode = string.Format(Translator.UserVariableNameFormat, "");
                    if (_identifierText.StartsWith(prefixCode))
                    {
                        _identifierText = _identifierText.Substring(prefixCode.Length);
                    }

                    // Example: an alias of IC.Pin[2] stores d2 mapped to the alias name without
                    // its prefix.
                    usedPinAliases.Add(pinId, _identifierText);
                }

            }
        }

        /// <summary>
        /// Checks the exact key as given, so it only matches if the caller passes the same prefixed
        /// or bare form used at registration.
        /// </summary>
        public static bool isRegisteredAlias(string _identifierText)
        {
            return declaredAliases.ContainsKey(_identifierText);
        }

        /// <summary>
        /// Rebuilds the alias table with the built-ins only and drops user aliases and
        /// usedPinAliases. Without these entries, a leading dN or pinN name finds no alias and
        /// TryParse rejects it unless it is a declared name.
        /// </summary>
        public static void ResetAliases()
        {
            declaredAliases.Clear();
            // Because db is an alias of IC, a leading db is expanded through the alias path before
            // the IC keyword branch is reached.
            declaredAliases.Add("db", "IC");
            for (int i = 0; i < 6; ++i)
            {
                // pinN and dN both map to the same IC.Pin[N] target. The built-ins cover pins 0 to
                // 5, matching the range check on .Pin[].
                declaredAliases.Add("pin" + i, "IC.Pin[" + i + "]");
                declaredAliases.Add("d" + i, "IC.Pin[" + i + "]");
            }
            usedPinAliases.Clear();
        }

        /** Parsing Identifier **/
        // Return the final variable name for the result
        private static bool TryParse(string _input, ref Identifier identifier, Mode _mode = Mode.READ, string _writingValue = "", TOKEN_TYPE _specialParseModel = TOKEN_TYPE.UNDEFINED, int recursivityLevel = 0)
        {
            // Tokenizes _input, resolves the leading name, applies each following modifier to
            // identifier and then dispatches on _mode. It recurses for alias targets and for every
            // bracket's contents, and the limit of 20 levels stops aliases that refer to each
            // other in a cycle with a warning. Every failure logs a warning and returns false,
            // possibly leaving identifier partly filled.
            const int maxLevel = 20;
            if (recursivityLevel > maxLevel)
            {
                ErrorMessages.LogWarningFormat("Addresser : '{0}' may be refering directly or indirectly to another alias and couldn't be resolved recursively.", _input);
                return false;
            }

            // Every parse reserves a fresh automatic variable for its result, even when the result
            // later turns out to be a literal or an existing variable.
            identifier.resultVariable = Translator.GetNewAutoVarDeclared();

            // variables for parsing identifier
            List<Token> tokens = new List<Token>();
            Token newToken, previousToken = null;
            int index = 0;
            // Example: IC.Pin[0].Setting yields NAME IC, DOT, NAME Pin, SQUARE_ARG [0], DOT, NAME
            // Setting. The loop then retypes IC and Pin as keywords.
            while (GetNextToken(ref _input, ref index, out newToken))
            {
                tokens.Add(newToken);

                // Special keyword identification
                string s = newToken.text.ToLower();
                // Keyword matching ignores case, and ic, this and db all mark the IC itself.
                if (s == "ic" || s == "this" || s == "db") newToken.type = TOKEN_TYPE.IC_KEYWORD;
                if (s == "pin") newToken.type = TOKEN_TYPE.PIN_KEYWORD;
                if (s == "reagent") newToken.type = TOKEN_TYPE.REAGENT_KEYWORD;
                if (s == "slot") newToken.type = TOKEN_TYPE.SLOT_KEYWORD;
                if (s == "device") newToken.type = TOKEN_TYPE.DEVICE_KEYWORD;
                if (s == "name") newToken.type = TOKEN_TYPE.NAME_KEYWORD;
                if (s == "port") newToken.type = TOKEN_TYPE.NAME_PORT;
                if (s == "channel") newToken.type = TOKEN_TYPE.NAME_CHANNEL;

                // Linking follows token order, so a SQUARE_ARG's previousToken is whatever came
                // just before it.
                newToken.previousToken = previousToken;
                previousToken = newToken;
            }

            // Tokenizing stops at the first unclosed [, so input that is empty or opens with such
            // a bracket ends up here.
            if (tokens.Count == 0)
            {
                ErrorMessages.LogWarning("Addresser : Empty identifier detected. Check if all the brackets have value or variable in it: '[value]'.");
                return false;
            }
            else if (tokens[0].type == TOKEN_TYPE.DOT || tokens[0].type == TOKEN_TYPE.SQUARE_ARG)
            {
                // A leading dot or bracket has no name to attach to.
                ErrorMessages.LogWarningFormat("Addresser : An identifier must start with a name in '{0}'.", _input);
                return false;
            }

            // If the identifier has 1 variable only (no .value on the variable to extract value from e.g Pin1, device has to be defined in the definition)
            // works only if the it start with an IC keyword or a Number
            if (tokens.Count == 1 && _mode == Mode.READ)
            {
                Token tokenName1 = tokens[0];
                int value;

                // A whole-number token is its own result and emits no commands. Decimal or
                // negative-looking text that fails int.TryParse falls through to the name lookup.
                if (int.TryParse(tokenName1.text, out value))
                {
                    identifier.isIntValue = true;
                    identifier.isNumericValue = true;
                    identifier.numericValueResult = value;
                    identifier.resultVariable = tokenName1.text;
                    return true;
                }

                // Inside .Reagent[...], a listed metal name becomes a string with its first letter
                // upper-cased, e.g. iron becomes Iron. The caller then wraps it in HASH("...").
                if (_specialParseModel == TOKEN_TYPE.REAGENT_KEYWORD)
                {
                    List<string> reagentHashs = new List<string>
                    { "silicon", "iron", "gold", "copper", "silver", "lead", "steel", "electrum", "invar",
                        "constantan", "solder", "astroloy", "hastelloy", "inconel", "waspaloy", "stellite", "nickel" };
                    if (reagentHashs.Contains(tokenName1.text.ToLower()))
                    {
                        identifier.isStringValue = true;
                        identifier.resultVariable = string.Format("{0}", tokenName1.text[0].ToString().ToUpper() + tokenName1.text.ToLower().Substring(1));
                        return true;
                    }
                }

                // Inside .Slot[...], or in a bracket right after a name, the words import, export
                // and content stand for slots 0, 1 and 2 and behave as integer literals.
                if (_specialParseModel == TOKEN_TYPE.SLOT_KEYWORD || _specialParseModel == TOKEN_TYPE.NAME)
                {
                    Dictionary<string, string> slotTypes = new Dictionary<string, string>
                    { { "import", "0" }, { "export", "1" }, { "content", "2" } };
                    string result;
                    if (slotTypes.TryGetValue(tokenName1.text.ToLower(), out result))
                    {
                        identifier.isIntValue = true;
                        identifier.isNumericValue = true;
                        identifier.numericValueResult = int.Parse(result);
                        identifier.resultVariable = result;
                        return true;
                    }
                }
            }

            // General process
            // For each tokens
            for (int i = 0; i < tokens.Count; ++i)
            {
                Token tokenName = tokens[i];

                // Until the destination is known, the token has to name it. After that, every
                // token is a modifier, a batch mode or the device variable.
                if (!identifier.destination.isSet)
                {
                    // The first name token should be an alias or variable/consts
                    if (tokenName.type == TOKEN_TYPE.NAME || i == 0)
                    {
                        // Verify if aliases are registered
                        string varText = tokenName.text.ToLower().Trim();
                        // Lookups try both the prefixed form and the bare lower-cased form.
                        // Built-in aliases from ResetAliases are stored bare, while user
                        // declarations may carry the prefix.
                        string varTextWithPrefix = string.Format(Translator.UserVariableNameFormat, varText);

                        string aliasResult;
                        // An alias is parsed recursively in NOP mode, so only its Identifier is
                        // built. That object then replaces identifier, and the remaining tokens
                        // keep modifying it.
                        if (declaredAliases.TryGetValue(varTextWithPrefix, out aliasResult))
                        {
                            Identifier innerIdentifier = new Identifier();
                            if (!TryParse(aliasResult, ref innerIdentifier, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1))
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Impossible to process the alias '{0}'. Check its declaration !", tokenName.text);
                                return false;
                            }
                            // Because identifier is a ref parameter, the caller also sees this
                            // swap, including the result variable reserved by the nested parse.
                            identifier = innerIdentifier;
                        }
                        else if (declaredAliases.TryGetValue(varText, out aliasResult))
                        {
                            // Example: d0.Setting finds the built-in d0 here, expands to
                            // IC.Pin[0], and then .Setting sets the variable on that expanded
                            // identifier.
                            Identifier innerIdentifier = new Identifier();
                            if (!TryParse(aliasResult, ref innerIdentifier, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1))
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Impossible to process the alias '{0}'. Check its declaration !", tokenName.text);
                                return false;
                            }
                            identifier = innerIdentifier;
                        }
                        else if (tokenName.type == TOKEN_TYPE.IC_KEYWORD) // ic keyword
                        {
                            // The IC addresses itself through db and is flagged as an alias, so
                            // the Pin, Slot and Reagent checks accept it as a base.
                            identifier.destination.isIC = true;
                            identifier.destination.isAlias = true;
                            identifier.destination.isSet = true;
                            identifier.destination.pin = "db";
                        }
                        else
                        {
                            // Then we verify constants, variables and arrays
                            if (Translator.ConstantsIdentifiers.ContainsKey(varText))
                            {
                                // The checks below are not exclusive: a name found in several
                                // tables ends with the flags of all of them and the varName of the
                                // last match.
                                identifier.destination.isSet = true;
                                identifier.destination.isConst = true;
                                identifier.destination.varName = Translator.ConstantsIdentifiers[varText];
                            }
                            // A prefixed constant normally maps to its stored text, which
                            // GenerateReadFunction later tries to parse as a decimal.
                            if (Translator.ConstantsIdentifiers.ContainsKey(varTextWithPrefix))
                            {
                                identifier.destination.isSet = true;
                                identifier.destination.isConst = true;
                                
                                if (Translator.ProtectedConstantsIdentifiers.ContainsKey(varTextWithPrefix))
                                { // Constants starting with uVar_ have been protected in lexer because the variable could be edited, so copy Lexer data directly
                                    identifier.destination.varName = varTextWithPrefix;
                                }
                                else
                                {
                                    identifier.destination.varName = Translator.ConstantsIdentifiers[varTextWithPrefix];
                                }
                            }
                            // A declared variable keeps its prefixed name as the register to read
                            // or write.
                            if (Translator.VariablesIdentifiers.Contains(varTextWithPrefix))
                            {
                                identifier.destination.isSet = true;
                                identifier.destination.isVar = true;
                                identifier.destination.varName = varTextWithPrefix;
                            }
                            // Arrays get slot 0 by default, so a bare array name addresses its
                            // first element. A following bracket replaces that index.
                            if (Translator.ArrayIdentifiers.ContainsKey(varTextWithPrefix))
                            {
                                identifier.destination.isSet = true;
                                identifier.destination.isArray = true;
                                identifier.destination.varName = varTextWithPrefix;
                                identifier.slot = "0"; // Default slot : pin0
                            }
                            if (Translator.ArrayIdentifiers.ContainsKey(varText))
                            {
                                identifier.destination.isSet = true;
                                identifier.destination.isArray = true;
                                identifier.destination.varName = varText;
                                identifier.slot = "0"; // Default slot : pin0
                            }
                            // A lone unknown name inside .Device[], .Name[] or .Reagent[] is taken
                            // as literal text to be hashed instead of being an error.
                            if (tokens.Count == 1 && !identifier.destination.isSet && 
                                (_specialParseModel == TOKEN_TYPE.DEVICE_KEYWORD ||
                                _specialParseModel == TOKEN_TYPE.NAME_KEYWORD ||
                                _specialParseModel == TOKEN_TYPE.REAGENT_KEYWORD))
                            {
                                // Convert to Hash
                                identifier.isStringValue = true;
                                identifier.resultVariable = tokenName.text.Trim(); // Remove spaces and other whitespace characters
                                if (identifier.resultVariable == "")
                                {
                                    ErrorMessages.LogWarning("Addresser : Empty identifier detected. Check if all the brackets have value or variable in it: '[value]'.");
                                    return false;
                                }
                                // One separator character is dropped from each end, so a name
                                // wrapped in Tokenizer.allStringSeparators characters keeps only
                                // its inner text.
                                if (Tokenizer.allStringSeparators.Contains(identifier.resultVariable[0]))
                                    identifier.resultVariable = identifier.resultVariable.Substring(1);
                                int l = identifier.resultVariable.Length;
                                if (Tokenizer.allStringSeparators.Contains(identifier.resultVariable[l - 1]))
                                    identifier.resultVariable = identifier.resultVariable.Substring(0, l - 1);
                                return true;
                            }

                            if (!identifier.destination.isSet)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Incorrect variable name '{0}'. It must start by a variable, or IC.", tokenName.text);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Reached when the destination is still unknown and the current token is
                        // neither a name nor the first token.
                        ErrorMessages.LogWarningFormat("Addresser : Incorrect format of identifier '{0}'. It must start by a variable, or IC.", _input);
                        return false;
                    }
                }
                else
                {
                    // Dots only separate parts; the token after a dot is handled on the next
                    // iteration.
                    if ( tokenName.type == TOKEN_TYPE.DOT)
                    {
                        // next token should not be empty, it's managed by the token analysis
                        continue;
                    }

                    // Plain constants and variables have no sub-parts, so any modifier or name
                    // after them is rejected.
                    if (identifier.destination.isConst || identifier.destination.isVar)
                    {
                        string typeText = "Constant"; // Don't need to tell variable detection since it's not part of the input
                        if (identifier.destination.isVar) typeText = "Variable";

                        ErrorMessages.LogWarningFormat("Addresser : Identifier of type {1} cannot be followed by any variable in '{0}'.", _input, typeText);
                        return false;
                    }
                    else if (tokenName.type == TOKEN_TYPE.SQUARE_ARG)
                    {
                        // [] argument
                        Identifier varIdentifier = new Identifier();
                        // The bracket's contents are parsed as their own identifier in READ mode,
                        // with the preceding keyword as the special model. Any loads it needs,
                        // such as for Slot[Arr[2]], go into CommandsResult before this
                        // identifier's own command. A bracket straight after the first token, as
                        // in Arr[i] or d0[2], sets the slot or index.
                        if (!ParseArgNodeIntoVariable(tokenName.text, tokenName.previousToken.type, ref varIdentifier, recursivityLevel + 1))
                        {
                            return false;
                        }

                        // Pin[] is only allowed right after the IC and before any Device, Name,
                        // Port or Channel modifier.
                        if (tokenName.previousToken.type == TOKEN_TYPE.PIN_KEYWORD)
                        {
                            if ((!identifier.destination.isIC || identifier.destination.isName || identifier.destination.isBatch || identifier.destination.isChannel) || identifier.destination.isPort)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier .Pin[] must be set after IC in '{0}'.", _input);
                                return false;
                            }

                            identifier.destination.isAlias = true;
                            identifier.destination.isSet = true;
                            if (varIdentifier.isNumericValue)
                            {
                                // Constant pins must be 0 to 5 and map directly to the register
                                // name, e.g. Pin[3] gives d3.
                                if (varIdentifier.numericValueResult < 0 || varIdentifier.numericValueResult > 5)
                                {
                                    ErrorMessages.LogWarningFormat("Addresser : '.Pin[]' identifier must have a valid pin number between 0 and 5 in '{0}'.", tokenName.text);
                                    return false;
                                }
                                identifier.destination.pin = string.Format("d{0}", varIdentifier.resultVariable);
                            }
                            else
                            {
                                // A non-literal pin becomes an indirect device name built from the
                                // register that holds the pin number.
                                identifier.destination.pin = string.Format(Translator.VariableIndirectDeviceNameFormat, varIdentifier.resultVariable);
                            }
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.DEVICE_KEYWORD)
                        {
                            // Device[] turns the target into a batch over the devices with that
                            // type hash, and it must come before Name, Port and Channel.
                            if (identifier.destination.isBatch || identifier.destination.isName || identifier.destination.isChannel || identifier.destination.isPort)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Device[]' must be set after '.IC' in '{0}'.", _input);
                                return false;
                            }

                            identifier.destination.isBatch = true;
                            identifier.destination.isSet = true;
                            if (varIdentifier.isStringValue)
                            {
                                identifier.destination.hash = string.Format("HASH(\"{0}\")", varIdentifier.resultVariable);
                            }
                            else
                            {
                                identifier.destination.hash = varIdentifier.resultVariable;
                            }
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.NAME_KEYWORD)
                        {
                            // Name[] narrows a batch to one name hash, so it needs an earlier
                            // Device[] and may appear only once.
                            if (!identifier.destination.isBatch || identifier.destination.isName || identifier.destination.isChannel || identifier.destination.isPort)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Name[]' must be set after '.Device[]' in '{0}'.", _input);
                                return false;
                            }

                            identifier.destination.isName = true;
                            if (varIdentifier.isStringValue)
                            {
                                identifier.destination.hashName = string.Format("HASH(\"{0}\")", varIdentifier.resultVariable);
                            }
                            else
                            {
                                identifier.destination.hashName = varIdentifier.resultVariable;
                            }
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.SLOT_KEYWORD)
                        {
                            // Slot[] needs an alias or batch base and cannot follow Port or
                            // Channel. Its value may be a number, a slot word or a variable.
                            if (!(identifier.destination.isBatch || identifier.destination.isAlias) || identifier.destination.isChannel || identifier.destination.isPort)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Slot[]' must be set after an Alias, Batch, .Device[], or .Pin[] identifier in '{0}'.", _input);
                                return false;
                            }
                            identifier.slot = varIdentifier.resultVariable;
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.NAME && tokenName.previousToken.previousToken == null && (identifier.destination.isIC || identifier.destination.isAlias || identifier.destination.isArray || identifier.destination.isBatch))
                        {
                            // Slot if it's a device or an array
                            identifier.slot = varIdentifier.resultVariable;
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.REAGENT_KEYWORD)
                        {
                            // Reagent[] only applies to a single pin-addressed device, not to
                            // batches, named batches or channels.
                            if (!identifier.destination.isAlias || identifier.destination.isChannel || identifier.destination.isPort || identifier.destination.isBatch || identifier.destination.isName)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Reagent[]' must be set after an Alias or .Pin[] identifier in '{0}'.", _input);
                                return false;
                            }
                            if (varIdentifier.isStringValue)
                            {
                                identifier.reagent = string.Format("HASH(\"{0}\")", varIdentifier.resultVariable);
                            }
                            else
                            {
                                identifier.reagent = varIdentifier.resultVariable;
                            }
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.NAME_PORT)
                        {
                            // Port[] needs an alias base with no reagent and no batch. Its value
                            // must be a literal from 0 to 9.
                            if (!identifier.destination.isAlias || identifier.reagent != "" || identifier.destination.isBatch || identifier.destination.isName)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Port[]' must be set after an Alias or .Pin[] identifier in '{0}'.", _input);
                                return false;
                            }
                            if (varIdentifier.isNumericValue)
                            {
                                if (varIdentifier.numericValueResult < 0 || varIdentifier.numericValueResult > 9)
                                {
                                    ErrorMessages.LogWarningFormat("Addresser : '.Port[]' identifier must have a valid port number in '{0}'.", _input);
                                    return false;
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Addresser : '.Port[]' identifier must use a constant port number (and not a variable) in '{0}'.", _input);
                                return false;
                            }

                            // Kept as text, e.g. 2 for Port[2], and later written after the pin as
                            // d0:2.
                            identifier.destination.channelPort = varIdentifier.resultVariable;
                            identifier.destination.isPort = true;
                        }
                        else if (tokenName.previousToken.type == TOKEN_TYPE.NAME_CHANNEL)
                        {
                            // Channel[] needs an earlier Port[], and its value must be a literal
                            // from 0 to 7.
                            if (!identifier.destination.isAlias || !identifier.destination.isPort || identifier.reagent != "" || identifier.destination.isBatch || identifier.destination.isName)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Modifier '.Channel[]' must be set after a .Port[] identifier in '{0}'.", _input);
                                return false;
                            }
                            if (varIdentifier.isNumericValue)
                            {
                                if (varIdentifier.numericValueResult < 0 || varIdentifier.numericValueResult > 7)
                                {
                                    ErrorMessages.LogWarningFormat("Addresser : '.Channel[]' identifier must have a valid channel number between 0 and 7 in '{0}'.", _input);
                                    return false;
                                }
                            }
                            else
                            {
                                ErrorMessages.LogWarningFormat("Addresser : '.Channel[]' identifier must use a constant channel number (and not a variable) in '{0}'.", _input);
                                return false;
                            }

                            identifier.destination.channel = varIdentifier.resultVariable;
                            identifier.destination.isChannel = true;
                        }
                        else
                        {
                            ErrorMessages.LogWarningFormat("Addresser : Identifier between [ ] must be set after a device or array identifier, .Slot, .Reagent, .Pin, .Device or .Name modifiers in '{0}'.", _input);
                            return false;
                        }
                    }
                    else if (tokenName.type == TOKEN_TYPE.IC_KEYWORD ||
                        tokenName.type == TOKEN_TYPE.PIN_KEYWORD ||
                        tokenName.type == TOKEN_TYPE.DEVICE_KEYWORD ||
                        tokenName.type == TOKEN_TYPE.NAME_KEYWORD ||
                        tokenName.type == TOKEN_TYPE.SLOT_KEYWORD ||
                        tokenName.type == TOKEN_TYPE.REAGENT_KEYWORD || // Validated
                        tokenName.type == TOKEN_TYPE.NAME_PORT || 
                        tokenName.type == TOKEN_TYPE.NAME_CHANNEL )
                    {
                        // For IC and Pin, do nothing otherwise will be considered as variable 
                    }
                    else
                    {
                        // The remaining names are the device variable, a short pin alias or a
                        // batch mode. A channel target accepts none of them.
                        if (identifier.destination.isChannel)
                        {
                            string typeText = "Channel"; // Don't need to tell variable detection since it's not part of the input

                            ErrorMessages.LogWarningFormat("Addresser : Identifier of type {1} cannot be followed by any variable in '{0}'.", _input, typeText);
                            return false;
                        }
                        else if (tokenName.text.ToLower().StartsWith("pin") && tokenName.text.Length == 4)
                        {
                            // A four-letter name starting with pin, such as .Pin2, is looked up as
                            // a built-in alias and replaces the identifier with the expansion of
                            // that alias.
                            string aliasResult;
                            if (declaredAliases.TryGetValue(tokenName.text.ToLower(), out aliasResult))
                            {
                                Identifier innerIdentifier = new Identifier();
                                if (!TryParse(aliasResult, ref innerIdentifier, Mode.NOP, "", TOKEN_TYPE.UNDEFINED, recursivityLevel + 1))
                                {
                                    ErrorMessages.LogWarningFormat("Addresser : Impossible to process the built-in alias '{0}'. Check its declaration !", tokenName.text);
                                }
                                identifier = innerIdentifier;
                            }
                            else
                            {
                                // A four-letter pin name with no registered alias is rejected.
                                ErrorMessages.LogWarningFormat("Addresser : '.pin_' identifier must have a pin number (ex: .Pin0). Impossible to parse '{0}'.", tokenName.text);
                                return false;
                            }
                        }
                        else if (batchModes.ContainsKey(tokenName.text.ToLower().Trim()))
                        {
                            // The mode word is kept as written and converted to its number during
                            // generation.
                            identifier.batchMode = tokenName.text;
                        }
                        else if (String.IsNullOrEmpty(identifier.variable))
                        {
                            // The first remaining name becomes the device variable. A second one
                            // is an error; e.g. d0.On.Mode is rejected at Mode.
                            identifier.variable = tokenName.text;
                        }
                        else
                        {
                            ErrorMessages.LogWarningFormat("Addresser : Identifier '{0}' is already set with variable '{1}' and it cannot override '{2}'.", _input, tokenName.text, identifier.variable);
                            return false;
                        }
                    }
                }
            }

            // Both generators rely on a resolved destination, so an unresolved one stops here.
            if (!identifier.destination.isSet)
            {
                ErrorMessages.LogWarningFormat("Addresser : Incorrect format of identifier '{0}'. It must start by a variable, or IC.", _input);
                return false;
            }

            bool isSuccessful = false;
            if (_mode == Mode.READ)
            {
                // READ loads into the automatic variable reserved by this parse, or into the one
                // inherited from an alias expansion.
                isSuccessful = GenerateReadFunction(ref identifier, identifier.resultVariable, _input);
            }
            if (_mode == Mode.WRITE)
            {
                isSuccessful = GenerateWriteFunction(ref identifier, _writingValue, _input);
            }
            // NOP only validates and returns the Identifier to the alias expansion that asked for
            // it.
            if (_mode == Mode.NOP)
            {
                isSuccessful = true;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Strips the outer brackets, e.g. [Arr[1]] becomes Arr[1], and parses the rest as a READ
        /// identifier whose result becomes the modifier's argument.
        /// </summary>
        private static bool ParseArgNodeIntoVariable(string _input, TOKEN_TYPE _specialParseModel, ref Identifier resultIdentifier, int recursivityLevel)
        {
            // Remove the [] to extract the string inside
            _input = _input.Substring(1, _input.Length - 2);

            return TryParse(_input, ref resultIdentifier, Mode.READ,"", _specialParseModel, recursivityLevel);
        }

        /// <summary>
        /// Returns the token that starts at _startIndex and moves the index past it. It returns
        /// false at the end of input or on an unclosed bracket. A name runs until the next dot or
        /// [, so spaces and other characters stay in its text.
        /// </summary>
        private static bool GetNextToken(ref string _phrase, ref int _startIndex, out Token _token)
        {
            if (_startIndex >= _phrase.Length)
            {
                _token = null;
                return false; // no more token to return
            }

            // dot (.) is a special symbol generating its own token
            if (_phrase[_startIndex] == '.')
            {
                _token = new Token(".", TOKEN_TYPE.DOT);
                _startIndex += 1;
                return true;
            }

            // Array index is a special symbol generating a token even if the [] braces are empty, embedded [] braces are matched by level
            if (_phrase[_startIndex] == '[')
            {
                // Nested brackets are counted, so [a[1]] is one token: the level goes 1, 2, 1, 0,
                // and the token ends at the last ].
                int level = 1;
                int scanIndex = _startIndex + 1;
                while (scanIndex < _phrase.Length)
                {
                    if (_phrase[scanIndex] == '[') level += 1;
                    else if (_phrase[scanIndex] == ']')
                    {
                        level -= 1;
                        if (level == 0)
                        {
                            // Found the closing ']'
                            _token = new Token(_phrase.Substring(_startIndex, scanIndex - _startIndex + 1), TOKEN_TYPE.SQUARE_ARG);
                            _startIndex = scanIndex + 1;
                            return true;
                        }
                    }
                    else
                    {
                        // ignore..
                    }

                    ++scanIndex;
                }

                // An unclosed [ ends tokenizing, so TryParse only sees the tokens read before it.
                ErrorMessages.LogWarningFormat("Addresser : Incorrect number of brackets [ ] in identifier '{0}' !", _phrase);
                _token = null;
                return false; // no more token to return
            }

            // Else normal characters, scan input until met a special char, we dont manage spaces
            for (int i = _startIndex + 1; i < _phrase.Length; ++i)
            {
                // Scanning starts one past _startIndex because the character there is known not to
                // be a dot or [.
                if (_phrase[i] == '.' || _phrase[i] == '[')
                {
                    // The stop character stays unread, so the next call returns it as its own DOT
                    // or SQUARE_ARG token.
                    _token = new Token(_phrase.Substring(_startIndex, i - _startIndex), TOKEN_TYPE.NAME);
                    _startIndex = i;
                    return true;
                }
            }

            // Return the last normal string if no special char found 
            _token = new Token(_phrase.Substring(_startIndex, _phrase.Length - _startIndex), TOKEN_TYPE.NAME);
            _startIndex = _phrase.Length;
            return true;
        }

        /// <summary>
        /// Emits load commands into CommandsResult and sets resultVariable to where the value ends
        /// up. Branch order decides the form: constants and variables need no command, then come
        /// channels, indexed arrays, single devices and batches. Each of the last three fills a
        /// default device variable when none was given.
        /// </summary>
        private static bool GenerateReadFunction(ref Identifier _identifier, string _resultVariable, string _inputIdentifierText)
        {
            if (_identifier.destination.isConst)
            {
                _identifier.resultVariable = _identifier.destination.varName;

                // A constant whose text parses as a decimal is flagged numeric for the caller; any
                // other constant text is passed through unchanged.
                _identifier.isNumericValue = decimal.TryParse(_identifier.resultVariable, Translator.NUMBER_STYLE, Translator.NUMBER_CULTURE , out _identifier.numericValueResult);

                return true;
            }

            if (_identifier.destination.isVar)
            {
                _identifier.resultVariable = _identifier.destination.varName;
                return true; // no write operation needed
            }
            else if (_identifier.destination.isPort)
            {
                if (!_identifier.destination.isChannel)
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel must be defined by a '.Port[]' and a '.Channel[]' in '{0}'.", _inputIdentifierText);
                    return false;
                }
                if (_identifier.variable != "")
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel cannot specify a '.variable' in '{0}'.", _inputIdentifierText);
                    return false;
                }
                // Channel access needs literal pin text: any two-character pin starting with d
                // passes, while indirect pins built from variables fail.
                if (_identifier.destination.pin.Length != 2 || _identifier.destination.pin[0] != 'd')
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel must specify a constant '.Pin[]' modifier without a variable in '{0}'.", _inputIdentifierText);
                    return false;
                }

                // Example: pin d1, port 0 and channel 3 give L result d1:0 Channel3.
                CommandsResult.Add(string.Format("L {0} {1}:{2} Channel{3}", _resultVariable, _identifier.destination.pin, _identifier.destination.channelPort, _identifier.destination.channel));
                return true;
            }

            // A slot counts as constant only when it parses as an int. A variable slot skips the
            // range checks below.
            bool hasSlot = false, isSlotConstant = false;
            int constantSlot = -1;
            if (!string.IsNullOrEmpty(_identifier.slot))
            {
                hasSlot = true;

                // If it's a numeral value -> integer
                int parseSlot;
                if (int.TryParse(_identifier.slot, out parseSlot))
                {
                    constantSlot = parseSlot;
                    isSlotConstant = true;
                }
            }

            if (_identifier.destination.isArray && hasSlot)
            {
                // Each indexed array access reserves a fresh address variable, which is used only
                // when the legacy stack is off.
                string addressVariable = Translator.GetNewAutoVarDeclared();

                // Process constant index with constant
                if (isSlotConstant)
                {
                    int size;
                    // Bounds are checked only when the array's size is known; e.g. size 4 allows
                    // indexes 0 to 3.
                    if (Translator.ArrayIdentifiers.TryGetValue(_identifier.destination.varName, out size))
                    {
                        if (constantSlot < 0)
                        {
                            ErrorMessages.LogWarningFormat("Addresser : Invalid negative array index {1} in '{0}'.", _inputIdentifierText, constantSlot);
                            return false;
                        }
                        if (constantSlot >= size)
                        {
                            ErrorMessages.LogWarningFormat("Addresser : Invalid array index {1} for an array of size {2} (maximum index is {3}) in '{0}'.", _inputIdentifierText, constantSlot, size, size - 1);
                            return false;
                        }
                    }

                    // With useLegacyStack the address goes into sp and is read with POP, using the
                    // offset one past the index, e.g. index 2 moves sp to offset3. Otherwise the
                    // address goes into the reserved variable and is read with GET on db.
                    if (Translator.useLegacyStack)
                    {
                        // Jump stackpointer on top of the variable to acquire the pointer and read the value the pointer is looking at
                        CommandsResult.Add(string.Format("MOVE sp {0}_offset{1}", _identifier.destination.varName, (constantSlot + 1).ToString())); // Move to the variable
                    }
                    else
                    {
                        // Example: index 2 of an array emits MOVE_GET with the address variable
                        // and the array's _offset2 label.
                        CommandsResult.Add(string.Format("MOVE_GET {2} {0}_offset{1}", _identifier.destination.varName, constantSlot.ToString(), addressVariable));
                    }
                }
                else
                { // Process constant index with variable
                    if (Translator.useLegacyStack)
                    {
                        CommandsResult.Add(string.Format("ADD sp {0}_offset1 {1}", _identifier.destination.varName, _identifier.slot)); // Move to the variable
                    }
                    else
                    {
                        // A variable index is added to the array's _offset0 base, so the address
                        // is computed at run time.
                        CommandsResult.Add(string.Format("ADD {2} {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot, addressVariable));
                    }
                }

                if (Translator.useLegacyStack)
                {
                    CommandsResult.Add(string.Format("POP {0}", _resultVariable)); // Read value with the pointer
                }
                else
                {
                    // Loads the element from db at the computed address into the result variable.
                    CommandsResult.Add(string.Format("GET {0} db {1}", _resultVariable, addressVariable));
                }
                return true;
            }
            else if (_identifier.destination.isAlias && !_identifier.destination.isBatch && !_identifier.destination.isName)// Not Batch
            {
                if (_identifier.reagent != "")
                {
                    if (hasSlot)
                    {
                        ErrorMessages.LogWarningFormat("Addresser : Impossible to read a Reagent in a Slot in '{0}'.", _inputIdentifierText);
                        return false;
                    }
                    // Reagent reads default to the Contents mode, and the mode word is matched in
                    // lower case, e.g. Required gives 1.
                    if (_identifier.variable == "") _identifier.variable = "Contents";
                    Dictionary<string, int> reagentModes = new Dictionary<string, int>
                    {
                        { "content", 0 }, { "contents", 0 }, { "required", 1 }, { "recipe", 2 }
                    };
                    int reagentMode = 0;
                    if (!reagentModes.TryGetValue(_identifier.variable.ToLower(), out reagentMode))
                    {
                        ErrorMessages.LogWarningFormat("Addresser : Unknown ReagentMode '{1}' in '{0}'.", _inputIdentifierText, _identifier.variable);
                        return false;
                    }
                    // Example: d0.Reagent[Iron].Required gives LR result d0 1 HASH("Iron").
                    CommandsResult.Add(string.Format("LR {0} {1} {2} {3}", _resultVariable, _identifier.destination.pin, reagentMode, _identifier.reagent));
                    return true;
                }
                else
                {
                    if (hasSlot)
                    {
                        // Slot reads default to the Quantity property.
                        if (_identifier.variable == "") _identifier.variable = "Quantity";

                        if (isSlotConstant)
                        {
                            if (constantSlot < 0)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                return false;
                            }
                        }

                        // Example: d0.Slot[1].Occupied gives LS result d0 1 Occupied.
                        CommandsResult.Add(string.Format("LS {0} {1} {2} {3}", _resultVariable, _identifier.destination.pin, _identifier.slot, _identifier.variable));
                        return true;
                    }
                    else
                    {
                        // A device read with no slot and no variable loads Setting, e.g. IC.Pin[2]
                        // gives L result d2 Setting.
                        if (_identifier.variable == "") _identifier.variable = "Setting";
                        CommandsResult.Add(string.Format("L {0} {1} {2}", _resultVariable, _identifier.destination.pin, _identifier.variable));
                        return true; // no more operation
                    }
                }
            }
            else // Batch modes
            {
                // Batch reads default to averaging, and the mode word is then replaced by its
                // number, e.g. Max becomes 3.
                if (string.IsNullOrEmpty(_identifier.batchMode))
                {
                    _identifier.batchMode = "Average"; // Set default batchMode so if not set and wrongly not written, it won't miss "batchMode" and produce error in the IC
                }

                int batchMode = 0;
                if (batchModes.TryGetValue(_identifier.batchMode.ToLower(), out batchMode))
                {
                    _identifier.batchMode = batchMode.ToString();
                }
                else
                {
                    ErrorMessages.LogWarningFormat("Addresser : Unknown BatchMode '{1}' in '{0}'.", _inputIdentifierText, _identifier.batchMode);
                    return false;
                }
                // Device[] without Name[] uses LB or LBS with only the type hash.
                if (_identifier.destination.isBatch && !_identifier.destination.isName)
                {
                    if (hasSlot)
                    {
                        if (_identifier.variable == "") _identifier.variable = "Quantity";

                        if (isSlotConstant)
                        {
                            if (constantSlot < 0)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                return false;
                            }
                        }

                        // Example: IC.Device[Pump].Slot[0].Maximum gives LBS result HASH("Pump") 0
                        // Quantity 3.
                        CommandsResult.Add(string.Format("LBS {0} {1} {2} {3} {4}", _resultVariable, _identifier.destination.hash, _identifier.slot, _identifier.variable, _identifier.batchMode));
                        return true;
                    }
                    else
                    {
                        if (_identifier.variable == "") _identifier.variable = "Setting";
                        CommandsResult.Add(string.Format("LB {0} {1} {2} {3}", _resultVariable, _identifier.destination.hash, _identifier.variable, _identifier.batchMode));
                        return true; // no more operation
                    }
                }
                else if(_identifier.destination.isName)
                {
                    // Name[] parsing already demands Device[], so this only triggers if the hash
                    // text ended up empty.
                    if (_identifier.destination.hash == "")
                    {
                        ErrorMessages.LogWarningFormat("Addresser : A .Device[] modifier must be set before using .Name[] in '{0}'.", _inputIdentifierText);
                        return false;
                    }

                    if (hasSlot)
                    {
                        if (_identifier.variable == "") _identifier.variable = "Quantity";

                        if (isSlotConstant)
                        {
                            if (constantSlot < 0)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                return false;
                            }
                        }

                        // LBNS takes the type hash and name hash, then slot, variable and mode, in
                        // that order.
                        CommandsResult.Add(string.Format("LBNS {0} {1} {2} {3} {4} {5}", _resultVariable, _identifier.destination.hash, _identifier.destination.hashName, _identifier.slot, _identifier.variable, _identifier.batchMode));
                        return true;
                    }
                    else
                    {
                        if (_identifier.variable == "") _identifier.variable = "Setting";
                        CommandsResult.Add(string.Format("LBN {0} {1} {2} {3} {4}", _resultVariable, _identifier.destination.hash, _identifier.destination.hashName, _identifier.variable, _identifier.batchMode));
                        return true; // no more operation
                    }
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Picks a store pattern over the args array built at the end: {0} value, {1} pin, {2}
        /// variable, {3} hash, {4} slot, {5} name hash, {6} port, {7} channel. It then formats the
        /// pattern and appends the result. Array targets append their address command first, so the
        /// store follows it.
        /// </summary>
        private static bool GenerateWriteFunction(ref Identifier _identifier, string _inputValue, string _inputIdentifierText)
        {
            string _output = "";

            // Write
            if (_identifier.destination.isConst)
            {
                ErrorMessages.LogWarningFormat("Addresser : Impossible to write a value on the constant '{0}'. Change it to a VAR declaration to be able to edit it.", _inputIdentifierText);
                return false;
            }
            else if (_identifier.destination.isVar)
            {
                // Variables are assigned with MOVE. Their name is joined into the pattern directly
                // rather than passed as an argument.
                _output = "MOVE " + _identifier.destination.varName + " {0}";
            }
            else if (_identifier.destination.isPort)
            {
                if (!_identifier.destination.isChannel)
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel must be defined by a '.Port[]' and a '.Channel[]' in '{0}'.", _inputIdentifierText);
                    return false;
                }
                if (_identifier.variable != "")
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel cannot specify a '.variable' in '{0}'.", _inputIdentifierText);
                    return false;
                }
                if (_identifier.destination.pin.Length != 2 || _identifier.destination.pin[0] != 'd')
                {
                    ErrorMessages.LogWarningFormat("Addresser : A Channel must specify a constant '.Pin[]' modifier without a variable in '{0}'.", _inputIdentifierText);
                    return false;
                }

                // Example: pin d1, port 2 and channel 5 with value x give S d1:2 Channel5 x.
                _output = "S {1}:{6} Channel{7} {0}";
            }
            else
            {
                bool hasSlot = false, isSlotConstant = false;
                int constantSlot = -1;
                if (!string.IsNullOrEmpty(_identifier.slot))
                {
                    hasSlot = true;

                    // If it's a numeral value -> integer
                    int parseSlot;
                    if (int.TryParse(_identifier.slot, out parseSlot))
                    {
                        constantSlot = parseSlot;
                        isSlotConstant = true;
                    }
                }

                if (_identifier.destination.isArray && hasSlot)
                {
                    string addressVariable = Translator.GetNewAutoVarDeclared();

                    // Process constant index
                    if (isSlotConstant)
                    {
                        int size;
                        if (Translator.ArrayIdentifiers.TryGetValue(_identifier.destination.varName, out size))
                        {
                            if (constantSlot < 0)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid negative array index {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                return false;
                            }
                            if (constantSlot >= size)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid array index {1} for an array of size {2} (maximum index is {3}) in '{0}'.", _inputIdentifierText, constantSlot, size, size - 1);
                                return false;
                            }
                        }

                        if (Translator.useLegacyStack)
                        {
                            // Jump stackpointer on top of the variable to acquire the pointer
                            CommandsResult.Add(string.Format("MOVE sp {0}_offset{1}", _identifier.destination.varName, constantSlot.ToString())); // Move to the variable
                        }
                        else
                        {
                            // Example: writing x to index 2 emits MOVE_PUT with the address
                            // variable and the array's _offset2 label here, then PUT db with that
                            // address and x below.
                            CommandsResult.Add(string.Format("MOVE_PUT {2} {0}_offset{1}", _identifier.destination.varName, constantSlot.ToString(), addressVariable));
                        }
                    }
                    else
                    { // Process complex index
                        if (Translator.useLegacyStack)
                        {
                            CommandsResult.Add(string.Format("ADD sp {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot)); // Move to the variable
                        }
                        else
                        {
                            CommandsResult.Add(string.Format("ADD {2} {0}_offset0 {1}", _identifier.destination.varName, _identifier.slot, addressVariable));
                        }
                    }

                    if (Translator.useLegacyStack)
                    {
                        // In legacy stack mode the value is pushed at the position sp was moved
                        // to.
                        _output = "PUSH {0}"; // Write the value on top of the offsetX
                    }
                    else
                    {
                        _output = string.Format("PUT db {0}", addressVariable) + " {0}";
                    }

                }
                else if (_identifier.destination.isAlias && !_identifier.destination.isBatch && !_identifier.destination.isName)
                {
                    // A single-device write needs a pin register and is refused without one.
                    if (_identifier.destination.pin == "")
                    {
                        ErrorMessages.LogWarningFormat("Addresser : Impossible to write a value without specifying a .Pin[] or Device in '{0}'.", _inputIdentifierText);
                        return false;
                    }
                    // Writes default to Setting even for slot writes, whereas slot reads default
                    // to Quantity.
                    if (_identifier.variable == "") _identifier.variable = "Setting";

                    if (_identifier.reagent != "")
                    {
                        ErrorMessages.LogWarningFormat("Addresser : Impossible to write a value to a reagent in '{0}'.", _inputIdentifierText);
                        return false;
                    }

                    if (hasSlot)
                    {
                        if (isSlotConstant)
                        {
                            if (constantSlot < 0)
                            {
                                ErrorMessages.LogWarningFormat("Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                return false;
                            }
                        }

                        // Example: d0.Slot[1].Lock with value x gives SS d0 1 Lock x.
                        _output = "SS {1} {4} {2} {0}";
                    }
                    else
                    {
                        // Example: IC.Pin[3].On with value x gives S d3 On x.
                        _output = "S {1} {2} {0}";
                    }

                }
                else // Batch modes
                {
                    // The batch mode is checked here and fails on an unknown word, but none of the
                    // batch store patterns below refers to it.
                    if (string.IsNullOrEmpty(_identifier.batchMode))
                    {
                        _identifier.batchMode = "Average"; // Set default batchMode so if not set and wrongly not written, it won't miss "batchMode" and produce error in the IC
                    }

                    int batchMode = 0;
                    if (batchModes.TryGetValue(_identifier.batchMode.ToLower(), out batchMode))
                    {
                        _identifier.batchMode = batchMode.ToString();
                    }
                    else
                    {
                        ErrorMessages.LogWarningFormat("Addresser : Unknown BatchMode '{1}' in '{0}'.", _inputIdentifierText, _identifier.batchMode);
                        return false;
                    }
                    if (_identifier.destination.isBatch && !_identifier.destination.isName)
                    {
                        if (hasSlot)
                        {
                            if (_identifier.variable == "") _identifier.variable = "Quantity";

                            if (isSlotConstant)
                            {
                                if (constantSlot < 0)
                                {
                                    ErrorMessages.LogWarningFormat("Addresser : Invalid negative slot {1} in '{0}'.", _inputIdentifierText, constantSlot);
                                    return false;
                                }
                            }

                            // Example: IC.Device[Pump].Slot[0].Lock with value x gives SBS
                            // HASH("Pump") 0 Lock x.
                            _output = "SBS {3} {4} {2} {0}";
                        }
                        else
                        {
                            if (_identifier.variable == "") _identifier.variable = "Setting";

                            // Example: IC.Device[Pump].On with value x gives SB HASH("Pump") On x.
                            _output = "SB {3} {2} {0}";
                        }
                    }
                    else if (_identifier.destination.isName)
                    {
                        if (_identifier.destination.hash == "")
                        {
                            ErrorMessages.LogWarningFormat("Addresser : A .Device[] modifier must be set before using .Name[] in '{0}'.", _inputIdentifierText);
                            return false;
                        }

                        if (hasSlot)
                        {
                            // Slot writes to named batches are refused, so only SBN without a slot
                            // is produced.
                            ErrorMessages.LogWarningFormat("Addresser : Impossible to write a value to slot in a batch name device (not implemented in Stationeers yet) in '{0}'.", _inputIdentifierText);
                            return false;
                        }
                        else
                        {
                            if (_identifier.variable == "") _identifier.variable = "Setting";
                            // SBN takes the type hash, then the name hash, the variable and the
                            // value.
                            _output = "SBN {3} {5} {2} {0}";
                        }
                    }
                }
            }

            // An empty pattern means none of the branches above chose a store.
            if (_output == "")
            {
                ErrorMessages.LogWarningFormat("Addresser : Impossible to write a wrongly formatted identifier '{0}'.", _inputIdentifierText);
                return false;
            }

            // This order fixes the placeholder numbers used by every pattern above.
            string[] args = { _inputValue,
                    _identifier.destination.pin,
                    _identifier.variable,
                    _identifier.destination.hash,
                    _identifier.slot,
                    _identifier.destination.hashName,
                    _identifier.destination.channelPort,
                    _identifier.destination.channel };

            // Example: the pattern S {1} {2} {0} with pin d3, variable On and value r5 becomes S
            // d3 On r5.
            _output = string.Format(_output, args);
            CommandsResult.Add(_output);
            return true;
        }
    }
}
