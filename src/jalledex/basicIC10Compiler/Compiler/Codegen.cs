/*
 * Runs the final cleanup passes over the instruction lines produced by earlier compiler phases,
 * then warns about suspect jumps and sub-routines. GenerateFinalCode chains four line passes in a
 * fixed order, each building a new list from the previous one, and then compares two sub-routine
 * counters kept by Translator. Every line pass splits a line on spaces with Translator.SafeSplit
 * and leaves label lines (first token ending in ':') and comment lines (starting with '#') as they
 * are. Each rewritten line is joined back with single spaces and trimmed. Alias declarations are
 * handled apart: AddAlisesDeclarations prepends lines built from Addresser.usedPinAliases, and
 * AddAlisesDeclarations_GetSize reports how many lines that adds.
 */
using System;
using System.Collections.Generic;
using jalledex.basicIC10Compiler;

namespace jalledex.basicIC10Compiler.Compiler
{
    /****************************************************************************************************
     * CODEGEN (CODE GENERATION PHASE)                                                                  *
     * Normalizes the final code: lower-cases commands, trims extra arguments, fixes the case of device *
     * variables and adds pin alias declarations. It warns about undeclared labels and sub-routine      *
     * calls without a return.                                                                          *
     ****************************************************************************************************/
    public static class Codegen
    {
        /// <summary>
        /// Gates the correction-count log in CorrectDevicesVariables; nothing in this class sets it
        /// to true.
        /// </summary>
        private static bool LOG_ENABLED = false;

        /// <summary>
        /// CorrectArguments must run before CheckLabels so that extra tokens are already dropped
        /// when jump targets are read. CheckLabels and CheckGoSubAndReturnCalls only log warnings
        /// and change no line. Alias declarations are not added here; that is a separate call to
        /// AddAlisesDeclarations.
        /// </summary>
        public static List<string> GenerateFinalCode(List<string> _inputCode)
        {
            // Standardize functions name do lower case
            _inputCode = LowerCaseFunctions(_inputCode);

            // Correct arguments and commas location
            _inputCode = CorrectArguments(_inputCode);

            // LAst checks
            _inputCode = CorrectDevicesVariables(_inputCode);
            // Returns the same list it was given.
            _inputCode = CheckLabels(_inputCode);
            // Reads only counters accumulated by Translator during translation, so it reflects the
            // whole program rather than the lines passed in.
            CheckGoSubAndReturnCalls();
            return _inputCode;
        }

        /// <summary>
        /// Must match the number of lines AddAlisesDeclarations prepends: one per alias plus the
        /// trailing yield line, so 3 aliases give 4 and no aliases give 0.
        /// </summary>
        public static int AddAlisesDeclarations_GetSize()
        {
            if (Addresser.usedPinAliases.Count == 0)
            {
                return 0;
            }
            else { return Addresser.usedPinAliases.Count + 1; }
        }
        /// <summary>
        /// With no aliases the input list itself is returned; otherwise a new list holds the alias
        /// lines, the yield line and then every input line in order.
        /// </summary>
        public static List<string> AddAlisesDeclarations(List<string> _inputCode)
        {
            if (Addresser.usedPinAliases.Count == 0)
            {
                return _inputCode;
            }
            else
            {
                List<string> _outputCode = new List<string>();

                foreach (KeyValuePair<string, string> _item in Addresser.usedPinAliases)
                {
                    // The inner Format builds the pattern string; each entry's Value is then
                    // written before its Key after the alias keyword.
                    _outputCode.Add(string.Format(string.Format("alias {{0:{0}}} {{1}}", 40), _item.Value, _item.Key));
                }

                // This extra line is what the "+ 1" in AddAlisesDeclarations_GetSize counts.
                _outputCode.Add("yield # Switch on-off and see the pin's names");


                // Now for the rest of the lines of code...
                foreach (string _line in _inputCode)
                {
                    // Input lines are copied unchanged, so each one ends up
                    // AddAlisesDeclarations_GetSize() positions further down.
                    _outputCode.Add(_line);
                }

                return _outputCode;
            }
        }

