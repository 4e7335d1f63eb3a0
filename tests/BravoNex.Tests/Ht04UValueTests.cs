using BravoNex.Components._9_Heat_Transfer;
using Grasshopper.Kernel;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    public class Ht04UValueTests
    {
        [Fact]
        public void TwoLayerWallGivesTheIsoU()
        {
            // R = 0.0125/0.25 + 0.16/0.04 = 4.05; RT = 0.13 + 4.05 + 0.04 = 4.22
            var c = new wsp_Ht04_UValue_ISO6946();
            Solve(c, ("t_cond", new[] { 0.25, 0.04 }), ("thickness", new[] { 12.5, 160.0 }));

            Assert.Equal(1 / 4.22, Out1<double>(c, "u_val"), 9);
            Assert.Equal(4.05, Out1<double>(c, "t_resistance"), 9);
            Assert.Equal(1 / 4.05, Out1<double>(c, "t_conductance"), 9);
            Assert.Equal(0.1725 / 4.05, Out1<double>(c, "λ_eq"), 9);
            Assert.Equal(20 / 4.22, Out1<double>(c, "heat_flux"), 9);
            Assert.Contains("Layers       : 2", Out1<string>(c, "info"));
        }
    }
}
