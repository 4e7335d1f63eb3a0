/*
 * Tests the tortuosity component by building unit-grid point sets for pore and solid, solving the
 * component through Host and checking the outputs. The outputs checked are the average tortuosity,
 * the per-level averages, the path tree and the shortest and longest path curves. Expected lengths
 * come from straight steps of 1 and diagonal steps of √2 over a flow thickness along +Y. The cases
 * cover a fully open block, a wall with one gap, swapped porosity, and a closed wall or an unknown
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoNex.Components._8_Characterization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    public class Ch03TortuosityTests
    {
        /// <summary>
        /// Length of one diagonal step on the unit grid; every expected detour length below is a
        /// sum of these and straight steps of 1.
        /// </summary>
        private static readonly double R2 = Math.Sqrt(2);

        // Grid of spacing 1, x varying fastest, then y, then z.
        private static List<Point3d> Grid(int nx, int ny, int nz, Func<int, int, bool> where = null)
        {
            // The filter sees only x and y, so a 2D pattern repeats on every z layer; the loop
            // order gives point index x + nx·(y + ny·z).
            var points = new List<Point3d>();
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        if (where == null || where(x, y)) points.Add(new Point3d(x, y, z));
            return points;
        }

        /// <summary>
        /// Matches on Name only, and Single throws unless exactly one output has that name, so a
        /// misspelt output fails the test at once.
        /// </summary>
        private static IGH_Param Param(GH_Component c, string name) => c.Params.Output.Single(p => p.Name == name);

        /// <summary>
        /// The cast throws if any item in the output is not a PolylineCurve.
        /// </summary>
        private static List<PolylineCurve> Curves(GH_Component c, string name) => Out(c, name).Cast<PolylineCurve>().ToList();

        [Theory]
        [InlineData(1, false, 2)] // levels along Z: z = 0, 1
        [InlineData(1, true, 3)]  // levels along X: x = 0, 1, 2
        [InlineData(2, false, 1)] // one 3D set in {0}
        public void OpenBlockGoesStraightOnEveryLevel(int mode, bool flip, int branches)
        {
            // 3x3x2 block, all pore, flow +Y: each of the 6 entries at y = 0 runs straight to y = 2
            var c = new WspCh03TortuosityComponent();
            // flow_vect 2 is flow along +Y, so the thickness here is 2 and every straight
            // entry-to-exit path has length 2.
            Solve(c, ("porous_points", Grid(3, 3, 2)), ("flow_vect", 2), ("mode", mode), ("flip_perp_axis", flip));

            Assert.Equal(1.0, Out1<double>(c, "avg_tort"), 9);
            var levels = Numbers(c, "avg_tort_level");
            // Only mode 1 fills avg_tort_level, one value per level; mode 2 leaves it empty.
            Assert.Equal(mode == 1 ? branches : 0, levels.Count);
            Assert.All(levels, t => Assert.Equal(1.0, t, 9));

            var paths = Param(c, "all_paths").VolatileData;
            // One branch per level, numbered {0} upwards; mode 2 puts the single 3D set in {0}.
            Assert.Equal(Enumerable.Range(0, branches).Select(i => new GH_Path(i)), paths.Paths);
            // 6 entries = 3 x-values × 2 z-values on the y = 0 face, whatever the level split.
            Assert.Equal(6, paths.AllData().Count);
            Assert.All(paths.AllData(), p => Assert.Equal(2.0, ((PolylineCurve)p).GetLength(), 9));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        [InlineData(false, 2)]
        public void WallWithOneGapGivesTheDetourOverTheThickness(bool dijkstra, int mode)
        {
            // 5x5 at z = 0, flow +Y (thickness 4), solid at y = 2 except the gap at x = 2.
            // Entry x = 0: 2 diagonals to the gap + 2 straight = 2√2 + 2; x = 1: √2 + 1 + 2; x = 2: 4.
            var solid = Grid(5, 5, 1, (x, y) => y == 2 && x != 2);
            var pore = Grid(5, 5, 1, (x, y) => !(y == 2 && x != 2));
            var c = new WspCh03TortuosityComponent();
            Solve(c, ("porous_points", pore), ("solid_points", solid), ("flow_vect", 2), ("mode", mode), ("algorithm", dijkstra));

            // Per-entry tortuosity for entries x = 0 to 4, each path length divided by the
            // thickness 4; the values are symmetric about the gap at x = 2.
            double[] expected = { (2 * R2 + 2) / 4, (3 + R2) / 4, 1, (3 + R2) / 4, (2 * R2 + 2) / 4 };
            // Mean of the five: (2·(2√2+2)/4 + 2·(3+√2)/4 + 1)/5 = (14 + 6√2)/20 = 0.7 + 0.3√2.
            double average = 0.7 + 0.3 * R2; // 1.124264

            Assert.Equal(average, Out1<double>(c, "avg_tort"), 9);
            Assert.Equal(mode == 1 ? new[] { average } : new double[0], Numbers(c, "avg_tort_level").ToArray(), new ToleranceComparer());

            var paths = Param(c, "all_paths").VolatileData;
            Assert.Equal(new[] { new GH_Path(0) }, paths.Paths);
            // Branch order follows entry x, so dividing by the thickness 4 gives the per-entry
            // tortuosities in the order of expected.
            var lengths = paths.Branch(new GH_Path(0)).Cast<PolylineCurve>().Select(p => p.GetLength() / 4).ToArray();
            Assert.Equal(expected, lengths, new ToleranceComparer());

            var min = Curves(c, "min_path_crvs").Single();
            var max = Curves(c, "max_path_crvs").Single();
            Assert.Equal(4.0, min.GetLength(), 9);        // tortuosity 1
            Assert.Equal(2 * R2 + 2, max.GetLength(), 9); // tortuosity 1.207107
            // The shortest path is the straight run through the gap, with one point at each y from
            // 0 to 4 and all at x = 2.
            Assert.All(Out(c, "min_path_pts").Cast<Point3d>(), p => Assert.Equal(2.0, p.X));
            Assert.Equal(5, Out(c, "min_path_pts").Count);
            Assert.Equal(5, Out(c, "entry_pts").Count);
            Assert.Equal(5, Out(c, "exit_pts").Count);
        }

        [Fact]
        public void SwapPorosityRunsThroughTheSolidPoints()
        {
            // 3x3, solid on the diagonal x = y: swapped, the only path is the diagonal, 2√2 over a thickness of 2
            var c = new WspCh03TortuosityComponent();
            Solve(c, ("porous_points", Grid(3, 3, 1, (x, y) => x != y)), ("solid_points", Grid(3, 3, 1, (x, y) => x == y)),
                ("flow_vect", 2), ("mode", 2), ("swap_porosity", true));

            // The diagonal 2√2 over a thickness of 2 gives a tortuosity of √2.
            Assert.Equal(R2, Out1<double>(c, "avg_tort"), 9);
            Assert.Single(Curves(c, "all_paths"));
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 2, 0) }, Out(c, "min_path_pts").Cast<Point3d>());
        }

        [Theory]
        [InlineData(1, GH_RuntimeMessageLevel.Warning, "No path found")]
        [InlineData(2, GH_RuntimeMessageLevel.Warning, "No path found")]
        [InlineData(3, GH_RuntimeMessageLevel.Error, "Invalid mode 3")]
        public void ClosedWallOrBadModeIsReported(int mode, GH_RuntimeMessageLevel level, string text)
        {
            // 5x5 with a full solid wall at y = 2
            var c = new WspCh03TortuosityComponent();
            Solve(c, ("porous_points", Grid(5, 5, 1, (x, y) => y != 2)), ("solid_points", Grid(5, 5, 1, (x, y) => y == 2)),
                ("flow_vect", 2), ("mode", mode));

            // Both modes report the blocked wall as a warning, while mode 3 is rejected as an
            // error.
            Assert.Contains(c.RuntimeMessages(level), m => m.Contains(text));
            if (level == GH_RuntimeMessageLevel.Warning) Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            // Even on failure avg_tort holds exactly one item, and that item is null.
            Assert.Null(Out(c, "avg_tort").Single());
        }

        /// <summary>
        /// Element-wise comparison with an absolute tolerance of 1e-9; the constant hash code keeps
        /// values that differ only by rounding from being treated as unequal.
        /// </summary>
        private class ToleranceComparer : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
            public int GetHashCode(double d) => 0;
        }
    }
}
