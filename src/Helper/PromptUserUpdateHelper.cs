/*
 * Builds the prompt executable's path by appending its file name to the process's current working
 * directory.
 */
using System.IO;

namespace IxmeRix.Helper
{
    public static class PromptUserUpdateHelper
    {
        private static string _SHAREITPrompt = "\\ShareitPrompt.exe";

        public static string GetPromptAppPath()
        {
            return Directory.GetCurrentDirectory() + _SHAREITPrompt;
        }
    }
}
