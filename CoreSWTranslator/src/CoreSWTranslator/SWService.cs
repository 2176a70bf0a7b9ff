using CoreSWTranslator;
using Selmevex.Core.Framework.Documents;
using System.Collections.Generic;
using System.ServiceModel;
using Selmevex.Core.Framework.Preferences;

namespace CoreSWTranslator
{
    /// <summary>
    /// The contract is shared with the import service over the named pipe; changes must match on
    /// both ends.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface ISWAdvancedFormatService
    {
        /// <summary>
        /// NetDataContractFormat keeps the CLR type so the interface-typed assembly can be sent and
        /// rebuilt.
        /// </summary>
        [OperationContract]
        [NetDataContractFormat]
        void AppendAssemblyToCadDocument(ICadAssembly cadAssembly, int highestAllocatedId);

        [OperationContract]
        void ReportErrors(string errors);

        [OperationContract]
        SWAdvancedImportOptions GetImportPreferences();

        [OperationContract]
        SWAdvancedExportOptions GetExportPreferences();

        [OperationContract]
        [NetDataContractFormat]
        ICadAssembly GetCadAssembly();

        /// <summary>
        /// Called every 5 minutes by the translator so the session does not time out during a long
        /// import.
        /// </summary>
        [OperationContract]
        void KeepSessionAlive();
    }
}



namespace CoreSWTranslator
{
    //Structure for storing information about camera orientation
    public struct ViewInfo
    {
        public bool showMode;//Shade with Edges is true, Hidden Lines Removed is false
        public List<int> annotationIds;
        public double windowSize;//Vertical only! Horizontal is calculated at runtime by GLGraphics module
        public Selmevex.Core.Framework.Utility.Math.Vector3d cameraPosition;
        public float targetDistance;
        public bool isSectionView;
    }
}
