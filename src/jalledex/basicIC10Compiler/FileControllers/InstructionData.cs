using System;

namespace jalledex.basicIC10Compiler.FileControllers
{
    /// <summary>
    /// XmlSerializer uses the field names as element names, and ScriptFile reads these same names
    /// back.
    /// </summary>
    public class InstructionData
    {
        //
        // You can't add, rename, or delete variables of this class to keep compatible with Stationeers method.
        //
        public string DateTime;
        public string GameVersion;
        public string Title;
        public string Description;
        public string Author;
        public string Instructions;
        public string WorkshopFileHandle = "0";
    }
}
