using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using InGameTextEditor;
using UnityEngine.Networking;
using System.Text;
using TextEditor = InGameTextEditor.TextEditor;

namespace jalledex.basicIC10Compiler.UI
{
    /// <summary>
    /// Drives the editor UI: polls the input editor, runs one compilation at a time on a background
    /// thread through CompilerThread, and shows output, messages and a coloured result banner. When
    /// started with "compile" as the first argument it compiles files instead and quits.
    /// </summary>
    public class ApplicationScript_V3 : MonoBehaviour
    {
        public TextEditor inputTextEditor;
        public TextEditor errorsTextEditor;
        public TextEditor outputTextEditor;
        public GameObject loadingAnimation;
        public Image compilerResult;
        public Color compilerResult_Red;
        public Color compilerResult_Orange;
        public Color compilerResult_Green;
        public StringScriptableObject currentVersion;
        public GameObject newVersionPopup;

        private bool processed;
        private string lastInput;
        private string inputTextcontent;

        private static bool intermediateCodeMode = false;  // For debug purpose only

        public string versionFileURL = "https://raw.githubusercontent.com/synenix/Stationeers-IC10-Automation/main/Basic-IC10/version.txt";

        /// <summary>
        /// Unity Start function
        /// </summary>
        private IEnumerator Start()
        {
            // Check if launched from command line and perform task if necessary
            string[] applicationArguments = System.Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so a command-line task needs at least one more
            // argument.
            if (applicationArguments.Length > 1)
            {
                // Compile a file (compile -input <IC10InputFile> -output <MipsOutputFile> -error <MessageOutputFile>)
                if (applicationArguments[1] == "compile")
                {
                    // The batch compile must finish before quitting; the UI setup below is never
                    // reached in this mode.
                    yield return CompileCodeFromCommandLine(applicationArguments);
                    Application.Quit(); // Quit the application when done
                    yield break;
                }
            }

            // Normal startup : Initialize components
            newVersionPopup.SetActive(false);
            // Runs alongside the startup; a failed check overwrites the welcome text in the errors
            // editor.
            StartCoroutine(CheckVersion());
            SetResultEmpty();

            // Let one frame occur and find read-only inputs before trying to read text content (otherwise the text content is empty at this point)
            yield return new WaitForSeconds(0.1f);

            // PrepareForChanges is always called before SetText on these editors in this file.
            errorsTextEditor.PrepareForChanges();
            if (Application.platform == RuntimePlatform.LinuxPlayer)
            {
                errorsTextEditor.SetText("Stationeers path set to '" + jalledex.basicIC10Compiler.FileControllers.FilesLister.stationeersFolder + "'.", true);
            }
            else
            {
                errorsTextEditor.SetText("Welcome !", true);
            }

            // Check input for changes every half a sec, compile code if necessary
            while (true)
            {
                yield return new WaitForSeconds(0.5f);
                inputTextcontent = inputTextEditor.Text;

                // Compiles only once the text has stayed the same for two polls in a row, so about
                // 0.5 to 1 s after the last keystroke, and only once per stable text.
                if (lastInput == inputTextcontent)
                {
                    if (!processed)
                    {
                        // Empty input is never compiled here, so the previous output stays on
                        // screen until the text is non-empty again.
                        if (inputTextcontent != "")
                        {
                            StartCoroutine(CompileCode(inputTextcontent));
                            processed = true;
                        }
                    }
                }
                else
                {
                    // Any change restarts the wait; the stable-text check on the next poll starts
                    // the compile.
                    processed = false;
                    lastInput = inputTextcontent;
                }
            }
        }

        /// <summary>
        /// Unity Update Function
        /// </summary>
        private void Update()
        {
            // F1 switches between the optimized final code and the raw translator output.
            if (Input.GetKeyDown(KeyCode.F1))
            {
                intermediateCodeMode = !intermediateCodeMode;
                // Clearing the cached text makes CheckAndCompileIfNeeded see a change and
                // recompile the same input in the new mode.
                inputTextcontent = "";
                StartCoroutine(CheckAndCompileIfNeeded());
            }
        }

