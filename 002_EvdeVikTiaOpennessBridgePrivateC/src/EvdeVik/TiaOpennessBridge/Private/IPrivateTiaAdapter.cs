using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private
{
    /// <summary>
    /// What Program dispatches to the version adapter once the runtime is resolved: one method a
    /// private command, each taking the request and giving the command result.
    /// </summary>
    internal interface IPrivateTiaAdapter
    {
        /// <summary>
        /// ClassicTiaRuntime exposes properties of the same names, e.g. "ClassicSingleDllAdapter",
        /// "classic-single-dll" and "V18".
        /// </summary>
        string AdapterId { get; }
        string ApiLayout { get; }
        string Version { get; }

        /// <summary>
        /// Members are in ordinal name order, one per command. Each receives the whole request and
        /// reads its own options through Get, which ignores case and returns null when an option is
        /// absent, so a new option needs no signature change. Results go out through JsonConsole:
        /// BridgeResult and its parts get camelCase names, while Data keeps the names it is given.
        /// </summary>
        BridgeResult AddHmiButtonEvent(BridgeCommandRequest request);
        BridgeResult AddNetworkDevice(BridgeCommandRequest request);
        BridgeResult AnalyzeUnusedObjects(BridgeCommandRequest request);
        BridgeResult ArchiveProject(BridgeCommandRequest request);
        BridgeResult AssignIoAddresses(BridgeCommandRequest request);
        BridgeResult Attach(BridgeCommandRequest request);
        BridgeResult CloseProject(BridgeCommandRequest request);
        BridgeResult CompareWithDevice(BridgeCommandRequest request);
        BridgeResult Compile(BridgeCommandRequest request);
        BridgeResult ConfigureNetworkDevice(BridgeCommandRequest request);
        BridgeResult ConfigureOpcUaServer(BridgeCommandRequest request);
        BridgeResult ConfigurePlcSecurity(BridgeCommandRequest request);
        BridgeResult ConfigureSimulationSupport(BridgeCommandRequest request);
        BridgeResult ConfigureWebserver(BridgeCommandRequest request);
        BridgeResult ConnectDeviceToIoSystem(BridgeCommandRequest request);
        BridgeResult ConnectDeviceToSubnet(BridgeCommandRequest request);
        BridgeResult ConnectPorts(BridgeCommandRequest request);
        BridgeResult CopyPlcObject(BridgeCommandRequest request);
        BridgeResult CreateBlockGroup(BridgeCommandRequest request);
        BridgeResult CreateFromMasterCopy(BridgeCommandRequest request);
        BridgeResult CreateGlobalDb(BridgeCommandRequest request);
        BridgeResult CreateHmiAlarmClass(BridgeCommandRequest request);
        BridgeResult CreateHmiAnalogAlarm(BridgeCommandRequest request);
        BridgeResult CreateHmiConnection(BridgeCommandRequest request);
        BridgeResult CreateHmiDataLog(BridgeCommandRequest request);
        BridgeResult CreateHmiDiscreteAlarm(BridgeCommandRequest request);
        BridgeResult CreateHmiDynamization(BridgeCommandRequest request);
        BridgeResult CreateHmiScreen(BridgeCommandRequest request);
        BridgeResult CreateHmiScreenItem(BridgeCommandRequest request);
        BridgeResult CreateHmiTag(BridgeCommandRequest request);
        BridgeResult CreateHmiTagTable(BridgeCommandRequest request);
        BridgeResult CreateHmiVbScript(BridgeCommandRequest request);
        BridgeResult CreateInstanceDb(BridgeCommandRequest request);
        BridgeResult CreateIoSystem(BridgeCommandRequest request);
        BridgeResult CreateOpcUaServerInterface(BridgeCommandRequest request);
        BridgeResult CreateOpcUaUser(BridgeCommandRequest request);
        BridgeResult CreateProject(BridgeCommandRequest request);
        BridgeResult CreateProjectMasterCopy(BridgeCommandRequest request);
        BridgeResult CreateSafetyRuntimeGroup(BridgeCommandRequest request);
        BridgeResult CreateSoftwareUnit(BridgeCommandRequest request);
        BridgeResult CreateSubnet(BridgeCommandRequest request);
        BridgeResult CreateTag(BridgeCommandRequest request);
        BridgeResult CreateTagTable(BridgeCommandRequest request);
        BridgeResult CreateTagTableGroup(BridgeCommandRequest request);
        BridgeResult CreateTags(BridgeCommandRequest request);
        BridgeResult CreateTechnologyObject(BridgeCommandRequest request);
        BridgeResult CreateTypeGroup(BridgeCommandRequest request);
        BridgeResult CreateUserConstant(BridgeCommandRequest request);
        BridgeResult CreateWatchTable(BridgeCommandRequest request);
        BridgeResult CreateWebserverUser(BridgeCommandRequest request);
        BridgeResult DeleteDeviceItem(BridgeCommandRequest request);
        BridgeResult DeleteHmiScreenItem(BridgeCommandRequest request);
        BridgeResult DeleteObject(BridgeCommandRequest request);
        BridgeResult DeleteTag(BridgeCommandRequest request);
        BridgeResult DeleteTagTable(BridgeCommandRequest request);
        BridgeResult DeleteUserConstant(BridgeCommandRequest request);
        BridgeResult DeleteWatchTable(BridgeCommandRequest request);
        BridgeResult DetectIpConflicts(BridgeCommandRequest request);
        BridgeResult DownloadToDevice(BridgeCommandRequest request);
        /// <summary>
        /// ClassicTiaRuntime's not-running failure sends the user to ensure-portal, open-project or
        /// create-project, so these commands have to be able to start a portal rather than require
        /// one.
        /// </summary>
        BridgeResult EnsurePortal(BridgeCommandRequest request);
        BridgeResult ExportBlockSd(BridgeCommandRequest request);
        BridgeResult ExportBlockXml(BridgeCommandRequest request);
        BridgeResult ExportForceTableXml(BridgeCommandRequest request);
        BridgeResult ExportHmiXml(BridgeCommandRequest request);
        BridgeResult ExportSafetyPrintout(BridgeCommandRequest request);
        BridgeResult ExportTagTableCsv(BridgeCommandRequest request);
        BridgeResult ExportTagTableXml(BridgeCommandRequest request);
        BridgeResult ExportWatchTableXml(BridgeCommandRequest request);
        BridgeResult GenerateWebPagesBlocks(BridgeCommandRequest request);
        BridgeResult GetProjectStatus(BridgeCommandRequest request);
        BridgeResult GoOffline(BridgeCommandRequest request);
        BridgeResult GoOnline(BridgeCommandRequest request);
        BridgeResult GsdPrmData(BridgeCommandRequest request);
        BridgeResult HmiTree(BridgeCommandRequest request);
        BridgeResult ImportBlockSd(BridgeCommandRequest request);
        BridgeResult ImportBlockXml(BridgeCommandRequest request);
        BridgeResult ImportForceTableXml(BridgeCommandRequest request);
        BridgeResult ImportHmiGraphicListXml(BridgeCommandRequest request);
        BridgeResult ImportHmiTextListXml(BridgeCommandRequest request);
        BridgeResult ImportHmiXml(BridgeCommandRequest request);
        BridgeResult ImportTagTableCsv(BridgeCommandRequest request);
        BridgeResult ImportTagTableXml(BridgeCommandRequest request);
        BridgeResult ImportWatchTableXml(BridgeCommandRequest request);
        BridgeResult ListBlocks(BridgeCommandRequest request);
        BridgeResult ListDevicePorts(BridgeCommandRequest request);
        BridgeResult ListDevices(BridgeCommandRequest request);
        BridgeResult ListGroups(BridgeCommandRequest request);
        BridgeResult ListHmiConnections(BridgeCommandRequest request);
        BridgeResult ListHmiScreens(BridgeCommandRequest request);
        BridgeResult ListHmiTags(BridgeCommandRequest request);
        BridgeResult ListHmiTargets(BridgeCommandRequest request);
        BridgeResult ListLibraryMasterCopies(BridgeCommandRequest request);
        BridgeResult ListOnlineTargets(BridgeCommandRequest request);
        BridgeResult ListPlugLocations(BridgeCommandRequest request);
        BridgeResult ListSafetyUnits(BridgeCommandRequest request);
        BridgeResult ListSoftwareUnits(BridgeCommandRequest request);
        BridgeResult ListTags(BridgeCommandRequest request);
        BridgeResult ListTechnologyObjects(BridgeCommandRequest request);
        BridgeResult ListTypes(BridgeCommandRequest request);
        BridgeResult ListWatchForceTables(BridgeCommandRequest request);
        BridgeResult MoveDeviceItem(BridgeCommandRequest request);
        BridgeResult MovePlcObject(BridgeCommandRequest request);
        /// <summary>
        /// Open, create and retrieve are the commands StartOrAttachPortal describes for
        /// --start-new, since a portal holds one project.
        /// </summary>
        BridgeResult OpenProject(BridgeCommandRequest request);
        BridgeResult PlcRun(BridgeCommandRequest request);
        BridgeResult PlcSimStatus(BridgeCommandRequest request);
        BridgeResult PlcStop(BridgeCommandRequest request);
        BridgeResult PlugRackModule(BridgeCommandRequest request);
        BridgeResult ProjectTree(BridgeCommandRequest request);
        BridgeResult ReadCrossReferences(BridgeCommandRequest request);
        BridgeResult ReadDeviceFingerprint(BridgeCommandRequest request);
        BridgeResult ReadHardwareConfig(BridgeCommandRequest request);
        BridgeResult ReadHardwareIdentifier(BridgeCommandRequest request);
        BridgeResult ReadMultiuserStatus(BridgeCommandRequest request);
        BridgeResult ReadObjectAttributes(BridgeCommandRequest request);
        BridgeResult ReadObjectStatus(BridgeCommandRequest request);
        BridgeResult ReadOpcUaSettings(BridgeCommandRequest request);
        BridgeResult ReadPlcSecurity(BridgeCommandRequest request);
        BridgeResult ReadProDiagObjects(BridgeCommandRequest request);
        BridgeResult ReadProjectLanguages(BridgeCommandRequest request);
        BridgeResult ReadProjectMultilingualTexts(BridgeCommandRequest request);
        BridgeResult ReadSafetyAdministration(BridgeCommandRequest request);
        BridgeResult ReadSafetySignature(BridgeCommandRequest request);
        BridgeResult ReadTeamcenterStatus(BridgeCommandRequest request);
        BridgeResult ReadTechnologyObjectParameters(BridgeCommandRequest request);
        BridgeResult ReadUmacStatus(BridgeCommandRequest request);
        BridgeResult ReadWebserverSettings(BridgeCommandRequest request);
        BridgeResult RemoveBlockProtection(BridgeCommandRequest request);
        BridgeResult RenameObject(BridgeCommandRequest request);
        BridgeResult RetrieveProject(BridgeCommandRequest request);
        BridgeResult SafetyLogin(BridgeCommandRequest request);
        BridgeResult SafetyLogout(BridgeCommandRequest request);
        BridgeResult Save(BridgeCommandRequest request);
        BridgeResult SaveProjectAs(BridgeCommandRequest request);
        BridgeResult SearchEquipmentCatalog(BridgeCommandRequest request);
        BridgeResult SetBlockProtection(BridgeCommandRequest request);
        BridgeResult SetTechnologyObjectParameters(BridgeCommandRequest request);
        BridgeResult ShowInEditor(BridgeCommandRequest request);
        BridgeResult UpdateTag(BridgeCommandRequest request);
        BridgeResult UpdateUserConstant(BridgeCommandRequest request);
        BridgeResult UploadFromDevice(BridgeCommandRequest request);
        BridgeResult WriteObjectAttributes(BridgeCommandRequest request);
        BridgeResult WriteSource(BridgeCommandRequest request);
    }
}
