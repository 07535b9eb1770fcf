using System;
using System.Collections.Generic;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    /// <summary>
    /// Resolves and loads the Siemens.Engineering API for --tia-version, picks the adapter layout
    /// and attaches to a portal. Declared here; written by its own issue.
    /// </summary>
    internal sealed class ClassicTiaRuntime
    {
        public string AdapterId { get; private set; }
        public string ApiLayout { get; private set; }
        public string Version { get; private set; }
        public string AssemblyPath { get; private set; }
        public string[] AssemblyPaths { get; private set; } = new string[0];
        public Assembly EngineeringAssembly { get; private set; }
        public IEnumerable<Assembly> LoadedAssemblies { get; } = new List<Assembly>();

        public static BridgeResult Create(BridgeCommandRequest request, out ClassicTiaRuntime runtime)
        {
            runtime = null;
            return PrivateCommandContract.NotImplemented(request);
        }

        public ProjectContext AttachAndGetOpenProject(BridgeCommandRequest request)
        {
            return ProjectContext.Failed(PrivateCommandContract.NotImplemented(request));
        }

        public ProjectContext AttachRawForAdapter(BridgeCommandRequest request)
        {
            return ProjectContext.Failed(PrivateCommandContract.NotImplemented(request));
        }

        public BridgeResult AttachToPortal(BridgeCommandRequest request)
        {
            return PrivateCommandContract.NotImplemented(request);
        }

        public BridgeResult StartOrAttachPortal(BridgeCommandRequest request, out object portal, out int processId, out string portalMode, bool allowStart, bool startNew)
        {
            portal = null;
            processId = 0;
            portalMode = null;
            return PrivateCommandContract.NotImplemented(request);
        }

        public Type GetEngineeringType(string fullName, bool throwOnError)
        {
            throw new TypeLoadException(fullName);
        }

        public Type GetEngineeringTypeOrNull(string fullName)
        {
            return null;
        }
    }
}
