using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // Small reflection, path and XML helpers the adapter parts share.
    internal sealed partial class ClassicSingleDllAdapter
    {
        /// <summary>The property as text; a missing, throwing or null property gives "".</summary>
        internal static string GetStringProperty(object target, string name)
        {
            return SafeGet(() => Convert.ToString(GetProperty(target, name), CultureInfo.InvariantCulture)) ?? string.Empty;
        }

        /// <summary>The value read, or default(T) when the read throws.</summary>
        private static T SafeGet<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return default(T);
            }
        }

        private static object SafeGetObject(Func<object> read)
        {
            return SafeGet(read);
        }

        /// <summary>Sets a public property; text is converted to the property's type first.</summary>
        private static void SetProperty(object target, string name, object value)
        {
            var property = target.GetType().GetProperty(name);
            if (property == null) throw new MissingMemberException(target.GetType().FullName, name);
            if (!property.CanWrite) throw new MemberAccessException(target.GetType().FullName + "." + name + " is read-only.");
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != null && !propertyType.IsInstanceOfType(value))
            {
                value = value is string text ? ConvertForProperty(propertyType, text) : Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
            }
            property.SetValue(target, value, null);
        }

        /// <summary>Text to a property type: enums by name (ignoring case), bool, numbers and the rest invariant.</summary>
        private static object ConvertForProperty(Type targetType, string value)
        {
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type == typeof(string) || type == typeof(object)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value.Trim());
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static void InvokeNoArg(object target, string methodName)
        {
            InvokeNoArgWithResult(target, methodName);
        }

        /// <summary>Calls the public parameterless overload; a missing one throws MissingMethodException.</summary>
        private static object InvokeNoArgWithResult(object target, string methodName)
        {
            var method = target.GetType().GetMethod(methodName, Type.EmptyTypes);
            if (method == null) throw new MissingMethodException(target.GetType().FullName, methodName);
            return method.Invoke(target, new object[0]);
        }

        /// <summary>
        /// Calls the composition's Find overload that takes the given arguments. A null
        /// composition or no such overload gives null.
        /// </summary>
        private static object InvokeFind(object composition, params object[] arguments)
        {
            if (composition == null) return null;
            var method = composition.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == arguments.Length &&
                    m.GetParameters().Select((p, i) => arguments[i] == null || p.ParameterType.IsInstanceOfType(arguments[i])).All(fits => fits));
            return method == null ? null : method.Invoke(composition, arguments);
        }

        /// <summary>
        /// Resolves the one PLC the request names and its SafetyAdministration service, then runs
        /// the action; a missing service or a failing call becomes the command's failure.
        /// </summary>
        private BridgeResult RunSafetyAdminCommand(string stage, BridgeCommandRequest request, ProjectContext context, Func<object, PlcSoftwareTarget, BridgeResult> action)
        {
            try
            {
                var target = ResolveSinglePlc(context.Project, request, stage, out var failure);
                if (target == null) return failure;
                var administration = ResolveSafetyAdministration(target.Software, out var diagnostic);
                if (administration == null)
                {
                    return BridgeResult.Failure(stage, "TIA_SAFETY_ADMINISTRATION_UNAVAILABLE",
                        "Openness did not return a SafetyAdministration service for this PLC.",
                        new { plcDevice = target.DeviceName, diagnostic }, "failed");
                }
                return action(administration, target);
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure(stage, "TIA_SAFETY_COMMAND_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure(stage, "TIA_SAFETY_COMMAND_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        private static string AttrByLocalName(XmlElement element, string localName)
        {
            if (element == null) return null;
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.LocalName == localName) return attribute.Value;
            }
            return null;
        }

        private static XmlElement FirstChildByLocalName(XmlElement parent, string localName)
        {
            return DirectChildByLocalName(parent, localName);
        }

        // The last segment of an object path: "PLC_1/Blocks/Main" gives "Main".
        private static string BaseName(string path)
        {
            var normalized = NormalizeObjectPath(path ?? string.Empty);
            var slash = normalized.LastIndexOf('/');
            return slash < 0 ? normalized : normalized.Substring(slash + 1);
        }

        // Everything before the last segment: "PLC_1/Blocks/Main" gives "PLC_1/Blocks", "Main" gives "".
        private static string ParentPath(string path)
        {
            var normalized = NormalizeObjectPath(path ?? string.Empty);
            var slash = normalized.LastIndexOf('/');
            return slash < 0 ? string.Empty : normalized.Substring(0, slash);
        }

        /// <summary>
        /// The DownloadOptions flags from text such as "Hardware, Software"; no text means a full
        /// hardware and software download.
        /// </summary>
        private object ParseDownloadOptions(string value)
        {
            var optionsType = _runtime.GetEngineeringType("Siemens.Engineering.Download.DownloadOptions", true);
            return Enum.Parse(optionsType, string.IsNullOrWhiteSpace(value) ? "Hardware, Software" : value, true);
        }

        private static string FirstDeviceItemName(object device)
        {
            var first = SafeDynamicEnumerable(device, "DeviceItems").FirstOrDefault();
            return first == null ? null : GetStringProperty(first, "Name");
        }

        /// <summary>
        /// Every NetworkInterface service under the target, depth-first in DeviceItems order, with
        /// the device item that owns it.
        /// </summary>
        private List<NetworkInterfaceHandle> EnumerateNetworkInterfaces(object target)
        {
            var handles = new List<NetworkInterfaceHandle>();
            CollectNetworkInterfaces(target, handles);
            return handles;
        }

        private void CollectNetworkInterfaces(object item, List<NetworkInterfaceHandle> handles)
        {
            var service = TryGetService(item, "Siemens.Engineering.HW.Features.NetworkInterface");
            if (service != null)
            {
                handles.Add(new NetworkInterfaceHandle
                {
                    Interface = service,
                    Owner = item,
                    OwnerName = GetStringProperty(item, "Name"),
                    InterfaceType = GetStringProperty(service, "InterfaceType"),
                });
            }
            foreach (var child in SafeDynamicEnumerable(item, "DeviceItems"))
            {
                CollectNetworkInterfaces(child, handles);
            }
        }
    }

    /// <summary>Number parsing and formatting that ignores the machine's culture.</summary>
    internal static class InvariantConvert
    {
        public static bool TryParseInt32(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseUInt32(string text, out uint value)
        {
            return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseSingle(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
