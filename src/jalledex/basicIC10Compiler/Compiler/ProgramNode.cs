/*
 * Defines the node that every compiler stage shares. It carries neighbour links, a child list for
 * tree structure, and one type tag each for the tokenizer, lexer and parser. The token constructor
 * marks the node as coming from input. The grammar constructor leaves key empty and fromInput
 * false.
 */
namespace jalledex.basicIC10Compiler.Compiler
{
	using System.Collections.Generic;

	public class ProgramNode
	{
		public ProgramNode nextNode = null;
		public ProgramNode previousNode = null;

		public string text = "";
		public string key = "";
		public Tokenizer.TOKENTYPE tokenType = Tokenizer.TOKENTYPE.UNDEFINED;
		public Lexer.NODETYPE nodeType = Lexer.NODETYPE.UNDEFINED;
		public Parser.GRAMMARTYPE grammarType = Parser.GRAMMARTYPE.UNDEFINED;

		public int tokenPosition = 0;
		public string tokenErrorRef = "Unknown";

		/// <summary>
		/// Stays -1 until the tokenizer assigns the line, which is 1-based.
		/// </summary>
		public int sourceLine = -1;

		public List<ProgramNode> childs = new List<ProgramNode>();

		public bool fromInput = false;

		/// <summary>
		/// decimalValue is only meaningful when hasValue is set.
		/// </summary>
		public bool hasValue = false;
		public decimal decimalValue = 0.0m;

		public string allocatedVariable = "";

		public string functionScope = "undefined";

		public ProgramNode(string _text, string _key, Tokenizer.TOKENTYPE _type)
		{
			this.text = _text;
			this.key = _key;
			this.tokenType = _type;
			this.fromInput = true;
			this.grammarType = Parser.GRAMMARTYPE.UNDEFINED;
		}

		/// <summary>
		/// Builds a node that has no source token, so sourceLine and tokenPosition keep their
		/// defaults.
		/// </summary>
		public ProgramNode(string _text, Parser.GRAMMARTYPE _type)
		{
			this.text = _text;
			this.tokenType = Tokenizer.TOKENTYPE.UNDEFINED;
			this.nodeType = Lexer.NODETYPE.UNDEFINED;
			this.grammarType = _type;
		}
	}
}
