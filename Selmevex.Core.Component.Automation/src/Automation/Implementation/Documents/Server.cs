/*
 * LINQ to SQL entity for one row of the servers table, also serializable as a data contract. Each
 * mapped property setter raises PropertyChanging and PropertyChanged only when the value actually
 * differs, which lets a DataContext track edits. Assigning HostName drives the identity: it
 * derives a stable Id and the AutomationUri from the name, so two names that differ only in letter
 * case map to the same row key.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Linq.Mapping;
using System.ComponentModel;
using System.Data.Linq;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using System.Runtime.Serialization;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    [Obfuscation(Exclude=true)]
    [Table(Name = "servers")]
    [Serializable]
    [DataContract]
    public class Server : CoreDatabaseDocument, INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared instance with an empty property name goes out with every PropertyChanging
        /// event, so handlers cannot tell which property is about to change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        private Guid _Id;
        private string _HostName;
        private string _AutomationUri;
        private DateTime _LastUpdated;

        //Server id is calculated from it's name: in case of server id from the computer name
        private void OnHostNameChanged()
        {
            //Calculate the id based on hostname
            if (! string.IsNullOrWhiteSpace(HostName))
            {
                // A null, empty or whitespace name leaves Id and AutomationUri untouched.
                // Otherwise the lower-cased name is hashed as UTF-16 with SHA-1, and the 20-byte
                // digest is cut to its first 16 bytes to build the Guid, so BUILD01 and build01
                // give the same Id.
                using (var hashProvider = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                {
                    //Convert to lower case, hash the unicode value of name
                    var lowerName = HostName.ToLowerInvariant();
                    var nameBytes = System.Text.Encoding.Unicode.GetBytes(lowerName);
                    var nameSHA = hashProvider.ComputeHash(nameBytes);
                    //Only 16 bytes of this need to be used as Guid is 128 bit in c#
                    Array.Resize(ref nameSHA, 16);
                    var nameSHAAsGuid = new Guid(nameSHA);
                    this.Id = nameSHAAsGuid;
                    // Rows loaded through the context are written to the Storage fields directly,
                    // so this derivation runs only when code assigns HostName.
                    this.AutomationUri = string.Format("http://{0}/Automation/AutomationServiceInterface.asmx", this.HostName);
                }
            }
        }

        public Server()
        {
            Initialize();
        }

        /// <summary>
        /// Id is the primary key; when CoreServerFormat finds a stored row for the same host under
        /// another Id, it inserts a new row and deletes the old one instead of changing the key.
        /// </summary>
        [DataMember(Order = 1)]
        [Column(Storage = "_Id", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public override Guid Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if (this._Id != value)
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [DataMember(Order = 2)]
        [Column(Storage = "_HostName", DbType = "NVarChar(100) NOT NULL", CanBeNull = false, UpdateCheck = UpdateCheck.Never)]
        public string HostName
        {
            get
            {
                return this._HostName;
            }
            set
            {
                if (this._HostName != value)
                {
                    this.SendPropertyChanging();
                    this._HostName = value;
                    this.SendPropertyChanged("HostName");
                    // Runs after the HostName notification, so listeners see HostName change first
                    // and then Id and AutomationUri as separate events.
                    this.OnHostNameChanged();
                }
            }
        }

        [DataMember(Order = 3)]
        [Column(Storage = "_AutomationUri", DbType = "NVarChar(1000) NOT NULL", CanBeNull = false, UpdateCheck = UpdateCheck.Never)]
        public string AutomationUri
        {
            get
            {
                return this._AutomationUri;
            }
            set
            {
                if (this._AutomationUri != value)
                {
                    this.SendPropertyChanging();
                    this._AutomationUri = value;
                    this.SendPropertyChanged("AutomationUri");
                }
            }
        }

        /// <summary>
        /// CoreServerFormat stamps this with local time on each save and lists only rows stamped
        /// within the last 24 hours.
        /// </summary>
        [DataMember(Order = 4)]
        [Column(Storage = "_LastUpdated", DbType = "DateTime NOT NULL", UpdateCheck = UpdateCheck.Never)]
        public DateTime LastUpdated
        {
            get
            {
                return this._LastUpdated;
            }
            set
            {
                if (this._LastUpdated != value)
                {
                    this.SendPropertyChanging();
                    this._LastUpdated = value;
                    this.SendPropertyChanged("LastUpdated");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a subclass can change how notifications go out; nothing is raised when no
        /// handler is attached.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Initialize()
        {
        }
        [OnDeserializing]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void OnDeserializing(StreamingContext context)
        {
            Initialize();
        }

        [XmlIgnore]
        public string TransformerUri
        {
            get
            {
                // Built from HostName on each read and neither stored nor XML-serialized; a null
                // HostName leaves the host part empty.
                return string.Format("http://{0}/CadTransformer/CadTransformerServiceInterface.asmx", this.HostName);
            }
        }
    }
}
