/*
 * Turns a flat list of program nodes from the earlier compiler stages into a parse tree by trying
 * the alternatives of a fixed grammar table in order. ParseNodes first links every node to its
 * neighbours and gives it a grammar type taken from its node type or token type. It then parses
 * from the first node as MAIN_PROGRAM. ParseNodeRecursively matches one rule, descending into a
 * sub-rule only when the current node's grammar type is in that rule's precomputed first set, and
 * splices each matched span back into the linked chain as one composite node. The first-set table
 * is built lazily on the first parse and then shared by all later calls.
 */
using jalledex.basicIC10Compiler.Compiler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using static jalledex.basicIC10Compiler.Compiler.Lexer;
using static jalledex.basicIC10Compiler.Compiler.Parser;
using static jalledex.basicIC10Compiler.Compiler.Tokenizer;

namespace jalledex.basicIC10Compiler.Compiler
{
	/// <summary>
	/// All state is static, so LL1_Dico and LL1_prepared are shared by every parse in the process.
	/// </summary>
	public static class Parser
	{
		/// <summary>
		/// Switches on debug logging of each matched rule and of the partial tree after a failed
		/// parse.
		/// </summary>
		static bool LOG_ENABLED = false;
		/// <summary>
		/// Values up to NODE_UNIT_PCT are terminals, compared directly with a node's grammar type.
		/// From MAIN_PROGRAM on they are rule names looked up in grammar_definitions, except
		/// N_REPEAT, which is only a marker inside a rule.
		/// </summary>
		public enum GRAMMARTYPE
		{
			UNDEFINED,                       // UNDEFINED
			TOKEN_ASSIGNER,                  // =
			TOKEN_OPERATOR_PRIO,             // *, /, %
			TOKEN_OPERATOR_LOW,              // - ,- ,:
			TOKEN_OPERATOR_LESS,             // -
			TOKEN_OPERATOR_PLUS,             // +
			TOKEN_PARENTHESIS_BEGIN,         // (
			TOKEN_PARENTHESIS_END,           // )
			TOKEN_COMMA,                     // ,
			TOKEN_VALUE,                     // 1234
			TOKEN_BOOL,                      // true
			TOKEN_STRING,                    // "..."
			TOKEN_COMMENT,                   // #
			TOKEN_LABEL,                     // label:
			NODE_IDENTIFIER,                 // abcd_1234
			NODE_STRUCT_IF,                  // if
			NODE_STRUCT_THEN,                // then
			NODE_STRUCT_ELSE,                // else
			NODE_STRUCT_ELSEIF,              // elseif
			NODE_STRUCT_ENDIF,               // endif
			NODE_STRUCT_WHILE,               // while
			NODE_STRUCT_ENDWHILE,            // endwhile
			NODE_STRUCT_FOR,                 // for
			NODE_STRUCT_FOR_TO,              // to
			NODE_STRUCT_FOR_STEP,            // step
			NODE_STRUCT_FOREACH,             // foreach
			NODE_STRUCT_FOREACH_IN,          // in
			NODE_STRUCT_NEXT,                // next
			NODE_STRUCT_FUNCTION,            // function
			NODE_STRUCT_ENDFUNCTION,         // endfunction
			NODE_COMMAND_RETURN,             // return
			NODE_COMMAND_CONTINUE,           // continue
			NODE_COMMAND_BREAK,              // break
			NODE_COMMAND_GOTO,               // goto
			NODE_COMMAND_GOSUB,              // gosub
			NODE_DECLARATION_VAR,            // var
			NODE_DECLARATION_ARRAY,          // array
			NODE_DECLARATION_CONST,          // const
			NODE_DECLARATION_ALIAS,          // alias
			NODE_UNIT_PA,                    // Pa
			NODE_UNIT_KPA,                   // KPa
			NODE_UNIT_MPA,                   // MPa
			NODE_UNIT_C,                     // C
			NODE_UNIT_K,                     // K
			NODE_UNIT_PCT,                   // %
			MAIN_PROGRAM,                    // "MAIN_PROGRAM = PROGRAM"
			PROGRAM,                         // "PROGRAM -> STRUCTURE STRUCTURE ..."
			STRUCTURE,						 // "STRUCTURE -> "if" expression "then" PROGRAM ELSEIF_LINES else PROGRAM end (..)"
			ELSEIF_STRUCTURE,                // "ELSEIF_LINE = "elseif" expression "then" PROGRAM
			ELSEIF_STRUCTURE_REPEATED,       // "ELSEIF_LINES = ELSEIF_LINE ELSEIF_LINES | ELSEIF_LINE
			COMMAND_LINE,                    // "COMMAND_LINE -> DECLARATION | ASSIGNATION | DIRECT_INCREMENT | FUNCTION
			N_REPEAT,						 // N_REPEAT mean when previous item must be cloned unlimited time 
			FUNCTION,						 // "FUNCTION -> abcd_1234 ( EXPRESSION1[, EXPRESSION2][, EXPRESSION3] )"
			/// <summary>
			/// Call arguments: one to five comma-separated values, per its rule.
			/// </summary>
			ARGS,
			DECLARATION,                     // "DECLARATION -> var EXPRESSION"
			ASSIGNATION,                     // "ASSIGNATION -> abcd_1234 = VALUE"
			DIRECT_INCREMENT,                // "DIRECT_INCREMENT -> abcd_1234 ++/--
			VARIABLE,                        // "VARIABLE -> 1234 / 1234 unit / true / abcd_1234 / "abcd" / -VARIABLE
			VALUE,                           // "VALUE -> EXPRESSION OP VALUE / EXPRESSION
			EXPRESSION                       // "EXPRESSION -> ( VALUE ) / VARIABLE / FUNCTION [OP_PRIO EXPRESSION]
		}
		/// <summary>
		/// Links a node to its neighbours and, if it has no grammar type yet, derives one: from its
		/// token type when the node type is UNDEFINED, otherwise from its node type. A grammar type
		/// that is already set is kept unchanged.
		/// </summary>
		private static void PrepareNode(ProgramNode _previous, ProgramNode _node, ProgramNode _nextNode)
		{
			_node.previousNode = _previous;
			_node.nextNode = _nextNode;
			if (_node.grammarType == GRAMMARTYPE.UNDEFINED)
			{
				if (_node.nodeType == NODETYPE.UNDEFINED)
				{
					switch (_node.tokenType)
					{
						case Tokenizer.TOKENTYPE.ASSIGNER:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_ASSIGNER;
							break;
						case Tokenizer.TOKENTYPE.OPERATOR_PRIO:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_OPERATOR_PRIO;
							break;
						case Tokenizer.TOKENTYPE.OPERATOR_LOW:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_OPERATOR_LOW;
							break;
						case Tokenizer.TOKENTYPE.OPERATOR_LESS:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_OPERATOR_LESS;
							break;
						case Tokenizer.TOKENTYPE.OPERATOR_PLUS:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_OPERATOR_PLUS;
							break;
						case Tokenizer.TOKENTYPE.PARENTHESIS_BEGIN:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN;
							break;
						case Tokenizer.TOKENTYPE.PARENTHESIS_END:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_PARENTHESIS_END;
							break;
						case Tokenizer.TOKENTYPE.COMMA:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_COMMA;
							break;
						case Tokenizer.TOKENTYPE.VALUE:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_VALUE;
							break;
						case Tokenizer.TOKENTYPE.BOOL:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_BOOL;
							break;
						case Tokenizer.TOKENTYPE.STRING:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_STRING;
							break;
						case Tokenizer.TOKENTYPE.IDENTIFIER:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_IDENTIFIER;
							break;
						case Tokenizer.TOKENTYPE.COMMENT:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_COMMENT;
							break;
						case Tokenizer.TOKENTYPE.LABEL:
							_node.grammarType = Parser.GRAMMARTYPE.TOKEN_LABEL;
							break;
						default:
							// Token types with no mapping are reported and left UNDEFINED; no
							// grammar line contains UNDEFINED, so parsing cannot match such a
							// node.
							ErrorMessages.LogErrorFormat("Parser: No defined grammar type for Token of type {0}, Key = {1} !", _node.tokenType.ToString(), (_node.key != "" ? _node.key : _node.text));
							_node.grammarType = Parser.GRAMMARTYPE.UNDEFINED;
							break;
					}
				}
				else
				{
					// Node types absent from this switch leave the grammar type UNDEFINED without
					// any message.
					switch (_node.nodeType)
					{
						case NODETYPE.IDENTIFIER:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_IDENTIFIER;
							break;
						case NODETYPE.STRUCT_IF:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_IF;
							break;
						case NODETYPE.STRUCT_THEN:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_THEN;
							break;
						case NODETYPE.STRUCT_ELSE:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_ELSE;
							break;
						case NODETYPE.STRUCT_ELSEIF:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_ELSEIF;
							break;
						case NODETYPE.STRUCT_ENDIF:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_ENDIF;
							break;
						case NODETYPE.STRUCT_WHILE:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_WHILE;
							break;
						case NODETYPE.STRUCT_ENDWHILE:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_ENDWHILE;
							break;
						case NODETYPE.STRUCT_FOR:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FOR;
							break;
						case NODETYPE.STRUCT_FOR_TO:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FOR_TO;
							break;
						case NODETYPE.STRUCT_FOR_STEP:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FOR_STEP;
							break;
						case NODETYPE.STRUCT_FOREACH:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FOREACH;
							break;
						case NODETYPE.STRUCT_FOREACH_IN:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FOREACH_IN;
							break;
						case NODETYPE.STRUCT_NEXT:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_NEXT;
							break;
						case NODETYPE.STRUCT_FUNCTION:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_FUNCTION;
							break;
						case NODETYPE.STRUCT_ENDFUNCTION:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_STRUCT_ENDFUNCTION;
							break;
						case NODETYPE.COMMAND_RETURN:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_COMMAND_RETURN;
							break;
						case NODETYPE.COMMAND_CONTINUE:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_COMMAND_CONTINUE;
							break;
						case NODETYPE.COMMAND_BREAK:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_COMMAND_BREAK;
							break;
						case NODETYPE.COMMAND_GOTO:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_COMMAND_GOTO;
							break;
						case NODETYPE.COMMAND_GOSUB:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_COMMAND_GOSUB;
							break;
						case NODETYPE.DECLARATION_VAR:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_DECLARATION_VAR;
							break;
						case NODETYPE.DECLARATION_ARRAY:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_DECLARATION_ARRAY;
							break;
						case NODETYPE.DECLARATION_CONST:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_DECLARATION_CONST;
							break;
						case NODETYPE.DECLARATION_ALIAS:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_DECLARATION_ALIAS;
							break;
						case NODETYPE.UNIT_PA:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_PA;
							break;
						case NODETYPE.UNIT_KPA:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_KPA;
							break;
						case NODETYPE.UNIT_MPA:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_MPA;
							break;
						case NODETYPE.UNIT_C:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_C;
							break;
						case NODETYPE.UNIT_K:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_K;
							break;
						case NODETYPE.UNIT_PCT:
							_node.grammarType = Parser.GRAMMARTYPE.NODE_UNIT_PCT;
							break;
					}
				}
			}
		}
		/// <summary>
		/// Returns true only when the whole list parses as one MAIN_PROGRAM; _result is then the
		/// root, and otherwise the last attempted composite. The list must hold at least one node,
		/// since its first element is read directly.
		/// </summary>
		public static bool ParseNodes(List<ProgramNode> _input, out ProgramNode _result)
		{
			for (int i  = 0; i < _input.Count; i++)
			{
				// Every node is linked to both neighbours before parsing, because the parser
				// advances through nextNode; the first node gets a null previous and the last a
				// null next.
				PrepareNode((i > 0 ? _input[i - 1] : null), _input[i], (i < _input.Count - 1 ? _input[i + 1] : null));
			}
			string errorMessage = "";
			// errorScore holds the furthest token position at which a failure was recorded.
			// Starting at -1 lets a failure at position 0 still be kept, so the final message
			// comes from the deepest point reached across all backtracking.
			int errorScore = -1;
			if (ParseNodeRecursively(_input[0], GRAMMARTYPE.MAIN_PROGRAM, out _result, ref errorMessage, ref errorScore))
			{
				// A successful parse can still stop early: PROGRAM ends its repetition at the
				// first structure it cannot match. A non-null nextNode therefore means tokens
				// remain, and the message gathered while failing on them is logged.
				if (_result.nextNode != null)
				{
					ErrorMessages.LogWarning("Parser: " + errorMessage);
					if (LOG_ENABLED) PrintDebugNode(_result);
					return false;
				}
				return true;
			}
			else
			{
				ErrorMessages.LogWarning("Parser: " + errorMessage);
				if (LOG_ENABLED) PrintDebugNode(_result);
				return false;
			}
		}
		/// <summary>
		/// Logs each child of a node with its index and text, then recurses into the children in
		/// order, so one level is listed before its subtrees.
		/// </summary>
		private static void PrintDebugNode(ProgramNode _node)
		{
			int j = 0;
			foreach (ProgramNode p in _node.childs)
			{
				ErrorMessages.LogFormat("Parser: {0} {1}/{2}: {3} => {4}", _node.grammarType.ToString(), ++j, _node.childs.Count, p.grammarType.ToString(), p.text);
			}
			foreach (ProgramNode p in _node.childs)
			{
				PrintDebugNode(p);
			}
		}
		/// <summary>
		/// The four if forms are kept as named lists and placed first, in this order, among the
		/// STRUCTURE alternatives, because ParseNodeRecursively selects among them by index 0 to 3
		/// after scanning for else and elseif.
		/// </summary>
		private static List<GRAMMARTYPE> grammar_structure_if_elseif_else = new()
		{
			GRAMMARTYPE.NODE_STRUCT_IF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED, GRAMMARTYPE.NODE_STRUCT_ELSE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDIF
		};
		private static List<GRAMMARTYPE> grammar_structure_if_else = new()
		{
			GRAMMARTYPE.NODE_STRUCT_IF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ELSE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDIF
		};
		private static List<GRAMMARTYPE> grammar_structure_if_elseif = new()
		{
			GRAMMARTYPE.NODE_STRUCT_IF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED, GRAMMARTYPE.NODE_STRUCT_ENDIF
		};
		private static List<GRAMMARTYPE> grammar_structure_if = new()
		{
			GRAMMARTYPE.NODE_STRUCT_IF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDIF
		};

