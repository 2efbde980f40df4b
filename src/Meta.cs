/*
 * Strips ##Meta: directive lines out of BASIC source before compilation and keeps their settings
 * in a static table that later GetMetaValue calls read. ProcessCode must run first on each
 * compile: it clears the previous run's settings and MIPS wrappers, turns comment directives into
 * output lines and records wrapper directives in the translator's table. GetMetaValue falls back
 * to a built-in default table and converts the text to the requested type.
 */
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.Compiler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.UI;

// Meta
// Verify if a line starts with '##' -> Meta instruction.
// They are in the format ##Meta:PropertyName1=Value1

public static class Meta
{

    public const string META_PREFIX = "##Meta:";
    /// <summary>
    /// Holds only the keys declared by the last ProcessCode call, lowercased; emptied at the start
    /// of every call.
    /// </summary>
    private static Dictionary<string, string> metaValues = new Dictionary<string, string>();
    /// <summary>
    /// Consulted only when a key is not declared; e.g.
    /// GetMetaValue&lt;int&gt;("ImmediateRegisters") with no directive yields 11.
    /// </summary>
    private static Dictionary<string, string> metaDefaultValues = new Dictionary<string, string>()
    {
        { "author", "Basic IC10 Compiler" },
        { "immediateregisters", "11" },
        { "paginatedregisters", "5" },
        { "deferredvariablelines", "10" },
        { "useputgetstackcommands", "false" }
    };

    public static List<string> ProcessCode(string _input)
    {
        List<string> lines = new List<string>(_input.Split('\n',StringSplitOptions.None));
        List<string> result = new List<string>();
        metaValues.Clear();
        // Cleared together with metaValues so wrappers declared by an earlier compile do not
        // survive into this one.
        Translator.mipsFunctions_fromMeta.Clear(); 

        foreach (string oneLine in lines)
        {
            // Returned lines are the trimmed ones, so indentation is lost from every non-meta
            // line.
            string currentLine = oneLine.Trim();
            // The prefix match ignores case, so ##META: and ##meta: also count.
            if (currentLine.ToLower().StartsWith(Meta.META_PREFIX.ToLower()))
            {
                // Found a Meta instruction
                // Some meta are handled in another BAS file passed first.
                // Other need some IL10 compiler to be initialized so they are passed in MIPS to the MIPS compiler. 

                currentLine = currentLine.Substring(Meta.META_PREFIX.Length).Trim();
                if (currentLine.Contains("="))
                {
                    string[] key_and_value = Translator.SafeSplit(currentLine, "=");
                    string key = key_and_value[0].ToLower();

                    // Key that require IL10 code generation
                    if (key == "comment")
                    {
                        // Emitted as an IC10 comment line in place of the directive, e.g.
                        // ##Meta:Comment=hello gives "# * hello".
                        result.Add("# * " + key_and_value[1]);
                        continue;
                    }

                    // Key that require MIPS code generation
                    if (key == "addmipswrapper")
                    {
                        string [] fx_params = Translator.SafeSplit(key_and_value[1],",");
                        // The function name is lowercased and the second value kept as written; a
                        // repeated name overwrites the earlier one without a warning.
                        Translator.mipsFunctions_fromMeta[fx_params[0].ToLower()] = fx_params[1];
                        continue;
                    }

                    if (metaValues.ContainsKey(key))
                    {
                        ErrorMessages.LogWarningFormat("Meta: Duplicated command '{0}' will replace previous value.", key_and_value[0]);
                    }
                    metaValues[key] = key_and_value[1];
                } else
                {
                    ErrorMessages.LogWarning("Meta: Missing '=' in instruction. Ignored command: " + currentLine);
                }
                // Meta lines, valid or not, never reach the result list.
                continue;
            } else
            {
                result.Add(currentLine);
            }
        }
        return result;
    }

    
    public static T GetMetaValue<T>(this string _key)
    {
        string strValue = null;

        _key = _key.ToLower();

        if (!metaValues.TryGetValue(_key, out strValue))
        {
            metaDefaultValues.TryGetValue(_key, out strValue);
        }

        if (strValue == null)
        {
            ErrorMessages.LogWarning("Meta: No value declared for : "+_key);
            return default;
        }

        try
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter != null)
            {
                // Conversion goes through the type's TypeConverter, e.g. "false" becomes bool
                // false; text it cannot parse throws and is reported below as a warning with
                // default(T).
                return (T)converter.ConvertFromString(strValue);
            }
            ErrorMessages.LogWarning("Meta: Could not initialize type converter for type : " + typeof(T));
            return default;
        }
        catch (Exception ex)
        {
            ErrorMessages.LogWarningFormat("Meta: Unable to convert value '{0}' into a {1} for key '{2} : {3}", strValue, typeof(T), _key, ex.Message);
            return default;
        }

    }
}
