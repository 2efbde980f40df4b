/*
 * Drives the compiler stages directly in-process, in the order Meta.ProcessCode, Tokenizer, Lexer,
 * Parser, Translator, Optimizer, Codegen, and checks the nodes, messages and generated
 * instructions. Since the stages share static state, tests are not run in parallel, and each test
 * that checks messages calls ErrorMessages.ResetMessages first so getAllErrors holds only its own.
 * Compile passes the collected messages to each Assert.True, so they are shown whenever a stage
 * reports failure.
 */
using System.Collections.Generic;
using System.Linq;
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.Compiler;
using Xunit;

// The compiler, ErrorMessages and Meta keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CompilerTests
{
    // The stages in the order ApplicationScript_V3's compiler thread runs them.
    static List<string> Compile(string source)
    {
        ErrorMessages.ResetMessages();
        List<ProgramNode> nodes = Lexer.ProcessNodes(Tokenizer.ProcessInputString(Meta.ProcessCode(source)));
        Assert.True(Parser.ParseNodes(nodes, out ProgramNode root), ErrorMessages.getAllErrors());
        Assert.True(Translator.TranslateNodes(root, out List<string> translated), ErrorMessages.getAllErrors());
        return Codegen.GenerateFinalCode(Optimizer.OptimizeCode(translated));
    }

    [Fact]
    public void LexerClassifiesKeywordsUnitsAndIdentifiers()
    {
        // The Tokenizer is given a list of lines here, without the Meta step.
        List<ProgramNode> nodes = Lexer.ProcessNodes(Tokenizer.ProcessInputString(new List<string> { "While c < 5 kPa", "c++", "endWhile" }));

        // At this stage only keywords, units and names get a kind; operators and numbers stay
        // UNDEFINED. The "c++" line gives three nodes.
        Assert.Equal(new[] { Lexer.NODETYPE.STRUCT_WHILE, Lexer.NODETYPE.IDENTIFIER, Lexer.NODETYPE.UNDEFINED, Lexer.NODETYPE.UNDEFINED, Lexer.NODETYPE.UNIT_KPA,
            Lexer.NODETYPE.IDENTIFIER, Lexer.NODETYPE.UNDEFINED, Lexer.NODETYPE.UNDEFINED, Lexer.NODETYPE.STRUCT_ENDWHILE }, nodes.Select(n => n.nodeType).ToArray());
        // Keys keep the case written in the source.
        Assert.Equal("While", nodes[0].key);
        Assert.Equal("kPa", nodes[4].key);
        // A unit word at the start of the next line stays a variable, so the loop parses.
        Assert.True(Parser.ParseNodes(nodes, out _), ErrorMessages.getAllErrors());
    }

    [Fact]
    public void HasherGivesTheGamesHash()
    {
        // Hash returns the game's hash as a signed decimal string; the second value is negative.
        Assert.Equal("1724793494", Hasher.Hash("ItemCoalOre"));
        Assert.Equal("-1252983604", Hasher.Hash("StructureGasSensor"));
    }

    [Fact]
    public void ProgramCompilesThroughTheWholePipeline()
    {
        List<string> code = Compile(string.Join("\n",
            "##Meta:Author=Bob",
            "##Meta:UsePutGetStackCommands=true",
            "ALIAS sensor d0",
            "ALIAS pump = d1",
            "CONST target = 20 C",
            "CONST limit = 2 MPa",
            "VAR t = 0",
            "VAR count = 0",
            "ARRAY values[3]",
            "FUNCTION twice(x)",
            "  RETURN x * 2",
            "ENDFUNCTION",
            "main:",
            "t = sensor.Temperature",
            "IF t < target THEN",
            "  pump.On = 1",
            "ELSEIF t > limit THEN",
            "  pump.On = 0",
            "ELSE",
            "  pump.Setting = \"ItemCoalOre\"",
            "ENDIF",
            "FOR i = 0 TO 2 STEP 1",
            "  values[i] = twice(i)",
            "NEXT",
            "FOREACH v IN values",
            "  count++",
            "NEXT",
            "WHILE count > 0",
            "  count--",
            "  GOSUB reset",
            "ENDWHILE",
            "GOTO main",
            "reset:",
            "pump.Setting = 0",
            "RETURN"));

        // The only message is the missing-yield warning, so everything else compiled cleanly.
        Assert.Equal("WARNING : Optimizer: No yield or wait command found in code. It will be automatically added to the main loop.\n", ErrorMessages.getAllErrors());
        // The added yield comes right after the alias lines and carries a comment.
        Assert.Equal(new[] { "alias sensor d0", "alias pump d1", "yield # Switch on-off and see the pin's names" }, code.Take(3));
        Assert.Contains("l r5 d0 Temperature", code);
        // Worked number: 20 C is 20 + 273.15 = 293.15, and the IF test is inverted to jump past
        // the body when t >= target.
        Assert.Contains("bge r5 293.15 11", code);      // 20 C
        // Worked number: 2 MPa is 2 × 1000 = 2000, and "t > limit" becomes a jump when t <= 2000.
        Assert.Contains("ble r5 2000 14", code);        // 2 MPa
        // A string value becomes the hash of that string, the same value HasherGivesTheGamesHash
        // checks.
        Assert.Contains("s d1 Setting 1724793494", code);
        Assert.Contains("mul r4 r0 2", code);           // twice(x)
        Assert.Contains("beq r1 2 23", code);           // FOR ... TO 2
        // With UsePutGetStackCommands set, the return address is stored with put on db instead of
        // being pushed. The next check makes sure no push or pop remains anywhere.
        Assert.Contains("put db r0 ra", code);          // GOSUB on the put/get stack
        Assert.DoesNotContain(code, line => line.StartsWith("push") || line.StartsWith("pop"));
        // The subroutine's RETURN becomes "j ra" directly after its last statement.
        Assert.Equal("j ra", code[code.IndexOf("s d1 Setting 0") + 1]);
        // Meta values stay readable after compiling because they are held statically.
        Assert.Equal("Bob", Meta.GetMetaValue<string>("Author"));
    }

    [Fact]
    public void StackSlotsLoopsAndRangesCompileToWorkingCode()
    {
        // A variable paged in from a slot is used through its register as a device pin.
        List<string> code = Compile("##Meta:ImmediateRegisters=1\nVAR p = 0\nVAR q = 0\nWHILE true\n p = d0.Setting\n q = d1.Setting\n"
            + " IC.Pin[q].On = p\n IC.Pin[p].On = q\n yield()\nENDWHILE");
        // drN addresses the device whose number is in register rN, so these lines show which
        // register each variable ended up in.
        Assert.Contains("s dr0 On r5", code);
        Assert.Contains("s dr5 On r0", code);

        // sp is set again once the register it was based on has changed.
        code = Compile("ARRAY values[3]\nVAR i = 0\nVAR x = 0\nWHILE true\n i = d0.Setting\n values[i] = 5\n i = i - 1\n x = values[i]\n"
            + " d1.Setting = x\n yield()\nENDWHILE");
        // The add to sp has to follow the sub on r1, so the pop reads values[i] at the new index
        // and not the old one.
        Assert.Equal(new[] { "sub r1 r1 1", "add sp 7 r1", "pop r0" }, code.Skip(code.IndexOf("sub r1 r1 1")).Take(3));

        // FOREACH over the put/get stack reads offset 0 too.
        code = Compile("##Meta:UsePutGetStackCommands=true\nARRAY values[3]\nVAR sum = 0\nWHILE true\n sum = 0\n FOREACH v IN values\n"
            + "  sum = sum + v\n NEXT\n d0.Setting = sum\n yield()\nENDWHILE");
        Assert.Contains("bge r3 0 3", code);

        // inrange around 0 checks |x| <= z.
        code = Compile("VAR x = 0\nWHILE true\n x = d0.Setting\n d1.On = inrange(x, 0, 2)\n yield()\nENDWHILE");
        // Worked example: x = -1 gives abs 1, and 1 <= 2 gives 1 (in range); x = 3 gives 0.
        Assert.Equal(new[] { "abs r0 r1", "sle r0 r0 2" }, code.Skip(code.IndexOf("abs r0 r1")).Take(2));
    }

    [Fact]
    public void NamesStartingWithTrueOrFalseStayIdentifiers()
    {
        // Tokenizer output only; "trueValue" must not split into a BOOL plus a name.
        List<ProgramNode> nodes = Tokenizer.ProcessInputString(new List<string> { "VAR trueValue = true", "falseAlarm = false" });

        Assert.Equal(new[] { Tokenizer.TOKENTYPE.IDENTIFIER, Tokenizer.TOKENTYPE.IDENTIFIER, Tokenizer.TOKENTYPE.ASSIGNER, Tokenizer.TOKENTYPE.BOOL,
            Tokenizer.TOKENTYPE.IDENTIFIER, Tokenizer.TOKENTYPE.ASSIGNER, Tokenizer.TOKENTYPE.BOOL }, nodes.Select(n => n.tokenType).ToArray());
        // Node 0 is VAR, so node 1 is the name.
        Assert.Equal("trueValue", nodes[1].key);
    }

    [Fact]
    public void QueuedMessagesGoToTheConsole()
    {
        // Both writers are kept so the finally block can restore the real console for later tests,
        // even if logging throws.
        System.IO.TextWriter output = System.Console.Out, error = System.Console.Error;
        System.IO.StringWriter console = new System.IO.StringWriter();
        System.Console.SetOut(console);
        // Output and error go to the same writer, so the three messages keep their order.
        System.Console.SetError(console);
        try
        {
            ErrorMessages.Log("info");
            ErrorMessages.LogWarning("careful");
            ErrorMessages.LogError("broken");
            ErrorMessages.UnQueueMessages();
        }
        finally
        {
            System.Console.SetOut(output);
            System.Console.SetError(error);
        }
        // EndsWith, because messages queued by earlier tests may also be flushed here. A plain log
        // has no prefix, while warnings and errors get "Warning: " and "Error: ".
        Assert.EndsWith("info\nWarning: careful\nError: broken\n", console.ToString());
    }

    [Fact]
    public void ParseErrorNamesTheCodeAndLine()
    {
        ErrorMessages.ResetMessages();
        List<ProgramNode> nodes = Lexer.ProcessNodes(Tokenizer.ProcessInputString(new List<string> { "VAR a = 1", "IF a > 1 THEN", "a = * 2", "ENDIF" }));

        Assert.False(Parser.ParseNodes(nodes, out _));
        // The failure is reported with the WARNING prefix. The line number counts from 1, and the
        // quoted code is what follows the "=".
        Assert.Equal("WARNING : Parser: Unable to parse code '* 2' into a ASSIGNATION at line 3 !\n", ErrorMessages.getAllErrors());
    }

    [Fact]
    public void MetaLinesFallBackToDefaultsAndWarn()
    {
        ErrorMessages.ResetMessages();
        // The lowercase "##meta:" prefix is still read. The second ImmediateRegisters replaces the
        // first with a warning, the Comment becomes a "# * " line, Author without "=" is ignored,
        // and the code line comes back trimmed.
        List<string> lines = Meta.ProcessCode("##meta:ImmediateRegisters=4\n##Meta:ImmediateRegisters=6\n##Meta:Comment=hello\n##Meta:Author\n var a = 1 ");

        Assert.Equal(new[] { "# * hello", "var a = 1" }, lines);
        Assert.Equal(6, Meta.GetMetaValue<int>("ImmediateRegisters"));
        // Key lookup ignores case, and Author falls back to its default because its line was
        // ignored.
        Assert.Equal("Basic IC10 Compiler", Meta.GetMetaValue<string>("author"));
        // An unknown key gives the type's default and a warning naming the key in lower case.
        Assert.Equal(0, Meta.GetMetaValue<int>("Unknown"));
        Assert.Equal("WARNING : Meta: Duplicated command 'ImmediateRegisters' will replace previous value.\n"
            + "WARNING : Meta: Missing '=' in instruction. Ignored command: Author\n"
            + "WARNING : Meta: No value declared for : unknown\n", ErrorMessages.getAllErrors());
    }
}
