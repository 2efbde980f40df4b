/*
 * Builds the editor screen and the script-library panel as GameObjects under one Canvas, adds each
 * component, and fills in their public fields so they can reach one another. The loop is started
 * only after that wiring is done. The three text editors are shared: ApplicationScript_V3,
 * AdjustZoom, PanelOpenClose and FilesLister all hold the same three instances. Clicks and edits
 * reach FilesLister and PanelOpenClose only through the listeners added in Build.
 */
using System;
using System.IO;
using jalledex.basicIC10Compiler.FileControllers;
using jalledex.basicIC10Compiler.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TextEditor = InGameTextEditor.TextEditor;

/// <summary>
/// The program's start. A Unity player would load the main scene; here the scene is built in code
/// with the same objects and wiring, then the player loop runs it. ApplicationScript_V3 reads the
/// process's arguments, so "compile -input a.bas -output a.ic10 -error errors.txt" compiles and quits.
/// The environment variable BASIC_IC10_VERSION_URL, when set, replaces versionFileURL.
/// </summary>
public class MainScene
{
    public const string VERSION_URL_SETTING = "BASIC_IC10_VERSION_URL";

    public ApplicationScript_V3 application;
    public TextEditor inputEditor;
    public TextEditor messagesEditor;
    public TextEditor outputEditor;
    public GameObject loadingIcon;
    public Image resultBanner;
    public GameObject newVersionPopup;
    public FilesLister filesLister;
    public GameObject scriptsList;
    public TMP_InputField nameField;
    public TMP_InputField descriptionField;
    public TMP_InputField searchField;
    public Button saveButton;
    public PanelOpenClose panel;
    public Button libraryButton;
    public DeleteConfirmPopupAndAction deletePopup;
    public Button helpButton;

    static void Main()
    {
        // Build runs to completion before any frame, so every field set there is in place before
        // any Start or Update runs; Run then loops until Application.Quit is called.
        Build();
        PlayerLoop.Run();
    }

