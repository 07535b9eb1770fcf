using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class PortalAndProjectTests : IClassFixture<EngineeringHost>
    {
        private readonly EngineeringHost _host;

        public PortalAndProjectTests(EngineeringHost host)
        {
            _host = host;
        }

        private static (int ExitCode, Dictionary<string, object> Json) Run(Dictionary<string, string> state, params string[] args)
        {
            return Bridge.RunWith(state, args.Concat(args.Contains("--tia-version") ? new string[0] : new[] { "--tia-version", "V18" }).ToArray());
        }

        [Fact]
        public void AttachWithNoPortalRunningFails()
        {
            var (exit, json) = Run(_host.NewState(), "attach");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_PORTAL_NOT_RUNNING", json.At("error.code"));
            Assert.Equal("V18", json.At("runtime.resolvedVersion"));
        }

        [Fact]
        public void AVersionThatIsNotInstalledIsRefusedNamingTheInstalledOnes()
        {
            var (exit, json) = Run(_host.NewState(), "attach", "--tia-version", "V16");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_VERSION_NOT_INSTALLED", json.At("error.code"));
            Assert.Equal(new object[] { "V17", "V18" }, (object[])json.At("error.details.installed"));
        }

        [Fact]
        public void AnAdapterNamingAnotherLayoutIsRefused()
        {
            var (exit, json) = Run(_host.NewState(), "attach", "--adapter", "SplitNet48Adapter");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_ADAPTER_MISMATCH", json.At("error.code"));
            Assert.Equal("ClassicSingleDllAdapter", json.At("error.details.detected"));
            Assert.Equal("classic-single-dll", json.At("error.details.apiLayout"));
        }
    }
}
