using System;
using System.Collections.Generic;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private
{
    internal sealed class OpsLedgerEntry
    {
        public int Index { get; set; }
        public string Command { get; set; }
        public string Target { get; set; }
        public string Status { get; set; }
        public string UpdatedUtc { get; set; }
    }

    /// <summary>
    /// The optional --ops-ledger file of a batch: every operation listed as pending up front, then
    /// rewritten whole at each mark, so a batch that dies midway still shows where it stopped.
    /// </summary>
    internal sealed class OpsLedger
    {
        private static readonly string[] TargetKeys =
        {
            "device-name", "hmi-device-name", "block-name", "object-path", "tag-table-name", "table-name",
            "tag-name", "name", "target-group-path", "destination-group-path", "folder-path", "project-path",
        };

        private readonly string _path;
        private readonly string _projectMatch;
        private readonly List<OpsLedgerEntry> _entries;

        private OpsLedger(string path, string projectMatch, List<OpsLedgerEntry> entries)
        {
            _path = path;
            _projectMatch = projectMatch;
            _entries = entries;
        }

        // Null without a ledger path, so callers mark through ?. and a batch without one writes nothing.
        public static OpsLedger Start(string path, string projectMatch, List<OpsLedgerEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            var ledger = new OpsLedger(path, projectMatch, entries ?? new List<OpsLedgerEntry>());
            ledger.Flush();
            return ledger;
        }

        public static string DescribeTarget(IDictionary<string, object> options)
        {
            foreach (var key in TargetKeys)
            {
                foreach (var option in options)
                {
                    if (string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase) && option.Value != null)
                    {
                        return key + "=" + Convert.ToString(option.Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            return null;
        }

        public void MarkInProgress(int index)
        {
            Mark(index, "in-progress");
        }

        public void MarkOutcome(int index, bool ok)
        {
            Mark(index, ok ? "ok" : "failed");
        }

        private void Mark(int index, string status)
        {
            if (index < 0 || index >= _entries.Count)
            {
                return;
            }
            _entries[index].Status = status;
            _entries[index].UpdatedUtc = DateTime.UtcNow.ToString("o");
            Flush();
        }

        private void Flush()
        {
            JsonConsole.TryWriteFile(_path, new
            {
                schema = "evdevik.tia-openness-bridge.ops-ledger.v1",
                projectMatch = _projectMatch,
                operations = _entries,
            });
        }
    }
}
