using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // The adapter methods IPrivateTiaAdapter names that no part holds yet; each area issue writes them.
    internal sealed partial class ClassicSingleDllAdapter
    {
        // B10 blocks and PLC objects
        public BridgeResult ExportBlockXml(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult ImportBlockXml(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult ExportBlockSd(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult ImportBlockSd(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult WriteSource(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        // end of B10

        // B11 tag tables, tags and user constants
        public BridgeResult CreateTagTable(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult DeleteTagTable(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult CreateTag(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult CreateTags(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult UpdateTag(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult DeleteTag(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult CreateUserConstant(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult UpdateUserConstant(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult DeleteUserConstant(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult ExportTagTableXml(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        public BridgeResult ImportTagTableXml(BridgeCommandRequest request) => PrivateCommandContract.NotImplemented(request);
        // end of B11
    }
}
