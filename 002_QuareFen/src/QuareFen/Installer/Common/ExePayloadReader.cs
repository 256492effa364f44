using System;
using System.IO;
using System.Text;

namespace QuareFen.Installer.Common
{
    /// <summary>
    /// Reads the installer parameters stamped onto the end of a downloaded executable: the line
    /// "#QUAREFEN-PAYLOAD#" followed by key=value lines up to the end of the file, e.g.
    /// printf '\n#QUAREFEN-PAYLOAD#\niid=AB12\n' >> Setup.exe
    /// </summary>
    internal class ExePayloadReader
    {
        private const string PayloadMarker = "#QUAREFEN-PAYLOAD#";
        private const string InstallerIdKey = "iid";

        // The payload is looked for only in this many bytes at the end of the file.
        private const int MaxPayloadLength = 64 * 1024;

        private readonly string executablePath;

        public ExePayloadReader(string executablePath)
        {
            this.executablePath = executablePath;
        }

        public bool TryReadInstallerId(out string installerId)
        {
            installerId = null;

            byte[] tail;
            using (var stream = File.OpenRead(executablePath))
            {
                tail = new byte[Math.Min(stream.Length, MaxPayloadLength)];
                stream.Seek(-tail.Length, SeekOrigin.End);
                stream.Read(tail, 0, tail.Length);
            }

            // Latin-1 maps each byte to one character, so binary content before the marker is harmless.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(tail);
            var markerIndex = text.LastIndexOf(PayloadMarker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return false;
            }

            foreach (var line in text.Substring(markerIndex + PayloadMarker.Length).Split('\r', '\n'))
            {
                var separatorIndex = line.IndexOf('=');
                if (separatorIndex > 0
                    && line.Substring(0, separatorIndex).Trim().Equals(InstallerIdKey, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(line.Substring(separatorIndex + 1)))
                {
                    installerId = line.Substring(separatorIndex + 1).Trim();
                    return true;
                }
            }

            return false;
        }
    }
}
