using System.IO;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// The source or destination a format reads a document from or saves it to.
    /// </summary>
    public interface IDataConnector
    {
        DataConnectorType GetDataConnectorType();

        /// <summary>
        /// The file the connector is bound to.
        /// </summary>
        string FilePath { get; set; }

        /// <summary>
        /// The stream opened by ReadStream or OpenWriteStream, or null.
        /// </summary>
        Stream DataStream { get; }

        /// <summary>
        /// Opens the data for reading; false when it cannot be opened.
        /// </summary>
        bool ReadStream();

        /// <summary>
        /// Opens the data for writing, replacing what was there; false when it cannot be opened.
        /// </summary>
        bool OpenWriteStream();

        /// <summary>
        /// Closes the open stream, if any.
        /// </summary>
        void CloseStream();
    }
}
