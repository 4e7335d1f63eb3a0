using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    /// <summary>
    /// Each test solves a fresh solver on the 4 x 5 point bar; temperatures come back as 4 values
    /// per x, in x order.
    /// </summary>
    public class Ht02SteadyStateTests
    {
        // A bar 4 mm long along X on a 1 mm grid, its cross-section 10 x 10 mm (two points in Y and in Z).
        private static List<Point3d> Bar(params double[] xs) =>
            (from x in xs from y in new[] { 0.0, 10.0 } from z in new[] { 0.0, 10.0 } select new Point3d(x, y, z)).ToList();

        [Fact]
        public void BarBetweenTwoTemperaturesConductsLinearly()
        {
            var c = new wsp_Ht02_Steady_State_Solver_v3();
            // No boundary temperatures are passed, so the expected 20 °C and 10 °C come from the
            // component itself.
            Solve(c, ("mat1", Bar(0, 1, 2, 3, 4)), ("k", 1.0), ("BC1_pts", Bar(0)), ("BC2_pts", Bar(4)));

            // Linear profile from 20 °C at x = 0 to 10 °C at x = 4 mm: 2.5 K per 1 mm gap, 4 points per x
            var expected = new[] { 20, 17.5, 15, 12.5, 10 }.SelectMany(t => Enumerable.Repeat(t, 4));
            Assert.Equal(expected, Numbers(c, "temps"), new Tol(1e-4));
            // q = k·|dT/dx| = 1 · 2.5 K/mm · 1000 = 2500 W/m² everywhere
            Assert.All(Numbers(c, "Q_loc"), q => Assert.Equal(2500, q, 1));
            // BC2 face: bounding box 0 x 10 x 10 mm → 100 mm² = 1e-4 m²; Q = 2500 · 1e-4 = 0.25 W
            Assert.Equal(1e-4, Out1<double>(c, "Area"), 12);
            Assert.Equal(0.25, Out1<double>(c, "Q_tot"), 4);
            // Q_spec = Q_tot / Area = 0.25 / 1e-4, matching the local flux because the flux is
            // uniform.
            Assert.Equal(2500, Out1<double>(c, "Q_spec"), 1);
            // R_cond = ΔT·A/Q = 10 · 1e-4 / 0.25 = 0.004 m²K/W (= L/k); no films → U = 250 W/m²K
            Assert.Equal(250, Out1<double>(c, "U"), 2);
            Assert.Equal(0.004, Out1<double>(c, "R_area"), 7);
            // Whole-face values: R = 10 K / 0.25 W = 40 K/W, and C is its inverse, 0.025 W/K.
            Assert.Equal(40, Out1<double>(c, "R"), 3);          // ΔT/Q
            Assert.Equal(0.025, Out1<double>(c, "C"), 6);       // Q/ΔT
            Assert.Equal(0.0, Out1<double>(c, "R_c1"));
        }

        [Fact]
        public void ThirdMaterialWithoutSecondKeepsItsNumberAndConductivity()
        {
            var c = new wsp_Ht02_Steady_State_Solver_v3();
            // k is indexed by material number, so mat3 takes the third value even though mat2 has
            // no points.
            Solve(c, ("mat1", Bar(0, 1, 2)), ("mat3", Bar(3, 4)), ("k", new[] { 1.0, 5.0, 1.0 }), ("BC1_pts", Bar(0)), ("BC2_pts", Bar(4)));

            // k1 = k3 = 1: the same linear profile as one material; k2 = 5 belongs to no point
            var expected = new[] { 20, 17.5, 15, 12.5, 10 }.SelectMany(t => Enumerable.Repeat(t, 4));
            Assert.Equal(expected, Numbers(c, "temps"), new Tol(1e-4));
            // The material number stays 3 and is not shifted down to fill the gap left by mat2.
            Assert.Equal(new[] { 1, 1, 1, 3, 3 }.SelectMany(id => Enumerable.Repeat(id, 4)), Out(c, "matID").Cast<int>());
        }

        [Fact]
        public void NoMaterialPointsStopsTheSolution()
        {
            var c = new wsp_Ht02_Steady_State_Solver_v3();
            Solve(c, ("k", 1.0), ("BC1_pts", Bar(0)), ("BC2_pts", Bar(4)));

            // Only this one warning is raised, and every output stays empty rather than holding a
            // partial result.
            Assert.Equal(new[] { "Input parameter mat1 failed to collect data" }, c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.All(c.Params.Output, p => Assert.Empty(p.VolatileData.AllData()));
        }

        /// <summary>
        /// Tolerance comparer for sequences of doubles. GetHashCode is constant so that values
        /// within tolerance can never hash apart.
        /// </summary>
        private class Tol : IEqualityComparer<double>
        {
            private readonly double _tol;
            public Tol(double tol) { _tol = tol; }
            public bool Equals(double a, double b) => System.Math.Abs(a - b) <= _tol;
            public int GetHashCode(double d) => 0;
        }
    }
}
