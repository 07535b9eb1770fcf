// Stand-in for the engineering host's hardware catalog: the entries of the data file HardwareCatalog.txt
// (embedded in the assembly), searched by Find and used to build devices, modules and subnets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    public sealed partial class TiaPortal
    {
        /// <summary>The catalog is reachable through the API from V18 on.</summary>
        public HardwareCatalog HardwareCatalog => StandInStore.Major >= 18 ? new HardwareCatalog() : null;
    }
}

namespace Siemens.Engineering.HW
{
    public sealed class HardwareCatalog
    {
        private static readonly List<CatalogEntry> Entries = Load();

        internal HardwareCatalog()
        {
        }

        /// <summary>The entries whose type identifier, type name or description contains the query (case ignored).</summary>
        public IList<CatalogEntry> Find(string query)
        {
            var text = (query ?? string.Empty).Trim();
            return Entries.Where(entry => new[] { entry.TypeIdentifier, entry.TypeName, entry.Description }.Any(field => field != null && field.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        internal static CatalogEntry Lookup(string typeIdentifier)
        {
            return Entries.FirstOrDefault(entry => string.Equals(entry.TypeIdentifier, (typeIdentifier ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static CatalogEntry Entry(string typeIdentifier)
        {
            return Lookup(typeIdentifier) ?? throw new ArgumentException("The type identifier '" + typeIdentifier + "' is not in the hardware catalog.");
        }

        private static List<CatalogEntry> Load()
        {
            using (var reader = new StreamReader(typeof(HardwareCatalog).Assembly.GetManifestResourceStream("HardwareCatalog.txt")))
            {
                return reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0 && line[0] != '#').Select(line => new CatalogEntry(line.Split('\t'))).ToList();
            }
        }
    }

    /// <summary>One catalog line: the type identifier, then key=value fields (see HardwareCatalog.txt).</summary>
    public sealed class CatalogEntry
    {
        private readonly Dictionary<string, string> fields;

        internal CatalogEntry(string[] columns)
        {
            TypeIdentifier = columns[0];
            fields = columns.Skip(1).Select(column => column.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        public string TypeIdentifier { get; }

        public string TypeName => Field("name");

        public string ArticleNumber => TypeIdentifier.StartsWith("OrderNumber:") ? TypeIdentifier.Substring(12).Split('/')[0] : null;

        public string Version => TypeIdentifier.StartsWith("OrderNumber:") ? TypeIdentifier.Split('/').Last() : null;

        public string CatalogPath => Field("family") + "/" + TypeName;

        public string Description => Field("text");

        internal string Kind => Field("kind");

        internal string Field(string key) => fields.TryGetValue(key, out var value) ? value : null;

        internal int Number(string key) => int.Parse(Field(key) ?? "0");

        internal string[] List(string key) => (Field(key) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
