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
    }
}
