using System.IO;
using System.Linq;

namespace QuareFen.Installer.Common
{
    internal static class FileNameSanitizer
    {
        /// <summary>
        /// Replaces every character that is not allowed in a file name with '_'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        }
    }
}
