/*
 * Tests the older editor screens by adding their components to GameObjects and advancing frames
 * with SceneTest's RunFor and RunUntil. The TextMeshPro screen and line numbers use TMP_InputField
 * children made by Child. The UI Toolkit screens share a UIDocument built by Document, and Field
 * finds each area's code field by name.
 */
using System;
using System.IO;
using jalledex.basicIC10Compiler.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The earlier editor screens, on hosts that hold their GameObjects as a scene would; the UI
/// Toolkit screen reads the layout shipped with the program.
/// </summary>
public class EarlierScreensTests : SceneTest
{
    const string FOOTER = "# Compiled at \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d by Synenix's Basic10.$";

    static T Child<T>(GameObject parent, string name) where T : Component
    {
        // Each field gets its own child GameObject under the host, so the screen finds them in a
        // hierarchy.
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child.AddComponent<T>();
    }

    static UIDocument Document(GameObject host)
    {
        UIDocument document = host.AddComponent<UIDocument>();
        // The stub VisualTreeAsset loads this file when rootVisualElement is first read.
        document.visualTreeAsset = new VisualTreeAsset(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainUI_V2.uxml"));
        return document;
    }

    /// <summary>
    /// The area is found by name first, because each area holds its own TextField named
    /// CodeDisplay.
    /// </summary>
    static TextField Field(UIDocument document, string area) => document.rootVisualElement.Q<VisualElement>(area).Q<TextField>("CodeDisplay");

    [Fact]
    public void TextMeshProScreenCompilesOnceTheTextHoldsStill()
    {
        GameObject mainUI = new GameObject("MainUI");
        ApplicationScript screen = mainUI.AddComponent<ApplicationScript>();
        screen.codeInput = Child<TMP_InputField>(mainUI, "codeInput");
        screen.codeOutput = Child<TMP_InputField>(mainUI, "codeOutput");

        // With empty input, nothing is compiled however long the screen runs.
        RunFor(2.3f);
        Assert.Equal("", screen.codeOutput.text);
        screen.codeInput.text = "d0.Setting = 1\nyield()";
        // Still empty 1.5 s after the edit: the screen waits for the text to stay unchanged before
        // compiling.
        RunFor(1.5f);
        Assert.Equal("", screen.codeOutput.text);

        RunUntil(() => screen.codeOutput.text != "", 5f);
        Assert.Matches("^s d0 Setting 1\nyield\nj 0\n" + FOOTER, screen.codeOutput.text);

        // A failed translation leaves the last output; two polls see the text and compile it.
        screen.codeInput.text = "VAR a = 1\nVAR a = 2";
        // 4.2 s leaves time for two polls after the edit, yet the output still holds the last
        // successful result.
        RunFor(4.2f);
        Assert.Matches("^s d0 Setting 1\n", screen.codeOutput.text);
    }

    [Fact]
    public void LineNumbersFollowTheTextMeshProInput()
    {
        GameObject mainUI = new GameObject("MainUI");
        ShowLinesNumbers numbers = mainUI.AddComponent<ShowLinesNumbers>();
        numbers.codeInput = Child<TMP_InputField>(mainUI, "codeInput");
        numbers.lineNumbers = Child<TMP_InputField>(mainUI, "lineNumbers");
        // Numbering starts at 5: three lines give "5\n6\n7\n", each number followed by a newline.
        numbers.startAt = 5;

        numbers.codeInput.text = "a\nb\nc";

        RunUntil(() => numbers.lineNumbers.text == "5\n6\n7\n", 3f);
    }

    [Fact]
    public void UIToolkitScreenCompilesAndStopsEscape()
    {
        GameObject host = new GameObject("UIDocument");
        UIDocument document = Document(host);
        ApplicationScript_V2 screen = host.AddComponent<ApplicationScript_V2>();
        screen.AppUIDocument = document;
        TextField input = Field(document, "InputCode");
        TextField output = Field(document, "OutputCode");
        TextField errors = Field(document, "ErrorCode");

        input.text = "d0.Setting = 1";
        RunUntil(() => output.value != "", 4f);
        Assert.Matches("^s d0 Setting 1\n" + FOOTER, output.value);
        // Warnings go to the ErrorCode area while the code still compiles.
        Assert.Equal("WARNING : Optimizer: No yield or wait command found in code. It will be automatically added to the main loop.\n", errors.value);

        input.text = "d0.Setting = = 1";
        RunUntil(() => errors.value.Contains("Parser"), 4f);
        Assert.Equal("WARNING : Parser: Unable to parse code '= 1' into a ASSIGNATION at line 1 !\n", errors.value);
        // A parse failure replaces the messages but leaves the last good output in place.
        Assert.Matches("^s d0 Setting 1\n", output.value);

        input.text = "VAR a = 1\nVAR a = 2";
        RunUntil(() => errors.value.Contains("Translator"), 4f);
        Assert.Equal("WARNING : Translator: Variable 'a' has already been declared before line 2 !\n", errors.value);
        Assert.Matches("^s d0 Setting 1\n", output.value);

        int keysReachingTheField = 0;
        // Registered after the screen's own handlers, in the bubble phase on the field itself.
        input.RegisterCallback<KeyDownEvent>(evt => keysReachingTheField++);
        KeyDownEvent escape = new KeyDownEvent { keyCode = KeyCode.Escape };
        input.SendEvent(escape);
        input.SendEvent(new KeyDownEvent { keyCode = KeyCode.S });
        // The screen stops Escape and prevents its default before it reaches the field, so only
        // the S key is counted.
        Assert.True(escape.isPropagationStopped && escape.isDefaultPrevented);
        Assert.Equal(1, keysReachingTheField);
    }

    [Fact]
    public void LineNumbersOfAUIToolkitField()
    {
        GameObject host = new GameObject("UIDocument");
        UIDocument document = Document(host);
        ShowLineNumbers_V2 numbers = host.AddComponent<ShowLineNumbers_V2>();
        numbers.textFieldName = "OutputCode";
        numbers.lineStartAt = 0;
        // A field marked not editable becomes read-only; the other area is left editable, as the
        // last assert shows.
        numbers.editableField = false;
        Field(document, "OutputCode").value = "a\nb";

        // Numbering starts at 0 here, so two lines give "0\n1\n".
        RunUntil(() => document.rootVisualElement.Q<VisualElement>("OutputCode").Q<Label>("LineNumbers").text == "0\n1\n", 2f);

        Assert.True(Field(document, "OutputCode").isReadOnly);
        Assert.False(Field(document, "InputCode").isReadOnly);
    }

    [Fact]
    public void KeywordsAreHighlightedAsRichText()
    {
        GameObject host = new GameObject("UIDocument");
        UIDocument document = Document(host);
        KeywordsHighlighter_V2 highlighter = host.AddComponent<KeywordsHighlighter_V2>();
        highlighter.textFieldName = "InputCode";
        // Mixed CRLF and LF line ends, a bracket index and a comment line.
        Field(document, "InputCode").value = "VAR a = 1\r\nif a[0] > 2 THEN\n# note";
        Label highlights = document.rootVisualElement.Q<VisualElement>("InputCode").Q<Label>("CodeHighlights");

        // Carriage returns leave the field on the first full pass.
        RunUntil(() => highlights.text == "<color=#1b8dca>VAR</color> a <color=#1b8dca>=</color> <color=#39A7FF>1</color>\n"
            + "<color=#De8923>if</color> a<color=#Fd8900>[</color>0<color=#Fd8900>]</color> <color=#61ff7c>></color> <color=#39A7FF>2</color> <color=#De8923>THEN</color>\n"
            + "<color=#5C5470># note</color>", 4f);
        // The highlighter writes the value back without the carriage return.
        Assert.Equal("VAR a = 1\nif a[0] > 2 THEN\n# note", Field(document, "InputCode").value);
    }
}
