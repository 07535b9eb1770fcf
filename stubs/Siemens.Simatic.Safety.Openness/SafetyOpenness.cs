// Stand-in for the engineering host's safety option package (Siemens.Simatic.Safety.Openness.dll, installed in the
// host's Bin folder): once loaded, it hands out the safety services of a fail-safe CPU's software (the
// SafetyAdministration the engineering model keeps, stubs/Siemens.Engineering/Safety) and computes the safety
// signature and the safety printout (a PDF file) from that program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.Safety
{
    internal sealed class SafetyOptionPackage : IOptionPackage
    {
        /// <summary>The software's administration and signatures; its printout also from the CPU item holding it.</summary>
        public object GetService(EngineeringObject owner, Type serviceType)
        {
            var software = owner as PlcSoftware ?? (owner as DeviceItem)?.Services.OfType<SoftwareContainer>().FirstOrDefault()?.Software as PlcSoftware;
            var administration = software?.Safety;
            if (administration == null) return null;
            if (serviceType == typeof(SafetyPrintout)) return new SafetyPrintout(administration);
            if (owner != software) return null;
            if (serviceType == typeof(SafetyAdministration)) return administration;
            if (serviceType == typeof(SafetySignatureProvider)) return new SafetySignatureProvider(administration);
            return null;
        }
    }

    public enum SafetySignatureType
    {
        Collective,
    }

    public sealed class SafetySignature
    {
        internal SafetySignature(SafetySignatureType type, uint value)
        {
            Type = type;
            Value = value;
        }

        public SafetySignatureType Type { get; }

        public uint Value { get; }
    }

    public sealed class SafetySignatureProvider
    {
        private readonly SafetyAdministration administration;

        internal SafetySignatureProvider(SafetyAdministration administration)
        {
            this.administration = administration;
        }

        /// <summary>The collective signature over the F-runtime groups and the code of their blocks (0 without a group).</summary>
        public IList<SafetySignature> Signatures => new[] { new SafetySignature(SafetySignatureType.Collective, Collective(administration)) };

        internal static uint Collective(SafetyAdministration administration)
        {
            if (administration.groups.Count == 0) return 0;
            var text = string.Join("\n", administration.groups.Select(group => string.Join("|", group.Name, group.MainSafetyBlockName, group.PreProcessingName,
                group.PostProcessingName, group.MaximumCycleTime, group.WarnCycleTime, Code(Block(administration, group.MainSafetyBlockName)), Code(Block(administration, group.PreProcessingName)))));
            using (var sha = SHA256.Create()) return BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(text)), 0);
        }

        internal static PlcBlock Block(SafetyAdministration administration, string name) =>
            name == null ? null : administration.Software.AllBlocks().FirstOrDefault(block => PlcSoftware.SameName(block.Name, name));

        internal static string Code(PlcBlock block) => block == null ? null : block.GetType().Name + block.Number + ":" + block.Code;
    }

    public enum SafetyPrintoutFilePrinter
    {
        MicrosoftPrintToPdf,
    }

    public enum SafetyPrintoutOption
    {
        Complete,
        Summary,
    }

    public sealed class SafetyPrintout
    {
        private readonly SafetyAdministration administration;

        internal SafetyPrintout(SafetyAdministration administration)
        {
            this.administration = administration;
        }

        /// <summary>Prints the safety program to a file: the summary (password, signature, F-runtime groups), Complete adds the blocks' code.</summary>
        public void Print(SafetyPrintoutFilePrinter printer, FileInfo file, string jobName, SafetyPrintoutOption option)
        {
            if (string.IsNullOrWhiteSpace(jobName)) throw new ArgumentException("A print job needs a name.");
            if (file.Directory == null || !file.Directory.Exists) throw new DirectoryNotFoundException("The folder of the printout does not exist: " + file.DirectoryName);
            var software = administration.Software;
            var lines = new List<string>
            {
                "Safety printout " + jobName + " (" + option + ")",
                "Project " + administration.OwningProject?.Name + ", PLC " + software.Name + ", printed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "Offline program password set: " + (administration.IsSafetyOfflineProgramPasswordSet ? "yes" : "no"),
                "Collective signature: 0x" + SafetySignatureProvider.Collective(administration).ToString("X8"),
                "F-runtime groups: " + administration.groups.Count,
            };
            foreach (var group in administration.groups)
            {
                lines.Add("  " + group.Name + ": main safety block " + (group.MainSafetyBlockName ?? "-") + ", pre-processing " + (group.PreProcessingName ?? "-") + ", post-processing "
                    + (group.PostProcessingName ?? "-") + ", maximum cycle time " + group.MaximumCycleTime + " ms, warning at " + group.WarnCycleTime + " ms");
                if (option != SafetyPrintoutOption.Complete) continue;
                foreach (var block in new[] { group.MainSafetyBlockName, group.PreProcessingName }.Select(name => SafetySignatureProvider.Block(administration, name)).Where(block => block != null))
                {
                    lines.Add("    " + block.GetType().Name + " " + block.Number + " " + block.Name);
                    lines.AddRange((block.Code ?? string.Empty).Split('\n').Where(line => line.Trim().Length > 0).Select(line => "      " + line.TrimEnd()));
                }
            }
            // The printer argument is ignored here: this stub writes its own text-only PDF,
            // whereas the engineering host hands the print job to the named printer driver.
            Pdf.Write(file.FullName, jobName, lines);
        }
    }

    /// <summary>What the PDF printer driver writes: pages of 60 text lines (Helvetica 10 pt, A4).</summary>
    internal static class Pdf
    {
        internal static void Write(string path, string title, IList<string> lines)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "<< /Title (" + Escape(title) + ") >>" };
            var kids = new List<string>();
            for (var first = 0; first == 0 || first < lines.Count; first += 60)
            {
                var text = "BT /F1 10 Tf 14 TL 40 800 Td " + string.Concat(lines.Skip(first).Take(60).Select(line => "(" + Escape(line) + ") Tj T* ")) + "ET";
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        private static string Escape(string text) => new string(text.Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
