/*
 * Repairs an instruction.xml that has trailing bytes after its root element, and keeps a backup
 * copy named backup_ plus the file name in the same folder. ScriptFile calls MakeBackup, then
 * TryToFixOverflowInXMLFile, and RestoreBackup when the fix reports false.
 */
using System;
using System.IO;
using System.Text;

namespace jalledex.basicIC10Compiler.FileControllers {
    public static class ScriptFixer
    {
        private const string INSTRUCTION_DATA_END = "</InstructionData>";

        public static bool TryToFixOverflowInXMLFile(string _path)
        {
            try
            {
                // Previous bug on Windows made the XML file with a serie of 0x80, followed by old data
                // So the file look like this 00 80000000 <InstructionData>...</InstructionData> 800000004000000000000000
                string XMLDATA = File.ReadAllText(_path);
                int positionInstructionEnded = XMLDATA.IndexOf(INSTRUCTION_DATA_END);
                // No closing tag means nothing to cut.
                if (positionInstructionEnded < 0) return false;
                if (positionInstructionEnded + INSTRUCTION_DATA_END.Length > XMLDATA.Length) return false;
                // Keeps everything up to and including the first closing tag and drops the rest;
                // data before the root stays.
                XMLDATA = XMLDATA.Substring(0, positionInstructionEnded + INSTRUCTION_DATA_END.Length);                
                // Rewritten as UTF-8 in place, which is why a backup must exist first.
                File.WriteAllText(_path, XMLDATA, Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                // Read or write failures are logged and reported as false, never thrown.
                ErrorMessages.LogWarningFormat("TryToFixOverflowInXMLFile: Couldn't fix the file '{0}' : {1}", _path, e.Message);
                return false;
            }
        }

        public static bool MakeBackup(string _path)
        {
            try
            {
                string backupfile = Path.Combine(Path.GetDirectoryName(_path), "backup_" + Path.GetFileName(_path));
                ErrorMessages.LogWarningFormat("MakeBackup: Creating a backup of '{0}'", _path);
                // Overwrites any earlier backup, so only the latest copy is kept.
                File.Copy(_path, backupfile, true);
                return true;
            }
            catch (Exception e)
            {
                ErrorMessages.LogWarningFormat("MakeBackup: Couldn't copy the file '{0}' : {1}", _path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Restore the backup in the file targeted
        /// </summary>
        /// <param name="_path">Path of the file to restore</param>
        public static void RestoreBackup(string _path)
        {
            try
            {
                string backupfile = Path.Combine(Path.GetDirectoryName(_path), "backup_" + Path.GetFileName(_path));
                ErrorMessages.LogWarningFormat("MakeBackup: Restoring backup of '{0}'", _path);
                // Copies the backup over the file; the backup itself is left in the folder.
                File.Copy(backupfile,_path, true);
            }
            catch (Exception e)
            {
                ErrorMessages.LogWarningFormat("MakeBackup: Couldn't copy the file '{0}' : {1}", _path, e.Message);
            }
        }
    }
}
