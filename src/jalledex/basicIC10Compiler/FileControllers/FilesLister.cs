/*
 * Manages the on-disk library of saved scripts for the editor UI. Start resolves the Stationeers
 * folder per platform, makes sure its scripts subfolder exists, reads the game version from
 * setting.xml and builds the list; each subfolder holding instruction.xml becomes a ScriptFile,
 * sorted newest first and drawn as prefab entries filtered by the search field. Typing in the
 * search field restarts a half-second countdown in Update before the list is redrawn. Saving runs
 * as a coroutine, started by Ctrl+S (Cmd+S on macOS) or a UI call, that compiles first, then
 * writes basic_source.bas and a serialized InstructionData into a folder named after the script.
 */
using jalledex.basicIC10Compiler.UI;
using InGameTextEditor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Xml.Serialization;
using TextEditor = InGameTextEditor.TextEditor;

namespace jalledex.basicIC10Compiler.FileControllers
{
    public class FilesLister : MonoBehaviour
    {
        /// <summary>
        /// Every parsed folder, including invalid ones, which FilterAndShowResults skips.
        /// </summary>
        public List<ScriptFile> allScripts = new List<ScriptFile>();

        /// <summary>
        /// Static and public; Start sets it, defaulting to persistentDataPath when no
        /// platform-specific folder is found.
        /// </summary>
        public static string stationeersFolder="";
        private string scriptsFolder = "";
        /// <summary>
        /// Written into each saved instruction.xml; Start sets a default that GetGameVersion may
        /// replace.
        /// </summary>
        private string gameVersion = "";

        public GameObject UIListOfScripts;
        public GameObject ScriptsPrefab;
        public Sprite notAvailableScriptImage;

        public ApplicationScript_V3 applicationScript_V3;
        public TextEditor inputTextEditor;
        public TextEditor errorsTextEditor;
        public TextEditor codeTextEditor;
        public PanelOpenClose panelToCloseOnOpen;
        public TMP_InputField scriptNameInputField;
        public TMP_InputField scriptDescInputField;
        public TMP_InputField scriptSearchInputField;

        /// <summary>
        /// Set while a save coroutine runs, so a second request is ignored until it ends.
        /// </summary>
        private bool saveStarted = false;
        /// <summary>
        /// Seconds left before the pending search filter runs; zero or less means none is pending.
        /// </summary>
        public float timeLeftBeforeFilter = 0f;

        // Start is called before the first frame update
        void Start()
        {
            // Get user folder for Documents.
            stationeersFolder = Application.persistentDataPath + Path.DirectorySeparatorChar;
            // On Windows the game folder is Documents/My Games/Stationeers; an empty Documents
            // path keeps the persistentDataPath default.
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (documentsPath != "")
                {
                    stationeersFolder = Path.Combine(documentsPath, "My Games", "Stationeers");
                }
            }
            else if (Application.platform == RuntimePlatform.LinuxPlayer)
            {
                /////////////////////////////////////////////////////////////////
                // This section was build accordingly to the forum answer below.
                // https://forum.unity.com/threads/apppath-returns-root-when-using-proton-and-steam.1127111/#post-7177057

                // Typical Proton/Steam Mod Directory 
                // /home/USER/.steam/steam/steamapps/compatdata/544550/pfx/drive_c/users/steamuser/Documents/My Games/Stationeers/scripts

                string[] splittedPath = Application.persistentDataPath.SafeSplit('/');
                // Built from the user's home, the first two folders of persistentDataPath
                // (/home/USER). SafeSplit pads missing segments with "", so a short path does not
                // throw here.
                string steamFolder = Path.Combine("/", splittedPath[1], splittedPath[2], ".steam", "steam");

                // if not found, try 
                if (!Directory.Exists(steamFolder))
                {
                    // Second known Steam location, tried when ~/.steam/steam is absent.
                    steamFolder = Path.Combine("/", splittedPath[1], splittedPath[2], ".steam", "debian-installation");                    
                }
                if (Directory.Exists(steamFolder))
                {
                    // Only when a Steam folder exists; otherwise the persistentDataPath default
                    // stays.
                    stationeersFolder = Path.Combine(steamFolder, "steamapps/compatdata/544550/pfx/drive_c/users/steamuser/Documents/My Games/Stationeers");
                }                
            }



