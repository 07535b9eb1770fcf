/*
 * Two safety commands reach the services of the safety option package through reflection, naming
 * the service types by full type name strings. Both attach to the open project first and load the
 * safety provider assembly before asking an owner object for a service. ExportSafetyPrintout picks
 * one owner (a device item path, else a single PLC's software), parses the printer and option
 * enums from request strings and invokes the four-argument Print. ReadSafetySignature walks every
 * PLC software that passes the device filter and sorts each into a list with signatures or a list
 * without the service. Exceptions from the host come back as failures carrying the inner message
 * when there is one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // Safety commands on the services of the safety option package: the safety printout and the safety signatures.
    internal sealed partial class ClassicSingleDllAdapter
    {
        /// <summary>
        /// Full type names are handed to the service lookup as strings, so a wrong name shows up at
        /// runtime as a missing service, not as a compile error.
        /// </summary>
        private const string SafetySignatureProviderType = "Siemens.Engineering.Safety.SafetySignatureProvider";
        private const string SafetyPrintoutType = "Siemens.Engineering.Safety.SafetyPrintout";

        /// <summary>
        /// Prints the safety program of the PLC (device-name) or of the device item (device-item-path) that
        /// exposes SafetyPrintout to output-path through the file printer (printer, default MicrosoftPrintToPdf).
        /// </summary>
        public BridgeResult ExportSafetyPrintout(BridgeCommandRequest request)
        {
            // The attach runs outside the try, so an attach failure is returned through ToFailure
            // and never reaches the generic catch blocks below.
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("export-safety-printout");

            try
            {
                // Confirmation is checked before output-path, so a request that lacks both reports
                // the missing confirmation first.
                if (!Confirmed(request))
                    return ConfirmationRequired("export-safety-printout", "Generating a safety printout writes a file via a Windows printer driver and requires confirm=true.");
                var outputPath = request.Get("output-path");
                if (string.IsNullOrWhiteSpace(outputPath))
                    return MissingOption("export-safety-printout", "output-path");

                object owner;
                string ownerLabel;
                var itemPath = request.Get("device-item-path");
                // A device-item-path takes precedence over device-name: when both are given, the
                // PLC lookup never runs.
                if (!string.IsNullOrWhiteSpace(itemPath))
                {
                    var resolved = ResolveEngineeringObject(context.Project, itemPath);
                    if (!resolved.Ok)
                        return resolved.Error;
                    owner = resolved.Object;
                    ownerLabel = resolved.Path;
                }
                else
                {
                    // On null, failure already holds the reason the PLC could not be chosen. On
                    // success the service is requested from the PLC's Software object rather than
                    // from the device.
                    var plc = ResolveSinglePlc(context.Project, request, "export-safety-printout", out var failure);
                    if (plc == null)
                        return failure;
                    owner = plc.Software;
                    ownerLabel = plc.DeviceName;
                }

                // The service types come from the safety provider assembly, which is loaded first.
                var steps = new List<object>();
                EnsureSafetyOpennessProviderLoaded(steps);
                // A null service means the owner does not offer the printout. The steps collected
                // while loading the provider go into the failure details to explain why.
                var printout = TryGetService(owner, SafetyPrintoutType);
                if (printout == null)
                    return BridgeResult.Failure("export-safety-printout", "TIA_SAFETY_PRINTOUT_NOT_EXPOSED",
                        "The target does not expose SafetyPrintout: it needs a fail-safe CPU and the Safety Openness option.", new { target = ownerLabel, diagnostic = steps }, "failed");

                var printerType = FindRuntimeType("Siemens.Engineering.Safety.SafetyPrintoutFilePrinter");
                var optionType = FindRuntimeType("Siemens.Engineering.Safety.SafetyPrintoutOption");
                // The overload is picked only by the name Print and four parameters. Parameter
                // types are not compared, so the first four-parameter Print that reflection lists
                // is the one invoked.
                var print = printout.GetType().GetMethods().FirstOrDefault(m => m.Name == "Print" && m.GetParameters().Length == 4);
                if (printerType == null || optionType == null || print == null)
                    return BridgeResult.Failure("export-safety-printout", "TIA_SAFETY_PRINT_NOT_FOUND",
                        "SafetyPrintout.Print(SafetyPrintoutFilePrinter, FileInfo, string, SafetyPrintoutOption) was not found.", new { service = printout.GetType().FullName }, "failed");
                object printer;
                object option;
                try
                {
                    // ignoreCase is true, so "microsoftprinttopdf" parses as well. An unknown or
                    // blank name throws ArgumentException, answered below with the valid names of
                    // both enums.
                    printer = Enum.Parse(printerType, request.Get("printer") ?? "MicrosoftPrintToPdf", true);
                    // Without printout-option, the option enum's first declared name is used.
                    option = Enum.Parse(optionType, request.Get("printout-option") ?? Enum.GetNames(optionType)[0], true);
                }
                catch (ArgumentException ex)
                {
                    return BridgeResult.Failure("export-safety-printout", "TIA_SAFETY_PRINTOUT_OPTION_INVALID", ex.Message,
                        new { printers = Enum.GetNames(printerType), printoutOptions = Enum.GetNames(optionType) }, "failed");
                }

                // An invalid path makes the FileInfo constructor throw, and the generic catch
                // reports that as TIA_SAFETY_PRINTOUT_FAILED.
                var file = new FileInfo(outputPath);
                // job-name defaults to the file name without its extension, e.g. output-path
                // out/safety.pdf gives the job name "safety".
                var jobName = request.Get("job-name") ?? Path.GetFileNameWithoutExtension(file.Name);
                print.Invoke(printout, new[] { printer, file, jobName, option });
                // Refresh re-reads the file state after printing, so Exists and Length describe
                // what is on disk now rather than a cached state.
                file.Refresh();
                // fileWritten only reports that a file exists at output-path afterwards, and bytes
                // is 0 when it does not.
                return BridgeResult.Success("export-safety-printout", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.export-safety-printout.v1",
                    bridgeMode = AdapterId,
                    openedProject = context.ProjectName,
                    target = ownerLabel,
                    outputPath = file.FullName,
                    fileWritten = file.Exists,
                    bytes = file.Exists ? file.Length : 0,
                    printer = Convert.ToString(printer),
                    printoutOption = Convert.ToString(option),
                    jobName,
                    opennessApi = "SafetyPrintout.Print(SafetyPrintoutFilePrinter, FileInfo, jobName, SafetyPrintoutOption)",
                    note = "Printed the safety program through the Safety Openness printout service; no project mutation was performed."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps host exceptions in TargetInvocationException. The inner
                // exception carries the host's own message, so it is unwrapped when present.
                return BridgeResult.Failure("export-safety-printout", "TIA_SAFETY_PRINTOUT_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("export-safety-printout", "TIA_SAFETY_PRINTOUT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Reads PlcSoftware.GetService&lt;SafetySignatureProvider&gt;().Signatures of every PLC (or the one device-name
        /// names); a PLC without the service is listed under unavailable.
        /// </summary>
        public BridgeResult ReadSafetySignature(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("read-safety-signature");

            try
            {
                var steps = new List<object>();
                // The provider is loaded once for the whole loop, and the same steps list is
                // attached to every unavailable entry.
                EnsureSafetyOpennessProviderLoaded(steps);
                var devices = new List<object>();
                var unavailable = new List<object>();
                // Each PLC software that passes DeviceMatches lands in exactly one of the two
                // lists, devices or unavailable.
                foreach (var target in EnumeratePlcSoftwares(context.Project).Where(plc => DeviceMatches(request, plc.DeviceName)))
                {
                    var provider = TryGetService(target.Software, SafetySignatureProviderType);
                    if (provider == null)
                    {
                        unavailable.Add(new { deviceName = target.DeviceName, reason = "SafetySignatureProvider was not exposed: not a fail-safe CPU, or the Safety Openness option is not loaded.", diagnostic = steps });
                        continue;
                    }
                    devices.Add(new
                    {
                        deviceName = target.DeviceName,
                        signatures = SafeEnumerable(GetProperty(provider, "Signatures")).Select(signature =>
                        {
                            // hex is filled only when Value is boxed as a uint, e.g. 255 gives
                            // "0x000000FF". Any other type leaves hex null, while value still
                            // holds its string form.
                            var value = GetProperty(signature, "Value");
                            return new
                            {
                                type = Convert.ToString(GetProperty(signature, "Type")),
                                value = Convert.ToString(value),
                                hex = value is uint number ? "0x" + number.ToString("X8") : null
                            };
                        }).ToArray()
                    });
                }

                // Both lists are empty only when no PLC matched the filter. A PLC without the
                // service still counts as found, so that case returns success with an unavailable
                // entry.
                if (devices.Count == 0 && unavailable.Count == 0)
                    return BridgeResult.Failure("read-safety-signature", "TIA_TARGET_PLC_NOT_FOUND", "No PLC software target was found for the safety signature read.",
                        new { requestedDevice = request.Get("device-name"), projectName = context.ProjectName }, "failed");

                return BridgeResult.Success("read-safety-signature", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.read-safety-signature.v1",
                    bridgeMode = AdapterId,
                    openedProject = context.ProjectName,
                    devices,
                    unavailable,
                    opennessApi = "PlcSoftware.GetService<SafetySignatureProvider>().Signatures (SafetySignature.Type/Value)",
                    note = "Read the safety signatures through the Safety Openness option. No project mutation was performed."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("read-safety-signature", "TIA_SAFETY_SIGNATURE_READ_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-safety-signature", "TIA_SAFETY_SIGNATURE_READ_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }
    }
}