        /// <summary>
        /// Check input text and input text from last text input. If so, launch a code compilation.
        /// is used when using the 'BasicIC10Compile' button to help ensure that the compilation perform from latest input view.
        /// </summary>
        public IEnumerator CheckAndCompileIfNeeded()
        {
            // If an input change occurs, prepare this input to be compiled.
            if (inputTextEditor.Text != inputTextcontent) processed = false;
            // The cache is refreshed before the processed test so the polling loop in Start does
            // not compile this same text again.
            inputTextcontent = inputTextEditor.Text;

            // If already processed, returns immediately
            if (processed) yield break;

            // Generate code compile job
            lastInput = inputTextcontent;
            // Set before the compile starts so a poll during the compile does not start a second
            // job for the same text.
            processed = true;
            yield return CompileCode(inputTextcontent);
        }

        /// <summary>
        /// Launch a code compilation and save output, or error messages, in files.
        /// Useful if you want to integrate this Compiler in an other building tool.
        /// '-input', '-output' and '-error' are mandatory; '-error' defines the output file for error messages.
        /// 
        /// Should be call like this :
        /// &lt;application&gt; compile -input inputCode.ic10 -output outputCode.mipps -error errorList.txt
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        private IEnumerator CompileCodeFromCommandLine(string[] args)
        {
            // Waits one frame before doing any work.
            yield return 0;

            // Parse argument and check validity
            string input_file = "";
            string output_file = "";
            string error_file = "";

            // A flag with no following value is ignored, and a repeated flag keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                // Input file
                if (args[i] == "-input" && i + 1 < args.Length)
                {
                    i++;
                    input_file = args[i];
                }
                // Output file
                else if (args[i] == "-output" && i + 1 < args.Length)
                {
                    i++;
                    output_file = args[i];
                }
                // Error file
                else if (args[i] == "-error" && i + 1 < args.Length)
                {
                    i++;
                    error_file = args[i];
                }
            }

            // Without an error file there is nowhere to report failures, so this case only goes to
            // the Unity log.
            if (error_file == "")
            {
                Debug.LogError("Error output must be defined using '-error file_path' !");
                yield break;
            }
            if (input_file == "")
            {
                CompileCodeFromCommandLine_LogError(error_file, "Input file path must be defined using '-input file_path' !");
                yield break;
            }
            if (output_file == "")
            {
                CompileCodeFromCommandLine_LogError(error_file, "Output file path must be defined using '-output file_path' !");
                yield break;
            }