            // Created up front so GetDirectories in UpdateScriptsList does not throw for a missing
            // folder.
            scriptsFolder = Path.Combine(stationeersFolder, "scripts");
            if (!Directory.Exists(scriptsFolder))
                Directory.CreateDirectory(scriptsFolder);

            ErrorMessages.LogFormat("Scripts folder set to '{0}'.", scriptsFolder);




            // Used when setting.xml is missing or has no SettingsVersion.
            gameVersion = "0.2.4297.19997";
            GetGameVersion();

            // Must follow the scriptsFolder assignment, which it reads.
            UpdateScriptsList();
        }

        // Update is called once per frame
        void Update()
        {
            // Test for Shortcuts CMD+S or CTRL+S (for Mac or Windows)
            bool shortcutKey = false;
            if (Util.IsMacOS())
            {
                // Right Alt and AltGr must be up, so combinations typed with them are not taken as
                // the save shortcut.
                if ((Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) &&
                    !Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt))
                    shortcutKey = true;
            }
            else
            {
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                    !Input.GetKey(KeyCode.AltGr) && !Input.GetKey(KeyCode.RightAlt))
                    shortcutKey = true;
            }

            if (shortcutKey)
            {
                // GetKeyDown fires once per press, so holding S starts one save, and false skips
                // the Enter check.
                if (Input.GetKeyDown(KeyCode.S))
                {                    
                    TriggerSaveScript(false);
                }
            }


            // TriggerDelayFilter resets the countdown to 0.5 s on each call, so calls at 0.0 s and
            // 0.3 s give a single filter pass at about 0.8 s.
            if (timeLeftBeforeFilter > 0)
            {
                timeLeftBeforeFilter -= Time.deltaTime;
                if (timeLeftBeforeFilter <= 0f)
                {
                    FilterAndShowResults();
                }
            }

        }

        /// <summary>
        /// Rescans the disk and redraws; scripts changed outside the app show up only after this
        /// runs.
        /// </summary>
        public void UpdateScriptsList()
        {
            allScripts.Clear();

            // Retrieval of all scripts in WindowsScriptsFolder
            string[] subDirectoriesInAccessibleScripts = Directory.GetDirectories(scriptsFolder);
            foreach (string subDirPath in subDirectoriesInAccessibleScripts)
            {
                string instructionFilePath = Path.Combine(subDirPath, "instruction.xml");
                if (!File.Exists(instructionFilePath))
                {
                    // Not a valid folder script
                    continue;
                }
                // Parse file to retrieve infos about the script.

                ScriptFile scriptFile = new ScriptFile(subDirPath);
                allScripts.Add(scriptFile);
            }

            // Descending by date, newest first; a script whose DateTime could not be read keeps
            // the time of its scan and so sorts near the top.
            allScripts.Sort(delegate (ScriptFile script1, ScriptFile script2) {
                return script2.dateTime.CompareTo(script1.dateTime);
            });

            FilterAndShowResults();
        }

        public void TriggerDelayFilter()
        {
            timeLeftBeforeFilter = 0.5f;
        }

        /// <summary>
        /// Clears the UI list and rebuilds it from allScripts, showing only valid scripts that
        /// match the search text.
        /// </summary>
        public void FilterAndShowResults()
        {
            // remove existing UI entries.
            foreach (Transform child in UIListOfScripts.transform)
            {
                GameObject.Destroy(child.gameObject);
            }

            // We need to search with our filter
            List<ScriptFile> filteredScripts;
            // A blank or whitespace-only search shows every script; otherwise the raw text is
            // lowercased but not trimmed, so " pump" needs the leading space to match.
            if (this.scriptSearchInputField.text.Trim()!="")
            {
                string _filter = this.scriptSearchInputField.text.ToLower();
                filteredScripts = new List<ScriptFile>();
                foreach (ScriptFile oneScript in allScripts)
                {
                    // Case-insensitive substring match on title, description or author.
                    if (oneScript.title.ToLower().Contains(_filter) || oneScript.description.ToLower().Contains(_filter) || oneScript.author.ToLower().Contains(_filter)) { 
                        filteredScripts.Add(oneScript); 
                    }
                }
            }
            else
            {
                filteredScripts = allScripts;
            }

            ///////////////////
            // Fill the UI with the scripts already known.
            foreach (ScriptFile oneScript in filteredScripts)
            {
                if (!oneScript.isValid) continue;

                GameObject newFileItem = GameObject.Instantiate(ScriptsPrefab, UIListOfScripts.transform);
                ScriptPrefabRefs newFileItemRef;
                if (newFileItem.TryGetComponent<ScriptPrefabRefs>(out newFileItemRef))
                {
                    newFileItemRef.label.text = oneScript.ToString();
                    if (oneScript.isEditable)
                    {
                        // Route the OPEN button to load the script into the editor
                        newFileItemRef.open.onClick.AddListener(() => {
                            // Loads the content read at scan time, not a fresh copy from disk.
                            inputTextEditor.PrepareForChanges();
                            inputTextEditor.SetText(oneScript.scriptContent);
                            panelToCloseOnOpen.TogglePanel(true);
                            scriptNameInputField.text = oneScript.title;
                            scriptDescInputField.text = oneScript.description;

                            // Show a message in the BottomOutput Panel
                            errorsTextEditor.PrepareForChanges();
                            errorsTextEditor.SetText(string.Format("Script '{0}' loaded into editor.", oneScript.title));
                        });

                        // Route the delete button to the delete confirmation popup
                        newFileItemRef.delete.onClick.AddListener(() => {
                            // Confirming deletes the whole script folder, both files included.
                            DeleteConfirmPopupAndAction.ShowDeletePopup(oneScript.path, panelToCloseOnOpen);
                        });
                    } else
                    {
                        // Cancel the open
                        newFileItemRef.open.interactable = false;
                        // With no basic_source.bas, the entry cannot be opened or deleted and
                        // shows its tooltip instead.
                        newFileItemRef.script.sprite = notAvailableScriptImage;
                        newFileItemRef.tooltip.isActive = true;                        
                        newFileItemRef.delete.gameObject.SetActive(false);
                    }
                }
            }
        }        

        /// <summary>
        /// Takes the first SettingsVersion under the first SettingData root of setting.xml; a
        /// missing file keeps the default silently, and a file without that element logs that the
        /// default is used.
        /// </summary>
        private void GetGameVersion()
        {
            string gameSettingPath = Path.Combine(stationeersFolder, "setting.xml");
            if (!File.Exists(gameSettingPath)) return;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(gameSettingPath);
            if (doc.InnerXml.Length == 0) return;
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.Name == "SettingData")
                {
                    foreach (XmlNode node2 in node.ChildNodes)
                    {
                        if (node2.Name == "SettingsVersion")
                        {
                            gameVersion = node2.InnerText;
                            ErrorMessages.LogFormat("Considering game version {0}.", gameVersion);
                            return;
                        }
                    }
                    break;
                }
            }
            ErrorMessages.LogFormat("Game setting not found. Using default game version {0}.", gameVersion);
        }

        /// <summary>
        /// With _checkEnterKeys set, proceeds only while Return or keypad Enter is held; either way
        /// a new save coroutine starts only if none is running.
        /// </summary>
        public void TriggerSaveScript(bool _checkEnterKeys = false)
        {   if (_checkEnterKeys)
            {
                if (!Input.GetKey(KeyCode.KeypadEnter) && !Input.GetKey(KeyCode.Return))
                    return;                
            }

            // Start save only if another one is not in Progress.
            if (!saveStarted)
                StartCoroutine(SaveCurrentScript());
        }

        public IEnumerator SaveCurrentScript()
        {
            // Only an empty name is refused here, before saveStarted is set; a name of spaces
            // passes.
            if (scriptNameInputField.text == "")
            {
                errorsTextEditor.PrepareForChanges();
                errorsTextEditor.SetText("Set a name to the script before saving it !");
                panelToCloseOnOpen.TogglePanel(true);
                yield break;
            }
            saveStarted = true;
            // Waits for the compile step to finish, so codeTextEditor is read afterwards for the
            // Instructions field.
            yield return applicationScript_V3.CheckAndCompileIfNeeded();

            // Invalid file-name characters are removed, e.g. "Pump/Control" gives folder
            // PumpControl while Title keeps the typed name; saving under an existing name
            // overwrites that folder's files.
            string folderPath = Path.Combine(scriptsFolder, SanitizeFolderName(scriptNameInputField.text));
            Directory.CreateDirectory(folderPath);
            if (!Directory.Exists(folderPath))
            {
                errorsTextEditor.PrepareForChanges();
                errorsTextEditor.SetText(string.Format("Impossible to created folder '{0}'. Check access rights!", folderPath));
                panelToCloseOnOpen.TogglePanel(true);
                saveStarted = false;
                yield break;
            }

            InstructionData newInstructions = new InstructionData();
            try
            {
                // Save input only
                File.WriteAllText(Path.Combine(folderPath, "basic_source.bas"), inputTextEditor.Text, Encoding.UTF8);

                // Stored as ticks since 1601-01-01 so ScriptFile can turn it back into a date.
                newInstructions.DateTime = LDAP_Date_Now();
                newInstructions.GameVersion = gameVersion;
                newInstructions.Title = scriptNameInputField.text;
                newInstructions.Description = scriptDescInputField.text;
                // Taken from the last ProcessCode run, or the default author when none was
                // declared.
                newInstructions.Author = Meta.GetMetaValue<string>("Author");
                newInstructions.Instructions = codeTextEditor.Text;

                string scriptInstructionFile = Path.Combine(folderPath, "instruction.xml");

                Encoding encoding = Encoding.GetEncoding("UTF-8");
                using FileStream fileStream = new FileStream(scriptInstructionFile, FileMode.Create);
                // Public fields serialize as elements named after them, the names ScriptFile reads
                // back.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(InstructionData));
                using StreamWriter streamWriter = new StreamWriter(fileStream, encoding);

                xmlSerializer.Serialize(streamWriter, newInstructions);
                streamWriter.Close();
                fileStream.Close();
            }
            catch
            {
                // A failed write ends this save, so that a later request can start another.
                saveStarted = false;
                throw;
            }

            errorsTextEditor.PrepareForChanges();
            errorsTextEditor.SetText(string.Format("Script '{0}' saved successfully!",newInstructions.Title));
            panelToCloseOnOpen.TogglePanel(true);

            // Also cleared on the folder-failure and failed-write paths above.
            saveStarted = false;
        }

        public static string SanitizeFolderName(string name)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            Regex regex = new Regex($"[{Regex.Escape(invalidChars)}]");
            return regex.Replace(name, "");
        }


        /// <summary>
        /// One tick is 100 ns, so a time one second after 1601-01-01 gives "10000000"; local time
        /// is used, not UTC.
        /// </summary>
        public static string LDAP_Date_Now() // Generate File DateTime Stamp.
        {
            TimeSpan sinceEpoch = DateTime.Now - new DateTime(1601, 1, 1);
            return sinceEpoch.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
