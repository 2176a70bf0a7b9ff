/*
 * Reads or writes one file on disk through a single stream that it owns. ReadStream and
 * OpenWriteStream each dispose of any earlier stream before opening a new one and return false
 * instead of throwing when no usable path is set. CloseStream and Dispose release the stream, and
 * the optional progress tracker is told the file's name each time a stream opens.
 */
using System;
using System.IO;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// A data connector bound to a file on disk.
    /// </summary>
    public class CoreFileConnector : IDataConnector, IDisposable
    {
        private readonly ProgressTracker progressTracker;
        /// <summary>
        /// Create truncates an existing file, so a connector built without a write mode overwrites
        /// the file on each OpenWriteStream.
        /// </summary>
        private readonly FileMode writeMode = FileMode.Create;

        /// <summary>
        /// FilePath stays null here, so both open methods return false until the path is set.
        /// </summary>
        public CoreFileConnector()
        {
        }

        /// <param name="progressTracker">Told which file is being opened; may be null.</param>
        public CoreFileConnector(string filePath, ProgressTracker progressTracker)
        {
            FilePath = filePath;
            this.progressTracker = progressTracker;
        }

        /// <param name="writeMode">How the file is opened for writing, e.g. <see cref="FileMode.Append"/> for a log.</param>
        public CoreFileConnector(string filePath, FileMode writeMode)
        {
            FilePath = filePath;
            this.writeMode = writeMode;
        }

        public string FilePath { get; set; }

        public Stream DataStream { get; private set; }

        public DataConnectorType GetDataConnectorType()
        {
            return DataConnectorType.File;
        }

        public bool ReadStream()
        {
            // Closing first means that calling open twice keeps only the newest stream and
            // disposes of the old one.
            CloseStream();
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                return false;
            }
            progressTracker?.SetStatus("Reading " + Path.GetFileName(FilePath));
            DataStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }

        public bool OpenWriteStream()
        {
            CloseStream();
            if (string.IsNullOrEmpty(FilePath))
            {
                return false;
            }
            // GetFullPath turns a bare name such as "out.txt" into a rooted path, so the folder is
            // the current directory rather than an empty string; a root path still yields no
            // folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            progressTracker?.SetStatus("Writing " + Path.GetFileName(FilePath));
            // FileStream accepts Append only with write access, so that mode drops read access;
            // FileShare.None blocks other writers while the stream is open.
            DataStream = new FileStream(FilePath, writeMode, writeMode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.None);
            return true;
        }

        public void CloseStream()
        {
            // Setting the stream to null after disposing it lets repeated calls, including
            // Dispose, do nothing.
            DataStream?.Dispose();
            DataStream = null;
        }

        public void Dispose()
        {
            CloseStream();
        }
    }
}