            // Read input file
            string inputCode = "";
            try
            {
                inputCode = System.IO.File.ReadAllText(input_file, System.Text.Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                CompileCodeFromCommandLine_LogError(error_file, "Impossible to read the provided input file '" + input_file + "' : " + ex.Message);
                yield break;
            }

            // An empty file is rejected here, while a file holding only whitespace still gets
            // compiled.
            if (inputCode == "")
            {
                CompileCodeFromCommandLine_LogError(error_file, "Input file '" + input_file + "' is empty !");
                yield break;
            }

            // Prepare globals variables
            ErrorMessages.ResetMessages();

            // Prepare job
            CompilerThread.jobFinalized = false;
            // jobFinalized must be false before the thread starts, or the wait loop could exit on
            // the first tick.
            CompilerThread.jobRunning = true;
            CompilerThread.jobError = false;
            CompilerThread.inputCode = inputCode;

            CompilerThread.thread = new System.Threading.Thread(CompilerThread.Execute);
            CompilerThread.thread.Start();

            // Check for job execution for 50s
            bool jobFailed = false;
            // At most 1000 ticks of 0.05 s, about 50 s, though the timeout message below says 100
            // secs.
            for (int i = 0; i < 1000; i++)
            {
                yield return new WaitForSecondsRealtime(0.05f); // Costless wait of 0.05 secs (real-time)
                if (CompilerThread.jobError)
                {
                    jobFailed = true;
                    break;
                }
                if (CompilerThread.jobFinalized) break;
            }

            // If jobFailed == true -> Only error messages are written
            if (!jobFailed)
            {
                // If jobFinalized == true -> Job completed
                // if jobFinalized == false -> Job timeout
                if (!CompilerThread.jobFinalized)
                {
                    // Compilation failed due to timeout
                    CompilerThread.thread.Abort();
                    // The output list is replaced, so only the timestamp comment below gets
                    // written to the output file.
                    CompilerThread.outputCode = new List<string>();
                    ErrorMessages.ResetMessages();
                    ErrorMessages.LogError("Compilation stopped by timeout after 100 secs.");
                    ErrorMessages.LogError("This may indicate that the script has too much structure or syntax errors.");
                    CompilerThread.jobError = true;
                }

                // Prepare output code
                System.Text.StringBuilder outputCode = new System.Text.StringBuilder();
                int lines = 0;
                foreach (string oneLine in CompilerThread.outputCode)
                {
                    outputCode.AppendFormat("{0}\n", oneLine);
                    lines++;
                }

                // Refresh UI
                yield return 0;

                // Check output code lines count
                if (lines >= 128)
                {
                    ErrorMessages.LogWarningFormat("Codegen: The compiled code contains {0} lines. You may need to optimized it, reduce variables, avoid use functions, etc. or delegate part of the code to another IC.", lines);
                }

                // Add a comment on the last line to help identify the Compiled code.
                outputCode.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"));

                // Refresh UI if necessery
                yield return 0;

                // Write output code
                try
                {
                    System.IO.File.WriteAllText(output_file, outputCode.ToString(), System.Text.Encoding.UTF8);
                }
                catch (System.Exception ex)
                {
                    ErrorMessages.LogErrorFormat("Unable to write output code in file '{0}' : {1}", output_file, ex.Message);
                }
            }

            // Write error messages if necessery
            CompileCodeFromCommandLine_LogError(error_file, ErrorMessages.getAllErrors());

            // Refresh UI if necessery
            yield return 0;
        }

