/*
 * Computes the U-value of a flat stack of homogeneous layers as a Grasshopper component.
 * SolveInstance reads matching per-layer conductivity and millimetre thickness lists, a heat-flow
 * direction code and a ΔT, and rejects empty, mismatched or non-positive input. It then sums the
 * layer resistances and adds the interior film from Rsi and the fixed exterior film RSE. From
 * these it derives U, material-only conductance, equivalent conductivity and heat flux.
 * HeatFlowLabel only names the direction in the info text, while Rsi changes the numbers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;

namespace BravoNex.Components._9_Heat_Transfer
{
    /// <summary>
    /// Calculates the thermal transmittance (U-value) of a plane building component
    /// made of one or more homogeneous layers, following ISO 6946:2017.
    ///
    /// Thickness inputs are in millimetres [mm]; conductivity in W/(m·K).
    ///
    /// Calculation chain:
    ///   Ri    = d_i / λ_i                     [m²·K/W]   — thermal resistance of each layer
    ///   ΣRi   = Ri_1 + Ri_2 + … + Ri_n         [m²·K/W]   — total material resistance
    ///   RT    = Rsi + ΣRi + Rse                [m²·K/W]   — total with surface resistances
    ///   U     = 1 / RT                         [W/(m²·K)]
    ///   q     = U × ΔT                         [W/m²]
    /// </summary>
    public class wsp_Ht04_UValue_ISO6946 : GH_Component
    {
        // Fixed ISO 6946 reference values
        private const double RSE            = 0.04;  // m²·K/W  – external surface resistance
        /// <summary>
        /// Used both as the default of the Delta T input and as the fallback value of the local
        /// deltaT before it is read.
        /// </summary>
        private const double DELTA_T_REF    = 20.0;  // K       – reference temperature difference

        /// <summary>
        /// Message sets the short tag shown under the component on the canvas.
        /// </summary>
        public wsp_Ht04_UValue_ISO6946()
            : base("wsp_Ht04_U-value (ISO 6946)", "Ht04_Uval",
                "Calculates thermal transmittance (U-value) of a single- or multi-layer plane\n" +
                "building component per ISO 6946:2017.\n\n" +
                "RT  = Rsi + Σ(di / λi) + Rse    [m²·K/W]\n" +
                "U   = 1 / RT                      [W/(m²·K)]\n" +
                "q   = U × ΔT                      [W/m²]\n\n" +
                "Thickness inputs are in MILLIMETRES [mm].\n" +
                "Conductivity inputs are in W/(m·K).\n" +
                "Surface resistances (Rsi, Rse) applied automatically from heat_flow_dir.\n" +
                "t_resistance outputs material-only Σ(di/λi) — surface films excluded.\n" +
                "lambda_eq outputs equivalent conductivity λ_eq = Σdi / Σ(di/λi)  [W/(m·K)].",
                "BravoNex", "9_Heat_Transfer") { Message = "ISO 6946"; }

        /// <summary>
        /// Grasshopper uses this fixed identifier to recognise the component in saved definitions,
        /// so changing it detaches existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567891");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    // The manifest resource name must match the embedded file's namespace path and
                    // file name exactly, or the stream is null and no icon is shown.
                    string name = "BravoNex.Resources.Icons.wsp_Ht04_U-value (ISO 6946).png";
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                    // A bitmap built straight from a stream needs that stream to stay open, so the
                    // outer copy makes an independent image before the using block disposes the
                    // stream.
                    if (stream != null) return new System.Drawing.Bitmap(new System.Drawing.Bitmap(stream));
                }
                catch { }
                // Reached when the resource is missing or loading throws, so the component falls
                // back to having no icon.
                return null;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List index i of this input and of Thickness describe the same layer, and both are
            // read interior to exterior, which matters only for the info table since the
            // resistance sum does not depend on order.
            pManager.AddNumberParameter(
                "Conductivity", "t_cond",
                "Thermal conductivity λ for each layer [W/(m·K)], ordered from interior to exterior.\n" +
                "Example: concrete λ≈1.8, mineral wool λ≈0.04, gypsum board λ≈0.25.",
                GH_ParamAccess.list);
            // Flatten merges every branch of an incoming tree into one list, so a layered tree
            // arrives as a single stack of layers.
            pManager[0].DataMapping = GH_DataMapping.Flatten;

            pManager.AddNumberParameter(
                "Thickness", "thickness",
                "Thickness d for each layer [mm], ordered from interior to exterior.\n" +
                "Must have the same number of items as Conductivity.",
                GH_ParamAccess.list);
            pManager[1].DataMapping = GH_DataMapping.Flatten;

            // Only codes 3 and 6 change the interior film. Codes 1, 2, 4, 5 and any other integer
            // all fall through to 0.13.
            pManager.AddIntegerParameter(
                "Heat Flow Direction", "heat_flow_dir",
                "Heat-flow direction integer for ISO 6946 surface film selection:\n" +
                "  1:+X  2:+Y  3:+Z (upwards, Rsi=0.10)\n" +
                "  4:-X  5:-Y  6:-Z (downwards, Rsi=0.17)\n" +
                "  Horizontal (±X/±Y, Rsi=0.13) is the facade default.\n" +
                "Default = 1 (horizontal, +X direction).",
                GH_ParamAccess.item, 1);

            pManager.AddNumberParameter(
                "Delta T", "delta_t",
                "Temperature difference ΔT [K] used to compute the design heat flux.\n" +
                "ISO 6946 reference condition is ΔT = 20 K (default).",
                GH_ParamAccess.item, DELTA_T_REF);

            // With these inputs optional and given defaults, an unconnected input still yields
            // direction 1 and ΔT of 20 K.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are filled by index in SolveInstance, so their order here must match the
            // SetData calls.
            pManager.AddNumberParameter(
                "U-value", "u_val",
                "Thermal transmittance U = 1/RT  [W/(m²·K)].\n" +
                "Includes interior and exterior surface resistances per ISO 6946.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Total Resistance", "t_resistance",
                "Total thermal resistance of the component — no surface films:\n" +
                "Σ(di/λi)  [m²·K/W].",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Material Conductance", "t_conductance",
                "Thermal conductance of the material layers only (no surface films):\n" +
                "Λ = 1 / Σ(di/λi)  [W/(m²·K)].",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Equivalent Conductivity", "λ_eq",
                "Equivalent thermal conductivity of the full assembly — treats the stack as a single\n" +
                "homogeneous layer with the same total thickness and thermal resistance:\n" +
                "λ_eq = Σ(di) / Σ(di/λi)  [W/(m·K)].\n" +
                "Useful for comparing the assembly against single-material benchmarks.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Heat Flux", "heat_flux",
                "Design heat flux density q = U × ΔT  [W/m²].\n" +
                "Uses the U-value (with surface films) and the ΔT input.",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "Info", "info",
                "Layer-by-layer breakdown and summary: layer count, thicknesses,\n" +
                "individual R-values, surface resistances, total R, U-value, and heat flux.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var conductivities = new List<double>();
            var thicknesses    = new List<double>();
            // These initial values equal the registered defaults, so a failed GetData still leaves
            // usable values.
            int    heatFlowDir = 1;
            double deltaT      = DELTA_T_REF;

            // A failed read and an empty list are both reported as empty, and the solve stops
            // before any output is set.
            if (!DA.GetDataList(0, conductivities) || conductivities.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Conductivity list is empty."); return; }
            if (!DA.GetDataList(1, thicknesses) || thicknesses.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness list is empty."); return; }
            // Return values are ignored because the locals already hold defaults. ΔT is never
            // range-checked, so a negative ΔT gives a negative heat flux.
            DA.GetData(2, ref heatFlowDir);
            DA.GetData(3, ref deltaT);

            // Layers are paired by index, so unequal counts would leave layers without a partner
            // and the solve stops.
            if (conductivities.Count != thicknesses.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Conductivity ({conductivities.Count} items) and Thickness " +
                    $"({thicknesses.Count} items) lists must have the same length.");
                return;
            }

            // Validate values
            for (int i = 0; i < conductivities.Count; i++)
            {
                // The check stops at the first bad layer and reports its 1-based number. Zero
                // conductivity would divide by zero, and zero thickness would add no resistance.
                if (conductivities[i] <= 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Layer {i + 1}: conductivity must be > 0."); return; }
                if (thicknesses[i] <= 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Layer {i + 1}: thickness must be > 0."); return; }
            }

            // ── Compute ──────────────────────────────────────────────────────────
            double rsi       = Rsi(heatFlowDir);
            // Used only in the info text.
            string dirLabel  = HeatFlowLabel(heatFlowDir);
            int    n         = conductivities.Count;

            var layerR = new double[n];
            double totalMatR = 0.0;
            double totalD    = 0.0;
            for (int i = 0; i < n; i++)
            {
                // Thickness arrives in mm and is converted to metres so that d/λ comes out in
                // m²·K/W.
                double d_m = thicknesses[i] / 1000.0;
                layerR[i]  = d_m / conductivities[i];
                totalMatR += layerR[i];
                // totalD stays in millimetres for the info text and is converted separately for
                // λ_eq.
                totalD    += thicknesses[i];
            }
            // Example: 200 mm at λ=1.8 gives R=0.1111 and 100 mm at λ=0.04 gives R=2.5, so
            // ΣR=2.6111. With direction 1, RT=0.13+2.6111+0.04=2.7811 and U≈0.360 W/(m²·K).
            double rt         = rsi + totalMatR + RSE;
            double u          = 1.0 / rt;
            // Continuing the example, Λ=1/2.6111≈0.383 W/(m²·K). The positive-sum check returns
            // infinity instead of dividing by zero.
            double matUval    = totalMatR > 0 ? 1.0 / totalMatR : double.PositiveInfinity;
            double totalD_m   = totalD / 1000.0;
            // Continuing the example, λ_eq=0.3 m/2.6111≈0.115 W/(m·K), the conductivity of one
            // layer with the same thickness and resistance.
            double lambdaEq  = totalMatR > 0 ? totalD_m / totalMatR : double.PositiveInfinity;
            // q uses U with both films, so at ΔT=20 K the example gives about 7.19 W/m².
            double q          = u * deltaT;

            // ── Info text ────────────────────────────────────────────────────────
            var sb = new StringBuilder();
            sb.AppendLine("──── ISO 6946 U-value calculation ────");
            sb.AppendLine($"Layers       : {n}");
            sb.AppendLine($"Total thickness: {totalD:F1} mm");
            sb.AppendLine($"Heat flow    : {dirLabel}  (dir={heatFlowDir})");
            sb.AppendLine();
            sb.AppendLine("Layer breakdown (interior → exterior):");
            sb.AppendLine("  #    d [mm]   λ [W/mK]   R [m²K/W]");
            sb.AppendLine("  ─────────────────────────────────────");
            // The padded format widths keep the columns aligned under the header for typical
            // values. Wider numbers shift the columns but are not truncated.
            for (int i = 0; i < n; i++)
                sb.AppendLine($"  {i + 1,2}   {thicknesses[i],6:F1}   {conductivities[i],8:F4}   {layerR[i],9:F4}");
            sb.AppendLine();
            sb.AppendLine("Thermal resistances [m²·K/W]:");
            sb.AppendLine($"  Rsi (interior film) : {rsi:F4}");
            sb.AppendLine($"  ΣRi (materials)     : {totalMatR:F4}");
            sb.AppendLine($"  Rse (exterior film) : {RSE:F4}");
            sb.AppendLine($"  RT  (total)         : {rt:F4}");
            sb.AppendLine();
            sb.AppendLine("Results:");
            sb.AppendLine($"  U-value           : {u:F3} W/(m²·K)");
            sb.AppendLine($"  Σ Ri (mat. only)  : {totalMatR:F4} m²·K/W  [no films]");
            sb.AppendLine($"  Material Λ        : {matUval:F3} W/(m²·K)  [no films]");
            sb.AppendLine($"  λ_eq (equiv.)     : {lambdaEq:F4} W/(m·K)   [no films]");
            // ΔT is printed with F0, so a fractional ΔT shows rounded in the label while q uses
            // the exact value.
            sb.AppendLine($"  q at ΔT={deltaT:F0} K    : {q:F1} W/m²");

            // Indices follow the registration order: U, ΣR, Λ, λ_eq, q, then info.
            DA.SetData(0, u);
            DA.SetData(1, totalMatR);
            DA.SetData(2, matUval);
            DA.SetData(3, lambdaEq);
            DA.SetData(4, q);
            // TrimEnd drops the trailing line break left by the last AppendLine.
            DA.SetData(5, sb.ToString().TrimEnd());
        }

        // ── ISO 6946 surface resistance lookup ───────────────────────────────────
        private static double Rsi(int dir) => dir switch
        {
            3 => 0.10,  // upwards
            6 => 0.17,  // downwards
            _ => 0.13   // horizontal (default for vertical facades)
        };

        /// <summary>
        /// An unknown code is still labelled horizontal, which matches the 0.13 film that Rsi gives
        /// it.
        /// </summary>
        private static string HeatFlowLabel(int dir) => dir switch
        {
            1 => "Horizontal (+X)",
            2 => "Horizontal (+Y)",
            3 => "Upwards (+Z)",
            4 => "Horizontal (-X)",
            5 => "Horizontal (-Y)",
            6 => "Downwards (-Z)",
            _ => $"Horizontal (dir={dir})"
        };
    }
}