    public static MainScene Build()
    {
        MainScene scene = new MainScene();
        GameObject canvas = new GameObject("Canvas");
        // Prefabs sit under an inactive object, so only their copies run.
        GameObject prefabs = Child("Prefabs", canvas);
        prefabs.SetActive(false);

        // Editor screen
        scene.inputEditor = Child("InputEditor", canvas).AddComponent<TextEditor>();
        scene.messagesEditor = Child("MessagesEditor", canvas).AddComponent<TextEditor>();
        scene.outputEditor = Child("OutputEditor", canvas).AddComponent<TextEditor>();
        scene.loadingIcon = Child("LoadingIcon", canvas);
        scene.loadingIcon.AddComponent<LoadingIconRotation>();
        scene.resultBanner = Child("CompilerResult", canvas).AddComponent<Image>();
        scene.newVersionPopup = Child("NewVersionPopup", canvas);

        StringScriptableObject currentVersion = new StringScriptableObject();
        // Read once, from version.txt beside the program, and kept exactly as written, line
        // endings included; if the file is missing, File.ReadAllText throws and the program ends
        // before any frame runs.
        currentVersion.stringValue = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt"));

        ApplicationScript_V3 application = Child("Application", canvas).AddComponent<ApplicationScript_V3>();
        application.inputTextEditor = scene.inputEditor;
        application.errorsTextEditor = scene.messagesEditor;
        application.outputTextEditor = scene.outputEditor;
        application.loadingAnimation = scene.loadingIcon;
        application.compilerResult = scene.resultBanner;
        application.compilerResult_Red = new Color(0.8f, 0.2f, 0.2f);
        application.compilerResult_Orange = new Color(0.9f, 0.55f, 0.1f);
        application.compilerResult_Green = new Color(0.2f, 0.7f, 0.3f);
        application.currentVersion = currentVersion;
        application.newVersionPopup = scene.newVersionPopup;
        // When the variable is unset, GetEnvironmentVariable returns null, so the component keeps
        // the versionFileURL it already holds.
        application.versionFileURL = Environment.GetEnvironmentVariable(VERSION_URL_SETTING) ?? application.versionFileURL;
        scene.application = application;

        AdjustZoom zoom = Child("Zoom", canvas).AddComponent<AdjustZoom>();
        // AdjustZoom receives, through its editors list, the same three editor instances that the
        // application uses.
        zoom.editors.Add(scene.inputEditor);
        zoom.editors.Add(scene.messagesEditor);
        zoom.editors.Add(scene.outputEditor);

        scene.helpButton = Child("HelpButton", canvas).AddComponent<Button>();
        // OpenLink sits on the help button's own object, and a click calls its OpenURL.
        OpenLink openLink = scene.helpButton.gameObject.AddComponent<OpenLink>();
        scene.helpButton.onClick.AddListener(openLink.OpenURL);

        // Script library panel
        CanvasGroup background = Child("PanelBackground", canvas).AddComponent<CanvasGroup>();
        // The library background starts fully transparent and inactive, so it shows nothing and
        // runs nothing until something turns it on.
        background.alpha = 0f;
        background.gameObject.SetActive(false);
        GameObject panelObject = Child("FilesPanel", canvas);
        PanelOpenClose panel = panelObject.AddComponent<PanelOpenClose>();
        // Adding a RectTransform replaces the panel object's plain Transform, and the children
        // created below hang from it.
        panel.panel = panelObject.AddComponent<RectTransform>();
        // The panel starts at closedPositionX, with y and z at 0, before any frame runs.
        panel.panel.position = new Vector3(panel.closedPositionX, 0f, 0f);
        panel.background = background;
        panel.inputTextEditor = scene.inputEditor;
        panel.speed = 10f;
        scene.panel = panel;
        scene.libraryButton = Child("LibraryButton", canvas).AddComponent<Button>();
        // The lambda captures the local panel, which is the same instance stored in scene.panel.
        scene.libraryButton.onClick.AddListener(() => panel.TogglePanel());

        FilesLister filesLister = Child("FilesLister", panelObject).AddComponent<FilesLister>();
        scene.scriptsList = Child("ScriptsList", panelObject);
        filesLister.UIListOfScripts = scene.scriptsList;
        filesLister.ScriptsPrefab = ScriptEntryPrefab(prefabs);
        // A bare Sprite named UnavailableScript, which carries no image data.
        filesLister.notAvailableScriptImage = new Sprite();
        filesLister.notAvailableScriptImage.name = "UnavailableScript";
        // FilesLister holds the same application and the same three editors as the rest of the
        // scene, under its own field names; for example, the output editor is its codeTextEditor.
        filesLister.applicationScript_V3 = application;
        filesLister.inputTextEditor = scene.inputEditor;
        filesLister.errorsTextEditor = scene.messagesEditor;
        filesLister.codeTextEditor = scene.outputEditor;
        filesLister.panelToCloseOnOpen = panel;
        scene.nameField = Child("ScriptName", panelObject).AddComponent<TMP_InputField>();
        scene.descriptionField = Child("ScriptDescription", panelObject).AddComponent<TMP_InputField>();
        scene.searchField = Child("ScriptSearch", panelObject).AddComponent<TMP_InputField>();
        filesLister.scriptNameInputField = scene.nameField;
        filesLister.scriptDescInputField = scene.descriptionField;
        filesLister.scriptSearchInputField = scene.searchField;
        // Every change to the search text calls TriggerDelayFilter; the new text itself is
        // discarded.
        scene.searchField.onValueChanged.AddListener(_ => filesLister.TriggerDelayFilter());
        // Finishing an edit of the name calls TriggerSaveScript with true, while the Save button
        // below calls it with false.
        scene.nameField.onEndEdit.AddListener(_ => filesLister.TriggerSaveScript(true));
        scene.saveButton = Child("SaveButton", panelObject).AddComponent<Button>();
        scene.saveButton.onClick.AddListener(() => filesLister.TriggerSaveScript(false));
        // The panel and the lister now point at each other: the panel through filesListerScript,
        // the lister through panelToCloseOnOpen.
        panel.filesListerScript = filesLister;
        scene.filesLister = filesLister;

        GameObject popupObject = Child("DeleteConfirmPopup", canvas);
        // The popup object stays active, with Confirm and Cancel as its child buttons, held by
        // DeleteConfirmPopupAndAction.
        scene.deletePopup = popupObject.AddComponent<DeleteConfirmPopupAndAction>();
        scene.deletePopup.confirm = Child("Confirm", popupObject).AddComponent<Button>();
        scene.deletePopup.cancel = Child("Cancel", popupObject).AddComponent<Button>();

        // Main ignores the returned scene; the objects still run because each GameObject joins
        // PlayerLoop's object list when it is created.
        return scene;
    }

    /// <summary>
    /// One entry of the script list: its label, Open and Delete buttons, script image, and a
    /// tooltip shown on hovering.
    /// </summary>
    static GameObject ScriptEntryPrefab(GameObject prefabs)
    {
        GameObject entry = Child("ScriptEntry", prefabs);
        ScriptPrefabRefs refs = entry.AddComponent<ScriptPrefabRefs>();
        refs.label = Child("Label", entry).AddComponent<TextMeshProUGUI>();
        refs.open = Child("Open", entry).AddComponent<Button>();
        refs.delete = Child("Delete", entry).AddComponent<Button>();
        refs.script = Child("ScriptImage", entry).AddComponent<Image>();
        // The tooltip component sits on the entry itself; the object it holds as toolTip is the
        // ToolTip child, which starts hidden.
        refs.tooltip = entry.AddComponent<ShowToolTipOnHovering>();
        refs.tooltip.toolTip = Child("ToolTip", entry);
        refs.tooltip.toolTip.SetActive(false);
        return entry;
    }

    static GameObject Child(string name, GameObject parent)
    {
        // Each child starts active with a plain Transform; its scripts run only while every
        // ancestor is also active, as the inactive Prefabs object shows.
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
