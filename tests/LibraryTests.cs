/*
 * Exercises the script library of the scene that SceneTest builds. Each test lays out script
 * folders under the temporary folder's scripts directory, starts the scene and lets frames run. It
 * then checks the list entries, the files on disk and the editor fields. WriteScript and
 * WriteLibrary write the instruction.xml and optional basic_source.bas pairs that the library
 * reads, and Entries, Titles and Entry read the list's children back through their
 * ScriptPrefabRefs. Timed behaviour is waited on with RunUntil and RunFor instead of fixed frame
 * counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using jalledex.basicIC10Compiler.FileControllers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LibraryTests : SceneTest
{
    /// <summary>
    /// These two dates set the expected order, with the newer entry listed first.
    /// </summary>
    static readonly DateTime older = new DateTime(2024, 3, 1);
    static readonly DateTime newer = new DateTime(2024, 5, 1);

    /// <summary>
    /// The first test checks that the lister's folder is the temporary folder, so this is where the
    /// library looks for scripts.
    /// </summary>
    string Scripts => Path.Combine(folder, "scripts");

    /// <summary>
    /// instruction.xml is always written, and basic_source.bas only when source is given. Without
    /// source the entry has compiled instructions but nothing to load into the editor, and the
    /// listing test expects such an entry to be greyed.
    /// </summary>
    void WriteScript(string folderName, string title, string author, string description, DateTime date, string source = null)
    {
        // CreateDirectory returns the existing folder if there is one, so this also writes into a
        // folder made earlier.
        string path = Directory.CreateDirectory(Path.Combine(Scripts, folderName)).FullName;
        // DateTime is stored as a tick count from the epoch built here. The save test adds the
        // ticks back onto the same epoch, so both must use the same base.
        new XDocument(new XElement("InstructionData",
            new XElement("DateTime", (date - new DateTime(1601, 1, 1)).Ticks),
            new XElement("GameVersion", "0.2"),
            new XElement("Title", title),
            new XElement("Description", description),
            new XElement("Author", author),
            new XElement("Instructions", "yield"),
            new XElement("WorkshopFileHandle", "0"))).Save(Path.Combine(path, "instruction.xml"));
        if (source != null) File.WriteAllText(Path.Combine(path, "basic_source.bas"), source);
    }

    /// <summary>
    /// Gives three listable scripts plus one folder with no instruction.xml, which is expected to
    /// be left out. The Pump date falls between the other two, so the expected order is Cooler,
    /// Pump, Heater.
    /// </summary>
    void WriteLibrary()
    {
        WriteScript("Older", "Heater", "Ann", "warms the base", older, "d0.On = 1\nyield()");
        WriteScript("Newer", "Cooler", "Bob", "cools the base", newer, "d1.On = 1\nyield()");
        WriteScript("Compiled", "Pump", "Cid", "from the game", new DateTime(2024, 4, 1));
        Directory.CreateDirectory(Path.Combine(Scripts, "NoInstructions"));
    }

    /// <summary>
    /// ToShortDateString uses the current culture, so the expected text follows the same culture as
    /// the label.
    /// </summary>
    static string Label(string title, string author, DateTime date, string description) =>
        string.Format("{0} (by {1})\nModified on {2}\n{3}", title, author, date.ToShortDateString(), description);

    List<ScriptPrefabRefs> Entries(MainScene scene) =>
        scene.scriptsList.transform.Cast<Transform>().Select(t => t.GetComponent<ScriptPrefabRefs>()).ToList();

    /// <summary>
    /// Takes the label up to the first space, so a label such as "My/Script (by ...)" yields
    /// "My/Script". A title containing a space would be cut short.
    /// </summary>
    List<string> Titles(MainScene scene) => Entries(scene).Select(e => e.label.text.Split(' ')[0]).ToList();

    /// <summary>
    /// Single throws unless exactly one label starts with the title, so each fixture title must not
    /// be the prefix of another.
    /// </summary>
    ScriptPrefabRefs Entry(MainScene scene, string title) => Entries(scene).Single(e => e.label.text.StartsWith(title));

    /// <summary>
    /// Two frames after building give the listing time to exist before the tests read it.
    /// </summary>
    MainScene StartLibrary()
    {
        MainScene scene = StartScene();
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        return scene;
    }

    /// <summary>
    /// Clicking starts a slide, and the wait ends once the panel's x is within 0.4 of its open
    /// position.
    /// </summary>
    void OpenPanel(MainScene scene)
    {
        scene.libraryButton.onClick.Invoke();
        RunUntil(() => Math.Abs(scene.panel.panel.position.x - scene.panel.openPositionX) < 0.4f);
    }

    /// <summary>
    /// Expects newest-first order by stored date. An entry without source must not open, shows the
    /// unavailable sprite and a tooltip, and hides its delete button. An entry with source shows
    /// the reverse.
    /// </summary>
    [Fact]
    public void ListsScriptFoldersNewestFirstAndGreysThoseWithoutSource()
    {
        Directory.CreateDirectory(Path.Combine(folder, "scripts"));
        WriteLibrary();

        MainScene scene = StartLibrary();

        // With persistentDataPath set to the temporary folder, the lister's folder is that folder
        // with a trailing slash.
        Assert.Equal(folder + "/", FilesLister.stationeersFolder);
        Assert.Equal(new[] { Label("Cooler", "Bob", newer, "cools the base"), Label("Pump", "Cid", new DateTime(2024, 4, 1), "from the game"), Label("Heater", "Ann", older, "warms the base") },
            Entries(scene).Select(e => e.label.text));
        ScriptPrefabRefs greyed = Entry(scene, "Pump");
        Assert.False(greyed.open.interactable);
        Assert.Same(scene.filesLister.notAvailableScriptImage, greyed.script.sprite);
        Assert.True(greyed.tooltip.isActive);
        Assert.False(greyed.delete.gameObject.activeSelf);
        ScriptPrefabRefs editable = Entry(scene, "Heater");
        Assert.True(editable.open.interactable);
        Assert.Null(editable.script.sprite);
        Assert.False(editable.tooltip.isActive);
        Assert.True(editable.delete.gameObject.activeSelf);
    }

    [Fact]
    public void GameFolderIsTheSteamProtonPrefixWhenSteamIsInstalled()
    {
        // persistentDataPath sits under .config/unity3d inside the temporary folder, which plays
        // the user's home, and the steam folder is created beside it in that home.
        Application.persistentDataPath = Path.Combine(folder, ".config", "unity3d");
        string steam = Directory.CreateDirectory(Path.Combine(folder, ".steam", "steam")).FullName;
        string game = Path.Combine(steam, "steamapps/compatdata/544550/pfx/drive_c/users/steamuser/Documents/My Games/Stationeers");

        MainScene scene = StartLibrary();

        Assert.Equal(game, FilesLister.stationeersFolder);
        // The lister is expected to create the scripts directory inside the derived game folder.
        Assert.True(Directory.Exists(Path.Combine(game, "scripts")));
    }

    /// <summary>
    /// Older gets stray text after a complete document, while Newer is cut off mid-document.
    /// </summary>
    [Fact]
    public void DamagedInstructionsAreCutOrRestored()
    {
        WriteLibrary();
        string damaged = Path.Combine(Scripts, "Older", "instruction.xml");
        string whole = File.ReadAllText(damaged);
        File.AppendAllText(damaged, "\u0080\u0080 old data</Title></InstructionData>");
        string broken = Path.Combine(Scripts, "Newer", "instruction.xml");
        File.WriteAllText(broken, "<InstructionData><Title>Cooler</Title>");

        MainScene scene = StartLibrary();

        // The damaged file is expected to be copied whole into backup_instruction.xml and then cut
        // back to its valid part. The truncated file stays as it was, and its entry is dropped,
        // leaving Pump then Heater.
        Assert.Equal(whole + "\u0080\u0080 old data</Title></InstructionData>", File.ReadAllText(Path.Combine(Scripts, "Older", "backup_instruction.xml")));
        Assert.Equal(whole, File.ReadAllText(damaged));
        Assert.Equal("<InstructionData><Title>Cooler</Title>", File.ReadAllText(broken));
        Assert.Equal(new[] { "Pump", "Heater" }, Titles(scene));
    }

    /// <summary>
    /// 'BASE' matches both descriptions regardless of case. After 0.3 seconds nothing is filtered
    /// yet. 'cid' matches only the Pump entry's author, and a whitespace query brings back all
    /// three.
    /// </summary>
    [Fact]
    public void SearchListsMatchesHalfASecondAfterTyping()
    {
        WriteLibrary();
        MainScene scene = StartLibrary();

        scene.searchField.text = "BASE";
        RunFor(0.3f);
        Assert.Equal(3, Entries(scene).Count);
        RunUntil(() => Entries(scene).Count == 2);
        Assert.Equal(new[] { "Cooler", "Heater" }, Titles(scene));

        scene.searchField.text = "cid";
        RunUntil(() => Entries(scene).Count == 1);
        Assert.Equal(new[] { "Pump" }, Titles(scene));

        scene.searchField.text = " ";
        RunUntil(() => Entries(scene).Count == 3);
    }

    [Fact]
    public void OpenLoadsTheScriptIntoTheEditor()
    {
        WriteLibrary();
        MainScene scene = StartLibrary();
        OpenPanel(scene);

        // Opening fills the source, name and description, reports a message and slides the panel
        // back closed.
        Entry(scene, "Heater").open.onClick.Invoke();

        Assert.Equal("d0.On = 1\nyield()", scene.inputEditor.Text);
        Assert.Equal("Heater", scene.nameField.text);
        Assert.Equal("warms the base", scene.descriptionField.text);
        Assert.Equal("Script 'Heater' loaded into editor.", scene.messagesEditor.Text);
        RunUntil(() => Math.Abs(scene.panel.panel.position.x - scene.panel.closedPositionX) < 0.4f);
    }

    [Fact]
    public void SaveWritesTheSourceAndInstructions()
    {
        // setting.xml in the data folder supplies the version expected in GameVersion.
        File.WriteAllText(Path.Combine(folder, "setting.xml"), "<SettingData><SettingsVersion>0.2.5000.1</SettingsVersion></SettingData>");
        MainScene scene = StartLibrary();
        scene.inputEditor.SetText("##Meta:Author=Dee\nd0.On = 1\nyield()");
        OpenPanel(scene);

        scene.saveButton.onClick.Invoke();
        // Saving without a name only reports this message.
        RunUntil(() => scene.messagesEditor.Text == "Set a name to the script before saving it !");

        // The slash is expected to be dropped from the folder name, MyScript, but kept in the
        // Title and in the message.
        scene.nameField.text = "My/Script";
        scene.descriptionField.text = "turns it on";
        // Control is held across the frame in which Press sends S, making Ctrl+S.
        Input.PressKey(KeyCode.LeftControl);
        Press(KeyCode.S);
        Input.ReleaseKey(KeyCode.LeftControl);
        RunUntil(() => scene.messagesEditor.Text == "Script 'My/Script' saved successfully!");

        string saved = Path.Combine(Scripts, "MyScript");
        Assert.Equal("##Meta:Author=Dee\nd0.On = 1\nyield()", File.ReadAllText(Path.Combine(saved, "basic_source.bas")));
        XElement data = XDocument.Load(Path.Combine(saved, "instruction.xml")).Root;
        long ticks = long.Parse(data.Element("DateTime").Value);
        // The stored ticks, added onto the same epoch that WriteScript uses, must give a time
        // within the last minute.
        Assert.InRange(new DateTime(1601, 1, 1).AddTicks(ticks), DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Equal("0.2.5000.1", data.Element("GameVersion").Value);
        Assert.Equal("My/Script", data.Element("Title").Value);
        Assert.Equal("turns it on", data.Element("Description").Value);
        Assert.Equal("Dee", data.Element("Author").Value);
        // Instructions hold the compiled output, so 'd0.On = 1' appears as 's d0 On 1'.
        Assert.Equal(scene.outputEditor.Text, data.Element("Instructions").Value);
        Assert.StartsWith("s d0 On 1\nyield\n", scene.outputEditor.Text);
        RunUntil(() => Titles(scene).SequenceEqual(new[] { "My/Script" }));

        // Enter in the name field saves too; leaving the field without Enter does not.
        scene.inputEditor.SetText("d0.On = 0\nyield()");
        // Without Return held, ending the edit must not save, so after 0.2 seconds the file still
        // holds the first source.
        scene.nameField.onEndEdit.Invoke("My/Script");
        RunFor(0.2f);
        Assert.Equal("##Meta:Author=Dee\nd0.On = 1\nyield()", File.ReadAllText(Path.Combine(saved, "basic_source.bas")));
        Input.PressKey(KeyCode.Return);
        scene.nameField.onEndEdit.Invoke("My/Script");
        Input.ReleaseKey(KeyCode.Return);
        RunUntil(() => File.ReadAllText(Path.Combine(saved, "basic_source.bas")) == "d0.On = 0\nyield()");
        // The new source has no ##Meta:Author line, so the author falls back to this text.
        RunUntil(() => XDocument.Load(Path.Combine(saved, "instruction.xml")).Root.Element("Author").Value == "Basic IC10 Compiler");

        // A save whose write fails leaves the next one working.
        string source = Path.Combine(saved, "basic_source.bas");
        // A directory at the source path makes the first save's file write fail. Removing it
        // before the second click lets that save write the file.
        File.Delete(source);
        Directory.CreateDirectory(source);
        scene.saveButton.onClick.Invoke();
        Directory.Delete(source);
        scene.saveButton.onClick.Invoke();
        RunUntil(() => File.Exists(source));
    }

    [Fact]
    public void DeleteAsksForConfirmation()
    {
        WriteLibrary();
        MainScene scene = StartLibrary();
        Assert.False(scene.deletePopup.gameObject.activeSelf);
        OpenPanel(scene);

        // Delete only opens the popup. Cancel closes it and keeps the folder, while confirm
        // removes the Older folder and the list refreshes to Cooler and Pump.
        Entry(scene, "Heater").delete.onClick.Invoke();
        Assert.True(scene.deletePopup.gameObject.activeSelf);
        scene.deletePopup.cancel.onClick.Invoke();
        Assert.False(scene.deletePopup.gameObject.activeSelf);
        Assert.True(Directory.Exists(Path.Combine(Scripts, "Older")));

        Entry(scene, "Heater").delete.onClick.Invoke();
        scene.deletePopup.confirm.onClick.Invoke();
        Assert.False(scene.deletePopup.gameObject.activeSelf);
        Assert.False(Directory.Exists(Path.Combine(Scripts, "Older")));
        RunUntil(() => Titles(scene).SequenceEqual(new[] { "Cooler", "Pump" }));
    }

    [Fact]
    public void PanelSlidesFadesAndBlocksTyping()
    {
        MainScene scene = StartLibrary();
        CanvasGroup background = scene.panel.background;
        // The Later script is written after the scene has listed the library, so it is expected to
        // appear only after the panel closes.
        Directory.CreateDirectory(Path.Combine(Scripts, "Later"));
        WriteScript("Later", "Later", "Eve", "added while open", newer, "yield()");

        scene.libraryButton.onClick.Invoke();
        RunFor(0.1f);
        // After 0.1 seconds the panel is mid-slide, strictly between its closed and open
        // positions.
        Assert.InRange(scene.panel.panel.position.x, scene.panel.closedPositionX + 0.1f, scene.panel.openPositionX - 0.4f);
        Assert.True(background.gameObject.activeSelf);
        RunUntil(() => Math.Abs(scene.panel.panel.position.x - scene.panel.openPositionX) < 0.4f);
        // Once the panel is open the background is partly opaque, typed text does not reach the
        // editor, and the list is empty.
        Assert.InRange(background.alpha, 0.7f, 0.75f);
        Input.inputString = "abc";
        PlayerLoop.Frame();
        Assert.Equal("", scene.inputEditor.Text);
        Assert.Empty(Entries(scene));

        scene.libraryButton.onClick.Invoke();
        RunUntil(() => Math.Abs(scene.panel.panel.position.x - scene.panel.closedPositionX) < 0.4f);
        // One more frame after reaching the closed position is needed before the background is
        // expected to be hidden.
        PlayerLoop.Frame();
        Assert.False(background.gameObject.activeSelf);
        Assert.Equal(new[] { "Later" }, Titles(scene));
        Input.inputString = "abc";
        PlayerLoop.Frame();
        Assert.Equal("abc", scene.inputEditor.Text);
    }

    [Fact]
    public void TooltipShowsOnlyOnGreyedEntries()
    {
        WriteLibrary();
        MainScene scene = StartLibrary();
        ShowToolTipOnHovering greyed = Entry(scene, "Pump").tooltip;
        ShowToolTipOnHovering editable = Entry(scene, "Cooler").tooltip;

        // Pointer events are called directly. The tooltip appears on enter and hides on exit for
        // the greyed entry, but an editable entry never shows it.
        greyed.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData());
        Assert.True(greyed.toolTip.activeSelf);
        greyed.OnPointerExit(new UnityEngine.EventSystems.PointerEventData());
        Assert.False(greyed.toolTip.activeSelf);

        editable.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData());
        Assert.False(editable.toolTip.activeSelf);
    }
}
