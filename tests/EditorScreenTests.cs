/*
 * Tests the main editor scene started by SceneTest's StartScene: text is typed into the input
 * editor, frames are advanced, and the output, messages, result banner, loading icon and popup are
 * checked. It covers live compiling and its wait for quiet input, result colours, aborting a slow
 * compile, switching to intermediate code, the version check, zoom keys and the help link. The
 * abort test reads the private static thread field of ApplicationScript_V3's nested CompilerThread
 * through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

public class EditorScreenTests : SceneTest
{
    /// <summary>
    /// Ends with a newline, unlike the footer pattern in EarlierScreensTests.
    /// </summary>
    const string FOOTER = "# Compiled at \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d by Synenix's Basic10.\n$";

    /// <summary>
    /// n assignments plus a yield; for example, Program(130) compiles to 130 "s" lines, yield and
    /// "j 0", which makes 132 lines.
    /// </summary>
    static string Program(int lines) => string.Join("\n", Enumerable.Range(1, lines).Select(i => "d0.Setting = " + i)) + "\nyield()";

    void Type(MainScene scene, string code)
    {
        // Typing is mirrored by PrepareForChanges, then SetText, on the input editor.
        scene.inputEditor.PrepareForChanges();
        scene.inputEditor.SetText(code);
    }

    [Fact]
    public void LiveCompileShowsCodeOnceTheInputHoldsStill()
    {
        MainScene scene = StartScene();
        RunFor(0.3f);
        Type(scene, "main:\nd0.Setting = 1\nyield()\nGOTO main");

        // 0.4 s after the edit there is still no output, because compiling waits for the input to
        // stay unchanged.
        RunFor(0.4f);
        Assert.Equal("", scene.outputEditor.Text);
        RunUntil(() => scene.messagesEditor.Text.StartsWith("Compilation successful"));

        // The success message ends with the time taken in milliseconds.
        Assert.Matches("^Compilation successful :\\) great job! \\(\\d+ms\\)$", scene.messagesEditor.Text);
        Assert.Matches("^s d0 Setting 1\nyield\nj 0\n" + FOOTER, scene.outputEditor.Text);
        Assert.True(scene.resultBanner.gameObject.activeSelf);
        // A clean compile shows a green banner, and the loading icon is hidden once it is done.
        Assert.Equal(scene.application.compilerResult_Green, scene.resultBanner.color);
        Assert.False(scene.loadingIcon.activeSelf);
    }

    [Fact]
    public void BannerShowsWarningsFailuresAndEmptyInput()
    {
        MainScene scene = StartScene();
        RunFor(0.3f);

        Type(scene, "d0.Setting = 1");
        RunUntil(() => scene.resultBanner.gameObject.activeSelf);
        Assert.Equal("WARNING : Optimizer: No yield or wait command found in code. It will be automatically added to the main loop.\n", scene.messagesEditor.Text);
        // A warning still compiles but turns the banner orange.
        Assert.Equal(scene.application.compilerResult_Orange, scene.resultBanner.color);

        Type(scene, "d0.Setting = = 1");
        RunUntil(() => scene.messagesEditor.Text.Contains("Parser"));
        Assert.Equal("WARNING : Parser: Unable to parse code '= 1' into a ASSIGNATION at line 1 !\n", scene.messagesEditor.Text);
        Assert.Equal(scene.application.compilerResult_Red, scene.resultBanner.color);
        Assert.True(scene.resultBanner.gameObject.activeSelf);

        // A statement that cannot be translated fails the compile.
        Type(scene, "VAR a = 1\nVAR a = 2");
        RunUntil(() => scene.messagesEditor.Text.Contains("Translator"));
        Assert.Equal("WARNING : Translator: Variable 'a' has already been declared before line 2 !\n", scene.messagesEditor.Text);
        Assert.Equal(scene.application.compilerResult_Red, scene.resultBanner.color);
        // Unlike the UI Toolkit screen, a failed translation here clears the output.
        Assert.Equal("", scene.outputEditor.Text);

        // So does an exception in a stage, with its message and without waiting for the timeout.
        Type(scene, "VAR x = 1 / 0");
        // An exception in a stage is shown with the CRITICAL prefix and its message.
        RunUntil(() => scene.messagesEditor.Text == "CRITICAL : Attempted to divide by zero.\n");
        Assert.Equal(scene.application.compilerResult_Red, scene.resultBanner.color);

        Type(scene, "  ");
        // Input of spaces only hides both the banner and the icon, and the next assert checks they
        // stay hidden 1.2 s later.
        RunUntil(() => !scene.resultBanner.gameObject.activeSelf && !scene.loadingIcon.activeSelf);
        RunFor(1.2f);
        Assert.False(scene.resultBanner.gameObject.activeSelf);
    }

    [Fact]
    public void LoadingIconTurnsWhileCompiling()
    {
        MainScene scene = StartScene();
        Type(scene, Program(3));

        RunUntil(() => scene.loadingIcon.activeSelf);
        float angle = scene.loadingIcon.transform.eulerAngles.z;
        PlayerLoop.Frame();
        // Sleeping makes time pass between the two frames, so the icon's angle must change while
        // it is shown.
        Thread.Sleep(20);
        PlayerLoop.Frame();
        Assert.True(scene.loadingIcon.activeSelf);
        Assert.NotEqual(angle, scene.loadingIcon.transform.eulerAngles.z);
        RunUntil(() => !scene.loadingIcon.activeSelf);
    }

    [Fact]
    public void AnEditDuringACompileAbortsIt()
    {
        MainScene scene = StartScene();
        // Deeply nested brackets take the parser many seconds.
        Type(scene, "VAR a = ((((((1))))))");
        RunUntil(() => scene.loadingIcon.activeSelf);
        RunFor(0.3f);
        FieldInfo threadField = typeof(jalledex.basicIC10Compiler.UI.ApplicationScript_V3).GetNestedType("CompilerThread", BindingFlags.NonPublic).GetField("thread");
        // The field is static, so GetValue takes null and returns the compile thread now running.
        Thread slowCompile = (Thread)threadField.GetValue(null);
        Assert.True(slowCompile.IsAlive);

        Type(scene, Program(2));
        RunUntil(() => scene.outputEditor.Text.StartsWith("s d0 Setting 1"), 5f);

        // The new edit ended the slow thread, and the output is that of the newer program.
        Assert.False(slowCompile.IsAlive);
        Assert.Matches("^s d0 Setting 1\ns d0 Setting 2\nyield\nj 0\n" + FOOTER, scene.outputEditor.Text);
    }

    [Fact]
    public void LongOutputAddsTheCodegenWarning()
    {
        MainScene scene = StartScene();
        Type(scene, Program(130));

        RunUntil(() => scene.resultBanner.gameObject.activeSelf);

        // 132 is the count worked out at Program: 130 lines, yield and "j 0".
        Assert.EndsWith("WARNING : Codegen: The compiled code contains 132 lines. You may need to optimized it, reduce variables, avoid use functions, etc. or delegate part of the code to another IC.\n", scene.messagesEditor.Text);
        Assert.Equal(scene.application.compilerResult_Orange, scene.resultBanner.color);
    }

    [Fact]
    public void F1SwitchesToTheIntermediateCodeAndBack()
    {
        MainScene scene = StartScene();
        Type(scene, Program(1));
        RunUntil(() => scene.outputEditor.Text != "");
        Assert.Matches("^s d0 Setting 1\nyield\nj 0\n" + FOOTER, scene.outputEditor.Text);

        Press(KeyCode.F1);
        RunUntil(() => scene.outputEditor.Text.Contains("#L"));
        // F1 shows the intermediate code: upper-case instructions with "#L" source line marks and
        // no "j 0".
        Assert.Matches("^S d0 Setting 1 #L1\nYIELD #L2\n" + FOOTER, scene.outputEditor.Text);

        Press(KeyCode.F1);
        RunUntil(() => scene.outputEditor.Text.StartsWith("s d0"));
        Assert.Matches("^s d0 Setting 1\nyield\nj 0\n" + FOOTER, scene.outputEditor.Text);
    }

    [Fact]
    public void VersionCheckShowsThePopupOnlyForAnotherVersion()
    {
        string current = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt"));

        // StartScene is given the version text the check should find; one that differs from
        // version.txt shows the popup.
        MainScene scene = StartScene(current + ".1");
        RunUntil(() => scene.newVersionPopup.activeSelf);
        // Reset clears the previous scene before the next one starts.
        PlayerLoop.Reset();

        scene = StartScene(current);
        RunUntil(() => scene.messagesEditor.Text != "");
        RunFor(0.3f);
        Assert.False(scene.newVersionPopup.activeSelf);
        // With the same version there is no popup, and the first message reports the test folder
        // as the Stationeers path.
        Assert.Equal("Stationeers path set to '" + folder + "/'.", scene.messagesEditor.Text);
        PlayerLoop.Reset();

        scene = StartScene();
        // With no version given the check fails and says so, and no popup appears.
        RunUntil(() => scene.messagesEditor.Text == "Unable to check new compiler version online.");
        Assert.False(scene.newVersionPopup.activeSelf);
    }

    [Fact]
    public void FirstMessageWelcomesOutsideLinux()
    {
        Application.platform = RuntimePlatform.OSXPlayer;
        MainScene scene = StartScene(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt")));

        RunUntil(() => scene.messagesEditor.Text != "");

        // On a macOS player the first message is a welcome instead of the path.
        Assert.Equal("Welcome !", scene.messagesEditor.Text);
    }

    [Fact]
    public void ZoomSetsEveryEditorsFontSize()
    {
        MainScene scene = StartScene();
        PlayerLoop.Frame();
        int[] Sizes() => new[] { scene.inputEditor.fontSize, scene.messagesEditor.fontSize, scene.outputEditor.fontSize };

        Input.PressKey(KeyCode.LeftControl);
        Press(KeyCode.Plus);
        // One step per key press or scroll unit: Ctrl+Plus gives 15, Equals 16, scrolling by 2
        // gives 18, and Minus gives 17.
        Assert.Equal(new[] { 15, 15, 15 }, Sizes());
        Press(KeyCode.Equals);
        Input.mouseScrollDelta = new Vector2(0, 2);
        PlayerLoop.Frame();
        Assert.Equal(new[] { 18, 18, 18 }, Sizes());
        Press(KeyCode.Minus);
        Assert.Equal(new[] { 17, 17, 17 }, Sizes());

        Input.PressKey(KeyCode.AltGr);
        Press(KeyCode.Plus);
        Input.ReleaseKey(KeyCode.AltGr);
        Input.ReleaseKey(KeyCode.LeftControl);
        Press(KeyCode.Plus);
        // AltGr held with Ctrl, and Plus without Ctrl, both leave the size at 17.
        Assert.Equal(new[] { 17, 17, 17 }, Sizes());

        // On macOS Cmd zooms.
        Application.platform = RuntimePlatform.OSXPlayer;
        Input.PressKey(KeyCode.LeftCommand);
        Press(KeyCode.KeypadMinus);
        // With the platform set to macOS, Cmd with keypad minus takes 17 down to 16.
        Assert.Equal(new[] { 16, 16, 16 }, Sizes());
    }

    [Fact]
    public void HelpButtonOpensTheLinkWithTheSystemsHandler()
    {
        string opened = Path.Combine(folder, "opened.txt");
        // A fake xdg-open, put first on PATH, writes its first argument to opened.txt.
        File.WriteAllText(Path.Combine(folder, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "xdg-open")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            MainScene scene = StartScene();
            PlayerLoop.Frame();

            scene.helpButton.onClick.Invoke();

            RunUntil(() => File.Exists(opened) && File.ReadAllText(opened) != "");
            // echo adds the newline after the URL taken from the button's OpenLink.
            Assert.Equal(scene.helpButton.GetComponent<OpenLink>().url + "\n", File.ReadAllText(opened));
        }
        finally
        {
            // PATH is restored even if the test fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
