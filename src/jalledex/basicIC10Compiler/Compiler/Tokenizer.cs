/*
 * Turns source lines into one flat list of token nodes. ProcessInputString trims each line and
 * passes it to TokenizeString. TokenizeString repeatedly takes the first matching pattern in
 * regex_types at the line's start, measuring each match through GetRegexMatchLength. Identifier
 * matches grow until their square brackets balance. Token positions run on across lines, and each
 * node is stamped with its 1-based source line.
 */
namespace jalledex.basicIC10Compiler.Compiler
{
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using System;
	
	public static class Tokenizer
	{
		/// <summary>
		/// Converted at the timeout field: 100 * 0.001 gives a 0.1 second limit per regex call.
		/// </summary>
		const float REGEX_TIMEOUT = 100; //ms

		/// <summary>
		/// Gates the per-regex trace and the final token-type summary.
		/// </summary>
		static bool LOG_ENABLED = false;

		public enum TOKENTYPE
		{
			UNDEFINED,
			EOL,
			ASSIGNER,
			OPERATOR_PRIO,
			OPERATOR_LOW,
			OPERATOR_LESS,
			OPERATOR_PLUS,
			PARENTHESIS_BEGIN,
			PARENTHESIS_END,
			COMMA,
			VALUE,
			BOOL,
			STRING,
			IDENTIFIER,
			COMMENT,
			LABEL
		}

		static readonly char[] trimmedChars = { '\r', ' ', '\t' };

