// File: Components/_9_Heat_Transfer/wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2.cs
//
// ISO 6946 equivalent thermal conductivity for UNVENTILATED air gaps (and “voids” that behave like gaps),
// returning λeq per void mesh. Optionally shows debug outputs.
//
// flow_vect (same codes as Ch04 wsp_HT04):
//   1 = +X  |  2 = +Y  |  3 = +Z  |  4 = -X  |  5 = -Y  |  6 = -Z
//   Default: 2 (+Y, horizontal heat flow)
//
// Mapping to ISO 6946 Annex D:
//   1,2,4,5 → horizontal heat flow  (ha formula "horizontal")
//   3 (+Z)  → upward   heat flow    (ha formula "upwards")
//   6 (-Z)  → downward heat flow    (ha formula "downwards")
//
// Irregular-cavity handling:
//   - Detect irregularity from slicing
//   - For irregular cavities: equivalent rectangle from max slice area and median aspect ratio
//   - For regular cavities: b = bbox dimension in the measurement plane
//
// IMPORTANT (aligned with the Python + Excel tools):
//   - emissivity input = single surface emissivity; compute:
//       E_eff  = 1 / (1/eps1 + 1/eps2 - 1)
//       hr_bb  = 4 σ Tm³
//       hr     = E_eff · hr_bb
//
// Units assumption: mesh coordinates are millimeters. d, b and λeq use meters.

using System;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

using GH_IO.Serialization;

namespace BravoNex.Components._9_Heat_Transfer
{
    public class wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2 : GH_Component
    {
        // ---------- VERSION ----------
        private readonly string _versionTag;

        public wsp_Ht03_Equivalent_Conductivity_Air_Cavity_v2()
          : base(
              "wsp_Ht03_Equivalent Thermal Conductivity Air-Cavities (ISO 6946)_v2",
              "air_cavity_leq",
              BuildDescription(),
              "BravoNex",
              "9_Heat_Transfer")
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            _versionTag = (v != null) ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v1.0.x";
            base.Message = _versionTag;
        }

