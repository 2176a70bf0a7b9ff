using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.ServiceModel;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The service the NX format hosts while the NX translator runs inside NX: the translator
    /// asks it for the import options, then sends back what the JT file it writes does not hold
    /// (PMI associations and attributes, view hide/show states, wireframe, section views, names)
    /// and its log.
    /// </summary>
    [ServiceContract]
    public interface INXAdvancedFormatService
    {
        [OperationContract]
        NXAdvancedImportOptions GetImportPreferences();

        [OperationContract]
        void KeepSessionAlive();

        [OperationContract]
        void ReportNXVersion(string nxVersion);

        [OperationContract]
        void ReportImportErrors(string importErrorMessage);

        /// <summary>
        /// Whether the file is an assembly (its parts are then found through their instances).
        /// </summary>
        bool IsAssemblyImport { [OperationContract] get; [OperationContract] set; }

        /// <summary>
        /// Writes the translator's tessellation settings (tessUG.config) into the JT folder.
        /// </summary>
        [OperationContract]
        void UpdateJtConfigFile(string jtSubFolderPath, double nxVersionNumber, IEnumerable<int> userSpecifiedLayers);

        [OperationContract]
        void AddCustomNames(Dictionary<uint, NXCustomNameInfo> customNamesMap);

        [OperationContract]
        void AddWireFrameGeometry(Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameMap);

        [OperationContract]
        void AddCutViewInfo(Dictionary<uint, NXCutViewInfo> cutViewsMap);

        [OperationContract]
        void AddViewXYClips(Dictionary<uint, NXViewXYClips> viewsMap);

        [OperationContract]
        void AddPmiAssociations(Dictionary<uint, List<NXAssociatedEntityInfo>> associationInfoMap);

        [OperationContract]
        void AddPmiAttributes(Dictionary<uint, Dictionary<string, string>> pmiAttributesInfoMap);

        [OperationContract]
        void AddComponentAttributes(Dictionary<uint, Dictionary<string, string>> compAttributesMap);

        [OperationContract]
        void AddPartLists(Dictionary<uint, Collection<DataTable>> componentIdToPartListsMap);

        [OperationContract]
        void AddArrayOfHideShowStatesForViews(uint componentId, string viewName, NXViewHideShowInfo[] visibleEntities);

        [OperationContract]
        void AddHideShowStatesForViews(uint componentId, string viewName, NXViewHideShowInfo visibleEntityInfo);

        [OperationContract]
        void AddComponentIdToViewNameToGlobalViewNameMap(Dictionary<uint, Dictionary<string, string>> componentIdToViewIdToGlobalViewName);

        [OperationContract]
        void AddMissingPmiIds(Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIdMap);

        [OperationContract]
        void AddCompositePMIs(Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToCompositeNameAndCompositeMap);

        [OperationContract]
        void AddEntityIdToOriginalName(Dictionary<uint, string> entityIdToOriginalNameDictionary);

        [OperationContract]
        void AddNonGeometricComponentIds(HashSet<uint> nonGeometricComponentIds);

        [OperationContract]
        void Log(LogLevel level, string message);

        [OperationContract]
        void BeginLogScope(string scopeName);

        [OperationContract]
        void EndLogScope();
    }
}