        /// <summary>
        /// Restores the canonical spelling of device variable names in the arguments of load and
        /// store commands, matching names case-insensitively. For example "l r0 d0 temperature"
        /// becomes "l r0 d0 Temperature". Lines whose command is not listed pass through with only
        /// their spacing rejoined.
        /// </summary>
        private static List<string> CorrectDevicesVariables(List<string> _inputCode)
        {
            List<string> _outputCode = new List<string>();

            // Devices commands that support variables
            List<string> _commandsThatSupportVariables = new List<string>() { "l", "lr", "ls", "lb", "lbn", "s", "sb", "sbn" };

            // Devices variables that can be present in _inputCode
            List<string> _DeviceVariables = new List<string>() { "Setting", "Lock", "Pressure",
                        "RatioPollutant", "RatioNitrousOxide", "RatioVolatiles", "Temperature", "Open",
                        "On", "Mode", "PrefabHash", "Quantity", "Output", "Activate", "Horizontal",
                        "Vertical", "SettingInput", "RecipeHash", "Reagents", "TemperatureOutput", "PressureOutput",
                        "SignalStrength", "OccupantHash", "Occupied", "Idle", "Ratio", "Contents", "Content",
                        "Required", "Recipe", "Average", "Sum", "Minimum", "Maximum", "Acceleration", "Activate",
                        "AirRelease", "AutoLand", "AutoShutOff", "Average", "Bpm", "BurnTimeRemaining", "Channel0",
                        "Channel1", "Channel2", "Channel3", "Channel4", "Channel5", "Channel6", "Channel7", "Charge",
                        "ChargeRatio", "Class", "ClearMemory", "CollectableGoods", "Color", "Combustion",
                        "CombustionInput", "CombustionInput2", "CombustionLimiter", "CombustionOutput", "CombustionOutput2",
                        "CompletionRatio", "ContactTypeId", "CurrentResearchPodType", "Damage", "DestinationCode", "DryMass",
                        "Efficiency", "ElevatorLevel", "ElevatorSpeed", "EnvironmentEfficiency", "Error", "ExportCount",
                        "ExportQuantity", "ExportSlotHash", "ExportSlotOccupant", "FilterType", "Filtration", "Flush",
                        "ForceWrite", "Fuel", "Growth", "Harvest", "Health", "Horizontal", "HorizontalRatio", "Idle",
                        "ImportCount", "ImportQuantity", "ImportSlotHash", "ImportSlotOccupant", "InterrogationProgress",
                        "LineNumber", "Lock", "ManualResearchRequiredPod", "Mass", "Mature", "MaxQuantity", "Maximum",
                        "MineablesInQueue", "MineablesInVicinity", "Minimum", "MinimumWattsToContact", "Mode",
                        "NextWeatherEventTime", "None", "OccupantHash", "Occupied", "On", "Open", "OperationalTemperatureEfficiency",
                        "Output", "Plant", "PlantEfficiency1", "PlantEfficiency2", "PlantEfficiency3", "PlantEfficiency4",
                        "PlantGrowth1", "PlantGrowth2", "PlantGrowth3", "PlantGrowth4", "PlantHash1", "PlantHash2",
                        "PlantHash3", "PlantHash4", "PlantHealth1", "PlantHealth2", "PlantHealth3", "PlantHealth4",
                        "PositionX", "PositionY", "PositionZ", "Power", "PowerActual", "PowerGeneration", "PowerPotential",
                        "PowerRequired", "PrefabHash", "Pressure", "PressureAir", "PressureEfficiency", "PressureExternal",
                        "PressureInput", "PressureInput2", "PressureInternal", "PressureOutput", "PressureOutput2",
                        "PressureSetting", "PressureWaste", "Progress", "Quantity", "Ratio", "RatioCarbonDioxide",
                        "RatioCarbonDioxideInput", "RatioCarbonDioxideInput2", "RatioCarbonDioxideOutput", "RatioCarbonDioxideOutput2",
                        "RatioLiquidCarbonDioxide", "RatioLiquidCarbonDioxideInput", "RatioLiquidCarbonDioxideInput2",
                        "RatioLiquidCarbonDioxideOutput", "RatioLiquidCarbonDioxideOutput2", "RatioLiquidNitrogen", "RatioLiquidNitrogenInput",
                        "RatioLiquidNitrogenInput2", "RatioLiquidNitrogenOutput", "RatioLiquidNitrogenOutput2", "RatioLiquidNitrousOxide",
                        "RatioLiquidNitrousOxideInput", "RatioLiquidNitrousOxideInput2", "RatioLiquidNitrousOxideOutput",
                        "RatioLiquidNitrousOxideOutput2", "RatioLiquidOxygen", "RatioLiquidOxygenInput", "RatioLiquidOxygenInput2",
                        "RatioLiquidOxygenOutput", "RatioLiquidOxygenOutput2", "RatioLiquidPollutant", "RatioLiquidPollutantInput",
                        "RatioLiquidPollutantInput2", "RatioLiquidPollutantOutput", "RatioLiquidPollutantOutput2",
                        "RatioLiquidVolatiles", "RatioLiquidVolatilesInput", "RatioLiquidVolatilesInput2", "RatioLiquidVolatilesOutput",
                        "RatioLiquidVolatilesOutput2", "RatioNitrogen", "RatioNitrogenInput", "RatioNitrogenInput2", "RatioNitrogenOutput",
                        "RatioNitrogenOutput2", "RatioNitrousOxide", "RatioNitrousOxideInput", "RatioNitrousOxideInput2",
                        "RatioNitrousOxideOutput", "RatioNitrousOxideOutput2", "RatioOxygen", "RatioOxygenInput", "RatioOxygenInput2",
                        "RatioOxygenOutput", "RatioOxygenOutput2", "RatioPollutant", "RatioPollutantInput", "RatioPollutantInput2",
                        "RatioPollutantOutput", "RatioPollutantOutput2", "RatioSteam", "RatioSteamInput", "RatioSteamInput2",
                        "RatioSteamOutput", "RatioSteamOutput2", "RatioVolatiles", "RatioVolatilesInput", "RatioVolatilesInput2",
                        "RatioVolatilesOutput", "RatioVolatilesOutput2", "RatioWater", "RatioWaterInput", "RatioWaterInput2",
                        "RatioWaterOutput", "RatioWaterOutput2", "Reagents", "RecipeHash", "ReferenceId", "RequestHash",
                        "RequiredPower", "ReturnFuelCost", "Rpm", "Seeding", "Setting", "SettingInput", "SettingOutput",
                        "SignalID", "SignalStrength", "SizeX", "SizeY", "SizeZ", "SolarAngle", "SolarIrradiance", "SortingClass",
                        "SoundAlert", "Stress", "TargetPadIndex", "TargetX", "TargetY", "TargetZ", "Temperature",
                        "TemperatureDifferentialEfficiency", "TemperatureExternal", "TemperatureInput", "TemperatureInput2",
                        "TemperatureOutput", "TemperatureOutput2", "TemperatureSetting", "Throttle", "Thrust", "ThrustToWeight",
                        "Time", "TimeToDestination", "TotalMoles", "TotalMolesInput", "TotalMolesInput2", "TotalMolesOutput",
                        "TotalMolesOutput2", "VelocityMagnitude", "VelocityRelativeX", "VelocityRelativeY", "VelocityRelativeZ",
                        "Vertical", "VerticalRatio", "Volume", "VolumeOfLiquid", "WattsReachingContact", "Weight", "WorkingGasEfficiency",
            };

            // Counts each match, including arguments already spelled correctly. Names listed twice
            // (such as "Activate" or "Average") match twice, so one argument can add 2 to the
            // count while still getting the same spelling.
            int _nCorrections = 0;
            // Loop through each line to see if there is a command that supports the variables
            for (int _iLine = 0; _iLine < _inputCode.Count; _iLine++)
            {
                string[] _parts = Translator.SafeSplit(_inputCode[_iLine], " ");
                // Label lines are left alone even if later tokens look like variables.
                if (!(_parts[0].EndsWith(":")))
                {
                    if (!(_parts[0].StartsWith("#")))
                    {
                        // The command is compared lowered and trimmed, so "L" or "SB" also
                        // qualify.
                        if (_commandsThatSupportVariables.Contains(_parts[0].ToLower().Trim()))
                        {
                            // Every argument is checked, not only the variable slot, so any
                            // argument that equals a listed name case-insensitively is rewritten
                            // too.
                            for (int _i = 1; _i < _parts.Length; _i++)
                            {
                                foreach (string _variable in _DeviceVariables)
                                {
                                    if (_parts[_i].ToLower().Trim() == _variable.ToLower().Trim())
                                    {
                                        // Replace it with the proper case
                                        _parts[_i] = _variable.Trim();
                                        _nCorrections++;
                                    }
                                }
                            }
                        }
                    }
                }

                // Trim removes the trailing separators that empty entries leave after the join.
                _outputCode.Add(string.Join(" ", _parts).Trim());
            }

            if (LOG_ENABLED) ErrorMessages.LogFormat("Codegen: {0} device variables checked.", _nCorrections);
            return _outputCode;
        }
        /// <summary>
        /// Keeps only the expected number of arguments for a few commands and silently drops the
        /// rest. For example "move r0 r1 r2" (2 arguments expected) becomes "move r0 r1". Commands
        /// not in the table are only re-spaced.
        /// </summary>
        private static List<string> CorrectArguments(List<string> _inputCode)
        {
            List<string> _outputCode = new List<string>();

            // In this dictionary register all the commands that might have "commas" wrongly placed
            Dictionary<string, int> _possibleWrongCommands_and_argNumber = new Dictionary<string, int>()
            {
                {"move",2},
                {"push",1},
                {"put",3},
                {"jal",1},
                {"define",2},
            };

            // Loop through each line of code to see if there is any of the
            // commands above and correct the "commas" if needed.
            for (int _iLine = 0; _iLine < _inputCode.Count; _iLine++)
            {
                string[] _parts = Translator.SafeSplit(_inputCode[_iLine], " ");

                if (!(_parts[0].EndsWith(":")))
                {
                    if (!(_parts[0].StartsWith("#")))
                    {
                        // Lowering here means the lookup works whether or not LowerCaseFunctions
                        // ran first.
                        string _commandToCheck = _parts[0].Trim().ToLower();

                        if (_possibleWrongCommands_and_argNumber.ContainsKey(_commandToCheck))
                        {
                            // Rebuild parts keeping only the expected number of arguments
                            string[] _newParts = new string[_possibleWrongCommands_and_argNumber[_commandToCheck] + 1];
                            // Copies the command plus N arguments, e.g. 4 entries for "put" with
                            // its 3 arguments.
                            for (var _x = 0; _x < _possibleWrongCommands_and_argNumber[_commandToCheck] + 1; _x++)
                            {
                                // SafeSplit pads _parts to ten entries, so a shorter line such as
                                // "move r0" gets empty arguments.
                                _newParts[_x] = _parts[_x];
                            }

                            // When the line had fewer arguments, the empty entries are joined in
                            // and then removed by the Trim below.
                            _parts = _newParts;
                        }
                    }
                }

                // Finally, rebuild the full _outputCode based on corrected _parts
                _outputCode.Add(string.Join(" ", _parts).Trim());
            }

            return _outputCode;
        }
        /// <summary>
        /// Lowers only the first token of each instruction line; arguments, labels and comments
        /// keep their case.
        /// </summary>
        private static List<string> LowerCaseFunctions(List<string> _inputCode)
        {
            List<string> _outputCode = new List<string>();

            // Loop through each line of code
            for (int _iLine = 0; _iLine < _inputCode.Count; _iLine++)
            {
                string[] _parts = Translator.SafeSplit(_inputCode[_iLine], " ");

                if (!(_parts[0].EndsWith(":")))
                {
                    if (!(_parts[0].StartsWith("#")))
                    {
                        // Copy the first command to lower case
                        _parts[0] = _parts[0].ToLower();

                        // If the command is sub0, then do sub rather
                        if (_parts[0] == "sub0") _parts[0] = "sub";
                    }
                }

                _outputCode.Add(string.Join(" ", _parts).Trim());
            }

            return _outputCode;
        }
        /// <summary>
        /// Works in two passes: first it collects every declared label, then it checks the label
        /// argument of each jump or branch against that set. An unknown label only produces a
        /// warning; the code is returned as given.
        /// </summary>
        private static List<string> CheckLabels(List<string> _inputCode)
        {
            // First, get all the labels in the code
            HashSet<string> _allLabels = new HashSet<string>();

            // Add known and valid labels that are not in the code
            _allLabels.Add("ra");

            // Labels are gathered from the whole program first so that jumps to labels declared
            // further down are found.
            for (int _iLine = 0; _iLine < _inputCode.Count; _iLine++)
            {
                if (!(_inputCode[_iLine].StartsWith("#")))
                {
                    string[] _parts = Translator.SafeSplit(_inputCode[_iLine], " ");

                    if (_parts[0].EndsWith(":"))
                    {
                        // Every colon in the token is removed, so "loop:" is stored as "loop".
                        _allLabels.Add(_parts[0].Replace((":"), "").Trim());
                    }
                }
            }

            // Second, get all the functions that jumps and use labels
            // We create a dictionary so we can know how many arguments per function
            Dictionary<string, int> _labelUsingFunction = new Dictionary<string, int>();

            // Add all branch function and inverse ones
            foreach (string _inverseBranchFunction in Optimizer.inverseBranchFunction.Values)
            {
                // Each branch name from Optimizer.inverseBranchFunction takes its label at index
                // 3, as in "op a b label". These names must be distinct and must not be "jal", "j"
                // or "beqz", because Dictionary.Add throws on a repeated key.
                _labelUsingFunction.Add(_inverseBranchFunction.Trim().ToLower(), 3);
            }

            // Index 1 for jal and j ("j loop"), index 2 for beqz ("beqz r0 loop").
            _labelUsingFunction.Add("jal", 1);
            _labelUsingFunction.Add("j", 1);
            _labelUsingFunction.Add("beqz", 2);

            // Then go through all the code...
            for (int _iLine = 0; _iLine < _inputCode.Count; _iLine++)
            {
                if (_inputCode[_iLine].StartsWith("#"))
                {
                    continue;
                }

                string[] _parts = Translator.SafeSplit(_inputCode[_iLine], " ");

                // skip labels
                if (_parts[0].EndsWith(":")) continue;

                // Lines whose command takes no label are skipped; for the rest the lookup also
                // yields the index of the label argument.
                if (!(_labelUsingFunction.TryGetValue(_parts[0].Trim().ToLower(), out int _labelArgNumber))) continue;
                // Then check if the label is in the _allLabels
                // First, skip constant line numbers:
                if (int.TryParse(_parts[_labelArgNumber], out int _isConstant)) continue;

                // A line missing its label reads "" here, since SafeSplit pads _parts to ten
                // entries, and is reported as an unknown label.
                if (!_allLabels.Contains(_parts[_labelArgNumber]))
                {
                    // A warning only; compilation goes on and the line is kept.
                    ErrorMessages.LogWarningFormat("Codegen: Cannot find label {0}. Check if it has been declared!", _parts[_labelArgNumber]);
                }
            }

            return _inputCode;
        }
        /// <summary>
        /// Warns whenever the two Translator counters differ, in either direction; when they are
        /// equal nothing is logged.
        /// </summary>
        public static void CheckGoSubAndReturnCalls()
        {
            if (!(Translator.RoutineSPVar_used == Translator.RoutineSPVar_returnDone))
            {
                ErrorMessages.LogWarning("Codegen: 'GoSub' command has been used, but there is no 'return' command in the sub-routines. Check it to avoid overflow !");
            }
        }
    }
}
