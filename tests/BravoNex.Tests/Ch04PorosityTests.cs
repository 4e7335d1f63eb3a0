/*
 * Tests the porosity assessment component with box meshes: two cube pores as the void and,
 * depending on the case, a solid slab, a component bounding box or a wetted mesh. The checks cover
 * porosity, relative density, void volume and count, flow thickness and face area, and hydraulic
 * diameter, all converted from mm to m.
 */
using System.Collections.Generic;
using BravoNex.Components._8_Characterization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    public class Ch04PorosityTests
    {
        // Two 10 mm cube pores: Vvoid = 2 · 1000 = 2000 mm³, void area 2 · 600 = 1200 mm²
        private static Mesh[] Pores() => new[] { Meshes.Box(10, 5, 20, 20, 15, 30), Meshes.Box(50, 5, 20, 60, 15, 30) };

        // Component 100 x 20 x 50 mm = 100000 mm³
        private static Box Component() => new Box(new BoundingBox(new Point3d(0, 0, 0), new Point3d(100, 20, 50)));

        [Fact]
        public void SolidAndVoidMeshesGiveThePorosity()
        {
            var c = new wsp_Ch04_PorosityAssessment_test();
            // The solid slab is 100 × 20 × 24 mm, giving 48000 mm³.
            Solve(c, ("mesh_void", Pores()), ("mesh_solid", Meshes.Box(0, 0, 0, 100, 20, 24)), ("b_box", Component()));

            // Vsolid = 100·20·24 = 48000 mm³; φ = 2000 / (48000 + 2000) = 0.04
            Assert.Equal(0.04, Out1<double>(c, "φ"), 12);
            // Relative density is 1 − φ.
            Assert.Equal(0.96, Out1<double>(c, "ρ_rel"), 12);
            // 2000 mm³ × 1e-9 = 2e-6 m³.
            Assert.Equal(2e-6, Out1<double>(c, "void_vol_m3"), 15);
            Assert.Equal(2, Out1<int>(c, "n_voids"));
            // flow +Y (default): thickness = 20 mm, face area = 100 x 50 mm of the b_box
            Assert.Equal(0.02, Out1<double>(c, "thickness"), 12);
            // 100 × 50 mm = 5000 mm² = 0.005 m².
            Assert.Equal(0.005, Out1<double>(c, "area"), 12);
            // With no mesh_wet both the wetted area and the hydraulic diameter come out as 0.
            Assert.Equal(0.0, Out1<double>(c, "Dh_m"));
            Assert.Equal(0.0, Out1<double>(c, "wet_area_m2"));
            Assert.Equal(GH_RuntimeMessageLevel.Blank, c.RuntimeMessageLevel);
        }

        [Theory]
        [InlineData(true, 0.02, 0)]   // φ = 2000 / 100000 (b_box)
        [InlineData(false, 0.4, 1)]   // φ = 2000 / (50·10·10), the box around the pores only
        public void WithoutSolidThePorosityIsDerivedFromTheBox(bool withBox, double porosity, int warnings)
        {
            var inputs = new List<(string, object)> { ("mesh_void", Pores()) };
            if (withBox) inputs.Add(("b_box", Component()));
            var c = new wsp_Ch04_PorosityAssessment_test();
            // Without withBox only mesh_void is given, which forces derived mode with no box.
            Solve(c, inputs.ToArray());

            Assert.Equal(porosity, Out1<double>(c, "φ"), 12);
            Assert.Equal(1 - porosity, Out1<double>(c, "ρ_rel"), 12);
            Assert.Equal(new[] { "mesh_solid not provided: using derived mode (solid volume from bbox remainder, solid area = 0)." },
                c.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            var warned = c.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
            // The warning appears only when the b_box is also missing; the remark about derived
            // mode appears in both cases.
            Assert.Equal(warnings, warned.Count);
            if (warnings > 0) Assert.StartsWith("DERIVED MODE ACTIVE (mesh_solid missing) AND no b_box provided.", warned[0]);
        }

        [Fact]
        public void WettedMeshesGiveTheHydraulicDiameter()
        {
            var c = new wsp_Ch04_PorosityAssessment_test();
            Solve(c, ("mesh_void", Pores()), ("mesh_wet", Meshes.Box(0, 0, 0, 10, 10, 40)), ("b_box", Component()));

            // Awet = 2·(10·10 + 10·40 + 10·40) = 1800 mm²; Dh = 4 · 2000 / 1800 mm = 4.444 mm
            Assert.Equal(0.0018, Out1<double>(c, "wet_area_m2"), 15);
            // 4 · 2000 / 1800 mm = 4.444 mm, or 8/1800 m after dividing by 1000.
            Assert.Equal(8.0 / 1800, Out1<double>(c, "Dh_m"), 15);
        }
    }
}
