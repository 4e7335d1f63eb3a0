/*
 * Tests the ISO 6946 U-value component on a two-layer wall: the U-value, total resistance and
 * conductance, equivalent conductivity and heat flux. It also covers the surface resistances for
 * vertical heat flow and the errors for mismatched or zero-conductivity layers.
 */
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
            // Thickness is given in mm: 12.5 mm → 0.0125 m and 160 mm → 0.16 m.
            Solve(c, ("t_cond", new[] { 0.25, 0.04 }), ("thickness", new[] { 12.5, 160.0 }));

            Assert.Equal(1 / 4.22, Out1<double>(c, "u_val"), 9);
            Assert.Equal(4.05, Out1<double>(c, "t_resistance"), 9);
            Assert.Equal(1 / 4.05, Out1<double>(c, "t_conductance"), 9);
            // Total thickness 0.1725 m divided by the layer resistance 4.05.
            Assert.Equal(0.1725 / 4.05, Out1<double>(c, "λ_eq"), 9);
            // The flux equals 20 · U, matching a temperature difference of 20 K.
            Assert.Equal(20 / 4.22, Out1<double>(c, "heat_flux"), 9);
            Assert.Contains("Layers       : 2", Out1<string>(c, "info"));
        }

        [Theory]
        [InlineData(new[] { 0.25, 0.04 }, new[] { 12.5 }, "Conductivity (2 items) and Thickness (1 items) lists must have the same length.")]
        [InlineData(new[] { 0.25, 0.0 }, new[] { 12.5, 160.0 }, "Layer 2: conductivity must be > 0.")]
        public void BadLayersGiveAnErrorAndNoOutputs(double[] conductivity, double[] thickness, string error)
        {
            var c = new wsp_Ht04_UValue_ISO6946();
            Solve(c, ("t_cond", conductivity), ("thickness", thickness));

            Assert.Equal(new[] { error }, c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            // On either error every output is left empty.
            Assert.All(c.Params.Output, p => Assert.Empty(p.VolatileData.AllData()));
        }

        [Theory]
        [InlineData(3, 4.19, "Upwards (+Z)")]    // RT = 0.10 + 4.05 + 0.04
        [InlineData(6, 4.26, "Downwards (-Z)")]  // RT = 0.17 + 4.05 + 0.04
        public void VerticalHeatFlowTakesTheIsoRsi(int dir, double rt, string label)
        {
            var c = new wsp_Ht04_UValue_ISO6946();
            Solve(c, ("t_cond", new[] { 0.25, 0.04 }), ("thickness", new[] { 12.5, 160.0 }), ("heat_flow_dir", dir));

            // Only the inner surface resistance changes with direction; the layer resistance stays
            // 4.05 and the outer 0.04.
            Assert.Equal(1 / rt, Out1<double>(c, "u_val"), 9);
            Assert.Equal(20 / rt, Out1<double>(c, "heat_flux"), 9);
            Assert.Equal(4.05, Out1<double>(c, "t_resistance"), 9);
            Assert.Contains(label, Out1<string>(c, "info"));
        }
    }
}
