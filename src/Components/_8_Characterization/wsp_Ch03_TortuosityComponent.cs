/*
 * Runs a tortuosity analysis inside Grasshopper: it reads porous and optional solid point lists
 * plus flow, mode and algorithm options, drops null or invalid points, and times one call to the
 * shared calculator. The returned TortuosityResult is then spread over ten outputs, with single
 * lists placed in branch {0} when the result reports mode 2 and per-level dictionaries turned into
 * one branch per level key for any other mode. A failed result's message is raised as a warning
 * when it mentions "no path" and as an error otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper;
using Grasshopper.Kernel.Data;
using System.Diagnostics; // Import for timing

namespace BravoNex.Components._8_Characterization
{
    public class WspCh03TortuosityComponent : GH_Component
    {
        /// <summary>
        /// Created once in the constructor and reused by every SolveInstance call, so each solve
        /// runs Calculate on the same instance.
        /// </summary>
        private readonly wsp_Ch03_Tortuosity_Assessment_Logic _calculator;

        public WspCh03TortuosityComponent()
            : base("wsp_Ch03_Tortuosity Assessment_v2",
                "Tortuosity_v2",
                "Calculates tortuosity paths and metrics through a porous point cloud, avoiding solid points.\nUses Dijkstra's or A* algorithm with parallel optimizations for Mode 1.\nMode 1 processes 2D slices (Parallel); Mode 2 processes full 3D (Single-threaded).",
                "BravoNex",
                "8_Characterization")
        {
            // Message is the short text Grasshopper shows under the component on the canvas.
            this.Message = "v1.0.4 (Optimized)";
            _calculator = new wsp_Ch03_Tortuosity_Assessment_Logic();
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("BravoNex.Resources.Icons.18_Tortuosity.png"))
                {
                    // The stream-backed bitmap is copied into a second Bitmap because the using
                    // block disposes the stream, and a GDI+ bitmap needs its source stream to stay
                    // open. A missing resource gives a null icon.
                    return stream != null ? new System.Drawing.Bitmap(new System.Drawing.Bitmap(stream)) : null;
                }
            }
        }

        /// <summary>
        /// Grasshopper uses this GUID to find the component in saved definitions, so changing it
        /// would break files that already contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9F1A8C3D-4E5B-4A6C-8D2E-1B7F0A9E3D5B");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("porous_points", "pts_pore", "List of points representing the porous medium.", GH_ParamAccess.list);
            // Turning off data mapping keeps upstream flatten or graft settings from reshaping the
            // point list before it reaches the calculator.
            pManager[0].DataMapping = GH_DataMapping.None;
            pManager.AddPointParameter("solid_points", "pts_solid", "Optional list of points representing solid obstacles.", GH_ParamAccess.list);
            pManager[1].DataMapping = GH_DataMapping.None;
            // When nothing is connected, the call below leaves solidPtsGh as an empty list, which
            // is passed on unchanged.
            pManager[1].Optional = true;
            // The flow code is not range-checked here and is handed to the calculator as given.
            pManager.AddIntegerParameter("flow_vect", "vector", "Integer representing flow direction (1:+X, 2:+Y, 3:+Z, 4:-X, 5:-Y, 6:-Z). Default: 2 (+Y).", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("mode", "mode", "Calculation mode: 1 for 2D (slice by slice, Parallel), 2 for 3D (Single Thread). Default: 1.", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("flip_perp_axis", "flip_axis", "In Mode 1, switch the perpendicular axis used for slicing (Default: Y->Z, X->Z, Z->Y). Default: false.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("swap_porosity", "swap", "Treat solid points as porous and vice-versa. Default: false.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("algorithm", "algo", "Algorithm choice: true for Dijkstra's (default), false for A*.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output order matters because SolveInstance writes the trees by index (1 to 4 and 7
            // to 9), so inserting or reordering outputs would send data to the wrong socket.
            pManager.AddTextParameter("message", "msg", "Calculation summary and messages.", GH_ParamAccess.item);
            pManager.AddPointParameter("min_path_pts", "min_pts", "Points defining the path(s) with the minimum tortuosity. Tree output (Branch per level in Mode 1, {0} in Mode 2).", GH_ParamAccess.tree);
            pManager.AddCurveParameter("min_path_crvs", "min_crvs", "Curve(s) representing the path(s) with the minimum tortuosity. Tree output.", GH_ParamAccess.tree);
            pManager.AddPointParameter("max_path_pts", "max_pts", "Points defining the path(s) with the maximum tortuosity. Tree output.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("max_path_crvs", "max_crvs", "Curve(s) representing the path(s) with the maximum tortuosity. Tree output.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("avg_tort", "avg_tort", "Overall average tortuosity (average of per-level averages in Mode 1).", GH_ParamAccess.item);
            pManager.AddNumberParameter("avg_tort_level", "avg_tort_lev", "List of average tortuosity values for each level (Mode 1 only).", GH_ParamAccess.list);
            pManager.AddPointParameter("entry_pts", "entry_pts", "Entry points used for pathfinding. Tree output.", GH_ParamAccess.tree);
            pManager.AddPointParameter("exit_pts", "exit_pts", "Exit points used for pathfinding. Tree output.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("all_paths", "paths", "All calculated path curves. Tree output.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var porousPtsGh = new List<GH_Point>();
            var solidPtsGh = new List<GH_Point>();
            int flowVector = 2;
            int mode = 1;
            bool flipPerpAxis = false;
            bool swapPorosity = false;
            bool useDijkstra = true;

            // Returning early leaves every output empty, with only the warning shown.
            if (!DA.GetDataList("porous_points", porousPtsGh) || porousPtsGh.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input 'pts_pore' (Porous Points) is missing or empty.");
                return;
            }
            
            // The return values are ignored, so any input that cannot be read keeps the local
            // default set above.
            DA.GetDataList("solid_points", solidPtsGh);
            DA.GetData("flow_vect", ref flowVector);
            DA.GetData("mode", ref mode);
            DA.GetData("flip_perp_axis", ref flipPerpAxis);
            DA.GetData("swap_porosity", ref swapPorosity);
            DA.GetData("algorithm", ref useDijkstra);

            // A null GH_Point becomes Point3d.Unset, which fails IsValid, so nulls and unset
            // points are removed in one pass.
            var porousPointsList = porousPtsGh.Select(gh_pt => gh_pt?.Value ?? Point3d.Unset).Where(pt => pt.IsValid).ToList();
            var solidPointsList = solidPtsGh.Select(gh_pt => gh_pt?.Value ?? Point3d.Unset).Where(pt => pt.IsValid).ToList();

            // This second check is needed because the list can be non-empty before conversion yet
            // contain only null or invalid items.
            if (porousPointsList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid porous points found after conversion.");
                return;
            }

            // Only the Calculate call is timed, not input conversion or output tree building.
            Stopwatch stopwatch = Stopwatch.StartNew();
            
            TortuosityResult result = _calculator.Calculate(
                porousPointsList, solidPointsList, flowVector, mode,
                flipPerpAxis, swapPorosity, useDijkstra);

            stopwatch.Stop(); // Stop timing

            string timeMessage = $"Calculation Time: {stopwatch.ElapsedMilliseconds} ms";
            // The timing remark is added before the null check, so it appears even when the
            // calculation returns nothing.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, timeMessage);

            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Calculation failed unexpectedly.");
                return;
            }

            // Prefixing the time keeps the timing visible in the text output as well as in the
            // runtime remark.
            result.Message = timeMessage + "\n" + result.Message;

            DA.SetData("message", result.Message);
            // A null average is written as null, so the output shows no value instead of a zero.
            DA.SetData("avg_tort", result.AverageTortuosity.HasValue ? new GH_Number(result.AverageTortuosity.Value) : null);
            
            var gh_avgTortPerLevel = new List<GH_Number>();
            // Per-level averages are output only for mode 1. Levels without a value stay as null
            // entries, so positions in the list still match level order.
            if (result.Mode == 1 && result.AverageTortuosityPerLevel != null)
            {
                 gh_avgTortPerLevel = result.AverageTortuosityPerLevel.Select(d => d.HasValue ? new GH_Number(d.Value) : null).ToList();
            }
            DA.SetDataList("avg_tort_level", gh_avgTortPerLevel);
            
            // The integer indices follow the registration order: 1 min_pts, 2 min_crvs, 3 max_pts,
            // 4 max_crvs, 7 entry_pts, 8 exit_pts, 9 all_paths. Outputs 0, 5 and 6 are set by name
            // above.
            DA.SetDataTree(1, PreparePointTree(result, r => r.MinTortuosityPathPoints, r => r.MinTortuosityPathPointsPerLevel));
            DA.SetDataTree(2, PrepareCurveTree(result, r => r.MinTortuosityPathCurve, r => r.MinTortuosityPathCurvesPerLevel));
            DA.SetDataTree(3, PreparePointTree(result, r => r.MaxTortuosityPathPoints, r => r.MaxTortuosityPathPointsPerLevel));
            DA.SetDataTree(4, PrepareCurveTree(result, r => r.MaxTortuosityPathCurve, r => r.MaxTortuosityPathCurvesPerLevel));
            DA.SetDataTree(7, PreparePointTree(result, r => r.EntryPoints, r => r.EntryPointsPerLevel));
            DA.SetDataTree(8, PreparePointTree(result, r => r.ExitPoints, r => r.ExitPointsPerLevel));
            DA.SetDataTree(9, PrepareCurveListTree(result, r => r.AllPathCurves, r => r.AllPathCurvesPerLevel));

            // Example: a failed result whose message contains "No path found between entry and
            // exit" is matched case-insensitively and becomes a warning. Any other failure text
            // becomes an error. A successful result never raises a message here.
            if (!result.Success && !string.IsNullOrEmpty(result.Message))
            {
                GH_RuntimeMessageLevel rml = result.Message.ToLowerInvariant().Contains("no path") ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Error;
                AddRuntimeMessage(rml, result.Message);
            }
        }

        // Helper methods for preparing output trees
        private DataTree<GH_Point> PreparePointTree(TortuosityResult result, Func<TortuosityResult, List<Point3d>> mode2Selector, Func<TortuosityResult, Dictionary<int, List<Point3d>>> mode1Selector)
        {
            // Each selector pair picks the mode-2 list and the mode-1 dictionary for the same
            // quantity, so one helper serves min, max, entry and exit points.
            var tree = new DataTree<GH_Point>();
            if (result == null) return tree;

            // Only mode 2 takes the single-list branch; any other mode value falls through to the
            // per-level dictionary.
            if (result.Mode == 2) // Single set of points for the whole 3D analysis
            {
                var points = mode2Selector(result);
                if (points != null && points.Any())
                {
                    tree.AddRange(points.Select(p => new GH_Point(p)), new GH_Path(0)); // Add to path {0}
                }
            }
            else // Mode == 1: Multiple sets, one per level
            {
                var pointsPerLevel = mode1Selector(result);
                if (pointsPerLevel == null) return tree;

                // Add points for each level to its respective branch { level }
                foreach (var kvp in pointsPerLevel.OrderBy(x => x.Key)) // Order by level index
                {
                    // The branch path is the level key itself, so keys 0, 3 and 7 give branches
                    // {0}, {3} and {7}, and the gaps are not filled. Sorting by key keeps the
                    // branches in level order whatever order the dictionary holds.
                    var path = new GH_Path(kvp.Key); // Path uses level index directly
                    // A null or empty list for a level still produces an empty branch through
                    // EnsurePath, so every key in the dictionary appears in the tree.
                    if (kvp.Value != null && kvp.Value.Any())
                    {
                        // Add all points for this level to its branch
                        tree.AddRange(kvp.Value.Select(p => new GH_Point(p)), path);
                    }
                    else
                    {
                        // Ensure the path exists even if there are no points for this level
                        tree.EnsurePath(path); 
                    }
                }
            }
            // If the result is null or the selected data is null, an empty tree is returned and
            // the output is left empty.
            return tree;
        }

        /// <summary>
        /// This is the single-curve version of the point helper: each level branch holds at most
        /// one curve.
        /// </summary>
        private DataTree<GH_Curve> PrepareCurveTree(TortuosityResult result, Func<TortuosityResult, PolylineCurve> mode2Selector, Func<TortuosityResult, Dictionary<int, PolylineCurve>> mode1Selector)
        {
            var tree = new DataTree<GH_Curve>();
            if (result == null) return tree;

            if (result.Mode == 2)
            {
                var curve = mode2Selector(result);
                if (curve != null)
                {
                    tree.Add(new GH_Curve(curve), new GH_Path(0)); // Add to path {0}
                }
            }
            else // Mode == 1
            {
                var curvesPerLevel = mode1Selector(result);
                if (curvesPerLevel == null) return tree;

                foreach (var kvp in curvesPerLevel.OrderBy(x => x.Key))
                {
                    var path = new GH_Path(kvp.Key); // Path uses level index
                    // A null curve for a level leaves that branch empty rather than dropping it.
                    if (kvp.Value != null)
                    {
                        tree.Add(new GH_Curve(kvp.Value), path);
                    }
                    else
                    {
                        // Ensure the path exists even if value is null
                        tree.EnsurePath(path); 
                    }
                }
            }
            return tree;
        }

        /// <summary>
        /// This version handles a list of curves per level, used for all_paths, where one branch
        /// can hold many curves.
        /// </summary>
        private DataTree<GH_Curve> PrepareCurveListTree(TortuosityResult result, Func<TortuosityResult, List<PolylineCurve>> mode2Selector, Func<TortuosityResult, Dictionary<int, List<PolylineCurve>>> mode1Selector)
        {
            var tree = new DataTree<GH_Curve>();
            if (result == null) return tree;

            if (result.Mode == 2) // Single list of curves for the whole 3D analysis
            {
                var curves = mode2Selector(result);
                if (curves != null && curves.Any())
                {
                    tree.AddRange(curves.Select(c => new GH_Curve(c)), new GH_Path(0)); // Add to path {0}
                }
            }
            else // Mode == 1
            {
                var curvesListPerLevel = mode1Selector(result);
                if (curvesListPerLevel == null) return tree;

                foreach (var kvp in curvesListPerLevel.OrderBy(x => x.Key))
                {
                    var path = new GH_Path(kvp.Key); // Path uses level index
                    if (kvp.Value != null && kvp.Value.Any())
                    {
                        tree.AddRange(kvp.Value.Select(c => new GH_Curve(c)), path);
                    }
                    else
                    {
                         // Levels with no curves keep an empty branch, so the level keys stay
                         // visible in the output tree.
                         tree.EnsurePath(path); // Ensure path exists even if list is empty for the level
                    }
                }
            }
            return tree;
        }
    }
}
