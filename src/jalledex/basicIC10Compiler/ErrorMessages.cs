/*
 * Collects compiler and application messages in two places: a list kept for getAllErrors to render
 * as text, and a queue that UnQueueMessages drains into the Unity console. Every Log, LogWarning
 * and LogError variant funnels through SendToLog, which adds the same entry to both. ResetMessages
 * empties only the list, so queued entries still reach the console on the next drain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// This class will manage all debug.log and compiler log or other. (input & output for every game)

namespace jalledex.basicIC10Compiler
{    
    public static class ErrorMessages
    {

        private class Error
        {
            public string message;
            public Level level;
            public Error(string _message, Level _level)
            {
                this.message = _message;
                this.level = _level;
            }

            public string ToString()
            {
                // Renders as the level name, then the text, e.g. "WARNING : text".
                return string.Format("{0} : {1}", level.ToString(), message);
            }
        }

        /// <summary>
        /// Names print verbatim in getAllErrors output.
        /// </summary>
        private enum Level
        {
            INFO,
            WARNING,
            CRITICAL
        }
        /// <summary>
        /// Grows until ResetMessages is called.
        /// </summary>
        private static List<Error> allErrors = new List<Error>();
        /// <summary>
        /// Emptied only by UnQueueMessages.
        /// </summary>
        private static Queue<Error> queueErrors_TS = new Queue<Error>();

        public static void ResetMessages()
        {
            allErrors.Clear();
        }

        public static string getAllErrors()
        {
            System.Text.StringBuilder textBuilder = new System.Text.StringBuilder();
            foreach (Error oneError in allErrors)
            {
                // One line per entry, oldest first; an empty list gives an empty string.
                textBuilder.AppendFormat("{0}\n", oneError.ToString());
            }
            return textBuilder.ToString();
        }

        /// <summary>
        /// Writes queued entries in arrival order, each with the Unity log call matching its level,
        /// and leaves allErrors untouched.
        /// </summary>
        public static void UnQueueMessages()
        {
            while (queueErrors_TS.Count > 0)
            {
                Error currentItem = queueErrors_TS.Dequeue();
                if (currentItem.level == Level.INFO) Debug.Log(currentItem.message);
                if (currentItem.level == Level.WARNING) Debug.LogWarning(currentItem.message);
                if (currentItem.level == Level.CRITICAL) Debug.LogError(currentItem.message);
            }
        }

        /// <summary>
        /// Every level goes to the same list in call order, and the level is kept as a tag. The
        /// message is also queued for UnQueueMessages to write to the console.
        /// </summary>
        private static void SendToLog(string _message, Level _level)
        {
            Error newError = new Error(_message, _level);
            allErrors.Add(newError);
            queueErrors_TS.Enqueue(newError);
        }

        #region Info
        public static void Log(string _message)
        {
            SendToLog(_message, Level.INFO);
        }

        public static void LogFormat(string _message, params object[] args)
        {
            // string.Format throws on a placeholder without a matching argument, and then nothing
            // is logged.
            string _str = string.Format(_message, args);
            SendToLog(_str, Level.INFO);
        }
        #endregion

        #region warning
        public static void LogWarning(string _message)
        {
            SendToLog(_message, Level.WARNING);
        }

        public static void LogWarningFormat(string _message, params object[] args)
        {
            string _str = string.Format(_message, args);
            SendToLog(_str, Level.WARNING);
        }
        #endregion

        #region error
        public static void LogError(string _message)
        {
            SendToLog(_message, Level.CRITICAL);
        }

        public static void LogErrorFormat(string _message, params object[] args)
        {
            string _str = string.Format(_message, args);
            SendToLog(_str, Level.CRITICAL);
        }
        #endregion
    }
}
