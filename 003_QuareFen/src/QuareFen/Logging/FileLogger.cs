using System;
using System.IO;

namespace QuareFen.Logging
{
    internal delegate void LogFileCreatedDelegate(FileLogger sender, string filePath);

    /// <summary>
    /// A logging object that can create a new log file when the current log file reaches certain number of lines.
    /// </summary>
    internal class FileLogger
    {
        private string filePathWithoutExtension;
        private string fileExtension;
        private int fileIdx = 0;

        private Stream stream;
        private StreamWriter writer;

        private uint linesLimit;
        private uint printedLinesInFile;

        #region Constructors

        public FileLogger(uint linesLimit = 10000)
        {
            this.linesLimit = linesLimit;
        }

        #endregion Constructors

        #region Public Events

        public event LogFileCreatedDelegate LogFileCreated;

        #endregion Public Events

        #region Public Methods

        /// <summary>
        /// Creates the file "path"
        /// </summary>
        /// <param name="filePath">The log file path.</param>
        public void Open(string filePath)
        {
            filePathWithoutExtension = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
            fileExtension = Path.GetExtension(filePath);

            OpenFile(filePath);
        }

        /// <summary>
        /// Writes a line.
        /// </summary>
        /// <param name="message">Message.</param>
        public void WriteLine(string message)
        {
            try
            {
                writer.WriteLine(message);
                ++printedLinesInFile;

                // The check runs after writing, so with the default limit of 10000 a file holds
                // 10001 lines before the next file is opened.
                if (printedLinesInFile > linesLimit)
                {
                    OpenNewLogFile();
                }
            }
            catch (ObjectDisposedException)
            {
                // ignore exceptions when writer/stream is disposed. They are no longer used.
            }
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Close()
        {
            writer?.Flush();
            stream?.Flush();

            writer?.Close();
            stream?.Close();
        }
        #endregion Public Methods

        #region Private methods

        /// <summary>
        /// Opens the file at path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        private void OpenFile(string filePath)
        {
            // Closes the previous file first; on the first call both fields are still null.
            Close();

            // Append mode means an existing file with the same name is continued, not truncated.
            stream = new FileStream(filePath, FileMode.Append);
            writer = new StreamWriter(stream);
            writer.AutoFlush = true;
            printedLinesInFile = 0;

            // Raised for the first file and for every rolled-over file, after the writer is ready.
            LogFileCreated?.Invoke(this, filePath);
        }

        private void OpenNewLogFile()
        {
            ++fileIdx;
            // For "run.log" the follow-up files are "run_1.log", "run_2.log", and so on; the index
            // never resets.
            string filePath = $"{filePathWithoutExtension}_{fileIdx}{fileExtension}";
            OpenFile(filePath);
        }

        #endregion Private methods
    }
}
