using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a node of the product structure: a part, an assembly or an instance.
    /// </summary>
    public interface IDagEntityFingerprint : ICoreFingerprint
    {
        string Name { get; }

        CadGeometricSignature Signature { get; }

        int ActionId { get; }
    }
}