		/// <summary>
		/// Order matters: the first pattern that matches wins, so "&gt;=" precedes "&gt;", "=="
		/// precedes "=", and true/false precede IDENTIFIER, which would otherwise swallow them; they
		/// match whole words only, so "trueValue" stays an identifier. All patterns are anchored
		/// with "^" and matched case-insensitively.
		/// </summary>
		public static List<KeyValuePair<TOKENTYPE, string>> regex_types = new List<KeyValuePair<TOKENTYPE, string>>
		{
			new(TOKENTYPE.COMMENT, @"^(\#[\*\w\p{So} '´’""'“”,.;:?!%=\|\&()_\+\*\>\<\\\/\[\]\#-]+)$"),
			new(TOKENTYPE.COMMENT, @"^(\#[\*\w\p{So} '´’""'“”,.;:?!%=\|\&()_\+\*\>\<\\\/\[\]\#-]+)\r?\n"),
			new(TOKENTYPE.STRING, @"^([""'“”]{1}[\*\w '´’,.;:?!%=()_\[\]-]+[""'“”]{1})"),
			new(TOKENTYPE.VALUE, @"^(\d+\.?\d*)"),
			new(TOKENTYPE.BOOL, @"^(true)\b"),
			new(TOKENTYPE.BOOL, @"^(false)\b"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\>\=)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\<\=)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\!\=)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\=\=)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\>)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\<)"),
			new(TOKENTYPE.ASSIGNER, @"^(\=)"),
			new(TOKENTYPE.OPERATOR_LOW, @"^(\|\|)"),
			new(TOKENTYPE.OPERATOR_PLUS, @"^(\+)"),
			new(TOKENTYPE.OPERATOR_LESS, @"^(\-)"),
			new(TOKENTYPE.OPERATOR_PRIO, @"^(\&\&)"),
			new(TOKENTYPE.OPERATOR_PRIO, @"^(\*)"),
			new(TOKENTYPE.OPERATOR_PRIO, @"^(\/)"),
			new(TOKENTYPE.PARENTHESIS_BEGIN, @"^(\()"),
			new(TOKENTYPE.PARENTHESIS_END, @"^(\))"),
			new(TOKENTYPE.COMMA, @"^(,)"),
			new(TOKENTYPE.LABEL, @"^([a-z]+[a-z0-9_-]*\:)"),
			new(TOKENTYPE.IDENTIFIER, @"^(@?[a-z]+[a-z0-9_.\[\]]*)"),
			new(TOKENTYPE.IDENTIFIER, @"^(%)")
		};

		/// <summary>
		/// Continues an identifier whose brackets are still open; it also accepts quotes, '@' and
		/// '-', but no space.
		/// </summary>
		const string EXTENDED_IDENTIFIER = @"^(['´’""'“”@a-z0-9_.\[\]\d-]*)";

		public static List<char> allStringSeparators = new(){ '\'', '´', '’', '\"', '\"', '\'', '“', '”',  };

		static TimeSpan timeout = TimeSpan.FromSeconds(REGEX_TIMEOUT * 0.001f);

		/// <summary>
		/// The second Trim also removes any other whitespace, such as '\n', left at either end.
		/// </summary>
		static string TrimLine(string _input)
		{
			return _input.Trim(trimmedChars).Trim();
		}

		public static List<ProgramNode> ProcessInputString(List<string> _input)
		{
			List<ProgramNode> inputsToProcess = new List<ProgramNode>();
			List<ProgramNode> tokenizedInput = new List<ProgramNode>();

			int lineCounter = 1;
			int currentPosition = 0;

			foreach(string s_line in _input)
			{
				// TokenizeString leaves result untouched when a line fails, so clearing here makes
				// a failing line add nothing instead of repeating the previous line's tokens.
				tokenizedInput.Clear();

				// The recursion starts with an empty accumulated token list.
				var initialPair = new KeyValuePair<List<ProgramNode>, string>(new List<ProgramNode>(), TrimLine(s_line));
				Tokenizer.TokenizeString(initialPair, currentPosition, lineCounter, ref tokenizedInput);
				
				foreach(ProgramNode pr_result in tokenizedInput)
				{
					pr_result.sourceLine = lineCounter;
					// Keeps numbering running across lines: the next line starts one past the last
					// token's position.
					if(pr_result.tokenPosition >= currentPosition) currentPosition = pr_result.tokenPosition + 1;
					inputsToProcess.Add(pr_result);
				}

				lineCounter++;
			}
			
			// A null return signals that no line produced any token, including all-empty input.
			if(inputsToProcess.Count == 0)
			{
				ErrorMessages.LogWarning("Tokenizer: Impossible to tokenize input ! No result found !");
				return null;
			}
			else
			{
				if(LOG_ENABLED)
				{
					System.Text.StringBuilder resultString = new System.Text.StringBuilder();
					foreach(ProgramNode pr_result in inputsToProcess)
					{
						resultString.AppendFormat("{0} ", pr_result.tokenType.ToString());
					}
					
					ErrorMessages.LogFormat("Tokenizer: Result : '{0}'.", resultString.ToString());
				}

				return inputsToProcess;
			}
		}

		/// <summary>
		/// Matches one token at the start of the line, then recurses on the trimmed rest with
		/// _tokenPosition + 1 as the next token position. A line is only written to result once fully
		/// consumed; if some text matches no pattern, the warning is logged and result keeps its
		/// previous contents, so the line's tokens are dropped.
		/// </summary>
		static void TokenizeString(KeyValuePair<List<ProgramNode>, string> _KVP_input, int _tokenPosition, int _lineNumber, ref List<ProgramNode> result)
		{
			int lineLength;
			string restString;

			// Messages quote at most the first 20 characters, followed by " ...".
			string tokenErrorRef = (_KVP_input.Value.Length > 20) ? _KVP_input.Value.Substring(0, 20) + " ..." : _KVP_input.Value;

			foreach(KeyValuePair<TOKENTYPE, string> kvp_typePair in regex_types)
			{
				lineLength = GetRegexMatchLength(_KVP_input.Value, kvp_typePair.Value, tokenErrorRef, _lineNumber);

				// Zero means this pattern does not match at the start of the remaining text.
				if(lineLength == 0) continue;

				if(kvp_typePair.Key == TOKENTYPE.IDENTIFIER)
				{
					//check brackets
					
					while(!isBalancedBrackets(_KVP_input.Value.Substring(0,lineLength))) 
					{
						string restOfInput = _KVP_input.Value.Substring(lineLength);

						// Running out of input leaves the identifier unbalanced but still emits
						// it.
						if(restOfInput.Length == 0)
						{
							break;
						}

						// Spaces are absorbed one at a time because the extended pattern cannot
						// match them.
						if(restOfInput[0] == ' ')
						{
							lineLength++;
							continue;
						}

						int extendedMatchLength = GetRegexMatchLength(restOfInput, EXTENDED_IDENTIFIER, tokenErrorRef, _lineNumber);

						if(extendedMatchLength>0)
						{
							lineLength += extendedMatchLength;
						}
						else
						{
							break;
						}
						
					}
				}
				
				// Trimming drops absorbed spaces at the ends; the same text serves as both text
				// and key.
				string matchedString = TrimLine(_KVP_input.Value.Substring(0, lineLength));
				
				ProgramNode newNode = new ProgramNode(matchedString, matchedString, kvp_typePair.Key);
				newNode.tokenErrorRef = tokenErrorRef;
				newNode.tokenPosition = _tokenPosition;

				// Each recursion level copies the accumulated list, so only the fully consumed
				// line's list reaches result.
				List<ProgramNode> list = new List<ProgramNode>(_KVP_input.Key);
				list.Add(newNode);

				restString = TrimLine(_KVP_input.Value.Substring(lineLength));
				
				if(restString.Length == 0)
				{
					result = list;
					return;
				}
				else
				{
					//recursive call with rest of the string
					Tokenizer.TokenizeString(new KeyValuePair<List<ProgramNode>, string>(list, restString), _tokenPosition + 1, _lineNumber, ref result);
					return;
				}
			}
			
			// An empty line matches nothing and yields no tokens without a warning.
			if(_KVP_input.Value.Length > 0)
			{
				ErrorMessages.LogWarningFormat("Tokenizer: No match found for input '{0}' at line {1} !", tokenErrorRef, _lineNumber);
			}
		}

		/// <summary>
		/// Only counts brackets, not their order, so "][" also returns true.
		/// </summary>
		public static bool isBalancedBrackets(string _input) //test if brackets are balanced in string
		{
			int balance = 0;
			for(int i = 0; i < _input.Length; i++)
			{
				if(_input[i]=='[') balance++;
				if(_input[i]==']') balance--;
			}
			return balance == 0;
		}

		/// <summary>
		/// Gets the match length by removing the anchored match and comparing lengths; "a = 1" with
		/// the identifier pattern becomes " = 1", so the length is 5 - 4 = 1.
		/// </summary>
		public static int GetRegexMatchLength(string _input, string _regex, string _tokenErrorRef, int _lineNumber)
		{
			string result_string;
			int inputLength = _input.Length;

			try
			{
				if(Tokenizer.LOG_ENABLED) ErrorMessages.LogFormat("Tokenizer: Applying Regex '{0}' to input '{1}' ...", _regex, _tokenErrorRef);
				result_string = Regex.Replace(_input, _regex, "", RegexOptions.IgnoreCase, timeout);
			}
			catch (RegexMatchTimeoutException)
			{
				// Keeping the input unchanged makes the length 0, so a timed-out pattern counts as
				// no match.
				ErrorMessages.LogWarningFormat("Tokenizer: Timeout of {2}ms when applying Regex '{0}' to input '{1}' at line {3}.", _regex, _tokenErrorRef, REGEX_TIMEOUT, _lineNumber);
				result_string = _input;
			}
			catch (Exception ex)
			{
				// Any other regex error is handled the same way: the length is 0 and the next
				// pattern is tried.
				ErrorMessages.LogErrorFormat("Tokenizer: Error when applying Regex '{0}' to input '{1}' at line {3}: {2}", _regex, _tokenErrorRef, ex.Message, _lineNumber);
				result_string = _input;
			}

			int newInputLength = result_string.Length;
			return inputLength - newInputLength;
		}
	}
}
