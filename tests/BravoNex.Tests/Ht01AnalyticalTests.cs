/*
 * Tests the analytical conduction solver on a two-phase sample: seven effective-conductivity
 * models are checked with hand-worked values, along with phase inversion, porosity clamping and
 * the rejection of input lists of mismatched length.
 */
using System;
using BravoNex.Components._9_Heat_Transfer;
using Grasshopper.Kernel;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    public class Ht01AnalyticalTests
    {
        /// <summary>
        /// Fixed inputs are λ1 = 1, λ2 = 0.1 and pore_flow_relation 0.5; only the porosity and
        /// invert_phases vary.
        /// </summary>
        private static wsp_Ht01_Analytical_Solver_Just_Conduction Solve1(bool invert, double porosity = 0.5)
        {
            var c = new wsp_Ht01_Analytical_Solver_Just_Conduction();
            Solve(c, ("λ_1_solid", 1.0), ("λ_2_void", 0.1), ("component_porosity", porosity),
                ("pore_flow_relation", 0.5), ("invert_phases", invert));
            return c;
        }

        [Fact]
        public void SevenModelsOfAHalfPorousSample()
        {
            // λ1 = 1, λ2 = 0.1, v_solid = v_void = 0.5, Fp = 0.5
            var c = Solve1(false);

            Assert.Equal(0.55, Numbers(c, "λ_eff_parallel")[0], 12);           // 0.5*1 + 0.5*0.1
            Assert.Equal(1 / 5.5, Numbers(c, "λ_eff_series")[0], 12);          // 1/(0.5/1 + 0.5/0.1)
            Assert.Equal(0.275 + 0.5 / 5.5, Numbers(c, "λ_eff_comb")[0], 12);  // 0.5*0.55 + 0.5/5.5
            // ks/2*(√(1 + 8 kp/ks) - 1), kp/ks = 0.55*5.5 = 3.025
            Assert.Equal((Math.Sqrt(25.2) - 1) / 11, Numbers(c, "λ_eff_CoCo")[0], 12);
            // ME1: α = 3/2.1 = 10/7; (0.5 + 0.05α)/(0.5 + 0.5α) = (8/7)/(17/7)
            Assert.Equal(8.0 / 17, Numbers(c, "λ_eff_ME1")[0], 12);
            // ME2: α = 0.3/1.2 = 0.25; (0.05 + 0.125)/(0.5 + 0.125)
            Assert.Equal(0.28, Numbers(c, "λ_eff_ME2")[0], 12);
            // Bruggeman: (1-k)(0.1+2k) + (0.1-k)(1+2k) = 0 → 4k² - 1.1k - 0.2 = 0 → k = (1.1 + 2.1)/8
            Assert.Equal(0.4, Numbers(c, "λ_eff_EMT")[0], 8);
            // The summary reports the number of samples computed, here 1.
            Assert.Contains("Samples: 1", Out1<string>(c, "summary"));
            Assert.Equal(GH_RuntimeMessageLevel.Blank, c.RuntimeMessageLevel);
        }

        [Fact]
        public void InvertPhasesSwapsMaxwellEucken1And2()
        {
            var c = Solve1(true);

            // With the phases inverted the two Maxwell-Eucken values trade places: ME1 = 0.28 and
            // ME2 = 8/17.
            Assert.Equal(0.28, Numbers(c, "λ_eff_ME1")[0], 12);
            Assert.Equal(8.0 / 17, Numbers(c, "λ_eff_ME2")[0], 12);
            Assert.Contains("invert_phases: True", Out1<string>(c, "summary"));
        }

        [Fact]
        public void PorosityAboveOneIsClampedToAllVoid()
        {
            // φ = 1 → v_solid = 0: every model gives λ2
            var c = Solve1(false, 1.5);

            Assert.Equal(0.1, Numbers(c, "λ_eff_parallel")[0], 12);
            Assert.Equal(0.1, Numbers(c, "λ_eff_series")[0], 12);
            Assert.Equal(0.1, Numbers(c, "λ_eff_ME1")[0], 12);
            Assert.Equal(new[] { "1 porosity/Fp value(s) were clamped to the 0..1 range." },
                c.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            Assert.Contains("- Porosity/Fp clamps: 1", Out1<string>(c, "summary"));
        }

        [Fact]
        public void ListOfNeitherOneNorTheLongestLengthStopsTheModels()
        {
            var c = new wsp_Ht01_Analytical_Solver_Just_Conduction();
            // Lists of 3 and 2 items: 2 is neither 1 nor 3, so the models do not run.
            Solve(c, ("λ_1_solid", new[] { 1.0, 2.0, 3.0 }), ("λ_2_void", new[] { 0.1, 0.2 }));

            Assert.Equal("Input lists must have either 1 item or the same item count as the longest connected input.",
                Out1<string>(c, "summary"));
            Assert.Equal(new[] { "λ_2_void has 2 items, but the longest connected input has 3. Use a scalar or a matching list." },
                c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // The loop starts at 1 because output 0 is the summary, which carries the message
            // above; every other output must stay empty.
            for (int i = 1; i < c.Params.Output.Count; i++)
                Assert.Empty(c.Params.Output[i].VolatileData.AllData());
        }
    }
}