        public override Guid ComponentGuid =>
            new Guid("A2D7E5B0-4F6D-4A38-9B03-2D1C8A7B8C31");

        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    // The stream is disposed when the using block ends, so the bitmap read from it
                    // is copied into a second Bitmap that no longer depends on the stream. A
                    // missing resource or any load error yields null, which leaves Grasshopper's
                    // default icon in place.
                    using (var s = asm.GetManifestResourceStream(
                        "BravoNex.Resources.Icons.wsp_Ht03_Equivalent Thermal Conductivity Air-Cavities.png"))
                        return s == null ? null : new Bitmap(new Bitmap(s));
                }
                catch { }
                return null;
            }
        }

        // ------------------------------------------------------
        // I/O
        // ------------------------------------------------------
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("mesh_void", "mesh_void",
                "Void meshes representing air cavities. Units assumed: mm.",
                GH_ParamAccess.list);

            pManager.AddIntegerParameter("flow_vect", "flow",
                "Principal heat flow direction (same codes as Ch04 / flow_vect):\n" +
                "  1 = +X  |  2 = +Y  |  3 = +Z\n" +
                "  4 = -X  |  5 = -Y  |  6 = -Z\n" +
                "Default = 2 (+Y).\n\n" +
                "Mapped internally to ISO 6946 Annex D convection correlations:\n" +
                "  Codes 1, 2, 4, 5  →  horizontal heat flow\n" +
                "  Code  3  (+Z)     →  upward   heat flow\n" +
                "  Code  6  (-Z)     →  downward heat flow\n\n" +
                "Tip: do NOT rotate the component in the model — use this input to declare\n" +
                "the measurement / heat-flow direction instead (matches Ch04 convention).",
                GH_ParamAccess.item, 2);

            pManager.AddNumberParameter("bc_1_temp_in", "bc_1_temp_in",
                "Warm-side boundary air temperature [°C].",
                GH_ParamAccess.item, 20.0);

            pManager.AddNumberParameter("bc_2_temp_out", "bc_2_temp_out",
                "Cold-side boundary air temperature [°C].",
                GH_ParamAccess.item, 10.0);

            pManager.AddNumberParameter("emissivity", "emissivity",
                "Surface emissivity ε [-] applied to BOTH cavity faces.\n" +
                "Default = 0.9 (clamped to (0..1)).",
                GH_ParamAccess.item, 0.90);

            pManager.AddIntegerParameter("n_slices", "n_slices",
                "Number of slicing planes used to detect irregular cavities and compute an equivalent rectangle.\n" +
                "Default = 10 (clamped >= 2).",
                GH_ParamAccess.item, 5);

            pManager.AddBooleanParameter(
                "show_debug",
                "show_debug",
                "If TRUE: the component will show some DEBUG outputs (rg, ha, hr, ...).\n" +
                "If FALSE: The component will only show eq_thermal_cond,\n" +
                "avg_eq_thermal_cond and slices (Default FALSE)",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("eq_thermal_cond", "eq_thermal_cond",
                "Equivalent thermal conductivity λeq per cavity [W/mK].",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("avg_eq_thermal_cond", "avg_eq_thermal_cond",
                "Average λeq over valid cavities [W/mK].",
                GH_ParamAccess.item);

            pManager.AddCurveParameter("slices", "slices",
                "Slice intersection curves as DataTree {void; slice}. Always available.",
                GH_ParamAccess.tree);
        }

        // ==========================================================
        // Debug outputs: dynamic add/remove when checkbox toggles
        // ==========================================================
        private bool _debugEnabled;
        /// <summary>
        /// Set when the debug toggle changes; it makes the next solve replay the cached results
        /// instead of computing, while the output list is being rebuilt.
        /// </summary>
        private bool _emitCacheOnlyNextSolve;
        /// <summary>
        /// True once a full solve has filled the _last_* arrays; until then, replaying the cache
        /// emits empty lists, 0.0 and an empty tree.
        /// </summary>
        private bool _hasCache;

        /// <summary>
        /// Results of the last full solve. They are replayed during toggle solves so downstream
        /// components keep receiving data while the outputs change.
        /// </summary>
        private double _last_avg_eq_thermal_cond;
        private double[] _last_eq_thermal_cond = Array.Empty<double>();
        private DataTree<Curve> _last_slices_tree = new DataTree<Curve>();
        private double[] _last_rg = Array.Empty<double>();
        private double[] _last_ha = Array.Empty<double>();
        private double[] _last_hr = Array.Empty<double>();
        private double[] _last_hr0 = Array.Empty<double>();
        private double[] _last_e = Array.Empty<double>();
        private double[] _last_d = Array.Empty<double>();
        private double[] _last_b = Array.Empty<double>();
        private string[] _last_mode = Array.Empty<string>();
        private double[] _last_amax = Array.Empty<double>();
        private double[] _last_fill = Array.Empty<double>();
        private double[] _last_rmed = Array.Empty<double>();

        /// <summary>
        /// Adds or removes the eleven debug outputs after the three fixed ones. They are added in
        /// the same order that EmitCachedOutputs and SolveInstance write to indices 3 to 13, so the
        /// order of the calls below must not change.
        /// </summary>
        private void UpdateDebugOutputs(bool enable)
        {
            if (enable)
            {
                // If the debug outputs are already present (more than the three base outputs),
                // they are not added a second time.
                if (Params.Output.Count > 3) return;

                AddOutNumber("rg_m2k_w", "rg", "Thermal resistance: Rg = 1/(ha + hr) [m²K/W].");
                AddOutNumber("ha_w_m2k", "ha", "Convective heat transfer coefficient ha [W/m²K] (ISO 6946 Annex D).");
                AddOutNumber("hr_w_m2k", "hr", "Radiative heat transfer coefficient hr [W/m²K] (ISO 6946 Annex D).");
                AddOutNumber("hr0_w_m2k", "hr0", "Black-body radiative heat transfer coefficient hr0 = 4·σ·Tm³ [W/m²K].");
                AddOutNumber("e_factor", "e", "Effective emittance factor E [-].");
                AddOutNumber("d_m", "d", "Cavity thickness d [m].");
                AddOutNumber("b_m", "b", "Single lateral dimension b used by the model [m].");
                AddOutText("mode", "mode", "regular/irregular | air_layer/air_void | heat flow mode.");
                AddOutNumber("amax_m2", "amax", "Maximum slice area Amax [m²].");
                AddOutNumber("fill_ratio", "fill", "Fill ratio = Amax / A_bbox_in_slice_plane [-].");
                AddOutNumber("r_med", "r_med", "Median slice aspect ratio (>=1) [-].");

                // Tells the canvas that the parameter list has changed, so the new outputs get
                // their wires and layout.
                Params.OnParametersChanged();
            }
            else
            {
                // remove all outputs beyond the 3 base ones
                while (Params.Output.Count > 3)
                    Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);

                Params.OnParametersChanged();
            }

            Attributes?.ExpireLayout();
            Instances.RedrawCanvas();
        }

        /// <summary>
        /// Debug outputs are optional list parameters, with one value per void mesh, in the same
        /// order as mesh_void.
        /// </summary>
        private void AddOutNumber(string name, string nickname, string description)
        {
            var p = new Param_Number
            {
                Name = name,
                NickName = nickname,
                Description = description,
                Access = GH_ParamAccess.list,
                Optional = true
            };
            Params.RegisterOutputParam(p);
        }

        private void AddOutText(string name, string nickname, string description)
        {
            var p = new Param_String
            {
                Name = name,
                NickName = nickname,
                Description = description,
                Access = GH_ParamAccess.list,
                Optional = true
            };
            Params.RegisterOutputParam(p);
        }

        /// <summary>
        /// Replays the last computed results without touching geometry. The debug indices are
        /// written only when all 3 + 11 outputs exist, so calling this before the debug outputs are
        /// registered writes only the base three.
        /// </summary>
        private void EmitCachedOutputs(IGH_DataAccess da)
        {
            if (!_hasCache)
            {
                da.SetDataList(0, Array.Empty<double>());
                da.SetData(1, 0.0);
                da.SetDataTree(2, new DataTree<Curve>());
                return;
            }

            da.SetDataList(0, _last_eq_thermal_cond ?? Array.Empty<double>());
            da.SetData(1, _last_avg_eq_thermal_cond);
            da.SetDataTree(2, _last_slices_tree ?? new DataTree<Curve>());

            // A count of 14 means the debug outputs are registered; with only the base three,
            // indices 3 to 13 would not exist.
            if (Params.Output.Count >= 3 + 11)
            {
                da.SetDataList(3, _last_rg ?? Array.Empty<double>());
                da.SetDataList(4, _last_ha ?? Array.Empty<double>());
                da.SetDataList(5, _last_hr ?? Array.Empty<double>());
                da.SetDataList(6, _last_hr0 ?? Array.Empty<double>());
                da.SetDataList(7, _last_e ?? Array.Empty<double>());
                da.SetDataList(8, _last_d ?? Array.Empty<double>());
                da.SetDataList(9, _last_b ?? Array.Empty<double>());
                da.SetDataList(10, _last_mode ?? Array.Empty<string>());
                da.SetDataList(11, _last_amax ?? Array.Empty<double>());
                da.SetDataList(12, _last_fill ?? Array.Empty<double>());
                da.SetDataList(13, _last_rmed ?? Array.Empty<double>());
            }
        }
        // ------------------------------------------------------
        // Solve
        // ------------------------------------------------------
        protected override void SolveInstance(IGH_DataAccess da)
        {
            var mesh_void = new List<Mesh>();
            int flow_vect = 2;
            double bc1 = 20.0;
            double bc2 = 10.0;
            double eps = 0.90;
            int n_slices = 10;
            bool show_debug = false;

            // Returns without setting outputs when nothing is connected to mesh_void; the other
            // inputs keep their local defaults when GetData fails.
            if (!da.GetDataList(0, mesh_void)) return;
            da.GetData(1, ref flow_vect);
            da.GetData(2, ref bc1);
            da.GetData(3, ref bc2);
            da.GetData(4, ref eps);
            da.GetData(5, ref n_slices);
            da.GetData(6, ref show_debug);

            // Clears the three base outputs so stale values do not linger downstream while the
            // error is shown.
            if (mesh_void == null || mesh_void.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "mesh_void is required.");
                da.SetDataList(0, Array.Empty<double>());
                da.SetData(1, 0.0);
                da.SetDataTree(2, new DataTree<Curve>());
                return;
            }

            // Grasshopper does not allow outputs to be added or removed in the middle of a
            // solution. The change is therefore scheduled for just after it, and this solve only
            // replays the cache. Without a document, the change is applied at once.
            if (show_debug != _debugEnabled)
            {
                _emitCacheOnlyNextSolve = true;
                var doc = OnPingDocument();
                if (doc != null)
                {
                    // The callback runs after the current solution ends. It rebuilds the outputs,
                    // records the new state, clears the replay flag and expires the component so
                    // that the next solve computes fresh values on the new output layout.
                    doc.ScheduleSolution(1, d =>
                    {
                        UpdateDebugOutputs(show_debug);
                        _debugEnabled = show_debug;
                        _emitCacheOnlyNextSolve = false;
                        ExpireSolution(false);
                    });
                }
                else
                {
                    UpdateDebugOutputs(show_debug);
                    _debugEnabled = show_debug;
                    _emitCacheOnlyNextSolve = false;
                }

                EmitCachedOutputs(da);
                return;
            }

            // Covers a solve that runs after a toggle but before the scheduled callback clears the
            // flag; it consumes the flag and replays the cache once.
            if (_emitCacheOnlyNextSolve)
            {
                _emitCacheOnlyNextSolve = false;
                EmitCachedOutputs(da);
                return;
            }

            // Codes outside 1 to 6 fall back to 2 (+Y), which maps to horizontal heat flow.
            if (flow_vect < 1 || flow_vect > 6) flow_vect = 2;

            // Zero or negative emissivity becomes 0.9. Other values are kept just inside the open
            // range (0, 1), so 1/eps stays finite and E stays positive.
            eps = (eps <= 0.0) ? 0.90 : Clamp(eps, 1e-6, 0.999999);
            // Zero or negative counts become 10, and the result is at least 2. This keeps inv_ns1
            // = 1/(n_slices - 1) finite, since n_slices = 1 would divide by zero.
            n_slices = Math.Max(2, n_slices <= 0 ? 10 : n_slices);

            int m = mesh_void.Count;

            // ----- Surface temp -> bb radiation -----
            double T1 = bc1, T2 = bc2;
            double dt_k = Math.Abs(T1 - T2);
            // ΔT is the absolute difference of the two boundary air temperatures, and Tm is their
            // mean in kelvin. Example: 20 °C and 10 °C give ΔT = 10 K and Tm = 288.15 K.
            double Tm = (T1 + T2) * 0.5 + 273.15;

            double sigma = 5.670374419e-8;
            // With Tm = 288.15 K this gives hr0 = 4 × 5.670374419e-8 × 288.15³ ≈ 5.43 W/m²K. The
            // value is the same for every cavity because it depends only on the inputs.
            double black_body_hr0 = 4.0 * sigma * Tm * Tm * Tm;

            // ----- Surface emissivity -> effective emittance (single surfaces, NOT 2^ε-1) -----
            double eps1 = eps;
            double eps2 = eps;
            // With both faces at ε = 0.9: E = 1 / (1/0.9 + 1/0.9 − 1) = 1 / 1.2222 ≈ 0.818. This E
            // is used for air layers; air voids build their own factor further below.
            double effective_emittance_e = 1.0 / (1.0 / eps1 + 1.0 / eps2 - 1.0);

            // ----- Heat flow mode -----
            // flow codes: 1=+X, 2=+Y, 3=+Z, 4=-X, 5=-Y, 6=-Z
            bool isUp = (flow_vect == 3);
            bool isDown = (flow_vect == 6);
            // The string also selects the branch in ComputeHaTable, so it must stay exactly
            // "horizontal", "upwards" or "downwards".
            string heat_flow_mode = isUp ? "upwards" : (isDown ? "downwards" : "horizontal");
            bool is_horizontal = !isUp && !isDown;

            // ----- Outputs -----
            var eq_thermal_cond = new double[m];
            var rg_m2k_w = new double[m];
            var ha_w_m2k = new double[m];
            var hr_w_m2k = new double[m];
            var hr0_w_m2k = new double[m];
            var e_factor = new double[m];
            var d_m = new double[m];
            var b_m = new double[m];
            var mode = new string[m];
            var amax_m2 = new double[m];
            var fill_ratio = new double[m];
            var r_med = new double[m];

            // Each cavity gets its own list, so the parallel loop adds curves only to
            // slice_lists[i] and never to a list shared with another iteration.
            var slice_lists = new List<SliceItem>[m];
            for (int i = 0; i < m; i++) slice_lists[i] = new List<SliceItem>();

            // ----- Loop meshes -----
            double inv_ns1 = 1.0 / (n_slices - 1);

            // marks an invalid cavity: zero results, tag in mode
            void SetInvalid(int idx, string tag)
            {
                // Invalid cavities report 0 for λeq, so they are left out of the average. hr0 and
                // E still show the shared values, unrounded.
                eq_thermal_cond[idx] = 0.0;
                rg_m2k_w[idx] = 0.0;
                ha_w_m2k[idx] = 0.0;
                hr_w_m2k[idx] = 0.0;
                hr0_w_m2k[idx] = black_body_hr0;
                e_factor[idx] = effective_emittance_e;
                d_m[idx] = 0.0;
                b_m[idx] = 0.0;
                mode[idx] = tag;
                amax_m2[idx] = 0.0;
                fill_ratio[idx] = 0.0;
                r_med[idx] = 0.0;
            }

            // Each iteration writes only index i of the result arrays and its own slice list; the
            // shared inputs (E, hr0, mode, n_slices) are only read.
            Parallel.For(0, m, i =>
            {
                var mh = mesh_void[i];
                if (mh == null) { SetInvalid(i, "null_mesh"); return; }

                // The accurate bounding box is in world axes, so d and b are measured along X, Y
                // and Z and not along the mesh's own orientation.
                var bb = mh.GetBoundingBox(true);
                if (!bb.IsValid) { SetInvalid(i, "invalid_bbox"); return; }

                // bbox dims in mm
                double Dx = bb.Max.X - bb.Min.X;
                double Dy = bb.Max.Y - bb.Min.Y;
                double Dz = bb.Max.Z - bb.Min.Z;

                // ---- 2D section logic ----
                // horizontal heat flow: d is vertical (Z), slice normal is Z, planes move along Z
                // vertical heat flow:   d is horizontal (Y), slice normal is Y, planes move along Y
                // Map flow codes → geometry plane:
                //   1/2 (+X/+Y), 4/5 (-X/-Y) → horizontal heat-flow correlation
                //   3 (+Z) → upward,  6 (-Z) → downward
                // For the heat-flow modes (horizontal vs up/down) the relevant cavity
                // thickness is whatever dimension is perpendicular to flow:
                //   horizontal flow (1,2,4,5): d = bbox Dy (cavity dep along Y); plane normal = Z, planes move along Z.
                //   up/down flow   (3,6):     d = bbox Dz (cavity dep along Z); plane normal = Y, planes move along Y.
                // The component basically uses the cavity depth dimension in the measurement plane.

                double d_mm = is_horizontal ? Dy : Dz;
                // The millimetre bbox sizes are converted to metres. Thickness and width are
                // floored at 1e-9 m, so later divisions by d or b cannot be by zero.
                double d_m_local = Math.Max(d_mm / 1000.0, 1e-9);

                double b_mm = Dx;
                double b_m_local = Math.Max(b_mm / 1000.0, 1e-9);

                // The area of the bbox rectangle lies in the same plane as the slices: Dx × Dy for
                // XY slices (horizontal flow) and Dx × Dz for XZ slices (up/down flow). This makes
                // fill = Amax / A_bbox comparable.
                double A_bbox_m2 = (Dx / 1000.0) * ((is_horizontal ? Dy : Dz) / 1000.0);
                A_bbox_m2 = Math.Max(A_bbox_m2, 1e-12);

                // planes strictly inside to avoid overlapping faces
                var p0 = is_horizontal ? bb.Min.Z : bb.Min.Y;
                // p0 to p1 is the extent of the box along the slicing normal: Z for horizontal
                // flow, Y for up/down flow.
                var p1 = is_horizontal ? bb.Max.Z : bb.Max.Y;
                var L = p1 - p0;

                var ctr = bb.Center;
                var slicePairs = slice_lists[i];

                var slices_p = new List<double>(n_slices);
                var slices_ar = new List<double>(n_slices);

                for (int k = 0; k < n_slices; k++)
                {
                    double t01 = k * inv_ns1;
                    // Slice positions span 10 % to 90 % of that extent. With n_slices = 5, t =
                    // 0.10, 0.30, 0.50, 0.70, 0.90, so no plane lies on a bounding face, where the
                    // section could be degenerate.
                    double t = 0.10 + 0.80 * t01;
                    double z = p0 + t * L;

                    Plane pln = is_horizontal
                        ? new Plane(new Point3d(ctr.X, ctr.Y, z), Vector3d.ZAxis)
                        : new Plane(new Point3d(ctr.X, z, ctr.Z), Vector3d.YAxis);

                    // A plane can cut the mesh into several polylines, for example separate
                    // pockets. A plane that misses the mesh adds nothing, so slice branch numbers
                    // can have gaps.
                    var plines = Intersection.MeshPlane(mh, pln);
                    if (plines == null || plines.Length == 0) continue;

                    double sum_area_m2 = 0.0;
                    var ars = new List<double>(plines.Length);

                    foreach (var p in plines)
                    {
                        // Fewer than three points cannot enclose an area. Such pieces are skipped
                        // and not even stored as curves.
                        if (p == null || p.Count < 3) continue;

                        // store curve
                        slicePairs.Add(new SliceItem(i, k, new PolylineCurve(p)));

                        // ensure closed for area/aspect
                        Polyline pc;
                        // Open polylines are closed by repeating the first point, because the
                        // shoelace sum in ComputeSliceMetrics only closes the loop through an
                        // explicit last point equal to the first.
                        if (p.IsClosed) pc = p;
                        else
                        {
                            var tmp = new List<Point3d>(p.Count + 1);
                            tmp.AddRange(p);
                            tmp.Add(p[0]);
                            pc = new Polyline(tmp);
                        }
                        // A closed polyline needs at least three distinct points plus the repeated
                        // one to have nonzero area.
                        if (pc.Count < 4) continue;

                        // Area and aspect ratio are measured in the slice plane's own 2D
                        // coordinates, so the same routine works for both XY and XZ slices.
                        ComputeSliceMetrics(pc, pln, out double a_mm2, out double ar);

                        if (Math.Abs(a_mm2) > 0.0)
                        {
                            // The absolute area of each loop is added, so loop orientation does
                            // not change the sign. mm² is converted to m² by dividing by 1e6.
                            sum_area_m2 += Math.Abs(a_mm2) / 1e6;
                            if (ar > 0.0) ars.Add(ar);
                        }
                    }

                    // A slice counts only if its loops enclose some area; its aspect ratio is the
                    // median over its loops.
                    if (sum_area_m2 > 0.0)
                    {
                        slices_p.Add(sum_area_m2);
                        if (ars.Count > 0) slices_ar.Add(Median(ars));
                    }
                }

                double Amax = 0.0;
                foreach (var s in slices_p) if (s > Amax) Amax = s;
                // Example: Amax = 0.0095 m² in a 0.1 × 0.1 m bbox rectangle gives fill = 0.95, so
                // the cavity is regular.
                double fill = Amax / A_bbox_m2;

                // rmed is the median of the per-slice medians. It stays 0 when no slice had a
                // valid aspect ratio, and that blocks the equivalent-rectangle step below.
                double rmed = (slices_ar.Count > 0) ? Median(slices_ar) : 0.0;

                // regular?
                bool regular = fill >= 0.90;

                // equivalent rectangle (only if irregular)
                double b_use = b_m_local;
                // For an irregular cavity, the rectangle keeps area Amax and side ratio rmed, and
                // b is taken as its longer side. Example: Amax = 0.02 m² and rmed = 4 give sides
                // √0.08 ≈ 0.283 m and √0.005 ≈ 0.071 m, so b = 0.283 m.
                if (!regular && Amax > 0.0 && rmed > 0.0)
                {
                    double bf = Math.Sqrt(Amax * rmed);
                    double alt = Math.Sqrt(Amax / rmed);
                    b_use = Math.Max(bf, alt);
                }

                // Regular cavities (fill ≥ 0.90) use bbox Dx as b. Next, b ≥ 10·d marks an air
                // layer. ha is read from the table and raised to at least 0.025/d. Example: d =
                // 0.05 m with downward flow and ΔT ≤ 5 gives 0.12 × 0.05^−0.44 ≈ 0.448, which is
                // raised to 0.5.
                double b_final = regular ? b_m_local : b_use;

                // air layer check
                bool air_layer = (b_final >= 10.0 * d_m_local); // b >= 10D

                // ha for air (ISO Annex D table)
                double ha = ComputeHaTable(d_m_local, dt_k, heat_flow_mode);

                // add λ/D cap (ISO 6946 note) if desired:
                ha = Math.Max(0.025 / d_m_local, ha);

                // hr selection:
                double hr;
                // Air layers use hr = E·hr0; with E ≈ 0.818 and hr0 ≈ 5.43 this gives hr ≈ 4.44
                // W/m²K.
                if (air_layer)
                {
                    hr = effective_emittance_e * black_body_hr0;
                }
                else
                {
                    // For air voids the radiative term depends on the ratio d/b. With d/b = 1: phi
                    // = 2 / (1 + √2 − 1) ≈ 1.414. As d/b approaches 0, phi approaches 1.
                    double geom_fac = d_m_local / Math.Max(b_final, 1e-9);
                    double phi = 2.0 / (1.0 + Math.Sqrt(1.0 + geom_fac * geom_fac) - geom_fac);

                    // The denominator adds phi to 1/ε1 + 1/ε2 − 2. With ε = 0.9 and phi = 1.414
                    // this gives 2.2222 − 2 + 1.414 ≈ 1.636, so hr ≈ 5.43 / 1.636 ≈ 3.32.
                    double inv_eff = (1.0 / eps1) + (1.0 / eps2) - 2.0 + phi;
                    inv_eff = Math.Max(inv_eff, 1e-9);
                    hr = black_body_hr0 / inv_eff;
                }

                // final
                double Rg = 1.0 / Math.Max(ha + hr, 1e-12);
                // λeq = d / Rg = d·(ha + hr). Example: d = 0.05 m, horizontal flow, ΔT = 10 K: ha
                // = 0.73 × 10^(1/3) ≈ 1.573 (above the floor 0.025/0.05 = 0.5), and hr ≈ 4.440 for
                // an air layer. Then Rg ≈ 1/6.013 ≈ 0.1663 and λeq ≈ 0.3006 W/mK.
                double lambda_eq = d_m_local / Math.Max(Rg, 1e-12);

                // Values are rounded to 4 decimals only for output; the unrounded ha, hr and Rg
                // were used for λeq.
                eq_thermal_cond[i] = Round4(lambda_eq);
                rg_m2k_w[i] = Round4(Rg);
                ha_w_m2k[i] = Round4(ha);
                hr_w_m2k[i] = Round4(hr);
                hr0_w_m2k[i] = Round4(black_body_hr0);
                e_factor[i] = Round4(effective_emittance_e);
                d_m[i] = Round4(d_m_local);
                b_m[i] = Round4(b_final);
                mode[i] = $"{(regular ? "regular" : "irregular")} | {(air_layer ? "air_layer" : "air_void")} | {heat_flow_mode}";
                amax_m2[i] = Round4(Amax);
                fill_ratio[i] = Round4(fill);
                r_med[i] = Round4(rmed);
            });

            // Avg over valid (>0)
            double sum = 0.0;
            int count = 0;
            // Only finite values above zero enter the average, so cavities marked invalid (λeq =
            // 0) do not pull it down. If every cavity is invalid, the average is 0.
            foreach (var v in eq_thermal_cond)
                if (v > 0.0 && !double.IsNaN(v) && !double.IsInfinity(v)) { sum += v; count++; }

            double avg = (count > 0) ? Round4(sum / count) : 0.0;

            // The tree is assembled in cavity order after the parallel loop, with path {void
            // index; slice index}. All loops cut by one plane share a branch.
            var outSlices = new DataTree<Curve>();
            for (int i = 0; i < m; i++)
                foreach (var sp in slice_lists[i])
                    outSlices.Add(sp.curve, new GH_Path(sp.void_index, sp.slice_index));

            // Set outputs (always)
            da.SetDataList(0, eq_thermal_cond);
            da.SetData(1, avg);
            da.SetDataTree(2, outSlices ?? new DataTree<Curve>());
            // The debug lists are written only when the eleven debug outputs exist; otherwise
            // indices 3 to 13 would be out of range.
            if (Params.Output.Count >= 3 + 11)
            {
                da.SetDataList(3, rg_m2k_w);
                da.SetDataList(4, ha_w_m2k);
                da.SetDataList(5, hr_w_m2k);
                da.SetDataList(6, hr0_w_m2k);
                da.SetDataList(7, e_factor);
                da.SetDataList(8, d_m);
                da.SetDataList(9, b_m);
                da.SetDataList(10, mode ?? Array.Empty<string>());
                da.SetDataList(11, amax_m2);
                da.SetDataList(12, fill_ratio);
                da.SetDataList(13, r_med);
            }

            // Stores this solve's arrays for EmitCachedOutputs. The arrays are stored directly,
            // without copies; each solve allocates new ones.
            _last_eq_thermal_cond = eq_thermal_cond;
            _last_avg_eq_thermal_cond = avg;
            _last_slices_tree = outSlices;
            _last_rg = rg_m2k_w;
            _last_ha = ha_w_m2k;
            _last_hr = hr_w_m2k;
            _last_hr0 = hr0_w_m2k;
            _last_e = e_factor;
            _last_d = d_m;
            _last_b = b_m;
            _last_mode = mode;
            _last_amax = amax_m2;
            _last_fill = fill_ratio;
            _last_rmed = r_med;
            _hasCache = true;
        }

        // ------------------------------------------------------
        // Helpers
        // ------------------------------------------------------
        private static string BuildDescription()
        {
            return
                "Computes the equivalent thermal conductivity (λeq) of unventilated air cavities\n" +
                "(one value per void mesh) according to ISO 6946:2017.\n\n" +
                "Core equations (per cavity):\n" +
                "  Rg  = 1 / (ha + hr)          [m²K/W]\n" +
                "  λeq = d / Rg                 [W/mK]\n\n" +
                "Geometry assumptions (THIS VERSION = '2D section' logic):\n" +
                "  flow = 1,2,4,5 (horizontal):\n" +
                "    d = bbox Dy, slicing planes = XY (normal Z), planes move along Z\n" +
                "  flow = 3 (+Z, upward) or 6 (-Z, downward):\n" +
                "    d = bbox Dz, slicing planes = XZ (normal Y), planes move along Y\n" +
                "  b uses bbox Dx, refined via equivalent rectangle for irregular cavities.\n\n" +
                "flow_vect codes (same as Ch04):\n" +
                "  1=+X  2=+Y  3=+Z  4=-X  5=-Y  6=-Z  |  Default = 2 (+Y, horizontal)\n\n" +
                "Reference:\n" +
                "  Implementation aligned with an Excel calculation tool by Prof. Alex Morgan (Example Technical University).";
        }

        /// <summary>
        /// NaN and infinities pass through unchanged. Other values are rounded to 4 decimals with
        /// ties away from zero, so 0.12345 becomes 0.1235.
        /// </summary>
        private static double Round4(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            return Math.Round(x, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Limits x to [a, b]; it expects a ≤ b, since the lower bound is checked first.
        /// </summary>
        private static double Clamp(double x, double a, double b)
        {
            if (x < a) return a;
            if (x > b) return b;
            return x;
        }

        /// <summary>
        /// Links a slice curve to its cavity and slice index, so the parallel results can be put
        /// back into tree paths in order.
        /// </summary>
        private struct SliceItem
        {
            public int void_index;
            public int slice_index;
            public Curve curve;
            public SliceItem(int vi, int si, Curve c) { void_index = vi; slice_index = si; curve = c; }
        }

        /// <summary>
        /// Maps each point into the plane's 2D (u, v) coordinates. It sums the shoelace terms over
        /// consecutive point pairs for the signed area, and tracks the u/v extents for an
        /// axis-aligned aspect ratio. The input must repeat its first point at the end, or the
        /// closing edge is missed.
        /// </summary>
        private static void ComputeSliceMetrics(Polyline ply_closed, Plane pln, out double area_mm2, out double aspect_ratio)
        {
            int count = ply_closed.Count;

            double minU = double.MaxValue, minV = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue;

            pln.RemapToPlaneSpace(ply_closed[0], out var p0);
            double ox = p0.X, oy = p0.Y;

            minU = ox; maxU = ox;
            minV = oy; maxV = oy;

            // area2 holds twice the signed area; its sign depends on the loop direction, and
            // callers take the absolute value.
            double area2 = 0.0;

            for (int i = 1; i < count; i++)
            {
                pln.RemapToPlaneSpace(ply_closed[i], out var p1);
                double ux = p1.X, uy = p1.Y;

                // shoelace (mm²)
                area2 += (ox * uy) - (ux * oy);

                if (ux < minU) minU = ux;
                if (ux > maxU) maxU = ux;
                if (uy < minV) minV = uy;
                if (uy > maxV) maxV = uy;

                ox = ux; oy = uy;
            }

            area_mm2 = 0.5 * area2;

            double wU = maxU - minU;
            double wV = maxV - minV;

            // The aspect ratio is longer over shorter side of the 2D bounding rectangle, so it is
            // always at least 1. A 200 × 50 mm extent gives 4. A zero width in either direction
            // yields 0.
            double L = Math.Max(wU, wV);
            double Wv = Math.Min(wU, wV);

            aspect_ratio = (L > 0.0 && Wv > 0.0) ? (L / Wv) : 0.0;
        }

        // ISO 6946 Annex D - Table D.5 (use dT in K)
        // heat_flow_mode: "horizontal" | "upwards" | "downwards"
        private static double ComputeHaTable(double d_m, double dT_K, string heat_flow_mode)
        {
            // d is floored to keep d^−0.44 finite, and a negative ΔT is treated as 0.
            d_m = Math.Max(d_m, 1e-9);
            dT_K = Math.Max(dT_K, 0.0);

            // For ΔT ≤ 5 K, horizontal and upward flow use constant values; only downward flow
            // depends on thickness, for example d = 0.1 m gives 0.12 × 0.1^−0.44 ≈ 0.33.
            if (dT_K <= 5.0)
            {
                if (heat_flow_mode == "horizontal") return 1.25;
                if (heat_flow_mode == "upwards") return 1.95;
                // downwards
                return 0.12 * Math.Pow(d_m, -0.44);
            }

            // Above 5 K, horizontal and upward ha grow with the cube root of ΔT; ΔT = 10 K gives
            // 0.73 × 2.154 ≈ 1.573 horizontally and 1.14 × 2.154 ≈ 2.456 upward.
            if (heat_flow_mode == "horizontal") return 0.73 * Math.Pow(dT_K, 1.0 / 3.0);
            if (heat_flow_mode == "upwards") return 1.14 * Math.Pow(dT_K, 1.0 / 3.0);
            // downwards
            return 0.09 * Math.Pow(dT_K, 0.187) * Math.Pow(d_m, -0.44);
        }

        /// <summary>
        /// Returns 0 for a null or empty list. With an even count it averages the two middle
        /// values, so [1, 3, 4, 9] gives 3.5.
        /// </summary>
        private static double Median(List<double> vals)
        {
            if (vals == null || vals.Count == 0) return 0.0;
            // The list is sorted in place, so the caller's list is reordered; both callers pass
            // lists they no longer use in their original order.
            vals.Sort();
            int n = vals.Count;
            return (n % 2 == 1) ? vals[n / 2] : 0.5 * (vals[n / 2 - 1] + vals[n / 2]);
        }
    }
}
