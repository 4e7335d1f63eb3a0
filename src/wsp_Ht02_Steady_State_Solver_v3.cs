/*
 * Solves steady-state heat conduction on a point cloud inside a Grasshopper component and reports
 * temperatures, local flux and whole-assembly resistance and conductance figures. SolveInstance
 * tags each input point with a material, marks the two fixed-temperature boundary sets and scales
 * coordinates to millimetres when asked. It snaps every point onto an integer grid derived from
 * the mean coordinate spacing and builds a sparse finite-volume system over six face neighbours.
 * ConjugateGradientSolve, MultiplySparseParallel and DotParallel then solve that system. Finite
 * differences of the solved temperatures give flux, which is summed over the BC2 points to derive
 * Q, R, C and U.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Rhino.Geometry;
using Grasshopper.Kernel;
using System.Linq;

namespace BravoNex
{
    /// <summary>
    /// Grasshopper component whose SolveInstance runs the whole pipeline in one pass; the matrix
    /// fields are rebuilt from scratch on every solve, so nothing carries over between runs.
    /// </summary>
    public class wsp_Ht02_Steady_State_Solver_v3 : GH_Component
    {
        // --------------------------------------------------------------------
        // Internal storage for solver
        // --------------------------------------------------------------------
        private List<(int col, double val)>[] A_sparse = null;
        /// <summary>
        /// Right-hand side paired with A_sparse; row i holds either a fixed boundary temperature or
        /// the sum of coeff × temperature over fixed-temperature neighbours.
        /// </summary>
        private double[] b_vec = null;

        // 6-neighbor offsets
        private static readonly (int di, int dj, int dk)[] neighborOffsets = new[]
        {
            (1,0,0), (-1,0,0),
            (0,1,0), (0,-1,0),
            (0,0,1), (0,0,-1)
        };

        // --------------------------------------------------------------------
        // Grasshopper Component Setup
        // --------------------------------------------------------------------
        public wsp_Ht02_Steady_State_Solver_v3()
          : base(
              "wsp_Ht02_Numerical Solver (Conduction)",
              "Heat Transfer Num",

              "This Grasshopper C# script calculates steady‐state heat conduction through\r\n" +
              "  one or more materials, optionally including convective boundary conditions on\r\n" +
              "  two opposite faces.\r\n" +
              "\r\n" +
              "  ★ How It Works\r\n" +
              "  1. Collects up to 4 sets of material points (mat_1_pts .. mat_4_pts).\r\n" +
              "     Each point is assigned a material ID (1..4).\r\n" +
              "  2. Collects boundary condition (BC) points for BC1 and BC2. Those points\r\n" +
              "     are forced at bc_1_temp_C or bc_2_temp_C.\r\n" +
              "  3. Builds a sparse conduction matrix (A) based on 6‐neighbor adjacency\r\n" +
              "     (±X, ±Y, ±Z) in index space, using the user’s “mean gap” in X, Y, Z.\r\n" +
              "  4. Assigns Dirichlet boundary conditions for BC1/BC2. If geometry is in mm,\r\n" +
              "     partial derivatives are scaled by 1000 to get K/m.\r\n" +
              "  5. Solves the linear system A·T = b via a Conjugate Gradient solver, yielding\r\n" +
              "     each point’s temperature T.\r\n" +
              "  6. Computes local heat flux (W/m²) at each point from the finite difference\r\n" +
              "     gradient of T, multiplied by the material conductivity.\r\n" +
              "  7. Estimates the boundary area from the bounding box of bc_2_points (the\r\n" +
              "     “hot” or “cold” face). Assumes the largest two dimensions define the face.\r\n" +
              "  8. Integrates local flux × area to get total heat flow Q_total (W).\r\n" +
              "  9. Adds optional convective resistances: R_c1 = 1/bc_1_ht_coeff and\r\n" +
              "     R_c2 = 1/bc_2_ht_coeff in m²K/W if the user provided them.\r\n" +
              " 10. Computes conduction + convection resistances, overall U, R, C.",

              "BravoNex", "9_Heat_Transfer")
        {
            // Replaced in SolveInstance by a version string that also shows the active unit mode.
            this.Message = "v1.0.4";
        }

        /// <summary>
        /// Grasshopper uses this id to find the component when a saved definition is reopened, so
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("7E596FC1-3DF2-46ED-B8E8-8342C7F09D6C");

        protected override Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(
                    "BravoNex.Resources.Icons.16_heat_trasnfer.png"))
                {
                    // A bitmap built from a stream needs that stream to stay open, so the outer
                    // Bitmap copies the image before the using block disposes the stream; a
                    // missing resource yields no icon.
                    return stream != null ? new Bitmap(new Bitmap(stream)) : null;
                }
            }
        }

        /// <summary>
        /// Input order is significant: SolveInstance reads every value by its position, 0 through
        /// 12.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("mat_1_pts", "mat1", "Material 1 points", GH_ParamAccess.list);
            pManager.AddPointParameter("mat_2_pts", "mat2", "Material 2 points", GH_ParamAccess.list);
            // Only the first material list is required; SolveInstance returns early with no output
            // when it is empty.
            pManager[1].Optional = true;

            pManager.AddPointParameter("mat_3_pts", "mat3", "Material 3 points", GH_ParamAccess.list);
            pManager[2].Optional = true;

            pManager.AddPointParameter("mat_4_pts", "mat4", "Material 4 points", GH_ParamAccess.list);
            pManager[3].Optional = true;

            pManager.AddNumberParameter("t_conductivities", "k",
                "Thermal conductivities [W/(m·K)]", GH_ParamAccess.list);

            pManager.AddPointParameter("bc_1_points", "BC1_pts",
                "Points forced at bc_1_temp_C", GH_ParamAccess.list);
            pManager.AddPointParameter("bc_2_points", "BC2_pts",
                "Points forced at bc_2_temp_C", GH_ParamAccess.list);

            pManager.AddNumberParameter("bc_1_temp_C", "BC1_T",
                "Dirichlet boundary temperature for BC1 (°C)", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("bc_2_temp_C", "BC2_T",
                "Dirichlet boundary temperature for BC2 (°C)", GH_ParamAccess.item, 10.0);

            // Add convective heat transfer coefficients
            pManager.AddNumberParameter("bc_1_ht_coeff", "BC1_ch",
                "Convective heat transfer coeff at BC1 (W/m²K)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("bc_2_ht_coeff", "BC2_ch",
                "Convective heat transfer coeff at BC2 (W/m²K)", GH_ParamAccess.item, 0.0);

            // When true, SolveInstance multiplies every coordinate by 1000, so the rest of the
            // pipeline always works in millimetres.
            pManager.AddBooleanParameter("units_m_mm", "units",
                "If true, geometry is in meters => convert to mm",
                GH_ParamAccess.item, false);
            // Used both to round the mean gaps and to pre-round fractional grid indices before
            // snapping them to integers.
            pManager.AddIntegerParameter("decimals", "d",
                "Rounding decimals for mean gap logic", GH_ParamAccess.item, 3);
        }

        /// <summary>
        /// Output positions are matched by index in the SetData calls at the end of SolveInstance,
        /// so adding or reordering outputs means updating those calls as well.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("heat_flux_W", "Q_tot",
                "Total heat flow in watts (W)", GH_ParamAccess.item);
            pManager.AddNumberParameter("heat_flux_W_per_m2", "Q_loc",
                "Local flux array (W/m²) for each grid point", GH_ParamAccess.list);
            pManager.AddNumberParameter("heat_flux_W_speci", "Q_spec",
                "Specific heat flow Q_total / boundary_area (W/m²)", GH_ParamAccess.item);
            pManager.AddNumberParameter("boundary_area", "Area",
                "Estimated boundary area (m²)", GH_ParamAccess.item);
            // Receives C_total, the inverse of the summed convective and conductive area-specific
            // resistances.
            pManager.AddNumberParameter("U", "U",
                "Overall U-value (W/m²K)", GH_ParamAccess.item);
            // Add convective resistance outputs
            pManager.AddNumberParameter("R_c1", "R_c1",
                "Convective resistance at BC1 (m²K/W)", GH_ParamAccess.item);
            pManager.AddNumberParameter("R_c2", "R_c2",
                "Convective resistance at BC2 (m²K/W)", GH_ParamAccess.item);
            pManager.AddNumberParameter("R", "R",
                "Global thermal resistance (K/W)", GH_ParamAccess.item);
            pManager.AddNumberParameter("R_area", "R_area",
                "Area-specific total resistance (K·m²/W)", GH_ParamAccess.item);
            pManager.AddNumberParameter("C", "C",
                "Global conductance (W/K)", GH_ParamAccess.item);
            pManager.AddNumberParameter("C_area", "C_area",
                "Area-based conductance for conduction portion", GH_ParamAccess.item);
            pManager.AddNumberParameter("temps", "temps",
                "Computed temperature at each grid point (°C)", GH_ParamAccess.list);
            pManager.AddPointParameter("out_pts", "pts",
                "Coordinates of each grid point", GH_ParamAccess.list);
            pManager.AddIntegerParameter("pts_mat_index", "matID",
                "Material ID of each grid point", GH_ParamAccess.list);
        }

        // --------------------------------------------------------------------
        // Solve Instance
        // --------------------------------------------------------------------
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 1) Gather Inputs
            var mat1Raw = new List<Point3d>();
            var mat2Raw = new List<Point3d>();
            var mat3Raw = new List<Point3d>();
            var mat4Raw = new List<Point3d>();
            var kList = new List<double>();
            var bc1Points = new List<Point3d>();
            var bc2Points = new List<Point3d>();
            double bc1Temp = 20.0;
            double bc2Temp = 10.0;
            double bc1ConvCoeff = 0.0;
            double bc2ConvCoeff = 0.0;
            bool geometryInMeters = false;
            int decimalsForRounding = 3;

            // Without material 1 points the method returns before doing any work, leaving the
            // outputs empty.
            if (!DA.GetDataList(0, mat1Raw)) return;
            DA.GetDataList(1, mat2Raw);
            DA.GetDataList(2, mat3Raw);
            DA.GetDataList(3, mat4Raw);
            DA.GetDataList(4, kList);
            DA.GetDataList(5, bc1Points);
            DA.GetDataList(6, bc2Points);
            DA.GetData(7, ref bc1Temp);
            DA.GetData(8, ref bc2Temp);
            DA.GetData(9, ref bc1ConvCoeff); // Get BC1 convective coefficient
            DA.GetData(10, ref bc2ConvCoeff); // Get BC2 convective coefficient
            DA.GetData(11, ref geometryInMeters);
            DA.GetData(12, ref decimalsForRounding);

            // 2) Build Materials
            var mats = new List<(List<Point3d> pts, int matID)>();
            // Material IDs follow the input slot, not the position in mats, so supplying only
            // mat_1 and mat_3 gives IDs 1 and 3.
            if (mat1Raw != null && mat1Raw.Count > 0) mats.Add((mat1Raw, 1));
            if (mat2Raw != null && mat2Raw.Count > 0) mats.Add((mat2Raw, 2));
            if (mat3Raw != null && mat3Raw.Count > 0) mats.Add((mat3Raw, 3));
            if (mat4Raw != null && mat4Raw.Count > 0) mats.Add((mat4Raw, 4));
            int numMat = mats.Count;
            if (numMat == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "No materials found. Provide at least mat_1_pts!");
                return;
            }

            // 3) Create HeatPoint objects
            var allPts = new List<HeatPoint>();
            // A point supplied in two material lists becomes two HeatPoints; both are kept in
            // allPts.
            for (int mID = 0; mID < numMat; mID++)
            {
                var (pts, matID) = mats[mID];
                foreach (var p in pts)
                {
                    var hp = new HeatPoint
                    {
                        Location = p,
                        MaterialID = matID,
                        IsBC1 = false,
                        IsBC2 = false,
                        IsAdiabatic = false,
                        BC_Temperature = double.NaN,
                        Conductivity = 0.0
                    };
                    allPts.Add(hp);
                }
            }

            // 3b) Mark BC points
            var pointDict = new Dictionary<Point3d, HeatPoint>();
            foreach (var hp in allPts)
            {
                if (!pointDict.ContainsKey(hp.Location))
                    pointDict[hp.Location] = hp;
            }

            int bc1Count = 0;
            int bc2Count = 0;
            // Boundary points that match a material point exactly flag that existing HeatPoint;
            // unmatched ones are added as new points of material 1, which step 5 then gives
            // material 1's conductivity.
            Action<List<Point3d>, double, bool, bool> markBC = (pts, temp, isBC1, isBC2) =>
            {
                foreach (var bp in pts)
                {
                    if (!pointDict.ContainsKey(bp))
                    {
                        var hp = new HeatPoint
                        {
                            Location = bp,
                            MaterialID = 1,
                            IsBC1 = isBC1,
                            IsBC2 = isBC2,
                            BC_Temperature = temp
                        };
                        allPts.Add(hp);
                        pointDict[bp] = hp;
                        if (isBC1) bc1Count++;
                        if (isBC2) bc2Count++;
                    }
                    else
                    {
                        var hp = pointDict[bp];
                        if (isBC1)
                        {
                            hp.IsBC1 = true;
                            hp.BC_Temperature = temp;
                            bc1Count++;
                        }
                        if (isBC2)
                        {
                            // Because BC2 is marked after BC1, a point in both sets ends up fixed
                            // at bc_2_temp_C.
                            hp.IsBC2 = true;
                            hp.BC_Temperature = temp;
                            bc2Count++;
                        }
                    }
                }
            };
            // BC1 must run first so that BC2 wins on shared points.
            markBC(bc1Points, bc1Temp, true, false);
            markBC(bc2Points, bc2Temp, false, true);

            // N counts material points plus any boundary points added by markBC.
            int N = allPts.Count;

            // 4) Convert to mm if needed
            if (geometryInMeters)
            {
                // Scaling happens after boundary matching and before spacing detection, so dx, dy
                // and dz come out in millimetres in both unit modes.
                foreach (var hp in allPts)
                {
                    hp.Location = new Point3d(
                        hp.Location.X * 1000.0,
                        hp.Location.Y * 1000.0,
                        hp.Location.Z * 1000.0
                    );
                }
            }

            // 5) Assign conductivity
            int maxMatID = mats[numMat - 1].matID;
            double[] k_lookup = new double[maxMatID + 1];
            int kSupplied = kList.Count;
            if (kSupplied == 0)
            {
                // With no conductivities supplied, every material gets k = 1.
                for (int i = 1; i <= maxMatID; i++) k_lookup[i] = 1.0;
            }
            else
            {
                // kList is mapped by position to material ID, and a short list repeats its last
                // value: k = {0.04, 1.2} with IDs up to 3 gives k1 = 0.04, k2 = 1.2, k3 = 1.2.
                for (int i = 0; i < maxMatID; i++)
                {
                    if (i < kSupplied) k_lookup[i + 1] = kList[i];
                    else k_lookup[i + 1] = kList[kSupplied - 1];
                }
            }
            foreach (var hp in allPts)
            {
                int mID = hp.MaterialID;
                // Any ID outside the lookup range falls back to material 1's conductivity.
                if (mID < 1 || mID > maxMatID) mID = 1;
                hp.Conductivity = k_lookup[mID];
            }

            // 6) Discover unique coords & compute mean gap
            var uniqueX = new HashSet<double>();
            var uniqueY = new HashSet<double>();
            var uniqueZ = new HashSet<double>();
            foreach (var hp in allPts)
            {
                uniqueX.Add(hp.Location.X);
                uniqueY.Add(hp.Location.Y);
                uniqueZ.Add(hp.Location.Z);
            }
            var sortedX = new List<double>(uniqueX);
            sortedX.Sort();
            var sortedY = new List<double>(uniqueY);
            sortedY.Sort();
            var sortedZ = new List<double>(uniqueZ);
            sortedZ.Sort();

            // Example: sorted X {0, 10, 20, 30} gives gaps 10, 10, 10 and dx = 10.
            double dx = MeanPositiveGap(sortedX, decimalsForRounding);
            double dy = MeanPositiveGap(sortedY, decimalsForRounding);
            double dz = MeanPositiveGap(sortedZ, decimalsForRounding);
            // A mean that rounds to zero is floored so the index division below stays finite.
            if (dx < 1e-12) dx = 1e-12;
            if (dy < 1e-12) dy = 1e-12;
            if (dz < 1e-12) dz = 1e-12;

            double XMin = (sortedX.Count > 0) ? sortedX[0] : 0.0;
            double YMin = (sortedY.Count > 0) ? sortedY[0] : 0.0;
            double ZMin = (sortedZ.Count > 0) ? sortedZ[0] : 0.0;

            // 7) Map points to index-space
            for (int i = 0; i < N; i++)
                allPts[i].Index = i;

            // pointIndices & indexDict
            var pointIndices = new (int i, int j, int k)[N];
            // When two points snap to the same index triple, the later one overwrites the earlier,
            // so only that one is found as a neighbour.
            var indexDict = new Dictionary<(int, int, int), int>(N);
            for (int i = 0; i < N; i++)
            {
                var hp = allPts[i];
                double rawI = (hp.Location.X - XMin) / dx;
                double rawJ = (hp.Location.Y - YMin) / dy;
                double rawK = (hp.Location.Z - ZMin) / dz;
                // Rounding to the chosen decimals first absorbs small floating noise before the
                // integer snap: a raw index of 2.4996 with 3 decimals becomes 2.5, and
                // AwayFromZero then gives 3, where a direct round would give 2.
                rawI = Math.Round(rawI, decimalsForRounding);
                rawJ = Math.Round(rawJ, decimalsForRounding);
                rawK = Math.Round(rawK, decimalsForRounding);
                int indexI = (int)Math.Round(rawI, MidpointRounding.AwayFromZero);
                int indexJ = (int)Math.Round(rawJ, MidpointRounding.AwayFromZero);
                int indexK = (int)Math.Round(rawK, MidpointRounding.AwayFromZero);

                pointIndices[i] = (indexI, indexJ, indexK);
                indexDict[(indexI, indexJ, indexK)] = i;
            }

            // 8) Build A_sparse, b_vec
            A_sparse = new List<(int col, double val)>[N];
            b_vec = new double[N];
            for (int i = 0; i < N; i++)
            {
                A_sparse[i] = new List<(int col, double val)>();
                b_vec[i] = 0.0;
            }

            // Always use scale=1.0 for distances
            double conductionFactor = 1.0;

            Parallel.For(0, N, i =>
            {
                var hp = allPts[i];
                // Fixed-temperature points get an identity row, so the solve returns their
                // boundary temperature unchanged.
                if (hp.IsBC1 || hp.IsBC2)
                {
                    lock (A_sparse[i])
                    {
                        A_sparse[i].Add((i, 1.0));
                    }
                    b_vec[i] = hp.BC_Temperature;
                }
                else
                {
                    double diagSum = 0.0;
                    var (iA, iB, iC) = pointIndices[i];
                    // A missing neighbour adds nothing to the row, which makes that face behave as
                    // insulated.
                    foreach (var (dA, dB, dC) in neighborOffsets)
                    {
                        int nA = iA + dA, nB = iB + dB, nC = iC + dC;
                        if (!indexDict.ContainsKey((nA, nB, nC)))
                        {
                            continue;
                        }
                        int j = indexDict[(nA, nB, nC)];
                        var hpN = allPts[j];
                        // Harmonic mean of the two conductivities, so an interface is governed by
                        // the weaker material: k = 1 and k = 0.04 give about 0.0769; the 1e-30
                        // keeps two zero conductivities from dividing by zero.
                        double kHarm = 2.0 * hp.Conductivity * hpN.Conductivity
                            / (hp.Conductivity + hpN.Conductivity + 1e-30);

                        double coeff = 0.0;
                        // With k = 0.5 and dx = 10 mm, the X-neighbour coefficient is 0.5 / 100 =
                        // 0.005.
                        if (dA != 0) coeff = (kHarm / (dx * dx)) * conductionFactor;
                        else if (dB != 0) coeff = (kHarm / (dy * dy)) * conductionFactor;
                        else if (dC != 0) coeff = (kHarm / (dz * dz)) * conductionFactor;

                        // A boundary neighbour's temperature is known: its term goes to b, so A stays symmetric for CG
                        if (hpN.IsBC1 || hpN.IsBC2) b_vec[i] += coeff * hpN.BC_Temperature;
                        else lock (A_sparse[i])
                        {
                            A_sparse[i].Add((j, -coeff));
                        }
                        // The diagonal gathers every neighbour's coefficient, including those
                        // moved to b, so each interior row balances the flow to its neighbours.
                        diagSum += coeff;
                    }
                    lock (A_sparse[i])
                    {
                        A_sparse[i].Add((i, diagSum));
                    }
                }
            });

            // 9) Solve A
            double tol = 1e-6;
            int maxIters = 10000;
            double[] Tsol = ConjugateGradientSolve(
                A_sparse, b_vec, N, tol, maxIters, out int actualIters, out double finalRes);
            // Solved values are stored on the HeatPoints because the flux step reads neighbours'
            // temperatures from allPts.
            for (int i = 0; i < N; i++)
                allPts[i].Temperature = Tsol[i];

            // 10) Compute local flux
            double fluxScale = 1000.0;
            double[] fluxArr = new double[N];
            Parallel.For(0, N, i =>
            {
                var hp = allPts[i];
                double T_here = hp.Temperature;
                double k_here = hp.Conductivity;
                var (iX, iY, iZ) = pointIndices[i];

                double dTdx = 0.0, dTdy = 0.0, dTdz = 0.0;

                int idxXp = -1, idxXm = -1;
                if (indexDict.ContainsKey((iX + 1, iY, iZ))) idxXp = indexDict[(iX + 1, iY, iZ)];
                if (indexDict.ContainsKey((iX - 1, iY, iZ))) idxXm = indexDict[(iX - 1, iY, iZ)];
                // A central difference is used when both X neighbours exist, a one-sided
                // difference when only one exists, and zero when there are none; the Y and Z
                // blocks below follow the same rule.
                if (idxXp >= 0 && idxXm >= 0)
                    dTdx = (allPts[idxXp].Temperature - allPts[idxXm].Temperature) / (2.0 * dx);
                else if (idxXp >= 0)
                    dTdx = (allPts[idxXp].Temperature - T_here) / dx;
                else if (idxXm >= 0)
                    dTdx = (T_here - allPts[idxXm].Temperature) / dx;

                int idxYp = -1, idxYm = -1;
                if (indexDict.ContainsKey((iX, iY + 1, iZ))) idxYp = indexDict[(iX, iY + 1, iZ)];
                if (indexDict.ContainsKey((iX, iY - 1, iZ))) idxYm = indexDict[(iX, iY - 1, iZ)];
                if (idxYp >= 0 && idxYm >= 0)
                    dTdy = (allPts[idxYp].Temperature - allPts[idxYm].Temperature) / (2.0 * dy);
                else if (idxYp >= 0)
                    dTdy = (allPts[idxYp].Temperature - T_here) / dy;
                else if (idxYm >= 0)
                    dTdy = (T_here - allPts[idxYm].Temperature) / dy;

                int idxZp = -1, idxZm = -1;
                if (indexDict.ContainsKey((iX, iY, iZ + 1))) idxZp = indexDict[(iX, iY, iZ + 1)];
                if (indexDict.ContainsKey((iX, iY, iZ - 1))) idxZm = indexDict[(iX, iY, iZ - 1)];
                if (idxZp >= 0 && idxZm >= 0)
                    dTdz = (allPts[idxZp].Temperature - allPts[idxZm].Temperature) / (2.0 * dz);
                else if (idxZp >= 0)
                    dTdz = (allPts[idxZp].Temperature - T_here) / dz;
                else if (idxZm >= 0)
                    dTdz = (T_here - allPts[idxZm].Temperature) / dz;

                dTdx *= fluxScale;
                dTdy *= fluxScale;
                dTdz *= fluxScale;

                // Example: neighbours at 30 °C and 10 °C with dx = 10 give dT/dx = -1 K/mm, or
                // -1000 K/m after scaling, so k = 0.5 yields qx = 500 W/m².
                double qx = -k_here * dTdx;
                double qy = -k_here * dTdy;
                double qz = -k_here * dTdz;
                // Only the magnitude is kept, so the direction of the flow is lost.
                double q_mag = Math.Sqrt(qx * qx + qy * qy + qz * qz);

                hp.HeatFlux = q_mag;
                fluxArr[i] = q_mag;
            });

            // 11) Estimate boundary area from bc_2_points
            var bc2List = new List<Point3d>();
            // Collected after scaling, so the box below is in millimetres.
            foreach (var hp in allPts)
                if (hp.IsBC2) bc2List.Add(hp.Location);

            double areaEstimate_mm2 = 0.0;
            if (bc2List.Count > 0)
            {
                BoundingBox bb = BoundingBox.Empty;
                foreach (var p in bc2List) bb.Union(p);
                double dimX = bb.Max.X - bb.Min.X;
                double dimY = bb.Max.Y - bb.Min.Y;
                double dimZ = bb.Max.Z - bb.Min.Z;
                // We take the two largest dims as the “face” area
                var arr = new List<double> { Math.Abs(dimX), Math.Abs(dimY), Math.Abs(dimZ) };
                arr.Sort();
                // The two largest extents of the box give the face: points spanning 1000 × 500 × 0
                // mm give 500000 mm², or 0.5 m²; the extents run between outermost point centres.
                areaEstimate_mm2 = arr[1] * arr[2];
            }
            else
            {
                // With no BC2 points the area defaults to 1e6 mm², which is 1 m².
                areaEstimate_mm2 = 1e6; // fallback
            }
            double areaEstimate_m2 = areaEstimate_mm2 * 1e-6;

            int countBC2 = bc2List.Count;
            // The face is shared evenly among its points: 0.5 m² over 50 points gives 0.01 m²
            // each.
            double areaPerBcPoint = (countBC2 > 0) ? (areaEstimate_m2 / countBC2) : areaEstimate_m2;

            // 12) Compute total heat flow Q_total (W)
            double Q_total = 0.0;
            // Q_total sums flux magnitude × tributary area over the BC2 points only.
            foreach (var hp in allPts)
            {
                if (hp.IsBC2)
                    Q_total += hp.HeatFlux * areaPerBcPoint;
            }

            // Convective resistances
            double R_conv1 = (bc1ConvCoeff > 1e-12) ? (1.0 / bc1ConvCoeff) : 0.0;
            double R_conv2 = (bc2ConvCoeff > 1e-12) ? (1.0 / bc2ConvCoeff) : 0.0;

            // Conduction resistance
            double deltaT = Math.Abs(bc2Temp - bc1Temp);
            // Area-specific conduction resistance in m²K/W: ΔT = 10, A = 0.5 m² and Q = 25 W give
            // 0.2.
            double R_cond = (Q_total > 1e-12)
                ? (deltaT * areaEstimate_m2 / Q_total)
                : 1e12;  // if Q_total=0, treat as near infinite

            double R_total = R_conv1 + R_cond + R_conv2;
            double C_total = (R_total > 1e-12) ? (1.0 / R_total) : 0.0;
            // R_global and C_global are whole-assembly values in K/W and W/K, with no area factor;
            // using the same inputs, R_global = 10 / 25 = 0.4 K/W.
            double R_global = (Q_total > 1e-12) ? (deltaT / Q_total) : 1e12;
            // deltaT is already an absolute value, so this check only guards against equal
            // boundary temperatures.
            double C_global = (Math.Abs(deltaT) > 1e-12) ? (Q_total / deltaT) : 0.0;

            // 13) Prepare final arrays
            List<double> finalFlux = new List<double>(fluxArr);
            List<double> finalT = new List<double>(N);
            List<Point3d> finalPts = new List<Point3d>(N);
            List<int> finalMat = new List<int>(N);

            for (int i = 0; i < N; i++)
            {
                finalT.Add(allPts[i].Temperature);
                finalPts.Add(allPts[i].Location);
                finalMat.Add(allPts[i].MaterialID);
            }

            // 14) Also compute "area-based" or "area-specific" conductance/resistance
            double Q_spec = (areaEstimate_m2 > 1e-12) ? (Q_total / areaEstimate_m2) : 0.0;
            // C_area inverts the conduction resistance alone, without the convective terms.
            double C_area = (R_cond > 1e-12) ? (1.0 / R_cond) : 0.0;   // Conduction conductance

            // The message reports which unit mode was used for this solve.
            if (geometryInMeters) this.Message = "v1.0.4 [meters]";
            else this.Message = "v1.0.4 [mm]";

            // Outputs
            DA.SetData(0, Q_total);
            DA.SetDataList(1, finalFlux);
            DA.SetData(2, Q_spec);
            DA.SetData(3, areaEstimate_m2);
            DA.SetData(4, C_total);
            DA.SetData(5, R_conv1); // Output BC1 resistance
            DA.SetData(6, R_conv2); // Output BC2 resistance
            DA.SetData(7, R_global);    // Output global resistance
            // Output 8 (R_area) carries the sum of convective and conductive area-specific
            // resistances.
            DA.SetData(8, R_total);
            DA.SetData(9, C_global);    // Output global conductance
            DA.SetData(10, C_area);
            DA.SetDataList(11, finalT);
            DA.SetDataList(12, finalPts);
            DA.SetDataList(13, finalMat);
        }

        // --------------------------------------------------------------------
        // Utility: compute mean positive gap
        // --------------------------------------------------------------------
        private double MeanPositiveGap(List<double> sortedCoords, int decimals)
        {
            // With fewer than two distinct coordinates, such as a flat layer along that axis, the
            // spacing defaults to 1.
            if (sortedCoords.Count < 2) return 1.0;
            double sum = 0.0;
            int count = 0;
            for (int i = 0; i < sortedCoords.Count - 1; i++)
            {
                double gap = sortedCoords[i + 1] - sortedCoords[i];
                // Gaps of 1e-12 or less are skipped so near-duplicate coordinates do not pull the
                // mean toward zero.
                if (gap > 1e-12)
                {
                    sum += gap;
                    count++;
                }
            }
            if (count == 0) return 1.0;

            double mean = sum / count;
            mean = Math.Round(mean, decimals);
            return mean;
        }

        // --------------------------------------------------------------------
        // Conjugate Gradient Solver
        // --------------------------------------------------------------------
        private double[] ConjugateGradientSolve(
            List<(int col, double val)>[] A,
            double[] b,
            int n,
            double tol,
            int maxIters,
            out int actualIters,
            out double finalRes)
        {
            // Starts from x = 0, so the first residual and search direction both equal b.
            double[] x = new double[n];
            double[] r = new double[n];
            double[] p = new double[n];
            double[] Ap = new double[n];

            Array.Copy(b, r, n);
            Array.Copy(b, p, n);

            double rw = DotParallel(r, r);
            double normB = Math.Sqrt(DotParallel(b, b));
            // An all-zero b would make the relative residual divide by zero, so its norm is
            // replaced with 1.
            if (normB < 1e-20) normB = 1.0;

            actualIters = 0;
            for (; actualIters < maxIters; actualIters++)
            {
                MultiplySparseParallel(A, p, Ap);

                double pAp = DotParallel(p, Ap);
                // Stops when the step curvature vanishes, which would otherwise make alpha blow
                // up.
                if (Math.Abs(pAp) < 1e-14)
                {
                    break;
                }
                double alpha = rw / pAp;

                Parallel.For(0, n, i =>
                {
                    x[i] += alpha * p[i];
                    r[i] -= alpha * Ap[i];
                });

                double rwNew = DotParallel(r, r);
                double relRes = Math.Sqrt(rwNew) / normB;
                // Converges once ||r|| / ||b|| drops below tol; otherwise the loop runs until
                // maxIters.
                if (relRes < tol)
                {
                    break;
                }
                // beta is the ratio of the new to the old squared residual, which keeps each
                // search direction conjugate to the previous ones.
                double beta = rwNew / rw;
                rw = rwNew;

                Parallel.For(0, n, i =>
                {
                    p[i] = r[i] + beta * p[i];
                });
            }

            // finalRes is the relative residual at exit, however the loop stopped.
            double checkNorm = DotParallel(r, r);
            finalRes = Math.Sqrt(checkNorm) / normB;
            return x;
        }

        /// <summary>
        /// Computes y = A·x one row per iteration, summing each stored (column, value) pair; every
        /// y[i] is written only by its own row.
        /// </summary>
        private void MultiplySparseParallel(List<(int col, double val)>[] A, double[] x, double[] y)
        {
            int n = x.Length;
            Parallel.For(0, n, i =>
            {
                double sum = 0.0;
                foreach (var (col, val) in A[i])
                {
                    sum += val * x[col];
                }
                y[i] = sum;
            });
        }

        /// <summary>
        /// Each worker thread keeps its own partial sum, and the partials are merged under a lock;
        /// because the split between threads can vary, results may differ in the last bits from run
        /// to run.
        /// </summary>
        private double DotParallel(double[] a, double[] b)
        {
            int n = a.Length;
            double sum = 0.0;
            object locker = new object();
            Parallel.For(0, n, () => 0.0,
                (i, loop, partial) =>
                {
                    partial += a[i] * b[i];
                    return partial;
                },
                finalPart =>
                {
                    lock (locker)
                    {
                        sum += finalPart;
                    }
                }
            );
            return sum;
        }

        // --------------------------------------------------------------------
        // HeatPoint class
        // --------------------------------------------------------------------
        private class HeatPoint
        {
            public int Index;
            public Point3d Location;
            public int MaterialID;
            public bool IsBC1;
            public bool IsBC2;
            public bool IsAdiabatic;
            public double BC_Temperature;
            public double Conductivity;
            public double Temperature;
            public double HeatFlux;
        }
    }
}
