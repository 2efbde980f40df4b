/*
 * Describes one saved script folder for the list: the constructor reads basic_source.bas when
 * present, then parses instruction.xml and copies its title, description, author, workshop handle
 * and date text into fields. If that parse throws, it backs the file up, lets ScriptFixer cut
 * trailing data after the root element and parses once more, restoring the backup when the cut
 * fails. isValid turns true only when the constructor reaches its end; every early return leaves
 * it false.
 */
using jalledex.basicIC10Compiler.UI;
using System.IO;
using System.Xml;

namespace jalledex.basicIC10Compiler.FileControllers {
    public class ScriptFile
    {
        public bool isValid = false;
        public string path = "";

        // Extracted from instruction.xml
        public string dateTime_str = "";                // they use a long.
        /// <summary>
        /// Kept as the scan time unless DateTime holds an integer tick count from 1601-01-01, e.g.
        /// "10000000" becomes 1601-01-01 00:00:01.
        /// </summary>
        public System.DateTime dateTime = System.DateTime.Now;
        public string title = "";
        /// <summary>
        /// True when basic_source.bas exists, whether or not instruction.xml parses.
        /// </summary>
        public bool isEditable = false;
        public string description = "";
        public string author = "";
        public string workshop = "";
        public string scriptContent = "";

        public ScriptFile(string _path)
        {
            this.path = _path;
            

            // First we need to know if this instruction is parsable.
            string tentativeScript = Path.Combine(_path, "basic_source.bas");
            isEditable = File.Exists(tentativeScript);

            try
            {
                if (isEditable)
                {
                    this.scriptContent = File.ReadAllText(tentativeScript, System.Text.Encoding.UTF8);
                }
            }
            catch (System.Exception)
            {
                ErrorMessages.LogFormat("Ignored script '{0}' impossible to Parse its content.", tentativeScript);
                // An unreadable source file rejects the whole script.
                return;
            }


            // Parse file to retrieve infos about the script.
            
            bool tryAgain = true;
            // Runs at most twice: a second pass happens only after a successful fix, and tryAgain
            // is false by then, so a second failure ends the constructor.
            while (true)
            {
                string instructionFilePath = Path.Combine(_path, "instruction.xml");
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(instructionFilePath);
                    foreach (XmlNode node in doc.ChildNodes)
                    {
                        // Only the first InstructionData root is read; absent child elements leave
                        // their fields as empty strings.
                        if (node.Name == "InstructionData")
                        {

                            foreach (XmlNode node2 in node.ChildNodes)
                            {
                                if (node2.Name == "DateTime")
                                {
                                    this.dateTime_str = node2.InnerText;
                                }
                                if (node2.Name == "Title")
                                {
                                    this.title = node2.InnerText;
                                }
                                if (node2.Name == "Description")
                                {
                                    this.description = node2.InnerText;
                                }
                                if (node2.Name == "Author")
                                {
                                    this.author = node2.InnerText;
                                }
                                if (node2.Name == "WorkshopFileHandle")
                                {
                                    this.workshop = node2.InnerText;
                                }
                            }
                            break;
                        }
                    }
                }
                catch (System.Exception)
                {                    
                    if (tryAgain)
                    {
                        // Try to fix and run the parsing one last time
                        tryAgain = false;
                        // The fix is tried only after a backup exists; a failed fix is rolled back
                        // from it, while a fix that still does not parse leaves the truncated file
                        // in place.
                        bool backupDone = ScriptFixer.MakeBackup(instructionFilePath);
                        if (backupDone)
                        {
                            if (ScriptFixer.TryToFixOverflowInXMLFile(instructionFilePath))
                            {
                                // Parse the file again.
                                continue;
                            }
                            // Restore the backup file.
                            ScriptFixer.RestoreBackup(instructionFilePath);
                        }
                    }
                    ErrorMessages.LogFormat("Ignored script '{0}' impossible to Parse its content.",instructionFilePath);
                    return;
                }
                // Reached only after a successful parse, before the date text is converted.
                break;
            }

            // Convert LDAP date to System.Datetime
            if (dateTime_str != "")
            {
                // Perfect time -> https://stackoverflow.com/questions/533432/how-do-i-convert-an-ldap-large-integer-as-seen-in-the-lastlogon-attribute-to-a
                if (System.Int64.TryParse(dateTime_str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long ldapValue))
                {
                    // Simplify code to have a System.DateTime
                    dateTime = new System.DateTime(1601, 1, 1).AddTicks(ldapValue);
                }
            }


            // File has been parsed
            isValid = true;
        }

        public string ToString()
        {
            // Used as the list entry label: title and author, the short date, then the
            // description, each on its own line.
            return string.Format("{0} (by {1})\nModified on {2}\n{3}", title, author, dateTime.ToShortDateString(), description);
        }
    }
}
