using UnityEngine;

namespace jalledex.basicIC10Compiler
{
    public static class Util
    {
        /// <summary>
        /// True in the macOS player and editor, where shortcuts use Cmd rather than Ctrl.
        /// </summary>
        public static bool IsMacOS()
        {
            return Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
        }
    }
}
