namespace jalledex.basicIC10Compiler.Compiler
{
	using System.Collections.Generic;

	/// <summary>
	/// Gives each IDENTIFIER token from the tokenizer its node type: a keyword in any case, a unit
	/// when it follows a number on the same source line, else a plain identifier. Text and key
	/// keep the source spelling.
	/// </summary>
	public static class Lexer
	{
		public enum NODETYPE
		{
			UNDEFINED,
			IDENTIFIER,
			STRUCT_IF,
			STRUCT_THEN,
			STRUCT_ELSE,
			STRUCT_ELSEIF,
			STRUCT_ENDIF,
			STRUCT_WHILE,
			STRUCT_ENDWHILE,
			STRUCT_FOR,
			STRUCT_FOR_TO,
			STRUCT_FOR_STEP,
			STRUCT_FOREACH,
			STRUCT_FOREACH_IN,
			STRUCT_NEXT,
			STRUCT_FUNCTION,
			STRUCT_ENDFUNCTION,
			COMMAND_RETURN,
			COMMAND_CONTINUE,
			COMMAND_BREAK,
			COMMAND_GOTO,
			COMMAND_GOSUB,
			DECLARATION_VAR,
			DECLARATION_ARRAY,
			DECLARATION_CONST,
			DECLARATION_ALIAS,
			UNIT_PA,
			UNIT_KPA,
			UNIT_MPA,
			UNIT_C,
			UNIT_K,
			UNIT_PCT
		}

		static readonly Dictionary<string, NODETYPE> keywords = new Dictionary<string, NODETYPE>
		{
			{ "if", NODETYPE.STRUCT_IF },
			{ "then", NODETYPE.STRUCT_THEN },
			{ "else", NODETYPE.STRUCT_ELSE },
			{ "elseif", NODETYPE.STRUCT_ELSEIF },
			{ "endif", NODETYPE.STRUCT_ENDIF },
			{ "while", NODETYPE.STRUCT_WHILE },
			{ "endwhile", NODETYPE.STRUCT_ENDWHILE },
			{ "for", NODETYPE.STRUCT_FOR },
			{ "to", NODETYPE.STRUCT_FOR_TO },
			{ "step", NODETYPE.STRUCT_FOR_STEP },
			{ "foreach", NODETYPE.STRUCT_FOREACH },
			{ "in", NODETYPE.STRUCT_FOREACH_IN },
			{ "next", NODETYPE.STRUCT_NEXT },
			{ "function", NODETYPE.STRUCT_FUNCTION },
			{ "endfunction", NODETYPE.STRUCT_ENDFUNCTION },
			{ "return", NODETYPE.COMMAND_RETURN },
			{ "continue", NODETYPE.COMMAND_CONTINUE },
			{ "break", NODETYPE.COMMAND_BREAK },
			{ "goto", NODETYPE.COMMAND_GOTO },
			{ "gosub", NODETYPE.COMMAND_GOSUB },
			{ "var", NODETYPE.DECLARATION_VAR },
			{ "array", NODETYPE.DECLARATION_ARRAY },
			{ "const", NODETYPE.DECLARATION_CONST },
			{ "alias", NODETYPE.DECLARATION_ALIAS }
		};

		static readonly Dictionary<string, NODETYPE> units = new Dictionary<string, NODETYPE>
		{
			{ "pa", NODETYPE.UNIT_PA },
			{ "kpa", NODETYPE.UNIT_KPA },
			{ "mpa", NODETYPE.UNIT_MPA },
			{ "c", NODETYPE.UNIT_C },
			{ "k", NODETYPE.UNIT_K },
			{ "%", NODETYPE.UNIT_PCT }
		};

		/// <summary>
		/// Classifies the nodes in place and returns the same list. A unit word at the start of the
		/// next line is a variable, so "WHILE c &lt; 5" followed by "c++" keeps c a variable.
		/// </summary>
		public static List<ProgramNode> ProcessNodes(List<ProgramNode> _input)
		{
			for (int i = 0; i < _input.Count; i++)
			{
				ProgramNode node = _input[i];
				if (node.tokenType != Tokenizer.TOKENTYPE.IDENTIFIER) continue;

				string word = node.key.ToLower();
				ProgramNode previous = (i > 0 ? _input[i - 1] : null);
				bool followsNumber = previous != null && previous.tokenType == Tokenizer.TOKENTYPE.VALUE && previous.sourceLine == node.sourceLine;

				if (followsNumber && units.TryGetValue(word, out NODETYPE unit))
					node.nodeType = unit;
				else if (keywords.TryGetValue(word, out NODETYPE keyword))
					node.nodeType = keyword;
				else
					node.nodeType = NODETYPE.IDENTIFIER;
			}
			return _input;
		}
	}
}
