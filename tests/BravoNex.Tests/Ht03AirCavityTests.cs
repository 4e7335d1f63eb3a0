/*
 * Tests the air-cavity equivalent conductivity component on one 600 × 50 × 40 mm box. It checks
 * horizontal and upward flow, the section slices, a missing void mesh, and the extra debug outputs
 * that show_debug adds. The debug outputs are checked both when it is switched on after a first
 * solve and when it is on from the start.
 */
using System.Linq;
using BravoNex.Components._9_Heat_Transfer;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    public class Ht03AirCavityTests
    {
        // Cavity 600 x 50 x 40 mm. Horizontal flow: d = Dy = 0.05 m; upward flow: d = Dz = 0.04 m; b = Dx = 0.6 m ≥ 10 d (air layer).
        // Tm = 288.15 K: hr0 = 4σTm³ = 5.426597; E = 1/(2/0.9 - 1) = 9/11; hr = E·hr0 = 4.439943; ΔT = 10 K
        private static Mesh Cavity() => Meshes.Box(0, 0, 0, 600, 50, 40);

        [Fact]
        public void HorizontalFlowGivesTheIsoConductivityAndOneSectionPerSlice()
        {
            var c = new wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2();
            // With no flow input the default is horizontal flow, so d is the Y extent.
            Solve(c, ("mesh_void", Cavity()));

            // ha = 0.73·10^(1/3) = 1.572737; λ = d(ha + hr) = 0.05 · 6.012680 = 0.3006
            Assert.Equal(new[] { 0.3006 }, Numbers(c, "eq_thermal_cond"));
            Assert.Equal(0.3006, Out1<double>(c, "avg_eq_thermal_cond"));

            // 5 planes (default n_slices) across Z, each cutting one closed 600 x 50 rectangle
            var slices = c.Params.Output.Single(p => p.Name == "slices").VolatileData;
            // Slices are in branches {0;k}: slice k of void mesh 0.
            Assert.Equal(Enumerable.Range(0, 5).Select(k => new GH_Path(0, k)), slices.Paths);
            Assert.All(slices.Paths, path =>
            {
                var curve = (PolylineCurve)slices.Branch(path).Single();
                // Each section is a closed rectangle of 5 points, the last repeating the first,
                // with perimeter 2·(600 + 50) = 1300 mm.
                Assert.Equal(5, curve.PointCount);
                Assert.Equal(curve.PointAtStart, curve.PointAtEnd);
                Assert.Equal(1300, curve.GetLength(), 9);
            });
        }

        [Fact]
        public void UpwardFlowTakesTheHeightAndTheUpwardCoefficient()
        {
            var c = new wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2();
            // flow 3 selects upward flow, so d becomes the Z extent 0.04 m.
            Solve(c, ("mesh_void", Cavity()), ("flow", 3));

            // ha = 1.14·10^(1/3) = 2.456056; λ = 0.04 · (2.456056 + 4.439943) = 0.2758
            Assert.Equal(new[] { 0.2758 }, Numbers(c, "eq_thermal_cond"));
        }

        [Fact]
        public void NoVoidMeshStopsTheSolution()
        {
            var c = new wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2();
            Solve(c);

            Assert.Equal(new[] { "Input parameter mesh_void failed to collect data" }, c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.All(c.Params.Output, p => Assert.Empty(p.VolatileData.AllData()));
        }

        [Fact]
        public void ShowDebugAddsElevenOutputsHoldingTheFirstSolve()
        {
            var c = new wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2();
            // First solve without debug, then show_debug is set and the same document is solved
            // again.
            var doc = Solve(c, ("mesh_void", Cavity()));
            Give(c, ("show_debug", true));
            doc.NewSolution(true);

            // 3 normal outputs plus 11 debug outputs.
            Assert.Equal(14, c.Params.Output.Count);
            Assert.Equal(new[] { 0.3006 }, Numbers(c, "eq_thermal_cond"));
            // rg = 1/(ha + hr), rounded to four decimals.
            Assert.Equal(0.1663, Out1<double>(c, "rg"));   // 1/6.012680
            Assert.Equal(1.5727, Out1<double>(c, "ha"));
            Assert.Equal(4.4399, Out1<double>(c, "hr"));
            Assert.Equal(5.4266, Out1<double>(c, "hr0"));
            // e = 9/11 = 0.81818, rounded.
            Assert.Equal(0.8182, Out1<double>(c, "e"));
            Assert.Equal(0.05, Out1<double>(c, "d"));
            Assert.Equal(0.6, Out1<double>(c, "b"));
            // The mode string joins three labels with " | ".
            Assert.Equal("regular | air_layer | horizontal", Out1<string>(c, "mode"));
            Assert.Equal(0.03, Out1<double>(c, "amax"));   // 600 x 50 mm²
            Assert.Equal(1.0, Out1<double>(c, "fill"));    // Amax / (Dx·Dy)
            Assert.Equal(12.0, Out1<double>(c, "r_med"));  // 600 / 50
        }

        [Fact]
        public void ShowDebugOnTheFirstSolveComputesWithTheOtherInputs()
        {
            var c = new wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2();
            // show_debug on the first solve must still honour flow 3, as d = 0.04 shows.
            Solve(c, ("mesh_void", Cavity()), ("flow", 3), ("show_debug", true));

            Assert.Equal(14, c.Params.Output.Count);
            Assert.Equal(new[] { 0.2758 }, Numbers(c, "eq_thermal_cond"));
            Assert.Equal(0.04, Out1<double>(c, "d"));
        }
    }
}
