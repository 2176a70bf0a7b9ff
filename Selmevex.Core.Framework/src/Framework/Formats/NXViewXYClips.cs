using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The half width and half height an NX view shows, sent by the NX translator.
    /// </summary>
    [DataContract]
    public class NXViewXYClips
    {
        [DataMember]
        public string viewName;

        [DataMember]
        public double xClip;

        [DataMember]
        public double yClip;
    }
}