		/// <summary>
		/// Maps each rule to its alternatives, tried in listed order, with the first full match
		/// winning. Longer forms are therefore listed before their prefixes: return VALUE before
		/// return, five arguments before four, and an EXPRESSION with a trailing priority operator
		/// before the bare one. Any symbol without an entry is a terminal. VALUE is
		/// right-recursive, so a + b + c becomes EXPRESSION(a), the plus token and VALUE(b + c).
		/// </summary>
		private static Dictionary<GRAMMARTYPE, List<List<GRAMMARTYPE >>> grammar_definitions = new()
		{
			{ GRAMMARTYPE.MAIN_PROGRAM, new(){ new(){ GRAMMARTYPE.PROGRAM } } },
			// "PROGRAM -> STRUCTURE STRUCTURE ..."
			{ GRAMMARTYPE.PROGRAM, new(){ new(){ GRAMMARTYPE.STRUCTURE, GRAMMARTYPE.N_REPEAT }}},
			// "STRUCTURE -> if | while | for | foreach | function | COMMAND_LINE"
			{ GRAMMARTYPE.STRUCTURE, new()
				{
					grammar_structure_if_elseif_else,
					grammar_structure_if_else,
					grammar_structure_if_elseif,
					grammar_structure_if,
					new() { GRAMMARTYPE.NODE_STRUCT_WHILE, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDWHILE },
					new() { GRAMMARTYPE.NODE_STRUCT_FOR, GRAMMARTYPE.ASSIGNATION, GRAMMARTYPE.NODE_STRUCT_FOR_TO, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_FOR_STEP, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
					new() { GRAMMARTYPE.NODE_STRUCT_FOR, GRAMMARTYPE.ASSIGNATION, GRAMMARTYPE.NODE_STRUCT_FOR_TO, GRAMMARTYPE.VALUE, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
					new() { GRAMMARTYPE.NODE_STRUCT_FOREACH, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.NODE_STRUCT_FOREACH_IN, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_NEXT },
					new() { GRAMMARTYPE.NODE_STRUCT_FUNCTION, GRAMMARTYPE.FUNCTION, GRAMMARTYPE.PROGRAM, GRAMMARTYPE.NODE_STRUCT_ENDFUNCTION },
					new() { GRAMMARTYPE.COMMAND_LINE }
				}
			},
			{ GRAMMARTYPE.ELSEIF_STRUCTURE_REPEATED, new()
				{
					new() { GRAMMARTYPE.ELSEIF_STRUCTURE, GRAMMARTYPE.N_REPEAT }
			}},
			{ GRAMMARTYPE.ELSEIF_STRUCTURE, new()
				{
					new() { GRAMMARTYPE.NODE_STRUCT_ELSEIF, GRAMMARTYPE.VALUE, GRAMMARTYPE.NODE_STRUCT_THEN, GRAMMARTYPE.PROGRAM }
			}},
			// "COMMAND_LINE -> DECLARATION | ASSIGNATION | DIRECT_INCREMENT | FUNCTION
			{ GRAMMARTYPE.COMMAND_LINE, new()
				{
					new() { GRAMMARTYPE.TOKEN_LABEL },
					new() { GRAMMARTYPE.TOKEN_COMMENT },
					new() { GRAMMARTYPE.DIRECT_INCREMENT },
					new() { GRAMMARTYPE.DECLARATION },
					new() { GRAMMARTYPE.ASSIGNATION },
					new() { GRAMMARTYPE.FUNCTION }
				}
			},
			// v++
			{ GRAMMARTYPE.DIRECT_INCREMENT, new()
				{
					new() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.TOKEN_OPERATOR_LESS },
					new() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_OPERATOR_PLUS, GRAMMARTYPE.TOKEN_OPERATOR_PLUS },
				}
			},
			// "FUNCTION -> DEVICE_PROPERTY(Identifier|...) | COMMAND(return,..) | FUNCTION(args,..)"
			{ GRAMMARTYPE.FUNCTION, new()
				{
					new() { GRAMMARTYPE.NODE_COMMAND_RETURN, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.NODE_COMMAND_RETURN },
					new() { GRAMMARTYPE.NODE_COMMAND_CONTINUE },
					new() { GRAMMARTYPE.NODE_COMMAND_BREAK },
					new() { GRAMMARTYPE.NODE_COMMAND_GOTO, GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.NODE_COMMAND_GOSUB, GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.TOKEN_PARENTHESIS_END },
					new() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.ARGS, GRAMMARTYPE.TOKEN_PARENTHESIS_END }
				}
			},
			{ GRAMMARTYPE.ARGS, new()
				{
					new() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_COMMA, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.VALUE }
				}
			},
			// "DECLARATION -> var EXPRESSION"
			{ GRAMMARTYPE.DECLARATION, new()
				{
					new() { GRAMMARTYPE.NODE_DECLARATION_VAR, GRAMMARTYPE.ASSIGNATION },
					new() { GRAMMARTYPE.NODE_DECLARATION_VAR, GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.NODE_DECLARATION_ARRAY, GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.NODE_DECLARATION_CONST, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.VARIABLE },
					new() { GRAMMARTYPE.NODE_DECLARATION_ALIAS, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.NODE_DECLARATION_ALIAS, GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.NODE_IDENTIFIER },
				}
			},
			// "ASSIGNATION -> abcd_1234 = VALUE"
			{ GRAMMARTYPE.ASSIGNATION, new()
				{
					new() { GRAMMARTYPE.NODE_IDENTIFIER, GRAMMARTYPE.TOKEN_ASSIGNER, GRAMMARTYPE.VALUE }
				}
			},
			// "VALUE -> EXPRESSION OP VALUE" / "EXPRESSION"
			{ GRAMMARTYPE.VALUE, new()
				{
					new() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_LOW, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.EXPRESSION, GRAMMARTYPE.TOKEN_OPERATOR_PLUS, GRAMMARTYPE.VALUE },
					new() { GRAMMARTYPE.EXPRESSION }
				}
			},
			// "EXPRESSION -> ( VALUE )" / "VARIABLE" / "FUNCTION", each optionally followed by OP_PRIO EXPRESSION
			{ GRAMMARTYPE.EXPRESSION, new()
				{
					new() { GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_PARENTHESIS_END, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
					new() { GRAMMARTYPE.TOKEN_PARENTHESIS_BEGIN, GRAMMARTYPE.VALUE, GRAMMARTYPE.TOKEN_PARENTHESIS_END },
					new() { GRAMMARTYPE.VARIABLE, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
					new() { GRAMMARTYPE.FUNCTION, GRAMMARTYPE.TOKEN_OPERATOR_PRIO, GRAMMARTYPE.EXPRESSION },
					new() { GRAMMARTYPE.FUNCTION },
					new() { GRAMMARTYPE.VARIABLE },
				}
			},
			{ GRAMMARTYPE.VARIABLE, new()
				{
					new() { GRAMMARTYPE.TOKEN_OPERATOR_LESS, GRAMMARTYPE.VARIABLE },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_C },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_K },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_PA },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_KPA },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_MPA },
					new() { GRAMMARTYPE.TOKEN_VALUE, GRAMMARTYPE.NODE_UNIT_PCT },
					new() { GRAMMARTYPE.TOKEN_VALUE },
					new() { GRAMMARTYPE.TOKEN_BOOL },
					new() { GRAMMARTYPE.NODE_IDENTIFIER },
					new() { GRAMMARTYPE.TOKEN_STRING }
				}
			} 
		};

		/// <summary>
		/// Set once the first-set table has been built; ParseNodeRecursively checks it on every
		/// call and builds the table on first use.
		/// </summary>
		static bool LL1_prepared = false;
		/// <summary>
		/// For each rule, the terminal grammar types that can begin it; for example, VARIABLE maps
		/// to TOKEN_OPERATOR_LESS, TOKEN_VALUE, TOKEN_BOOL, NODE_IDENTIFIER and TOKEN_STRING. The
		/// parser descends into a rule only if the current node's type is in that rule's set.
		/// </summary>
		public static Dictionary<GRAMMARTYPE, HashSet<GRAMMARTYPE>> LL1_Dico = new();

		/// <summary>
		/// Tries to match _grammar starting at _node. On success, _result is a new composite whose
		/// children are the matched nodes and whose nextNode is the node after the match. On
		/// failure, _result is the last attempted composite, or _node when no alternative was
		/// tried. The ref error pair is shared by the whole recursion and keeps only the deepest
		/// failure.
		/// </summary>
		private static bool ParseNodeRecursively(ProgramNode _node, GRAMMARTYPE _grammar, out ProgramNode _result, ref string _errorMessage, ref int _errorScore)
		{
			if (!LL1_prepared)
				PrepareLL1Dictionary();
			List<GRAMMARTYPE> grammarLine = null;
			ProgramNode newNodeStart = null;
			int structureID = -1;
			// For an if, the form is chosen up front instead of by trial: the scan walks forward
			// to the matching endif and notes any else or elseif belonging to this if.
			if (_grammar == GRAMMARTYPE.STRUCTURE) // try to find the best structure
			{
				if (_node.grammarType == GRAMMARTYPE.NODE_STRUCT_IF)
				{
					ProgramNode checkNode = _node.nextNode;
					bool foundStructureElse = false;
					bool foundStructureElseIf = false;
					// Nesting depth, starting at 1 for this if: nested ifs raise it and each endif
					// lowers it, so else and elseif count only at depth 1. In if a then if b then
					// x else y endif endif, the else is seen at depth 2, so the outer if gets the
					// plain form.
					int structCounter = 1;
					while (checkNode != null)
					{
						switch (checkNode.grammarType)
						{
							case GRAMMARTYPE.NODE_STRUCT_IF:
								structCounter++;
								break;
							case GRAMMARTYPE.NODE_STRUCT_ENDIF:
								structCounter--;
								break;
							case GRAMMARTYPE.NODE_STRUCT_ELSE:
								if (structCounter == 1)
									foundStructureElse = true;
								break;
							case GRAMMARTYPE.NODE_STRUCT_ELSEIF:
								if (structCounter == 1)
									foundStructureElseIf = true;
								break;
						}
						if (structCounter == 0)
							break;
						checkNode = checkNode.nextNode;
					}
					// Index 0 to 3 selects if-elseif-else, if-else, if-elseif or plain if. Without
					// a matching endif, structureID stays -1 and every STRUCTURE alternative is
					// tried in turn.
					if (structCounter == 0)
					{
						if (foundStructureElse && foundStructureElseIf)
						{
							structureID = 0;
						}
						else if (foundStructureElse && !foundStructureElseIf)
						{
							structureID = 1;
						}
						else if (!foundStructureElse && foundStructureElseIf)
						{
							structureID = 2;
						}
						else
						{
							structureID = 3;
						}
					}
				}
			}
			if (grammar_definitions.TryGetValue(_grammar, out List<List<GRAMMARTYPE>> grammars))
			{
				int grammarID = 0;
				while (grammarID < grammars.Count)
				{
					// With a preselected form, the loop jumps straight to that index and stops
					// after it, so a failed if is tried and reported against that one form only.
					if (structureID > -1)
					{
						if (grammarID < structureID)
							grammarID = structureID;
						if (grammarID > structureID)
							break;
					}
					// test all poosibilities
					grammarLine = grammars[grammarID];
					// Each attempt builds a fresh composite for _grammar, placed where _node sits.
					// Its position fields start from _node, and tokenPosition is raised as
					// children are added.
					newNodeStart = new ProgramNode("", _grammar);
					newNodeStart.previousNode = _node.previousNode;
					newNodeStart.sourceLine = _node.sourceLine;
					newNodeStart.tokenPosition = _node.tokenPosition;
					newNodeStart.tokenErrorRef = _node.tokenErrorRef;
					bool lineNotCompleted = false;
					bool lineEndedByEndOfCode = false; // because one grammar structure can end by the end of the structure !
					bool subSuccess = false;
					// Set once an N_REPEAT is reached. From then on, running out of nodes or
					// meeting a non-matching node ends the repetition successfully instead of
					// failing the line.
					bool useLastGrammarTypeAsRepeat = false;
					StringBuilder sb = new StringBuilder();
					ProgramNode currentNode = _node;
					ProgramNode lastNode = _node;
					for (int i = 0; i < grammarLine.Count; i++)
					{
						subSuccess = false;
						GRAMMARTYPE gramType = grammarLine[i];
						if (gramType == GRAMMARTYPE.N_REPEAT)
						{
							// Stepping the index back makes the symbol before N_REPEAT the one to
							// match now. The loop's increment returns to N_REPEAT on the next
							// pass, so that symbol repeats until it no longer matches. An N_REPEAT
							// at index 0 has nothing to repeat and fails the line.
							i--;
							if (i < 0)
							{
								ErrorMessages.LogError("Parser: Bad grammar using N_REPEAT.");
								lineNotCompleted = true;
								break;
							}
							gramType = grammarLine[i];
							useLastGrammarTypeAsRepeat = true;
						}
						// When nodes run out, MAIN_PROGRAM succeeds and a repetition ends
						// successfully with what it has. Any other line is reported as ending
						// before the end of code.
						if (currentNode == null)
						{
							if (_grammar == GRAMMARTYPE.MAIN_PROGRAM)
							{
								if (LOG_ENABLED) ErrorMessages.LogFormat("Parser: End of main program detected at line {0}.", (lastNode != null ? lastNode : _node).sourceLine);
								subSuccess = true;
								break;
							}
							lineNotCompleted = false;
							if (useLastGrammarTypeAsRepeat)
								subSuccess = true;
							else
								lineEndedByEndOfCode = true;
							break;
						}
						// A node of another type may still begin the expected rule, and the
						// first-set check avoids recursing into rules that cannot start here. If
						// the sub-parse succeeds, currentNode becomes the composite covering the
						// sub-match and is checked below; if it fails, currentNode is unchanged
						// and the check fails.
						if (currentNode.grammarType != gramType)
						{
							if (LL1_Dico.ContainsKey(gramType))
							{
								if (LL1_Dico[gramType].Contains(currentNode.grammarType))
								{
									if (ParseNodeRecursively(currentNode, gramType, out ProgramNode resultNode, ref _errorMessage, ref _errorScore))
									{
										currentNode = resultNode;
									}
								}
							}
						}
						// On a match, the node, plain or composite, becomes a child and its text
						// is added to the composite's text.
						if (currentNode.grammarType == gramType)
						{
							newNodeStart.childs.Add(currentNode);
							sb.AppendFormat("{0} ", currentNode.text);
							lastNode = currentNode;
						}
						else
						{
							// A mismatch inside a repetition just ends it, keeping the matches
							// made so far. Outside one, it fails the alternative. Since PROGRAM is
							// STRUCTURE followed by N_REPEAT, a PROGRAM needs at least one
							// structure, so an empty body such as if a then endif does not parse.
							if (useLastGrammarTypeAsRepeat)
								subSuccess = true;
							else
								lineNotCompleted = true;
							break;
						}
						subSuccess = true;
						// Keeps the composite's tokenPosition at the furthest position among its
						// children, which later error scoring compares against.
						newNodeStart.tokenPosition = currentNode.tokenPosition > newNodeStart.tokenPosition ? currentNode.tokenPosition : newNodeStart.tokenPosition;
						currentNode = currentNode.nextNode;
					} // End of grammar seek
					// subSuccess is true here only when every symbol of the line matched or a
					// repetition ended.
					if (subSuccess)
					{
						// Splices the composite into the chain: its nextNode is the node after the
						// last match, and that node's previousNode now points back to the
						// composite. The matched nodes keep their own nextNode links, so a later
						// alternative restarting from _node still walks the original nodes.
						newNodeStart.nextNode = lastNode.nextNode;
						if (newNodeStart.nextNode != null)
						{
							newNodeStart.nextNode.previousNode = newNodeStart;
						}
						newNodeStart.text = sb.ToString().Trim();
						if (LOG_ENABLED) ErrorMessages.LogFormat("Parser: Code beginning with '{0}' parsed into a {1}.", (newNodeStart.text.Length > 20 ? newNodeStart.text.Substring(0, 20) + " ..." : newNodeStart.text), _grammar.ToString());
						_result = newNodeStart;
						return true;
					}
					// Only a failure further along than any recorded so far replaces the message,
					// so after backtracking the report points at the deepest point reached.
					if (lineNotCompleted)
					{
						if (currentNode.tokenPosition > _errorScore)
						{
							_errorScore = currentNode.tokenPosition;
							_errorMessage = string.Format("Unable to parse code '{0}' into a {1} at line {2} !", currentNode.tokenErrorRef, _grammar.ToString(), currentNode.sourceLine);
						}
					}
					else if (lineEndedByEndOfCode)
					{
						// currentNode is null whenever this flag is set, so the start of the rule
						// supplies the position and line.
						if (currentNode == null)
							currentNode = _node;
						if (currentNode.tokenPosition > _errorScore)
						{
							_errorScore = currentNode.tokenPosition;
							_errorMessage = string.Format("Expecting a {1} before end of code at line {2} !", "", _grammar.ToString(), currentNode.sourceLine);
						}
					}
					grammarID++;
				}
				// Every alternative failed: the last attempted composite is returned, and a
				// generic message is written only if no earlier failure left one.
				_result = _node;
				if (newNodeStart != null)
				{
					_result = newNodeStart;
				}
				if (_errorMessage == "")
				{
					if (_result.tokenPosition > _errorScore)
					{
						_errorScore = _result.tokenPosition;
						_errorMessage = string.Format("Impossible to parse code '{0}' into a {1} at line {2} !", _result.tokenErrorRef, _grammar.ToString(), _result.sourceLine);
					}
				}
				return false;
			}
			else
			{
				// A grammar type with no entry in the table is a terminal and cannot be parsed as
				// a rule.
				_result = _node;
				return false;
			}
		}



		/// <summary>
		/// Rebuilds the first-set table from scratch for every rule and marks it ready; calling it
		/// again simply rebuilds it.
		/// </summary>
		public static void PrepareLL1Dictionary()
		{
			LL1_Dico.Clear();
			foreach (var kvp in grammar_definitions)
			{
				HashSet<GRAMMARTYPE> hashSet = new HashSet<GRAMMARTYPE>();
				AddFirstPossibility_LL1(kvp.Key, ref hashSet);
				LL1_Dico.Add(kvp.Key, hashSet);
			}
			LL1_prepared = true;
		}
		/// <summary>
		/// Adds the first symbol of every alternative of a rule, following rule symbols down to
		/// terminals; a type with no definition is itself added. No alternative may begin, directly
		/// or through other first symbols, with its own rule, or this recursion would not end.
		/// </summary>
		private static void AddFirstPossibility_LL1(GRAMMARTYPE _grammarType, ref HashSet<GRAMMARTYPE> _hashset)
		{
			if (grammar_definitions.TryGetValue(_grammarType, out List<List<GRAMMARTYPE>> grammars))
			{
				foreach (List<GRAMMARTYPE> g in grammars)
				{
					// Only g[0] is read, so every alternative must be non-empty; the symbols after
					// it never enter the set, matching the parser's use of the current node alone
					// to decide whether to descend.
					AddFirstPossibility_LL1(g[0], ref _hashset);
				}
			}
			else
			{
				_hashset.Add(_grammarType);
			}
		}
	}
}
