namespace EvdeVik.TiaOpennessBridge.Models
{
    /// <summary>One row of the CapabilityMatrix: a command and what it rests on.</summary>
    internal sealed class CapabilityDescriptor
    {
        public string Command { get; set; }
        public string Layer { get; set; }
        public string Status { get; set; }
        public string Route { get; set; }
        public string Adapter { get; set; }
        public string[] Requires { get; set; }
        public string[] Languages { get; set; }
        public string[] MatureEvidence { get; set; }
    }
}