        /// <summary>
        /// Write the provided error messages to a file, using the provided path.
        /// </summary>
        /// <param name="errorFilePath">The path to the file that will contain error messages.</param>
        /// <param name="errorMessages">Error messages to write in the file if necessery.</param>
        private void CompileCodeFromCommandLine_LogError(string errorFilePath, string errorMessages)
        {
            // Write error messages if necessery
            try
            {
                // Also called with an empty string on success, so the error file is always created
                // or truncated.
                System.IO.File.WriteAllText(errorFilePath, errorMessages, System.Text.Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                Debug.LogErrorFormat("Unable to write error log in file '{0}' : {1}", errorFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Clear UI surfaces and launch a new code compilation from the provided code.
        /// Update UI at the end, on success and on failure.
        /// </summary>
        private IEnumerator CompileCode(string _input)
        {
            // Every field set in this method is shared static state, so only one compile is ever
            // tracked at a time.
            SetResultGenerating();

            ErrorMessages.ResetMessages();
            errorsTextEditor.PrepareForChanges();
            errorsTextEditor.SetText("", true);

            outputTextEditor.PrepareForChanges();
            outputTextEditor.SetText("", true);

            // Let UI update
            yield return 0;

            // Abort previous task if necessary
            if (CompilerThread.jobRunning && CompilerThread.thread != null)
            {
                // The flags are set before Abort so any wait loop still polling stops at once,
                // treating the old job as failed.
                CompilerThread.jobFinalized = true;
                CompilerThread.jobRunning = false;
                CompilerThread.jobError = true;
                CompilerThread.thread.Abort();
                // Gives the aborted thread half a second before the shared statics are reset for
                // the new job.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Check if input is empty to early exit before compiling
            if (string.IsNullOrEmpty(_input.Trim()))
            {
                SetResultEmpty();
                yield return 0;
                yield break;
            }

            // Prepare job
            CompilerThread.jobFinalized = false;
            CompilerThread.jobRunning = true;
            CompilerThread.jobError = false;
            CompilerThread.inputCode = _input;

            CompilerThread.thread = new System.Threading.Thread(CompilerThread.Execute);
            CompilerThread.thread.Start();

            // Check for job execution for 100s
            bool jobFailed = false;
            // 1000 ticks of 0.1 s gives the 100 s limit that the timeout message states.
            for (int i = 0; i < 1000; i++)
            {
                yield return new WaitForSecondsRealtime(0.1f); // Costless wait of 0.1 secs (real-time)
                if (CompilerThread.jobError)
                {
                    jobFailed = true;
                    break;
                }
                if (CompilerThread.jobFinalized) break;
            }

            // If jobFailed == true -> Only error messages are printed
            if (!jobFailed)
            {
                // If jobFinalized == true -> Job completed
                // if jobFinalized == false -> Job timeout
                if (!CompilerThread.jobFinalized)
                {
                    // Compilation failed due to timeout
                    CompilerThread.thread.Abort();
                    // The editor then shows only the timestamp line and the timeout messages.
                    CompilerThread.outputCode = new List<string>();
                    ErrorMessages.ResetMessages();
                    ErrorMessages.LogError("Compilation stopped by timeout after 100 secs.");
                    ErrorMessages.LogError("This may indicate that the script has too much structure or syntax errors.");
                    CompilerThread.jobError = true;
                }

                // Preparte compiled code
                StringBuilder sb = new StringBuilder();

                int lines = 0;
                foreach (string oneLine in CompilerThread.outputCode)
                {
                    sb.AppendFormat("{0}\n", oneLine);
                    lines++;
                }

                // Refresh UI if necessery
                yield return 0;

                // Check output code lines count
                if (lines >= 128)
                {
                    ErrorMessages.LogWarningFormat("Codegen: The compiled code contains {0} lines. You may need to optimized it, reduce variables, avoid use functions, etc. or delegate part of the code to another IC.", lines);
                }

                // Add a comment on the last line to help identify the Compiled code.
                sb.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"));
                // Cannot trigger, because the timestamp line is always appended just above.
                if (sb.Length == 0) sb.Append(" ");

                outputTextEditor.PrepareForChanges();
                outputTextEditor.SetText(sb.ToString(), true);

                // Refresh UI if necessery
                yield return 0;
            }

            // Print out errors
            string errorMessages = ErrorMessages.getAllErrors();
            if (errorMessages.Length == 0)
            {
                // executionTime stays 0 after an abort or a timeout, so an empty error list with
                // no time is not reported as success.
                if (CompilerThread.executionTime > 0)
                {
                    errorMessages = string.Format("Compilation successful :) great job! ({0:N0}ms)", CompilerThread.executionTime);
                    SetResultOK();
                }
                else
                {
                    // A single space is used rather than an empty string, the same as for the
                    // output text.
                    errorMessages = " ";    // No errors, no result, this happen when code is resetted and no new code is provided
                }
            }
            else
            {
                // Messages from a finished job with jobError false are only warnings, so the
                // banner shows orange, not red.
                if (CompilerThread.jobError) SetResultError(); else SetResultWarn();
            }

            errorsTextEditor.PrepareForChanges();
            errorsTextEditor.SetText(errorMessages, true);

            // Refresh UI again if necessery
            yield return 0;
        }

        /// <summary>
        /// Check if a new version is available and show a popup if so.
        /// </summary>
        private IEnumerator CheckVersion()
        {
            UnityWebRequest www = UnityWebRequest.Get(versionFileURL);
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                errorsTextEditor.PrepareForChanges();
                errorsTextEditor.SetText("Unable to check new compiler version online.", true);
            }
            else
            {
                // Any difference in the text, including trailing whitespace or a newline, shows
                // the popup, whether the version online is newer or older.
                if (www.downloadHandler.text != currentVersion.stringValue)
                {
                    newVersionPopup.SetActive(true);
                }
            }
            www.Dispose();
        }

        // --- Banner --------------------------
        private void SetResultGenerating()
        {
            loadingAnimation.SetActive(true);
            compilerResult.gameObject.SetActive(false);
        }
        private void SetResultEmpty()
        {
            loadingAnimation.SetActive(false);
            compilerResult.gameObject.SetActive(false);
        }
        private void SetResultOK()
        {
            loadingAnimation.SetActive(false);
            compilerResult.gameObject.SetActive(true);
            compilerResult.color = compilerResult_Green;
        }
        private void SetResultWarn()
        {
            loadingAnimation.SetActive(false);
            compilerResult.gameObject.SetActive(true);
            compilerResult.color = compilerResult_Orange;
        }
        private void SetResultError()
        {
            loadingAnimation.SetActive(false);
            compilerResult.gameObject.SetActive(true);
            compilerResult.color = compilerResult_Red;
        }

        // Compiler Thread Job
        static class CompilerThread
        {
            // Job parameters
            public static System.Threading.Thread thread;

            // Var getter/setter
            public static bool jobRunning = false;
            /// <summary>
            /// Starts true so the first CompileCode call does not try to abort a thread that does
            /// not exist.
            /// </summary>
            public static bool jobFinalized = true;
            public static bool jobError = false;
            public static string inputCode = "";

            public static List<string> outputCode = new List<string>();

            public static float executionTime = 0;

            // Execution thead code
            public static void Execute()
            {
                try
                {
                    // Measure execution time
                    System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    executionTime = 0;

                    List<Compiler.ProgramNode> programNodeList = null;
                    Compiler.ProgramNode rootNode = null;

                    // Process input code - Basic10 to known ASM ICS10 code and extract metadatas
                    List<string> inputCodeLines = Meta.ProcessCode(inputCode);
                    bool valid = inputCodeLines != null && inputCodeLines.Count > 0;

                    // Tokenizer
                    if (valid)
                    {
                        programNodeList = Compiler.Tokenizer.ProcessInputString(inputCodeLines);
                        valid = programNodeList != null && programNodeList.Count > 0;
                    }

                    // Lexer
                    if (valid)
                    {
                        programNodeList = Compiler.Lexer.ProcessNodes(programNodeList);
                        valid = programNodeList != null && programNodeList.Count > 0;
                    }

                    // Parser
                    if (valid) valid = Compiler.Parser.ParseNodes(programNodeList, out rootNode);

                    // Translator
                    List<string> translatedCode = new List<string>();
                    if (valid) valid = Compiler.Translator.TranslateNodes(rootNode, out translatedCode);

                    if (valid)
                    {
                        // Optimizer
                        if (intermediateCodeMode)
                        {
                            // The intermediate-code mode skips the Optimizer and Codegen stages.
                            outputCode = translatedCode;
                        }
                        else
                        {
                            translatedCode = Compiler.Optimizer.OptimizeCode(translatedCode);
                            outputCode = Compiler.Codegen.GenerateFinalCode(translatedCode);
                        }

                        jobFinalized = true;
                        jobRunning = false;
                        stopwatch.Stop();
                        // Fractional, so a job under 1 ms is still above 0 and reported as done.
                        executionTime = (float)stopwatch.Elapsed.TotalMilliseconds;

                        // On success jobError keeps the false value set when the job was prepared.
                        return;
                    }

                    // Log errors
                    jobError = true;
                    jobFinalized = true;
                    jobRunning = false;
                    stopwatch.Stop();
                    executionTime = stopwatch.ElapsedMilliseconds;
                }
                catch (System.Exception ex)
                { 
                    Debug.LogError(ex.Message);
                    // An aborted job was already flagged by the caller that aborted it.
                    if (ex is System.Threading.ThreadAbortException) return;
                    // Any other exception fails the job with its message.
                    ErrorMessages.LogError(ex.Message);
                    jobError = true;
                    jobFinalized = true;
                    jobRunning = false;
                }
            }
        }
    }
}
