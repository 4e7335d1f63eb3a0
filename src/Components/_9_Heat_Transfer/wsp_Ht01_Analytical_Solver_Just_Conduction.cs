/*
 * Computes the effective thermal conductivity of a two-phase porous material as a Grasshopper
 * component, using seven mixing models side by side. SolveInstance reads four flattened number
 * lists and an invert flag. It brings them to a common sample count through MaxCount and
 * Broadcast. For each sample it clamps the conductivities and fractions, optionally swaps the two
 * conductivities, and feeds them to the model helpers. Parallel and Series run first because the
 * combined and co-continuous outputs are built from their results, while clamp counts accumulate
 * across samples and drive both the runtime messages and the text from BuildSummary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text;

using Grasshopper.Kernel;

namespace BravoNex.Components._9_Heat_Transfer
{
    public class wsp_Ht01_Analytical_Solver_Just_Conduction : GH_Component
    {
        /// <summary>
        /// Floor for conductivities and guard in model denominators; any zero, negative, NaN or
        /// infinite conductivity is replaced by this value, so the divisions in Series and the
        /// Maxwell-Eucken helpers stay finite.
        /// </summary>
        private const double EPS = 1.0E-12;
        /// <summary>
        /// Version text built once in the constructor and shown as the component Message.
        /// </summary>
        private readonly string _versionTag;

        public wsp_Ht01_Analytical_Solver_Just_Conduction()
          : base("wsp_Ht01_Analytical Solver (just Conduction)",
                 "An.Conduction",
                 BuildDescription(),
                 "BravoNex",
                 "9_Heat_Transfer")
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Assembly version may be null, in which case the fixed fallback tag is shown instead.
            _versionTag = v != null ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v1.0.x";
            Message = _versionTag;
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it makes existing
        /// definitions lose track of the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6D019B3D-76F4-4BAA-8D6B-FF293A75C8AE");

        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    // The resource name must match the embedded resource exactly, spaces included;
                    // a missing resource yields a null stream and the component shows no icon.
                    using var stream = asm.GetManifestResourceStream("BravoNex.Resources.Icons.wsp_Ht01_Analytical Solver just Conduction.png");
                    // The outer Bitmap copies the image so the returned bitmap does not depend on
                    // the stream that the using declaration disposes when the getter ends.
                    return stream != null ? new Bitmap(new Bitmap(stream)) : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "λ_1_solid",
                "λ_1_solid",
                "Thermal conductivity of phase 1, normally the solid phase [W/mK]. Scalar and list inputs are supported. Default = 0.50 W/mK.",
                GH_ParamAccess.list);
            // Flatten collapses any data tree into one list, so samples pair up by index across
            // the four number inputs regardless of branch structure.
            pManager[0].DataMapping = GH_DataMapping.Flatten;

            pManager.AddNumberParameter(
                "λ_2_void",
                "λ_2_void",
                "Thermal conductivity of phase 2, normally the void/air phase [W/mK]. Scalar and list inputs are supported. Default = 0.026 W/mK.",
                GH_ParamAccess.list);
            pManager[1].DataMapping = GH_DataMapping.Flatten;

            pManager.AddNumberParameter(
                "Component Porosity",
                "component_porosity",
                "Component porosity φ [-]. This is the void volume fraction: v_void = φ and v_solid = 1 - φ. Values are clamped to 0..1. Default = 0.50.",
                GH_ParamAccess.list);
            pManager[2].DataMapping = GH_DataMapping.Flatten;

            pManager.AddNumberParameter(
                "Pore Flow Relation",
                "pore_flow_relation",
                "Fp weighting factor for the combined model only. Fp = 0 gives parallel-like behavior, Fp = 1 gives series-like behavior. Values are clamped to 0..1. Default = 0.50.",
                GH_ParamAccess.list);
            pManager[3].DataMapping = GH_DataMapping.Flatten;

            // Unlike the number inputs, this one uses item access and carries its own default of
            // false.
            pManager.AddBooleanParameter(
                "Invert Phases",
                "invert_phases",
                "If True, λ_1_solid and λ_2_void are swapped before the models are evaluated. This is useful for checking the influence of matrix/inclusion assumptions in ME1 and ME2. Default = False.",
                GH_ParamAccess.item,
                false);

            // Every input is optional so the component solves with nothing connected; empty lists
            // then fall back to the defaults chosen in SolveInstance.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Registration order fixes the indices 0 to 7 used by SetData and SetDataList at the
            // end of SolveInstance.
            pManager.AddTextParameter("Summary", "summary", "Calculation summary with sample count, phase convention, defaults, clamps, and bibliographical references.", GH_ParamAccess.item);
            pManager.AddNumberParameter("λ_eff_parallel", "λ_eff_parallel", "Effective conductivity by the parallel upper-bound model: λ = v1*λ1 + v2*λ2 [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_comb", "λ_eff_comb", "Effective conductivity by the combined weighted model: λ = (1-Fp)*λ_parallel + Fp*λ_series [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_CoCo", "λ_eff_CoCo", "Effective conductivity by the co-continuous intermediate model between series and parallel limits [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_series", "λ_eff_series", "Effective conductivity by the series lower-bound model: 1/λ = v1/λ1 + v2/λ2 [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_ME1", "λ_eff_ME1", "Effective conductivity by Maxwell-Eucken 1. Phase 1 is treated as the continuous matrix and phase 2 as dispersed inclusions [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_ME2", "λ_eff_ME2", "Effective conductivity by Maxwell-Eucken 2. Phase 2 is treated as the continuous matrix and phase 1 as dispersed inclusions [W/mK].", GH_ParamAccess.list);
            pManager.AddNumberParameter("λ_eff_EMT", "λ_eff_EMT", "Effective conductivity by symmetric effective-medium theory, solved from the implicit Bruggeman/Landauer equation [W/mK].", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<double> k1Input = new List<double>();
            List<double> k2Input = new List<double>();
            List<double> porosityInput = new List<double>();
            List<double> fpInput = new List<double>();
            bool invert = false;

            DA.GetDataList(0, k1Input);
            DA.GetDataList(1, k2Input);
            DA.GetDataList(2, porosityInput);
            DA.GetDataList(3, fpInput);
            DA.GetData(4, ref invert);

            // n is the longest input count but at least 1, so with nothing connected one sample is
            // computed from all defaults; lists of 1, 5, 0 and 5 items give n = 5.
            int n = Math.Max(1, MaxCount(k1Input, k2Input, porosityInput, fpInput));

            // All four Broadcast calls run before the null check, so every mismatched input posts
            // its own warning.
            List<double> k1s = Broadcast(k1Input, n, 0.50, "λ_1_solid");
            List<double> k2s = Broadcast(k2Input, n, 0.026, "λ_2_void");
            List<double> porosities = Broadcast(porosityInput, n, 0.50, "component_porosity");
            List<double> fps = Broadcast(fpInput, n, 0.50, "pore_flow_relation");

            // A list whose count is not 0, 1 or n makes Broadcast return null; only the summary
            // receives the error text and the seven number outputs stay empty.
            if (k1s == null || k2s == null || porosities == null || fps == null)
            {
                DA.SetData(0, "Input lists must have either 1 item or the same item count as the longest connected input.");
                return;
            }

            List<double> parallelOut = new List<double>(n);
            List<double> combinedOut = new List<double>(n);
            List<double> cocoOut = new List<double>(n);
            List<double> seriesOut = new List<double>(n);
            List<double> me1Out = new List<double>(n);
            List<double> me2Out = new List<double>(n);
            List<double> emtOut = new List<double>(n);

            int conductivityClampCount = 0;
            int fractionClampCount = 0;

            for (int i = 0; i < n; i++)
            {
                double inputK1 = k1s[i];
                double inputK2 = k2s[i];

                // The NaN test is needed because NaN <= EPS is false; positive infinity is also
                // mapped to EPS rather than kept large. Each clamped value counts once, so one
                // sample can add two.
                if (inputK1 <= EPS || double.IsNaN(inputK1) || double.IsInfinity(inputK1))
                {
                    inputK1 = EPS;
                    conductivityClampCount++;
                }

                if (inputK2 <= EPS || double.IsNaN(inputK2) || double.IsInfinity(inputK2))
                {
                    inputK2 = EPS;
                    conductivityClampCount++;
                }

                // Use explicit local phase names for calculations. Then optionally swap the phase contents.
                // This keeps the displayed input meaning unchanged while allowing the user to check the opposite phase assignment.
                double k1 = inputK1;
                // The swap happens after clamping, so warnings refer to the inputs as entered.
                // Volume fractions are not swapped: with invert and porosity 0.3, the λ_2_void
                // value becomes k1 and is weighted by vSolid = 0.7.
                double k2 = inputK2;
                if (invert)
                {
                    double temp = k1;
                    k1 = k2;
                    k2 = temp;
                }

                // Component porosity is the void/pore volume fraction. The solid volume is therefore 1 - porosity.
                double vVoid = Clamp01(porosities[i], ref fractionClampCount);
                // A NaN or infinite porosity is clamped to 0, giving vSolid = 1, so that sample is
                // treated as the k1 phase only.
                double vSolid = 1.0 - vVoid;

                // Fp is a weighting factor only. It is clamped to 0..1:
                // Fp = 0 gives the parallel model; Fp = 1 gives the series model.
                double fp = Clamp01(fps[i], ref fractionClampCount);

                // With the defaults (0.5, 0.026, φ = 0.5), Parallel = 0.5*0.5 + 0.5*0.026 = 0.263
                // and Series = 1/(0.5/0.5 + 0.5/0.026) ≈ 0.0494 W/mK; the other six results for
                // these defaults fall between them.
                double parallel = Parallel(k1, k2, vSolid, vVoid);
                double series = Series(k1, k2, vSolid, vVoid);

                parallelOut.Add(parallel);
                seriesOut.Add(series);

                // Linear blend of the two bounds; the defaults with Fp = 0.5 give (0.263 +
                // 0.0494)/2 ≈ 0.156 W/mK.
                combinedOut.Add((1.0 - fp) * parallel + fp * series);
                cocoOut.Add(CoContinuous(parallel, series));
                // Both Maxwell-Eucken variants get identical arguments and only the formula
                // decides which phase is the matrix, so invert changes their results by changing
                // which conductivity sits in k1.
                me1Out.Add(MaxwellEucken1(k1, k2, vSolid, vVoid));
                me2Out.Add(MaxwellEucken2(k1, k2, vSolid, vVoid));
                emtOut.Add(EffectiveMediumTheory(k1, k2, vSolid, vVoid));
            }

            // Messages are raised after the loop so each kind appears once, carrying the total
            // count over all samples.
            if (conductivityClampCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    conductivityClampCount + " conductivity value(s) were invalid or <= 0 and were clamped to " + EPS + ".");
            }

            if (fractionClampCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    fractionClampCount + " porosity/Fp value(s) were clamped to the 0..1 range.");
            }

            // Default flags come from the raw input counts before broadcasting, so an input with
            // any values is not reported as defaulted.
            DA.SetData(0, BuildSummary(n, invert,
                k1Input.Count == 0,
                k2Input.Count == 0,
                porosityInput.Count == 0,
                fpInput.Count == 0,
                conductivityClampCount,
                fractionClampCount));
            DA.SetDataList(1, parallelOut);
            DA.SetDataList(2, combinedOut);
            DA.SetDataList(3, cocoOut);
            DA.SetDataList(4, seriesOut);
            DA.SetDataList(5, me1Out);
            DA.SetDataList(6, me2Out);
            DA.SetDataList(7, emtOut);
        }

        private static string BuildDescription()
        {
            // Passed to the base constructor as the component description, which is why it is
            // static: it runs before the instance exists.
            return "Light analytical two-phase conduction solver for porous components." +
                   "\n\nThe component estimates equivalent thermal conductivity λ_eff from:" +
                   "\n- λ_1_solid: phase 1 thermal conductivity, usually solid [W/mK]" +
                   "\n- λ_2_void: phase 2 thermal conductivity, usually void/air [W/mK]" +
                   "\n- component_porosity: void volume fraction φ [-]" +
                   "\n- pore_flow_relation: Fp weighting for the combined model, where 0 = parallel-like and 1 = series-like [-]" +
                   "\n\nIt does not include convection, radiation, surface films, U-value, or heat-flow rate." +
                   "\n\nModels: parallel, combined, co-continuous, series, Maxwell-Eucken 1, Maxwell-Eucken 2, and EMT." +
                   "\n\nReferences:" +
                   "\n- Maxwell, J. C. (1873). A Treatise on Electricity and Magnetism." +
                   "\n- Eucken, A. (1932). Thermal conductivity of ceramic refractory materials." +
                   "\n- Landauer, R. (1952). The electrical resistance of binary metallic mixtures, Journal of Applied Physics." +
                   "\n- Wang, M., Wang, J., Pan, N., Chen, S. (2007). Mesoscopic predictions of effective thermal conductivity for porous media, Physical Review E.";
        }

        /// <summary>
        /// Builds the Summary output text; the defaults and clamp sections appear only when a flag
        /// or count calls for them, and the reference line always ends the text.
        /// </summary>
        private static string BuildSummary(int sampleCount, bool invert,
                                           bool usedDefaultK1, bool usedDefaultK2, bool usedDefaultPorosity, bool usedDefaultFp,
                                           int conductivityClampCount, int fractionClampCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("wsp_Ht01_Analytical Solver (just Conduction)");
            sb.AppendLine("Samples: " + sampleCount);
            sb.AppendLine("Convention: component_porosity = void volume fraction φ; v_solid = 1 - φ; v_void = φ.");
            sb.AppendLine("Phase input names: λ_1_solid and λ_2_void.");
            sb.AppendLine("DEBUG Fp convention: Fp=0 -> parallel-like, Fp=1 -> series-like; combined = (1-Fp)*parallel + Fp*series.");
            sb.AppendLine("invert_phases: " + (invert ? "True - λ_1_solid and λ_2_void were swapped before evaluation." : "False."));
            sb.AppendLine("Included physics: conduction only.");
            sb.AppendLine("Excluded physics: convection, radiation, surface films, U-value, and heat-flow rate.");
            if (usedDefaultK1 || usedDefaultK2 || usedDefaultPorosity || usedDefaultFp)
            {
                sb.AppendLine();
                sb.AppendLine("Defaults used:");
                if (usedDefaultK1) sb.AppendLine("- λ_1_solid = 0.50 W/mK");
                if (usedDefaultK2) sb.AppendLine("- λ_2_void = 0.026 W/mK");
                if (usedDefaultPorosity) sb.AppendLine("- component_porosity = 0.50");
                if (usedDefaultFp) sb.AppendLine("- pore_flow_relation = 0.50");
            }
            if (conductivityClampCount > 0 || fractionClampCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Numerical safety:");
                if (conductivityClampCount > 0) sb.AppendLine("- Conductivity clamps: " + conductivityClampCount);
                if (fractionClampCount > 0) sb.AppendLine("- Porosity/Fp clamps: " + fractionClampCount);
            }
            sb.AppendLine();
            sb.AppendLine("Model references:");
            sb.AppendLine("- Maxwell (1873), Maxwell-Eucken, Landauer (1952), and porous-media EMT/co-continuous mixture literature.");
            return sb.ToString();
        }

        /// <summary>
        /// Expands an input to exactly sampleCount values: null or empty repeats the default, one
        /// value is repeated, and a matching count is copied. With sampleCount 3, [2.0] gives [2.0,
        /// 2.0, 2.0], while a two-item list gives a warning and null. It is an instance method
        /// because it posts runtime messages.
        /// </summary>
        private List<double> Broadcast(List<double> values, int sampleCount, double defaultValue, string inputName)
        {
            if (values == null || values.Count == 0)
            {
                List<double> defaults = new List<double>(sampleCount);
                for (int i = 0; i < sampleCount; i++) defaults.Add(defaultValue);
                return defaults;
            }

            if (values.Count == 1)
            {
                List<double> out1 = new List<double>(sampleCount);
                for (int i = 0; i < sampleCount; i++) out1.Add(values[0]);
                return out1;
            }

            if (values.Count == sampleCount)
            {
                return new List<double>(values);
            }

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                inputName + " has " + values.Count + " items, but the longest connected input has " + sampleCount + ". Use a scalar or a matching list.");
            return null;
        }

        /// <summary>
        /// Returns the longest count among the lists, skipping nulls, or 0 when all are empty.
        /// </summary>
        private static int MaxCount(params List<double>[] lists)
        {
            int max = 0;
            foreach (List<double> list in lists)
            {
                if (list != null && list.Count > max) max = list.Count;
            }
            return max;
        }

        /// <summary>
        /// Maps a value into 0..1 and bumps the shared counter whenever it changes it; 1.2 becomes
        /// 1 and -0.1 becomes 0. NaN and both infinities become 0, so +∞ does not become 1.
        /// </summary>
        private static double Clamp01(double value, ref int clampCount)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                clampCount++;
                return 0.0;
            }
            if (value < 0.0)
            {
                clampCount++;
                return 0.0;
            }
            if (value > 1.0)
            {
                clampCount++;
                return 1.0;
            }
            return value;
        }

        private static double Parallel(double k1, double k2, double v1, double v2)
        {
            return v1 * k1 + v2 * k2;
        }

        /// <summary>
        /// With both conductivities at least EPS and fractions summing to 1, the denominator is
        /// positive; a zero fraction drops that phase, so v1 = 0 returns k2.
        /// </summary>
        private static double Series(double k1, double k2, double v1, double v2)
        {
            return 1.0 / (v1 / k1 + v2 / k2);
        }

        /// <summary>
        /// Uses only the two bounds: ks/2 * (sqrt(1 + 8*kp/ks) - 1). Equal bounds return ks
        /// exactly, since sqrt(9) = 3. The defaults give 0.0494/2 * (sqrt(1 + 8*5.32) - 1) ≈ 0.138
        /// W/mK. The Max keeps ks away from zero.
        /// </summary>
        private static double CoContinuous(double kp, double ks)
        {
            ks = Math.Max(ks, EPS);
            return ks * 0.5 * (Math.Sqrt(1.0 + 8.0 * (kp / ks)) - 1.0);
        }

        /// <summary>
        /// Phase 1 is the matrix, and alpha = 3k1/(2k1 + k2) weights the dispersed phase 2. For the
        /// defaults alpha = 1.5/1.026 ≈ 1.462, so the result is (0.25 + 0.019)/(0.5 + 0.731) ≈
        /// 0.2185 W/mK. The Max calls only prevent division by zero.
        /// </summary>
        private static double MaxwellEucken1(double k1, double k2, double v1, double v2)
        {
            double alpha = 3.0 * k1 / Math.Max(2.0 * k1 + k2, EPS);
            return (k1 * v1 + k2 * v2 * alpha) / Math.Max(v1 + v2 * alpha, EPS);
        }

        /// <summary>
        /// Mirror of ME1 with the phases exchanged. For the defaults alpha = 0.078/0.552 ≈ 0.1413,
        /// so the result is (0.013 + 0.0353)/(0.5 + 0.0707) ≈ 0.0847 W/mK, close to series because
        /// the low-conductivity phase is continuous.
        /// </summary>
        private static double MaxwellEucken2(double k1, double k2, double v1, double v2)
        {
            double alpha = 3.0 * k2 / Math.Max(2.0 * k2 + k1, EPS);
            return (k2 * v2 + k1 * v1 * alpha) / Math.Max(v2 + v1 * alpha, EPS);
        }

        /// <summary>
        /// Finds the root of EmtEquation by bisection. The starting bracket lies six decades beyond
        /// both conductivities. With positive conductivities and fractions summing to 1, the
        /// residual is near +1 at low and near -0.5 at high, so a sign change exists from the
        /// start. For the defaults the root is ≈ 0.170 W/mK, matching (b + sqrt(b² + 8*k1*k2))/4
        /// with b = 0.263.
        /// </summary>
        private static double EffectiveMediumTheory(double k1, double k2, double v1, double v2)
        {
            double low = Math.Min(k1, k2) * 1.0e-6;
            double high = Math.Max(k1, k2) * 1.0e6;
            double f1 = EmtEquation(low, k1, k2, v1, v2);
            double f2 = EmtEquation(high, k1, k2, v1, v2);

            // Widens the bracket by halving low and doubling high, up to 40 times, only while both
            // ends share a sign.
            for (int expand = 0; expand < 40 && f1 * f2 > 0.0; expand++)
            {
                low *= 0.5;
                high *= 2.0;
                f1 = EmtEquation(low, k1, k2, v1, v2);
                f2 = EmtEquation(high, k1, k2, v1, v2);
            }

            for (int i = 0; i < 80; i++)
            {
                double mid = 0.5 * (low + high);
                double fm = EmtEquation(mid, k1, k2, v1, v2);
                // Returns early once the residual is below 1e-10; otherwise 80 halvings shrink the
                // bracket by a factor of 2^80.
                if (Math.Abs(fm) < 1.0e-10) return mid;
                // The root lies between low and mid when f1 and fm differ in sign; otherwise it
                // lies in the upper half and low moves up to mid.
                if (f1 * fm < 0.0)
                {
                    high = mid;
                    f2 = fm;
                }
                else
                {
                    low = mid;
                    f1 = fm;
                }
            }

            // Midpoint of the final bracket, used when the residual test never passed.
            return 0.5 * (low + high);
        }

        /// <summary>
        /// Symmetric Bruggeman residual, zero at the effective conductivity. Each term has
        /// derivative -3k/(k + 2keff)², so for positive conductivities the sum strictly decreases
        /// in keff and has a single positive root for the bisection to find.
        /// </summary>
        private static double EmtEquation(double keff, double k1, double k2, double v1, double v2)
        {
            return v1 * (k1 - keff) / (k1 + 2.0 * keff) + v2 * (k2 - keff) / (k2 + 2.0 * keff);
        }
    }
}
