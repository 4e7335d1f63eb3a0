/*
 * Connects a live Grasshopper canvas to an outside agent through files in a shared folder. The
 * inspect input captures the canvas and writes gh_snapshot.json. The execute input reads
 * gh_command.json, runs each command against the document and writes gh_result.json. SolveInstance
 * first resolves a session working folder, which is reused across solves unless the root path
 * changes, the folder disappears or clean_solution turns on. It then calls RunInspect and
 * RunExecute in that order. RunExecute parses the file into an envelope and routes every command
 * through ExecuteOne to one handler. The handlers share an ExecutionContext that records created
 * objects and graph changes, which later commands and the final recompute rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BravoNex.AI;

namespace BravoNex.Components._1_Utils
{
    /// <summary>
    /// GH_Component that lets an AI (or human) inspect and mutate the live Grasshopper canvas
    /// via toggle-driven JSON command files.
    ///
    /// QUICK REFERENCE
    /// ────────────────
    /// To READ the canvas  → connect inspect to a Timer, set path to your gh_ai folder.
    /// To CHANGE the canvas → write gh_command.json then fire the execute input once.
    ///
    /// COMMAND TYPES (all accept BatchId + Commands[] envelope or a single object):
    ///   add_panel                     { "CommandType":"add_panel",
    ///                                   "NickName":"Panel", "Text":"hello",
    ///                                   "X":1000, "Y":300 }
    ///   add_panel_relative            { "CommandType":"add_panel_relative",
    ///                                   "NickName":"Panel",
    ///                                   "AnchorComponent":"wsp_AI_GD_01 Run" }
    ///   add_number_slider             { "CommandType":"add_number_slider",
    ///                                   "NickName":"Slider", "Min":0, "Max":10, "Value":2,
    ///                                   "Decimals":3, "X":1000, "Y":300 }
    ///   add_number_slider_relative    { "CommandType":"add_number_slider_relative",
    ///                                   "NickName":"Slider", "Min":0, "Max":10, "Value":2,
    ///                                   "Decimals":3, "AnchorComponent":"wsp_AI_GD_01 Run" }
    ///   create_group                  { "CommandType":"create_group",
    ///                                   "GroupName":"AI Group",
    ///                                   "ComponentIds":["guid1","guid2"] }
    ///                                 or use "UseSelected":true, or "RecentCount":3
    ///   delete_object                 { "CommandType":"delete_object",
    ///                                   "TargetNickName":"Slider" }
    ///   move_object                   { "CommandType":"move_object",
    ///                                   "TargetNickName":"Panel", "X":500, "Y":200 }
    ///   move_object_relative          { "CommandType":"move_object_relative",
    ///                                   "TargetNickName":"Panel",
    ///                                   "AnchorComponent":"Slider", "Side":"below" }
    ///   set_panel_text                { "CommandType":"set_panel_text",
    ///                                   "TargetNickName":"Panel", "Text":"new value" }
    ///   set_slider_range              { "CommandType":"set_slider_range",
    ///                                   "TargetNickName":"Slider", "Min":0, "Max":20 }
    ///   set_slider_decimals           { "CommandType":"set_slider_decimals",
    ///                                   "TargetNickName":"Slider", "Decimals":3 }
    ///   connect_wire                  { "CommandType":"connect_wire",
    ///                                   "SourceNickName":"Slider", "SourceParam":"Number",
    ///                                   "TargetNickName":"Panel",  "TargetParam":"Input" }
    ///   disconnect_wire               { "CommandType":"disconnect_wire",
    ///                                   "TargetNickName":"Panel", "TargetParam":"Input" }
    ///   set_selected_sliders_values   { "CommandType":"set_selected_sliders_values",
    ///                                   "Values":[1, 5, 10, 20], "ExpandRange":true }
    ///   set_selected_sliders_names    { "CommandType":"set_selected_sliders_names",
    ///                                   "Names":["Width","Height","Depth"] }
    ///   set_selected_objects_names    { "CommandType":"set_selected_objects_names",
    ///                                   "Names":["Width","Height","Depth"] }
    ///   set_slider_value_by_name      { "CommandType":"set_slider_value_by_name",
    ///                                   "TargetNickName":"Slider_3DP_Tol", "Value":0.75 }
    ///   set_slider_value_by_query     { "CommandType":"set_slider_value_by_query",
    ///                                   "Query":"Slider_3DP", "Value":0.8 }
    ///   ensure_sliders_with_values    { "CommandType":"ensure_sliders_with_values",
    ///                                   "Values":[3,4,5], "GroupName":"My Group" }
    /// </summary>
    public sealed class wsp_Ut15_GH_AI_Bridge : GH_Component
    {
        // ── Identity ───────────────────────────────────────────────────────────────
        private const string NAME    = "wsp_Ut15_GH AI Bridge";
        private const string NICK    = "GH AI P1";
        private const string DESC    =
@"AI canvas bridge — inspect, mutate, and build the GH canvas from JSON commands.

INPUTS
  inspect    → writes gh_snapshot.json (connect to Timer for live updates)
  execute    → runs gh_command.json    (connect to Button for safe triggering)
  path       → shared folder for all bridge files
  recompute  → re-solve canvas after successful changes

COMMAND TYPES (all accept BatchId + Commands[] or a single object)
  add_panel / add_panel_relative
  add_number_slider / add_number_slider_relative   (supports Decimals)
  create_group
  delete_object
  move_object / move_object_relative
  set_panel_text
  set_slider_range
  set_slider_decimals
  connect_wire / disconnect_wire
  set_selected_sliders_values
  set_selected_sliders_names
  set_selected_objects_names
  set_slider_value_by_name
  set_slider_value_by_query
  ensure_sliders_with_values";
        private const string CAT     = "BravoNex";
        private const string SUBCAT  = "1_Utils";
        /// <summary>
        /// Folder name that ResolveBridgeRootFolder appends to the base path unless the base path
        /// already ends with it. Session subfolders are created inside it, and its readme is
        /// rewritten there.
        /// </summary>
        private const string BridgeFolderName = "AI_Bridge";

        /// <summary>
        /// Built once in the constructor and shown as the component message only until the first
        /// solve replaces it with a status line from BuildStatusMessage.
        /// </summary>
        private readonly string _versionTag;
        /// <summary>
        /// Root and session folder chosen by the last ResolveWorkingFolder call. They live as long
        /// as the component instance, so consecutive solves with the same path write to one session
        /// folder instead of creating a new folder on every solve.
        /// </summary>
        private string _sessionRootFolder;
        private string _sessionWorkingFolder;
        /// <summary>
        /// Value of clean_solution from the previous solve. SolveInstance compares against it to
        /// detect the false-to-true transition, so holding the toggle on starts only one fresh
        /// session, not one per solve.
        /// </summary>
        private bool _lastCleanSolution;

        // ── Constructor ────────────────────────────────────────────────────────────
        public wsp_Ut15_GH_AI_Bridge()
            : base(NAME, NICK, DESC, CAT, SUBCAT)
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            _versionTag = v != null
                ? $"v{v.Major}.{v.Minor}.{v.Build}"
                : "v1.0.x";

            Message = _versionTag;
        }

        // ── Identity overrides ─────────────────────────────────────────────────────
        public override Guid ComponentGuid => new Guid("5F5D0B7E-4C18-4C02-8B1D-24F2206B1F17");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon
        {
            get
            {
                // Any failure while loading the embedded image is swallowed and null is returned,
                // so a missing or broken resource leaves the component without a custom icon
                // instead of failing to load it.
                try
                {
                    const string iconResourceName = "BravoNex.Resources.Icons.wsp_Ut14_GH_AI_Bridge.png";

                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(iconResourceName))
                    {
                        // A Bitmap built straight from a stream needs that stream to stay open,
                        // but the using block disposes it. Wrapping it in a second Bitmap copies
                        // the pixels, so the returned image no longer depends on the disposed
                        // stream.
                        return stream != null ? new Bitmap(new Bitmap(stream)) : null;
                    }
                }
                catch
                {
                }

                return null;
            }
        }

        // ── Inputs ─────────────────────────────────────────────────────────────────
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Inputs are read back by name in SolveInstance, so each name registered here must
            // match the string passed to DA.GetData there, or that input silently keeps its
            // default value.
            p.AddBooleanParameter(
                "inspect", "inspect",
                "True → write gh_snapshot.json.\nConnect to a Timer for live canvas updates.",
                GH_ParamAccess.item, false);

            p.AddBooleanParameter(
                "execute", "execute",
                "True → read and execute gh_command.json.\nConnect to a Button for safe one-shot triggering.",
                GH_ParamAccess.item, false);

            // An empty string means "use the assembly folder". ResolveBridgeRootFolder then adds
            // the bridge folder name, unless the given path already ends with it.
            p.AddTextParameter(
                "path", "path",
                "Optional base folder for bridge files. If empty, the bridge uses DordeVel's installation folder and creates or reuses an AI_Bridge folder there.",
                GH_ParamAccess.item, string.Empty);

            // Only the rising edge of this toggle matters. SolveInstance combines it with
            // _lastCleanSolution, so a new session folder is made on the first solve after it
            // switches on, and later solves with it still on reuse that folder.
            p.AddBooleanParameter(
                "clean_solution", "clean",
                "True â†’ start a fresh AI Bridge session folder on toggle-on. Use this to begin from a clean session state.",
                GH_ParamAccess.item, false);

            // Defaults to true. RunExecute schedules a re-solve only when this is on and at least
            // one handler marked the graph as changed.
            p.AddBooleanParameter(
                "recompute", "recompute",
                "True → schedule a canvas re-solve after any successful mutation.",
                GH_ParamAccess.item, true);
        }

        // ── Outputs ────────────────────────────────────────────────────────────────
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Outputs are written by name at the end of SolveInstance. Each one holds "idle" when
            // its branch (inspect or execute) did not run in that solve.
            p.AddTextParameter(
                "summary", "summary",
                "Canvas summary (object counts, warnings, errors).",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "issues", "issues",
                "All runtime warnings and errors on the canvas.",
                GH_ParamAccess.list);

            p.AddTextParameter(
                "selected", "selected",
                "Details of every currently selected object.",
                GH_ParamAccess.list);

            p.AddTextParameter(
                "snapshot_path", "snap",
                "Full path of the written gh_snapshot.json.",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "result", "result",
                "Overall execution result (success / failure summary).",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "command", "command",
                "Raw JSON that was executed (for review).",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "log", "log",
                "Per-command execution log — one entry per command in the batch.",
                GH_ParamAccess.list);
        }

        // ── Main solve ─────────────────────────────────────────────────────────────
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Local defaults stand in when an input yields no data, because DA.GetData leaves the
            // variable unchanged on failure. So recompute stays true and path stays empty if those
            // inputs are empty.
            bool inspect = false;
            bool execute = false;
            bool cleanSolution = false;
            bool recompute = true;
            string inputPath = string.Empty;

            DA.GetData("inspect", ref inspect);
            DA.GetData("execute", ref execute);
            DA.GetData("path", ref inputPath);
            DA.GetData("clean_solution", ref cleanSolution);
            DA.GetData("recompute", ref recompute);
            // Rising-edge test: with clean_solution false, then true, then true over three solves,
            // only the second solve asks for a fresh session. The stored value is updated right
            // after so the third solve sees no edge.
            bool startFreshSession = cleanSolution && !_lastCleanSolution;
            _lastCleanSolution = cleanSolution;

            // Every output starts as "idle" so a branch that does not run still reports a defined
            // value. The list outputs hold a single "idle" item for the same reason.
            string summaryOut = "idle";
            var issuesOut = new List<string> { "idle" };
            var selectedOut = new List<string> { "idle" };
            string snapshotPathOut = "idle";
            string resultOut = "idle";
            string commandOut = "idle";
            var logOut = new List<string> { "idle" };

            // The ok flags feed the status message; the inspected and executed flags record which
            // branches actually started, so the message can tell "not run" apart from "ran and
            // failed".
            bool okInspect = false;
            bool okExecute = false;
            bool inspected = false;
            bool executed = false;

            // Timing covers folder resolution and both branches, and the elapsed milliseconds are
            // shown in the component message.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                string folder = null;
                // The folder is resolved only when a branch will use it, because
                // ResolveWorkingFolder creates directories and rewrites readme files. An idle
                // solve therefore touches no files.
                if (inspect || execute)
                    folder = ResolveWorkingFolder(inputPath, startFreshSession);

                // Inspect runs before execute, so when both inputs are true in one solve the
                // snapshot and summary describe the canvas as it was before the command batch was
                // applied.
                if (inspect)
                {
                    inspected = true;
                    RunInspect(folder, ref summaryOut, issuesOut, selectedOut, ref snapshotPathOut, ref okInspect);
                }

                if (execute)
                {
                    executed = true;
                    // The "idle" placeholder is removed so the log holds only the entries
                    // RunExecute adds: one per command, or a single warning line on an early exit.
                    logOut.Clear();
                    RunExecute(folder, recompute, ref resultOut, ref commandOut, logOut, ref okExecute);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions escaping the sub-routines reach here, for example a failure
                // creating the session folder. The outputs of each requested branch are replaced
                // with error text, and a branch that was not requested keeps its idle values.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                if (inspect) { summaryOut = $"ERR: {ex.Message}"; issuesOut = new List<string> { ex.ToString() }; selectedOut = new List<string> { "error" }; snapshotPathOut = "error"; }
                if (execute) { resultOut = $"ERR: {ex.Message}"; logOut = new List<string> { $"ERR: {ex.Message}" }; }
            }

            sw.Stop();

            DA.SetData("summary", summaryOut);
            DA.SetDataList("issues", issuesOut);
            DA.SetDataList("selected", selectedOut);
            DA.SetData("snapshot_path", snapshotPathOut);
            DA.SetData("result", resultOut);
            DA.SetData("command", commandOut);
            DA.SetDataList("log", logOut);

            // The status message replaces the version tag after the first solve; see
            // BuildStatusMessage for the four cases.
            Message = BuildStatusMessage(inspected, executed, okInspect, okExecute, sw.ElapsedMilliseconds);
        }
        // ── Inspect sub-routine ────────────────────────────────────────────────────
        private void RunInspect(
            string folder,
            ref string summaryOut,
            List<string> issuesOut,
            List<string> selectedOut,
            ref string snapshotPathOut,
            ref bool okInspect)
        {
            // GhCapture supplies the whole snapshot. A null snapshot, or one without a summary, is
            // reported as "no active document" rather than as an error, and okInspect still comes
            // out true in that case.
            GhSnapshot snapshot = GhCapture.GetSnapshot();

            summaryOut = snapshot?.Summary == null ? "No active Grasshopper document." : FormatSummary(snapshot.Summary);

            // Issues are formatted as "[Level] NickName: Message", for example "[Warning] Slider:
            // value clamped". An empty or missing list gives one explanatory line, so the output
            // is never empty.
            issuesOut.Clear();
            if (snapshot?.Issues == null || snapshot.Issues.Count == 0)
                issuesOut.Add("No warnings or errors.");
            else
                foreach (var i in snapshot.Issues)
                    issuesOut.Add($"[{i.Level}] {i.ComponentNickName}: {i.Message}");

            // Selected objects are listed in the order the snapshot provides, one line each, built
            // by FormatComponentInfo.
            selectedOut.Clear();
            if (snapshot?.SelectedComponents == null || snapshot.SelectedComponents.Count == 0)
                selectedOut.Add("Nothing selected.");
            else
                foreach (var c in snapshot.SelectedComponents)
                    selectedOut.Add(FormatComponentInfo(c));

            // This text stays when the snapshot is null, so the output shows that no file was
            // produced; it does not start with "ERR:", so it does not fail okInspect.
            snapshotPathOut = "snapshot not written";
            if (snapshot != null)
            {
                try
                {
                    string path = Path.Combine(folder, "gh_snapshot.json");
                    // AllObjects is set to null so that, with NullValueHandling.Ignore below, it
                    // is left out of gh_snapshot.json. This changes the snapshot instance itself;
                    // get_canvas_map writes its object list separately to gh_objects.json.
                    snapshot.AllObjects = null;
                    // DefaultValueHandling.Ignore also drops zeros, false flags and other default
                    // values, so a reader of gh_snapshot.json should treat a missing numeric field
                    // as 0 and a missing flag as false.
                    var settings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    };

                    // The file is overwritten on every inspect, so a Timer-driven inspect keeps it
                    // current. A write failure is caught below and reported as a warning instead
                    // of stopping the solve.
                    File.WriteAllText(path, JsonConvert.SerializeObject(snapshot, settings), Encoding.UTF8);
                    snapshotPathOut = path;
                }
                catch (Exception ex)
                {
                    snapshotPathOut = $"ERR: {ex.Message}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Snapshot write failed: " + ex.Message);
                }
            }

            // Success is judged from the text outputs: a summary or snapshot path that starts with
            // "ERR:" marks the inspect as failed for the status message.
            okInspect = !summaryOut.StartsWith("ERR:") && !snapshotPathOut.StartsWith("ERR:");
        }

        // ── Execute sub-routine ────────────────────────────────────────────────────
        private void RunExecute(
            string folder,
            bool recompute,
            ref string resultOut,
            ref string commandOut,
            List<string> logOut,
            ref bool okExecute)
        {
            // All three files live in the same session folder. gh_command.executed.json holds the
            // previously consumed command file and is replaced on every successful archive.
            string cmdPath = Path.Combine(folder, "gh_command.json");
            string resultPath = Path.Combine(folder, "gh_result.json");
            string archPath = Path.Combine(folder, "gh_command.executed.json");

            // Each early exit goes through Warn, so the result output, the log and a runtime
            // warning carry the same message and okExecute stays false. No gh_result.json is
            // written on these paths.
            if (!File.Exists(cmdPath))
            {
                Warn(ref resultOut, ref commandOut, logOut,
                    $"gh_command.json not found in '{folder}'.");
                return;
            }

            string json;
            // commandOut is set before parsing, so a file with invalid JSON still shows its raw
            // text in the command output next to the parse error.
            try { json = File.ReadAllText(cmdPath, Encoding.UTF8); commandOut = json; }
            catch (Exception ex) { Warn(ref resultOut, ref commandOut, logOut, $"Failed to read command file: {ex.Message}"); return; }

            ExecutionEnvelope env;
            // ParseEnvelope accepts an envelope object with Commands, a bare array or a single
            // command object. Any of these gives a list, possibly empty.
            try { env = ParseEnvelope(JToken.Parse(json)); }
            catch (Exception ex) { Warn(ref resultOut, ref commandOut, logOut, $"Invalid command JSON: {ex.Message}"); return; }

            if (env.Commands.Count == 0)
            {
                Warn(ref resultOut, ref commandOut, logOut, "No commands found.");
                return;
            }

            // The document that owns this component is preferred; the active canvas document is
            // used only when the component is not attached to a document.
            GH_Document doc = OnPingDocument();
            if (doc == null) doc = Grasshopper.Instances.ActiveCanvas?.Document;
            if (doc == null)
            {
                Warn(ref resultOut, ref commandOut, logOut, "No active Grasshopper document.");
                return;
            }

            // A fresh context is built per batch, so RecentCount in create_group only sees objects
            // created by earlier commands in this same file, and GraphChanged reflects only this
            // batch.
            var ctx = new ExecutionContext(doc, folder);
            var results = new List<LocalCommandResult>(env.Commands.Count);
            bool allOk = true;

            // Commands run in file order, and a failed command does not stop the batch. Later
            // commands still run, so one that depends on an earlier failed step, such as a
            // connect_wire after a failed add, fails on its own.
            for (int i = 0; i < env.Commands.Count; i++)
            {
                var cmd = env.Commands[i];
                var result = ExecuteOne(ctx, cmd);
                results.Add(result);

                // Log lines look like "[2/5] ✗ connect_wire: message". The kind shown is the raw
                // CommandType or Action as written in the file, not the normalised name used for
                // routing.
                string tag = result.Success ? "✓" : "✗";
                string kind = !string.IsNullOrWhiteSpace(cmd.CommandType) ? cmd.CommandType : cmd.Action ?? "?";
                logOut.Add($"[{i + 1}/{env.Commands.Count}] {tag} {kind}: {result.Message}");

                // Failures are also raised as component warnings, one per failed command, so they
                // show on the canvas without reading the log.
                if (!result.Success)
                {
                    allOk = false;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Message);
                }
            }

            // ExecutedAt is taken in UTC; the counts and summary are derived from the same results
            // list that is written out in full.
            var batch = new LocalBatchResult
            {
                BatchId = env.BatchId,
                ExecutedAt = DateTime.UtcNow,
                AllSucceeded = allOk,
                SuccessCount = results.Count(x => x.Success),
                FailCount = results.Count(x => !x.Success),
                Summary = BuildBatchSummary(results),
                Results = results
            };

            try
            {
                // The folder is created again in case it was removed during the batch, so
                // gh_result.json can still be written. A failure here is only a warning and does
                // not change okExecute.
                Directory.CreateDirectory(folder);
                File.WriteAllText(resultPath, JsonConvert.SerializeObject(batch, Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not write gh_result.json: " + ex.Message); }

            // Archive the consumed command so the user can review it
            try { if (File.Exists(archPath)) File.Delete(archPath); File.Move(cmdPath, archPath); }
            catch { /* leave file in place if archive fails */ }

            // resultOut carries a ✓ or ✗ prefix plus the batch summary, for example "✗ Executed 3
            // command(s): 2 succeeded, 1 failed."
            resultOut = allOk ? "✓ " + batch.Summary : "✗ " + batch.Summary;
            okExecute = allOk;

            // The re-solve is scheduled only when something changed, so a batch of failed
            // commands, or read-only commands such as get_canvas_map, does not trigger a
            // recompute.
            if (recompute && ctx.GraphChanged)
                ExpireDocumentSoon(ctx.Doc);
        }

        // ── Command router ─────────────────────────────────────────────────────────
        private LocalCommandResult ExecuteOne(ExecutionContext ctx, LocalCommand cmd)
        {
            // A null entry cannot carry an id, so its result uses the literal "null" as CommandId.
            if (cmd == null) return LocalCommandResult.Fail("null", "Null command.");

            // CommandType wins over Action. Normalisation lets "AddPanel", "add-panel" and "Add
            // Panel" all reach the "add_panel" case: the first is mapped by NormalizeCommandKind,
            // the other two already become add_panel by case folding and separator replacement.
            string kind = NormalizeCommandKind(cmd.CommandType ?? cmd.Action);
            if (string.IsNullOrWhiteSpace(kind))
                return LocalCommandResult.Fail(cmd.CommandId, "Command has no type.");

            // Every handler catches its own exceptions and returns a failed result, so ExecuteOne
            // never throws for a bad command and the batch loop keeps going.
            switch (kind)
            {
                case "add_panel": return ExecuteAddPanel(ctx, cmd, relative: false);
                case "add_panel_relative": return ExecuteAddPanel(ctx, cmd, relative: true);
                case "add_number_slider": return ExecuteAddNumberSlider(ctx, cmd, relative: false);
                case "add_number_slider_relative": return ExecuteAddNumberSlider(ctx, cmd, relative: true);
                case "create_group": return ExecuteCreateGroup(ctx, cmd);
                case "delete_object": return ExecuteDeleteObject(ctx, cmd);
                case "move_object": return ExecuteMoveObject(ctx, cmd, relative: false);
                case "move_object_relative": return ExecuteMoveObject(ctx, cmd, relative: true);
                case "set_panel_text": return ExecuteSetPanelText(ctx, cmd);
                case "set_slider_range": return ExecuteSetSliderRange(ctx, cmd);
                case "set_slider_decimals": return ExecuteSetSliderDecimals(ctx, cmd);
                case "connect_wire": return ExecuteConnectWire(ctx, cmd);
                case "disconnect_wire": return ExecuteDisconnectWire(ctx, cmd);
                case "set_selected_sliders_values": return ExecuteSetSelectedSlidersValues(ctx, cmd);
                case "set_selected_sliders_names": return ExecuteSetSelectedSlidersNames(ctx, cmd);
                // Both spellings route to one handler; NormalizeCommandKind already folds the
                // compact forms of these names into set_selected_objects_names.
                case "set_selected_objects_names":
                case "set_selected_components_names": return ExecuteSetSelectedObjectsNames(ctx, cmd);
                case "set_slider_value_by_name": return ExecuteSetSliderValueByName(ctx, cmd);
                case "set_slider_value_by_query": return ExecuteSetSliderValueByQuery(ctx, cmd);
                case "ensure_sliders_with_values": return ExecuteEnsureSlidersWithValues(ctx, cmd);
                case "insert_file": return ExecuteInsertFile(ctx, cmd);
                case "new_document": return ExecuteNewDocument(ctx, cmd);
                case "save_document": return ExecuteSaveDocument(ctx, cmd);
                case "get_canvas_map": return ExecuteGetCanvasMap(ctx, cmd);

                // Legacy value mutators
                case "setgenevalues":
                case "setslidervalue":
                    return ExecuteViaLegacyMutator(cmd);

                // The message quotes the type as written in the file, so a typo is visible in the
                // log exactly as the sender wrote it.
                default:
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"Unknown CommandType: '{cmd.CommandType ?? cmd.Action}'. " +
                        "See component description for supported types.");
            }
        }

        // ── Individual command handlers ────────────────────────────────────────────

        private LocalCommandResult ExecuteAddPanel(ExecutionContext ctx, LocalCommand cmd, bool relative)
        {
            try
            {
                // The relative form places the panel 160 units to the right of the anchor's top
                // edge unless DX, DY or Side say otherwise. The absolute form uses X and Y, which
                // default to 1000 and 300.
                PointF pivot = relative
                    ? ResolveRelativePivot(ctx.Doc, cmd, defaultDx: 160f, defaultDy: 0f)
                    : ResolveAbsolutePivot(cmd);

                var panel = new GH_Panel();
                // Attributes do not exist until CreateAttributes is called, and setting Pivot
                // before that would fail on a null Attributes object.
                panel.CreateAttributes();
                panel.Attributes.Pivot = pivot;

                if (!string.IsNullOrWhiteSpace(cmd.NickName)) panel.NickName = cmd.NickName;
                if (!string.IsNullOrWhiteSpace(cmd.Name)) panel.Name = cmd.Name;

                // Text always replaces the panel content; a missing Text gives an empty panel
                // rather than keeping the panel's default text.
                panel.UserText = cmd.Text ?? string.Empty;
                // The object is added without an immediate update; recomputation happens later
                // through the scheduled solve in RunExecute when recompute is on.
                ctx.Doc.AddObject(panel, false, int.MaxValue);
                // Registering records the panel for a later create_group with RecentCount and sets
                // GraphChanged, which enables the re-solve.
                ctx.RegisterCreated(panel);

                return LocalCommandResult.SuccessResult(
                    cmd.CommandId,
                    $"Added Panel '{panel.NickName}' [{panel.InstanceGuid}] at ({pivot.X:F0}, {pivot.Y:F0}).",
                    panel.InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"add_panel failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteAddNumberSlider(ExecutionContext ctx, LocalCommand cmd, bool relative)
        {
            try
            {
                PointF pivot = relative
                    ? ResolveRelativePivot(ctx.Doc, cmd, defaultDx: 160f, defaultDy: 0f)
                    : ResolveAbsolutePivot(cmd);

                var slider = new GH_NumberSlider();
                slider.CreateAttributes();
                slider.Attributes.Pivot = pivot;

                if (!string.IsNullOrWhiteSpace(cmd.NickName)) slider.NickName = cmd.NickName;
                if (!string.IsNullOrWhiteSpace(cmd.Name)) slider.Name = cmd.Name;

                // Missing or unparsable Min, Max and Value fall back to 0, 1 and 0.5.
                // NormalizeRange then swaps a reversed range and clamps the value, so Min 10, Max
                // 2, Value 15 yields a 2 to 10 slider set to 10.
                decimal min = ToDecimal(cmd.Min, 0m);
                decimal max = ToDecimal(cmd.Max, 1m);
                decimal val = ToDecimal(cmd.Value, 0.5m);
                NormalizeRange(ref min, ref max, ref val);

                // Minimum and maximum are set before the value, so the value is checked against
                // the new range rather than the slider's default one.
                slider.Slider.Minimum = min;
                slider.Slider.Maximum = max;
                slider.SetSliderValue(val);

                // Apply decimals if requested
                if (cmd.Decimals.HasValue)
                    ApplyDecimalsToSlider(slider, cmd.Decimals.Value);

                ctx.Doc.AddObject(slider, false, int.MaxValue);
                ctx.RegisterCreated(slider);

                // The decimals note is only added to the message when Decimals was given, for
                // example ", 3 dp".
                string decText = cmd.Decimals.HasValue ? $", {cmd.Decimals.Value} dp" : "";

                // The new slider's InstanceGuid is returned as CreatedId, which
                // CreateFallbackSlider reads back to find the slider it just created.
                return LocalCommandResult.SuccessResult(
                    cmd.CommandId,
                    $"Added Slider '{slider.NickName}' [{slider.InstanceGuid}] at ({pivot.X:F0}, {pivot.Y:F0}) " +
                    $"[{(double)min}–{(double)max}]{decText}.",
                    slider.InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"add_number_slider failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteCreateGroup(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Member ids come from explicit ids, recently created objects and the selection,
                // with every id checked against the document. An empty result fails before any
                // group is created.
                var members = ResolveGroupMemberIds(ctx, cmd);
                if (members.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId, "create_group found no valid members.");

                var group = new GH_Group();

                // GroupName sets both NickName and Name; without it the group keeps its default
                // names.
                if (!string.IsNullOrWhiteSpace(cmd.GroupName))
                {
                    group.NickName = cmd.GroupName;
                    group.Name = cmd.GroupName;
                }

                // A colour string that ColorTranslator.FromHtml cannot parse falls back to the
                // same opaque yellow that is used when no colour is given, so a bad colour never
                // fails the command.
                if (!string.IsNullOrWhiteSpace(cmd.GroupColor))
                {
                    try { group.Colour = ColorTranslator.FromHtml(cmd.GroupColor); }
                    catch { group.Colour = Color.FromArgb(255, 245, 219, 92); }
                }
                else
                {
                    group.Colour = Color.FromArgb(255, 245, 219, 92);
                }

                // The group is added to the document before members are attached; members are
                // referenced by InstanceGuid, not moved or copied.
                ctx.Doc.AddObject(group, false, int.MaxValue);

                foreach (var id in members.Distinct())
                    group.AddObject(id);

                // Expiring the layout makes the group recompute its outline around the newly added
                // members.
                if (group.Attributes != null) group.Attributes.ExpireLayout();

                // The group is registered after its members, so it also counts toward a later
                // RecentCount in the same batch.
                ctx.RegisterCreated(group);

                return LocalCommandResult.SuccessResult(
                    cmd.CommandId,
                    $"Created group '{group.NickName}' [{group.InstanceGuid}] with {members.Distinct().Count()} object(s).",
                    group.InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"create_group failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteDeleteObject(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Resolution falls back to a substring search, so a loosely matching name deletes
                // the first object in document order whose nickname, name or type name contains
                // it.
                IGH_DocumentObject obj = ResolveAnyObject(ctx.Doc, cmd);
                if (obj == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"delete_object: object not found " +
                        $"(id='{cmd.TargetId}' nick='{cmd.TargetNickName}' name='{cmd.TargetName}').");

                // The description is captured before removal so the success message can still name
                // the object.
                string desc = $"'{obj.NickName}' [{obj.InstanceGuid}]";
                // Removal is done without an immediate update; the graph change is recorded so
                // RunExecute can schedule the re-solve.
                ctx.Doc.RemoveObject(obj, false);
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(cmd.CommandId, $"Deleted {desc}.");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"delete_object failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteMoveObject(ExecutionContext ctx, LocalCommand cmd, bool relative)
        {
            try
            {
                IGH_DocumentObject obj = ResolveAnyObject(ctx.Doc, cmd);
                if (obj == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"move_object: object not found " +
                        $"(id='{cmd.TargetId}' nick='{cmd.TargetNickName}').");

                // Objects without attributes get them created so that Pivot can be assigned below.
                if (obj.Attributes == null) obj.CreateAttributes();

                // In the relative form the anchor comes from the Anchor fields, not the target
                // fields, so TargetNickName picks what moves and AnchorComponent picks what it is
                // placed next to.
                PointF newPivot = relative
                    ? ResolveRelativePivot(ctx.Doc, cmd, defaultDx: 160f, defaultDy: 0f)
                    : ResolveAbsolutePivot(cmd);

                obj.Attributes.Pivot = newPivot;
                // Expiring the layout recomputes the object's bounds at the new pivot, so later
                // relative placements in the same batch measure from the moved position.
                obj.Attributes.ExpireLayout();
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(
                    cmd.CommandId,
                    $"Moved '{obj.NickName}' [{obj.InstanceGuid}] to ({newPivot.X:F0}, {newPivot.Y:F0}).");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"move_object failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetPanelText(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                IGH_DocumentObject obj = ResolveAnyObject(ctx.Doc, cmd);
                if (obj == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"set_panel_text: panel not found (nick='{cmd.TargetNickName}').");

                // The pattern match both checks the type and binds the panel; other object types
                // fail with their runtime type name in the message.
                if (!(obj is GH_Panel panel))
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"set_panel_text: '{obj.NickName}' is not a GH_Panel (it is {obj.GetType().Name}).");

                // The old text is kept only for the message, truncated to 40 characters by
                // Truncate.
                string old = panel.UserText;
                panel.UserText = cmd.Text ?? string.Empty;
                // ExpireSolution(false) marks the panel and its downstream objects as expired
                // without starting a solve right away; the batch-level re-solve picks them up.
                panel.ExpireSolution(false);
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Updated Panel '{panel.NickName}' text (was: \"{Truncate(old, 40)}\").");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_panel_text failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetSliderRange(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Several sliders can match one name, and every one of them gets the new range.
                var sliders = FindSlidersByTarget(ctx.Doc, cmd);
                if (sliders.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"set_slider_range: no slider found (nick='{cmd.TargetNickName}').");

                // Presence is tested separately from parsing, so a command with only Max leaves
                // each slider's current minimum untouched while the new maximum is still applied.
                decimal newMin = ToDecimal(cmd.Min, decimal.MinValue);
                decimal newMax = ToDecimal(cmd.Max, decimal.MaxValue);
                bool hasMin = cmd.Min != null && cmd.Min.Type != JTokenType.Null;
                bool hasMax = cmd.Max != null && cmd.Max.Type != JTokenType.Null;

                if (!hasMin && !hasMax)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        "set_slider_range: provide at least Min or Max.");

                int updated = 0;
                foreach (var slider in sliders)
                {
                    if (hasMin) slider.Slider.Minimum = newMin;
                    if (hasMax) slider.Slider.Maximum = newMax;

                    // The current value is pulled into the new range. A slider at 15 given Max 10
                    // ends at 10; a slider at 3 given Min 5 ends at 5.
                    decimal cur = slider.CurrentValue;
                    decimal lo = slider.Slider.Minimum;
                    decimal hi = slider.Slider.Maximum;
                    if (cur < lo) slider.SetSliderValue(lo);
                    if (cur > hi) slider.SetSliderValue(hi);

                    slider.ExpireSolution(false);
                    updated++;
                    ctx.MarkChanged();
                }

                // A bound that was not supplied shows as "?", for example "[?–20]" when only Max
                // was given.
                string rangeText = $"[{(hasMin ? newMin.ToString() : "?")}–{(hasMax ? newMax.ToString() : "?")}]";
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Updated range to {rangeText} on {updated} slider(s).");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_slider_range failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetSliderDecimals(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Decimals is checked first, so a command without it fails before any slider
                // lookup.
                if (!cmd.Decimals.HasValue)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        "set_slider_decimals: Decimals field is required.");

                var sliders = FindSlidersByTarget(ctx.Doc, cmd);
                if (sliders.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"set_slider_decimals: no slider found (nick='{cmd.TargetNickName}').");

                int updated = 0;
                foreach (var slider in sliders)
                {
                    // Each matching slider is switched to float mode and given the clamped number
                    // of decimal places; see ApplyDecimalsToSlider.
                    ApplyDecimalsToSlider(slider, cmd.Decimals.Value);
                    slider.ExpireSolution(false);
                    updated++;
                    ctx.MarkChanged();
                }

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Set {cmd.Decimals.Value} decimal place(s) on {updated} slider(s).");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_slider_decimals failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteConnectWire(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // The source is looked up by SourceId, then SourceNickName, with SourceComponent
                // tried both as an exact name and as a substring query.
                IGH_DocumentObject source = ResolveObject(ctx.Doc,
                    cmd.SourceId, cmd.SourceNickName, cmd.SourceComponent, cmd.SourceComponent);
                if (source == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"connect_wire: source not found ('{cmd.SourceComponent ?? cmd.SourceNickName}').");

                IGH_DocumentObject target = ResolveObject(ctx.Doc,
                    cmd.TargetId, cmd.TargetNickName, cmd.TargetName, cmd.TargetComponent);
                if (target == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"connect_wire: target not found ('{cmd.TargetComponent ?? cmd.TargetNickName}').");

                // Without SourceParam the first output of a component is used. If the resolved
                // object is itself a parameter, such as a slider, that object is the source
                // regardless of the name given.
                IGH_Param sourceParam = FindParam(source, cmd.SourceParam, isInput: false);
                if (sourceParam == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"connect_wire: no output param found on '{source.NickName}'" +
                        $"{(string.IsNullOrWhiteSpace(cmd.SourceParam) ? " (first output)" : " named '" + cmd.SourceParam + "'")}.");

                // Without TargetParam the first input is used, so connecting into a component with
                // several inputs usually needs TargetParam.
                IGH_Param targetParam = FindParam(target, cmd.TargetParam, isInput: true);
                if (targetParam == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"connect_wire: no input param found on '{target.NickName}'" +
                        $"{(string.IsNullOrWhiteSpace(cmd.TargetParam) ? " (first input)" : " named '" + cmd.TargetParam + "'")}.");

                // AddSource adds a wire and keeps any wires already entering the target input.
                targetParam.AddSource(sourceParam);
                targetParam.ExpireSolution(false);
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Connected '{source.NickName}'.{sourceParam.NickName} → '{target.NickName}'.{targetParam.NickName}.");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"connect_wire failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteDisconnectWire(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                IGH_DocumentObject target = ResolveObject(ctx.Doc,
                    cmd.TargetId, cmd.TargetNickName, cmd.TargetName, cmd.TargetComponent);
                if (target == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"disconnect_wire: target not found ('{cmd.TargetComponent ?? cmd.TargetNickName}').");

                IGH_Param targetParam = FindParam(target, cmd.TargetParam, isInput: true);
                if (targetParam == null)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"disconnect_wire: no input param found on '{target.NickName}'.");

                int removed = 0;
                // With any source field given, only the wire from that source parameter is
                // removed; otherwise every incoming wire on the target input is cleared.
                if (!string.IsNullOrWhiteSpace(cmd.SourceComponent) ||
                    !string.IsNullOrWhiteSpace(cmd.SourceNickName) ||
                    !string.IsNullOrWhiteSpace(cmd.SourceId))
                {
                    IGH_DocumentObject source = ResolveObject(ctx.Doc,
                        cmd.SourceId, cmd.SourceNickName, cmd.SourceComponent, cmd.SourceComponent);
                    // A source that cannot be resolved is not an error here: the command still
                    // succeeds and reports 0 removed sources.
                    if (source != null)
                    {
                        IGH_Param sourceParam = FindParam(source, cmd.SourceParam, isInput: false);
                        if (sourceParam != null)
                        {
                            targetParam.RemoveSource(sourceParam);
                            removed = 1;
                        }
                    }
                }
                else
                {
                    // The count is read before RemoveAllSources, because afterwards the Sources
                    // list is empty.
                    removed = targetParam.Sources.Count;
                    targetParam.RemoveAllSources();
                }

                targetParam.ExpireSolution(false);
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Removed {removed} source(s) from '{target.NickName}'.{targetParam.NickName}.");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"disconnect_wire failed: {ex.Message}"); }
        }

        // ── Selected slider bulk operations ────────────────────────────────────────

        private LocalCommandResult ExecuteSetSelectedSlidersValues(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Selected sliders come sorted top to bottom, then left to right, so value
                // positions map onto that visual order.
                var sliders = GetSelectedSliders(ctx.Doc);
                // ValuesToken is preferred over Values; a non-array token or non-numeric items
                // yield fewer values than written.
                var values = ReadNumericList(cmd.ValuesToken ?? cmd.Values);

                if (values.Count == 0) return LocalCommandResult.Fail(cmd.CommandId, "No values provided.");
                if (sliders.Count == 0) return LocalCommandResult.Fail(cmd.CommandId, "No selected sliders found.");

                int updated = 0, created = 0;
                // ExpandRange defaults to true, while CreateMissing and CreateIfOutOfRange default
                // to false, so by default only existing selected sliders are changed.
                bool expandRange = cmd.ExpandRange ?? true;
                bool createMissing = cmd.CreateMissing ?? false;
                bool createIfOutOfRange = cmd.CreateIfOutOfRange ?? false;

                var affected = new List<GH_NumberSlider>();
                // Values pair with sliders by position. With 3 selected sliders and 5 values, the
                // first 3 values set the sliders and values 4 and 5 are used only when
                // CreateMissing is true.
                int pairCount = Math.Min(sliders.Count, values.Count);

                for (int i = 0; i < pairCount; i++)
                {
                    var slider = sliders[i];
                    // With ExpandRange on, an out-of-range value widens the slider instead of
                    // failing, so the fallback branch below is reached only when ExpandRange is
                    // false.
                    if (TrySetSliderValue(slider, values[i], expandRange, out bool outOfRange, out string v_err))
                    {
                        updated++;
                        affected.Add(slider);
                        ctx.MarkChanged();
                    }
                    else if (outOfRange && createIfOutOfRange)
                    {
                        // The fallback receives the value's index, so its auto-name and its
                        // vertical offset follow the value's position in the list.
                        var fb = CreateFallbackSlider(ctx, cmd, i, values[i]);
                        if (fb != null) { created++; affected.Add(fb); }
                    }
                }

                // Extra values beyond the selection each become a new slider, stacked by StepY (90
                // units by default) from the base position.
                if (createMissing && values.Count > sliders.Count)
                {
                    for (int j = sliders.Count; j < values.Count; j++)
                    {
                        var fb = CreateFallbackSlider(ctx, cmd, j, values[j]);
                        if (fb != null) { created++; affected.Add(fb); }
                    }
                }

                // Names are matched to the affected list by position, so they follow the order in
                // which sliders were updated or created, not the original value indices.
                if (cmd.Names != null && cmd.Names.Count > 0)
                    ApplyNamesToSliders(affected, cmd.Names, cmd.NamePrefix);

                if (cmd.Decimals.HasValue)
                    foreach (var s in affected)
                        ApplyDecimalsToSlider(s, cmd.Decimals.Value);

                // CreatedId carries the first affected slider's id, or null when nothing was
                // changed or created; the command still reports success in that case.
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Updated {updated} selected slider(s); created {created} fallback(s).",
                    affected.Count > 0 ? affected[0].InstanceGuid.ToString() : null);
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_selected_sliders_values failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetSelectedSlidersNames(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Sliders are sorted top to bottom, then left to right, so Names[0] goes to the
                // topmost slider.
                var sliders = GetSelectedSliders(ctx.Doc);
                if (sliders.Count == 0) return LocalCommandResult.Fail(cmd.CommandId, "No selected sliders found.");

                var names = cmd.Names != null ? new List<string>(cmd.Names) : new List<string>();
                int applied = ApplyNamesToSliders(sliders, names, cmd.NamePrefix);
                // Zero renames, which happens when Names is empty and no NamePrefix is given, is
                // reported as a failure rather than a silent success.
                if (applied == 0) return LocalCommandResult.Fail(cmd.CommandId, "No slider names were applied.");

                ctx.MarkChanged();
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Renamed {applied} selected slider(s).",
                    sliders[0].InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_selected_sliders_names failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetSelectedObjectsNames(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Any selected document object is included, in the same top-to-bottom,
                // left-to-right order used for sliders.
                var objs = GetSelectedObjects(ctx.Doc);
                if (objs.Count == 0) return LocalCommandResult.Fail(cmd.CommandId, "No selected objects found.");

                var names = cmd.Names != null ? new List<string>(cmd.Names) : new List<string>();
                int applied = ApplyNamesToObjects(objs, names, cmd.NamePrefix);
                if (applied == 0) return LocalCommandResult.Fail(cmd.CommandId, "No object names were applied.");

                ctx.MarkChanged();
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Renamed {applied} selected object(s).",
                    objs[0].InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_selected_objects_names failed: {ex.Message}"); }
        }

        // ── Slider lookup operations ───────────────────────────────────────────────

        private LocalCommandResult ExecuteSetSliderValueByName(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // The first non-blank of TargetNickName, TargetName, TargetComponent and Query is
                // used as the name.
                string targetName = FirstNonEmpty(cmd.TargetNickName, cmd.TargetName, cmd.TargetComponent, cmd.Query);
                if (string.IsNullOrWhiteSpace(targetName))
                    return LocalCommandResult.Fail(cmd.CommandId, "No target slider name provided.");

                // Matching is exact but case-insensitive against either NickName or Name; matches
                // are sorted by position so matches[0] is the topmost one.
                var matches = ctx.Doc.Objects
                    .OfType<GH_NumberSlider>()
                    .Where(s => string.Equals(s.NickName, targetName, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(s.Name, targetName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(GetObjectY)
                    .ThenBy(GetObjectX)
                    .ToList();

                if (matches.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"No slider found with name '{targetName}'.");
                // Several matches fail unless AllowMany is true, which guards against changing
                // more sliders than intended with a shared name.
                if (matches.Count > 1 && !(cmd.AllowMany ?? false))
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"{matches.Count} sliders match '{targetName}'. Use AllowMany=true or a more specific name.");

                // A missing or unparsable Value becomes 0, which is then written to the slider.
                double value = ToDouble(cmd.Value, 0d);
                bool expand = cmd.ExpandRange ?? true;
                int count = 0;

                foreach (var s in matches)
                {
                    // When ExpandRange is false and the value is outside a slider's range, that
                    // slider is skipped and not counted.
                    if (TrySetSliderValue(s, value, expand, out bool _, out string _)) count++;
                }

                // Decimals are applied to every match, including sliders whose value was not set.
                if (cmd.Decimals.HasValue)
                    foreach (var s in matches) ApplyDecimalsToSlider(s, cmd.Decimals.Value);

                // Matching sliders with no value change is a failure, so the caller can tell "not
                // found" apart from "found but rejected".
                if (count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId, "Slider(s) matched but no values changed.");

                ctx.MarkChanged();
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Set '{targetName}' = {value} on {count} slider(s).",
                    matches[0].InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_slider_value_by_name failed: {ex.Message}"); }
        }

        private LocalCommandResult ExecuteSetSliderValueByQuery(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Query is checked first here, the reverse of set_slider_value_by_name, so the
                // same fields can select different sliders in the two commands.
                string query = FirstNonEmpty(cmd.Query, cmd.TargetComponent, cmd.TargetNickName, cmd.TargetName);
                if (string.IsNullOrWhiteSpace(query))
                    return LocalCommandResult.Fail(cmd.CommandId, "No query provided.");

                List<GH_NumberSlider> matches;
                // The literal "selected", in any case, targets the current selection instead of
                // searching names.
                if (string.Equals(query, "selected", StringComparison.OrdinalIgnoreCase))
                {
                    matches = GetSelectedSliders(ctx.Doc);
                }
                else
                {
                    // Unlike the by-name command, this is a substring match, and every match is
                    // changed; there is no AllowMany guard.
                    string lq = query.ToLowerInvariant();
                    matches = ctx.Doc.Objects.OfType<GH_NumberSlider>()
                        .Where(s => (s.NickName ?? "").ToLowerInvariant().Contains(lq) ||
                                    (s.Name ?? "").ToLowerInvariant().Contains(lq))
                        .OrderBy(GetObjectY).ThenBy(GetObjectX)
                        .ToList();
                }

                if (matches.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId, $"No sliders matched query '{query}'.");

                double value = ToDouble(cmd.Value, 0d);
                bool expand = cmd.ExpandRange ?? true;
                int count = 0;
                foreach (var s in matches)
                    if (TrySetSliderValue(s, value, expand, out bool _, out string _)) count++;

                if (cmd.Decimals.HasValue)
                    foreach (var s in matches) ApplyDecimalsToSlider(s, cmd.Decimals.Value);

                if (count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId, "Matched slider(s) but no values changed.");

                ctx.MarkChanged();
                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Set {count} slider(s) matching '{query}' to {value}.",
                    matches[0].InstanceGuid.ToString());
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"set_slider_value_by_query failed: {ex.Message}"); }
        }

        // ── Ensure operations ──────────────────────────────────────────────────────

        private LocalCommandResult ExecuteEnsureSlidersWithValues(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // Values are required; their positions decide which selected slider each value
                // reaches and where new sliders go.
                var values = ReadNumericList(cmd.ValuesToken ?? cmd.Values);
                if (values.Count == 0) return LocalCommandResult.Fail(cmd.CommandId, "No values provided.");

                // Existing selected sliders are reused by position, top to bottom; the loop is
                // driven by the values, so every value ends up in some slider.
                var existing = GetSelectedSliders(ctx.Doc);
                bool expandRange = cmd.ExpandRange ?? true;
                var affected = new List<GH_NumberSlider>();
                int updated = 0, created = 0;

                for (int i = 0; i < values.Count; i++)
                {
                    // Positions past the end of the selection have no slider and go straight to
                    // creation below.
                    var slider = i < existing.Count ? existing[i] : null;

                    if (slider != null)
                    {
                        if (TrySetSliderValue(slider, values[i], expandRange, out bool _, out string _))
                        {
                            updated++;
                            affected.Add(slider);
                            ctx.MarkChanged();
                        }
                        else
                        {
                            // A value that cannot be set, because it is outside the range with
                            // ExpandRange false, produces a new slider; the existing slider keeps
                            // its old value.
                            var fb = CreateFallbackSlider(ctx, cmd, i, values[i]);
                            if (fb != null) { created++; affected.Add(fb); }
                        }
                    }
                    else
                    {
                        var fb = CreateFallbackSlider(ctx, cmd, i, values[i]);
                        if (fb != null) { created++; affected.Add(fb); }
                    }
                }

                // Names, NamePrefix and Decimals apply to the affected sliders in the order they
                // were updated or created.
                if (cmd.Names != null && cmd.Names.Count > 0)
                    ApplyNamesToSliders(affected, cmd.Names, cmd.NamePrefix);

                if (cmd.Decimals.HasValue)
                    foreach (var s in affected) ApplyDecimalsToSlider(s, cmd.Decimals.Value);

                // The group is built through the create_group handler with explicit ids; its
                // outcome is not reflected in the message returned here.
                if (!string.IsNullOrWhiteSpace(cmd.GroupName) && affected.Count > 0)
                {
                    var groupCmd = new LocalCommand
                    {
                        CommandId = Guid.NewGuid().ToString(),
                        GroupName = cmd.GroupName,
                        ComponentIds = affected.Select(x => x.InstanceGuid.ToString()).ToList()
                    };
                    ExecuteCreateGroup(ctx, groupCmd);
                }

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Ensured {values.Count} slider(s): changed {updated}, created {created}.",
                    affected.Count > 0 ? affected[0].InstanceGuid.ToString() : null);
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"ensure_sliders_with_values failed: {ex.Message}"); }
        }


        // ── Document operations ─────────────────────────────────────────────────────

        /// <summary>Insert a .gh file into the active canvas.</summary>
        private LocalCommandResult ExecuteInsertFile(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // FilePath takes precedence over FileName. FileName is resolved only inside the
                // examples folder found by GetExamplesFolder.
                string resolvedPath = null;

                if (!string.IsNullOrWhiteSpace(cmd.FilePath))
                {
                    // Absolute path supplied directly
                    if (File.Exists(cmd.FilePath)) resolvedPath = cmd.FilePath;
                    else return LocalCommandResult.Fail(cmd.CommandId, $"insert_file: FilePath not found:\n{cmd.FilePath}");
                }
                else if (!string.IsNullOrWhiteSpace(cmd.FileName))
                {
                    // Relative filename — look in the examples folder next to the assembly
                    string examplesFolder = GetExamplesFolder();
                    // Path.Combine returns FileName unchanged if it is rooted, so an absolute
                    // FileName is also accepted here.
                    string candidate = Path.Combine(examplesFolder, cmd.FileName);
                    if (File.Exists(candidate)) resolvedPath = candidate;
                    else
                        return LocalCommandResult.Fail(cmd.CommandId,
                            $"insert_file: '{cmd.FileName}' not found in examples folder:\n{examplesFolder}\n\n" +
                            "Available: 3DPrinting_260311.gh, 3DPrinting_260311_S_infills.gh, Implicit_260311.gh");
                }
                else
                {
                    return LocalCommandResult.Fail(cmd.CommandId,
                        "insert_file: provide either FileName (example file) or FilePath (absolute path).");
                }

                // GH_DocumentIO loads the file into a separate document, which is then merged into
                // the canvas document.
                var ioDoc = new GH_DocumentIO();
                bool opened = ioDoc.Open(resolvedPath);
                if (!opened)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"insert_file: GH_DocumentIO failed to open '{Path.GetFileName(resolvedPath)}'.");

                var loaded = ioDoc.Document;
                if (loaded == null)
                    return LocalCommandResult.Fail(cmd.CommandId, "insert_file: document loaded as null.");

                // Count objects before merge
                int objCount = loaded.ObjectCount;

                // Apply optional pivot offset before merging
                if (cmd.OffsetX != 0 || cmd.OffsetY != 0)
                {
                    // Offsets are applied to the loaded objects before merging, so an object at
                    // (100, 200) with OffsetX 500 lands at (600, 200). Objects without attributes
                    // are left where they are.
                    foreach (var obj in loaded.Objects)
                        if (obj?.Attributes != null)
                            obj.Attributes.Pivot = new PointF(
                                obj.Attributes.Pivot.X + (float)cmd.OffsetX,
                                obj.Attributes.Pivot.Y + (float)cmd.OffsetY);
                }

                // Re-map GH_Group InstanceGuids that collide with the target document before merging.
                RemapConflictingGroupGuids(ctx.Doc, loaded);

                // Group ids are remapped just before this merge so that merged groups do not share
                // an InstanceGuid with existing objects.
                ctx.Doc.MergeDocument(loaded, true, true);

                // The merged document is re-solved even when the recompute input is false.
                // MarkChanged also lets RunExecute schedule its own solve when recompute is on.
                ExpireDocumentSoon(ctx.Doc);
                ctx.MarkChanged();

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Inserted '{Path.GetFileName(resolvedPath)}' — {objCount} object(s) added to canvas.");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"insert_file failed: {ex.Message}"); }
        }

        /// <summary>Re-maps GH_Group InstanceGuids in source that collide with the target document.</summary>
        private static void RemapConflictingGroupGuids(GH_Document targetDoc, GH_Document sourceDoc)
        {
            // Only GH_Group objects are remapped. Each new id is also added to the set, so two
            // remapped groups can never receive the same id.
            var existing = new HashSet<Guid>(targetDoc.Objects.Select(o => o.InstanceGuid));
            foreach (var obj in sourceDoc.Objects.OfType<GH_Group>())
            {
                if (!existing.Contains(obj.InstanceGuid)) continue;
                Guid newGuid;
                do { newGuid = Guid.NewGuid(); } while (existing.Contains(newGuid));
                // NewInstanceGuid gives the group the chosen id before the merge adds it to the
                // target document.
                obj.NewInstanceGuid(newGuid);
                existing.Add(newGuid);
            }
        }

        /// <summary>Create a brand new blank document and show it in the canvas.</summary>
        private LocalCommandResult ExecuteNewDocument(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // ScheduleSolution runs AFTER the current batch finishes,
                // so this command's own response gets written to disk first.
                ctx.Doc.ScheduleSolution(50, _ =>
                {
                    // This runs inside the scheduled callback, after the current batch completes,
                    // on the solution cycle of the old document.
                    var newDoc = new GH_Document();
                    // The new document is registered with the document server and shown on the
                    // canvas if one exists. The old document stays open, so this bridge component
                    // remains in it.
                    Grasshopper.Instances.DocumentServer.AddDocument(newDoc);
                    if (Grasshopper.Instances.ActiveCanvas != null)
                        Grasshopper.Instances.ActiveCanvas.Document = newDoc;
                });

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    "New blank document scheduled. ⚠ The AI Bridge will not be present in the new document — add it manually.");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"new_document failed: {ex.Message}"); }
        }

        /// <summary>
        /// Save the active document as a .gh file.
        /// Works for both new (unsaved) and existing documents.
        ///
        /// Save strategy:
        ///   - FilePath supplied → use it verbatim (must end in .gh, or we append it).
        ///   - FileName supplied → place it in the same folder as the active document.
        ///     If the document has never been saved, falls back to the user's Desktop.
        ///   - Neither supplied, but document has a known path → overwrite that file.
        ///   - Neither supplied and no known path → fail with a clear message.
        /// </summary>
        private LocalCommandResult ExecuteSaveDocument(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // The save target is always the document the batch runs against, not necessarily
                // the one shown on the canvas.
                var doc = ctx.Doc;

                // Resolve save path
                string savePath = null;

                // FilePath is used after trimming, with ".gh" appended when missing; its folder is
                // not created here.
                if (!string.IsNullOrWhiteSpace(cmd.FilePath))
                {
                    // Caller gave us a full path — trust it
                    savePath = cmd.FilePath.Trim();
                }
                else if (!string.IsNullOrWhiteSpace(cmd.FileName))
                {
                    // Caller gave us just a name → save next to the existing doc, or Desktop
                    string name = cmd.FileName.Trim();

                    // Ensure .gh extension
                    if (!name.EndsWith(".gh", StringComparison.OrdinalIgnoreCase))
                        name += ".gh";

                    string folder = null;

                    // FileName is placed beside the current file; a document that has never been
                    // saved has no folder, so it goes to the Desktop.
                    if (!string.IsNullOrEmpty(doc.FilePath))
                        folder = Path.GetDirectoryName(doc.FilePath);   // same folder as current doc

                    if (string.IsNullOrEmpty(folder))
                        folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    savePath = Path.Combine(folder, name);
                }
                else
                {
                    // No name or path → overwrite same file (doc must already have a path)
                    if (string.IsNullOrEmpty(doc.FilePath))
                        return LocalCommandResult.Fail(cmd.CommandId,
                            "save_document: no FileName or FilePath supplied and document has never been saved. " +
                            "Provide a FileName or FilePath.");
                    // No name or path overwrites the current file; an unsaved document fails above
                    // instead of guessing a location.
                    savePath = doc.FilePath;
                }

                // Ensure .gh extension
                if (!savePath.EndsWith(".gh", StringComparison.OrdinalIgnoreCase))
                    savePath += ".gh";

                // Write using GH_DocumentIO.SaveQuiet (doesn't pop a dialog)
                var io = new GH_DocumentIO(doc);
                // The extension check is case-insensitive, so "model.GH" is kept as is and "model"
                // becomes "model.gh". SaveQuiet writes without a dialog, and a false return
                // becomes a failed result.
                bool ok = io.SaveQuiet(savePath);

                if (!ok)
                    return LocalCommandResult.Fail(cmd.CommandId,
                        $"save_document: GH_DocumentIO.SaveQuiet() returned false for path '{savePath}'.");

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Document saved → {savePath}");
            }
            catch (Exception ex)
            {
                return LocalCommandResult.Fail(cmd.CommandId, $"save_document failed: {ex.Message}");
            }
        }

        /// <summary>Write gh_objects.json listing canvas objects, optionally filtered.</summary>
        private LocalCommandResult ExecuteGetCanvasMap(ExecutionContext ctx, LocalCommand cmd)
        {
            try
            {
                // The object list comes from GhInspector rather than from ctx.Doc; an empty or
                // null list fails the command.
                var allObjs = GhInspector.GetAllObjects();
                if (allObjs == null || allObjs.Count == 0)
                    return LocalCommandResult.Fail(cmd.CommandId, "get_canvas_map: no objects found.");

                // Filter defaults to "all". The "wasp" value keeps objects whose category equals
                // this component's CAT constant, and any other unrecognised filter keeps
                // everything.
                string filter = (cmd.Filter ?? "all").Trim().ToLowerInvariant();
                if (filter == "wasp")
                    allObjs = allObjs.Where(o => string.Equals(o.Category, CAT, StringComparison.OrdinalIgnoreCase)).ToList();
                else if (filter == "wired")
                {
                    // The wired filter keeps objects that have at least one incoming wire, or
                    // whose id appears as a source of another object's input.
                    var feedingIds = new HashSet<string>(allObjs.SelectMany(o => o.Inputs).SelectMany(i => i.Sources).Select(src => src.SourceId), StringComparer.OrdinalIgnoreCase);
                    allObjs = allObjs.Where(o => o.Inputs.Any(i => i.Sources.Count > 0) || feedingIds.Contains(o.Id)).ToList();
                }

                // Build compact JSON manually
                var guidToIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var idList = new List<string>();
                // GetIdx gives each distinct id a sequential index on first sight and returns the
                // stored index afterwards; a blank id maps to -1 and is not stored.
                Func<string, int> GetIdx = guid =>
                {
                    if (string.IsNullOrEmpty(guid)) return -1;
                    if (guidToIdx.TryGetValue(guid, out int existing)) return existing;
                    int idx = idList.Count;
                    guidToIdx[guid] = idx;
                    idList.Add(guid);
                    return idx;
                };
                // Object ids are indexed first, so the kept objects take indices 0 to n-1 in list
                // order. Source ids of objects dropped by the filter get indices after them: with
                // 3 kept objects fed by a fourth, ids has 4 entries and that source refers to
                // index 3.
                foreach (var o in allObjs) _ = GetIdx(o.Id);
                foreach (var o in allObjs) foreach (var inp in o.Inputs) foreach (var src in inp.Sources) _ = GetIdx(src.SourceId);

                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.Append("  \"ids\":[");
                // The ids array is written once at the top, and everything below refers to objects
                // by index into it, which keeps long GUIDs from repeating.
                for (int i = 0; i < idList.Count; i++) { if (i > 0) sb.Append(","); sb.Append($"\"{idList[i]}\""); }
                sb.AppendLine("],");
                sb.AppendLine("  \"obj\":[");
                for (int i = 0; i < allObjs.Count; i++)
                {
                    var o = allObjs[i];
                    // Keys are kept short, and optional fields are written only when informative:
                    // "nn" only if the nickname differs from the name, and "rl" only if the level
                    // is not OK or N/A.
                    var jo = new JObject();
                    jo["id"] = GetIdx(o.Id);
                    jo["n"] = o.Name;
                    if (!string.IsNullOrEmpty(o.NickName) && o.NickName != o.Name) jo["nn"] = o.NickName;
                    jo["t"] = o.TypeName;
                    if (!string.IsNullOrEmpty(o.Category)) jo["cat"] = o.Category;
                    if (!string.IsNullOrEmpty(o.SubCategory)) jo["sub"] = o.SubCategory;
                    // Positions are rounded to one decimal place to keep the map compact.
                    jo["x"] = Math.Round(o.PivotX, 1);
                    jo["y"] = Math.Round(o.PivotY, 1);
                    if (o.RuntimeLevel != "OK" && o.RuntimeLevel != "N/A") jo["rl"] = o.RuntimeLevel;
                    if (!string.IsNullOrEmpty(o.Value)) jo["v"] = o.Value;
                    if (o.Inputs.Count > 0)
                    {
                        var inArr = new JArray();
                        foreach (var inp in o.Inputs)
                        {
                            var jp = new JObject();
                            jp["n"] = inp.Name;
                            if (inp.Sources.Count > 0)
                            {
                                var srcArr = new JArray();
                                foreach (var src in inp.Sources)
                                {
                                    int idx = GetIdx(src.SourceId);
                                    // Each source is a two-item array of [id index, source
                                    // parameter name].
                                    srcArr.Add(new JArray(idx, src.SourceParam));
                                }
                                jp["src"] = srcArr;
                            }
                            inArr.Add(jp);
                        }
                        jo["in"] = inArr;
                    }
                    if (o.Outputs.Count > 0)
                    {
                        var outArr = new JArray();
                        foreach (var outp in o.Outputs) outArr.Add(outp.Name);
                        jo["out"] = outArr;
                    }
                    sb.Append("    ");
                    // Each object is written on one line without indentation, separated by commas
                    // except after the last, so the file stays valid JSON.
                    sb.Append(jo.ToString(Formatting.None));
                    if (i < allObjs.Count - 1) sb.Append(",");
                    sb.AppendLine();
                }
                sb.AppendLine("  ]");
                sb.Append("}");

                // ctx.Path is the session folder RunExecute passed in, so the map sits next to
                // gh_result.json.
                string outPath = Path.Combine(ctx.Path.Trim(), "gh_objects.json");
                File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);

                return LocalCommandResult.SuccessResult(cmd.CommandId,
                    $"Canvas map written → {outPath} ({allObjs.Count} objects, filter=\"{filter}\")");
            }
            catch (Exception ex) { return LocalCommandResult.Fail(cmd.CommandId, $"get_canvas_map failed: {ex.Message}"); }
        }

        /// <summary>Returns the path to the 'examples' folder that sits next to the assembly.</summary>
        private static string GetExamplesFolder()
        {
            // The lookup tries "examples" next to the assembly, then "Resources/Examples", then
            // the assembly folder itself.
            string asmFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string direct = Path.Combine(asmFolder, "examples");
            if (Directory.Exists(direct)) return direct;
            string nested = Path.Combine(asmFolder, "Resources", "Examples");
            if (Directory.Exists(nested)) return nested;
            return asmFolder; // fallback: look in the install folder
        }

        // ── Folder and bridge helpers ──────────────────────────────────────────────
        private string ResolveWorkingFolder(string requestedPath, bool forceFreshSession = false)
        {
            // The root is derived from the path input; the session folder is reused only if the
            // root is unchanged, a session exists on disk and no fresh session was requested.
            string rootFolder = ResolveBridgeRootFolder(requestedPath);

            // The comparison is case-insensitive, so "C:\Gh" and "c:\gh" count as the same root.
            if (!forceFreshSession &&
                string.Equals(_sessionRootFolder, rootFolder, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_sessionWorkingFolder) &&
                Directory.Exists(_sessionWorkingFolder))
            {
                // The readme files are rewritten even when the session is reused, so
                // CURRENT_SESSION.txt always points at the folder in use.
                EnsureBridgeInstructions(rootFolder, _sessionWorkingFolder);
                return _sessionWorkingFolder;
            }

            Directory.CreateDirectory(rootFolder);

            // The name joins a local timestamp in yyyyMMdd_HHmmss form with the first 8 hex digits
            // of a new GUID, so two sessions started in the same second still get different
            // folders.
            string sessionName =
                "session_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) +
                "_" +
                Guid.NewGuid().ToString("N").Substring(0, 8);

            string sessionFolder = Path.Combine(rootFolder, sessionName);
            Directory.CreateDirectory(sessionFolder);

            // The remembered folders are updated only after the session folder was created
            // successfully.
            _sessionRootFolder = rootFolder;
            _sessionWorkingFolder = sessionFolder;

            EnsureBridgeInstructions(rootFolder, sessionFolder);
            return sessionFolder;
        }

        private static string ResolveBridgeRootFolder(string requestedPath)
        {
            // A blank path uses the assembly folder. Trailing separators are trimmed only for the
            // check, so "C:\gh\AI_Bridge\" is returned as given and "C:\gh" becomes
            // "C:\gh\AI_Bridge".
            string basePath = string.IsNullOrWhiteSpace(requestedPath) ? GetInstallFolder() : requestedPath.Trim();
            string trimmed = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string lastSegment = Path.GetFileName(trimmed);

            if (string.Equals(lastSegment, BridgeFolderName, StringComparison.OrdinalIgnoreCase))
                return basePath;

            return Path.Combine(basePath, BridgeFolderName);
        }

        private static string GetInstallFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        }

        private static void EnsureBridgeInstructions(string rootFolder, string sessionFolder)
        {
            // Both folders are created here too, since the method is also called on the reuse
            // path, where the root may have been deleted.
            Directory.CreateDirectory(rootFolder);
            Directory.CreateDirectory(sessionFolder);

            string readmeRoot = Path.Combine(rootFolder, "AI_BRIDGE_README.md");
            string currentSessionPointer = Path.Combine(rootFolder, "CURRENT_SESSION.txt");
            string readmeSession = Path.Combine(sessionFolder, "AI_BRIDGE_README.md");

            string rootText =
@"# DordeVel AI Bridge

This folder is the persistent root folder for the DordeVel Grasshopper AI bridge.

Current session folder:

`" + sessionFolder + @"`

How it works:

- Put `gh_command.json` in the current session folder.
- Trigger the bridge `execute` input in Grasshopper.
- Grasshopper writes `gh_result.json`, `gh_command.executed.json`, `gh_snapshot.json`, and `gh_objects.json` in that same session folder.

Path rules:

- If the bridge `path` input is empty, DordeVel creates or reuses `" + BridgeFolderName + @"` in its installation folder.
- If the bridge `path` input points somewhere else, DordeVel creates or reuses `" + BridgeFolderName + @"` inside that location.
- Each session uses its own temporary working subfolder inside `" + BridgeFolderName + @"`.
";

            string sessionText =
@"# DordeVel AI Bridge Session

This is the active per-session working folder for the DordeVel Grasshopper AI bridge.

Files used here:

- `gh_command.json` - command file to execute.
- `gh_snapshot.json` - live canvas snapshot from the `inspect` input.
- `gh_result.json` - result of the last command batch.
- `gh_command.executed.json` - last command file after Grasshopper consumed it.
- `gh_objects.json` - optional canvas map from `get_canvas_map`.

Typical workflow:

1. Write or update `gh_command.json` in this folder.
2. Trigger the bridge `execute` input.
3. Read `gh_result.json` to confirm what happened.
4. Use `inspect` to refresh `gh_snapshot.json` when needed.

Bridge root folder:

`" + rootFolder + @"`
";

            // All three files are overwritten on every call. CURRENT_SESSION.txt holds only the
            // session path followed by a newline.
            File.WriteAllText(readmeRoot, rootText, Encoding.UTF8);
            File.WriteAllText(currentSessionPointer, sessionFolder + Environment.NewLine, Encoding.UTF8);
            File.WriteAllText(readmeSession, sessionText, Encoding.UTF8);
        }
        private static LocalCommandResult ExecuteViaLegacyMutator(LocalCommand cmd)
        {
            try
            {
                // Only CommandId, the type, TargetNickName and a numeric Value are passed on; the
                // value defaults to 0 when missing or unparsable.
                var mutationCmd = new GhMutationCommand
                {
                    CommandId = string.IsNullOrWhiteSpace(cmd.CommandId) ? Guid.NewGuid().ToString() : cmd.CommandId,
                    CommandType = cmd.CommandType ?? cmd.Action,
                    TargetNickName = cmd.TargetNickName,
                    Value = ToDouble(cmd.Value, 0d)
                };

                // The mutator's result is copied field by field; Data is left null, so legacy
                // commands never report a CreatedId.
                GhMutationResult r = GhMutator.Execute(mutationCmd);

                return new LocalCommandResult
                {
                    CommandId = r.CommandId,
                    CommandType = mutationCmd.CommandType,
                    Success = r.Success,
                    Message = r.Message,
                    ExecutedAt = r.ExecutedAt
                };
            }
            catch (Exception ex)
            {
                return LocalCommandResult.Fail(cmd.CommandId, $"Legacy mutator failed: {ex.Message}");
            }
        }

        // ── Pivot / position helpers ───────────────────────────────────────────────

        private static PointF ResolveAbsolutePivot(LocalCommand cmd)
        {
            // X and Y default to 1000 and 300 in LocalCommand, so an absolute command without
            // coordinates lands there.
            return new PointF((float)cmd.X, (float)cmd.Y);
        }

        private PointF ResolveRelativePivot(GH_Document doc, LocalCommand cmd,
            float defaultDx, float defaultDy)
        {
            // The exception is caught by the calling handler, which turns it into a failed result
            // such as "add_panel failed: Could not resolve anchor component."
            IGH_DocumentObject anchor = ResolveAnchorObject(doc, cmd);
            if (anchor == null)
                throw new Exception("Could not resolve anchor component.");

            if (anchor.Attributes == null) anchor.CreateAttributes();

            // Placement is measured from the anchor's bounds. For bounds Left 100, Top 50, Right
            // 250, Bottom 90 and default DX 160, DY 0, "right" gives (410, 50) and "below" gives
            // (260, 90).
            RectangleF b = anchor.Attributes.Bounds;
            float dx = (float)(cmd.DX ?? defaultDx);
            float dy = (float)(cmd.DY ?? defaultDy);
            // Side is case-insensitive and defaults to right; any unknown value is also treated as
            // right.
            string side = (cmd.Side ?? "right").Trim().ToLowerInvariant();

            switch (side)
            {
                case "left": return new PointF(b.Left - dx, b.Top + dy);
                case "below":
                case "bottom": return new PointF(b.Left + dx, b.Bottom + dy);
                case "above":
                // For "above" DY is subtracted from the top edge, so a positive DY moves the point
                // up, unlike the other sides where it moves down.
                case "top": return new PointF(b.Left + dx, b.Top - dy);
                default: return new PointF(b.Right + dx, b.Top + dy);  // right
            }
        }

        private IGH_DocumentObject ResolveAnchorObject(GH_Document doc, LocalCommand cmd)
        {
            // AnchorComponent wins over Anchor, which wins over TargetComponent; the chosen value
            // is also the substring query in ResolveObject.
            string anchorName = cmd.AnchorComponent ?? cmd.Anchor ?? cmd.TargetComponent;

            // "selected" picks the topmost, then leftmost selected object. With nothing selected
            // it falls through, and "selected" is then searched as an ordinary substring.
            if (string.Equals(anchorName, "selected", StringComparison.OrdinalIgnoreCase))
            {
                var selected = GetSelectedObjects(doc);
                if (selected.Count >= 1)
                    return selected.OrderBy(GetObjectY).ThenBy(GetObjectX).First();
            }

            return ResolveObject(doc, cmd.AnchorId, cmd.AnchorNickName, cmd.AnchorName, anchorName);
        }

        // ── Document object resolution ─────────────────────────────────────────────

        private static IGH_DocumentObject ResolveAnyObject(GH_Document doc, LocalCommand cmd)
        {
            // TargetNickName doubles as the query when TargetComponent is blank, so a nickname
            // that matches no object exactly still gets a substring search.
            return ResolveObject(doc, cmd.TargetId, cmd.TargetNickName, cmd.TargetName,
                cmd.TargetComponent ?? cmd.TargetNickName);
        }

        private static IGH_DocumentObject ResolveObject(GH_Document doc,
            string guidText, string nickName, string name, string query)
        {
            // Lookup order is GUID, exact nickname, exact name, then substring. The first stage
            // that finds anything wins, even if a later stage would match better.
            if (!string.IsNullOrWhiteSpace(guidText) && Guid.TryParse(guidText, out Guid g))
            {
                var byGuid = doc.FindObject(g, true);
                if (byGuid != null) return byGuid;
            }

            if (!string.IsNullOrWhiteSpace(nickName))
            {
                var byNick = doc.Objects
                    .Where(o => string.Equals(o.NickName, nickName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Exact matches are case-insensitive, and the first one in document order is
                // returned; duplicates are not reported.
                if (byNick.Count >= 1) return byNick[0];
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                var byName = doc.Objects
                    .Where(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (byName.Count >= 1) return byName[0];
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                string q = query.ToLowerInvariant();
                // The substring search also checks the runtime type name, so the query "panel"
                // matches any GH_Panel even if its names do not contain it.
                var fuzzy = doc.Objects
                    .Where(o =>
                        (o.NickName ?? "").ToLowerInvariant().Contains(q) ||
                        (o.Name ?? "").ToLowerInvariant().Contains(q) ||
                        o.GetType().Name.ToLowerInvariant().Contains(q))
                    .ToList();
                if (fuzzy.Count >= 1) return fuzzy[0];
            }

            return null;
        }

        // ── Slider helpers ─────────────────────────────────────────────────────────

        private static List<GH_NumberSlider> FindSlidersByTarget(GH_Document doc, LocalCommand cmd)
        {
            // A GUID that parses and points at a slider returns just that slider; a GUID of
            // another object type falls through to the name search.
            if (!string.IsNullOrWhiteSpace(cmd.TargetId) && Guid.TryParse(cmd.TargetId, out Guid g))
            {
                if (doc.FindObject(g, true) is GH_NumberSlider byId)
                    return new List<GH_NumberSlider> { byId };
            }

            string target = FirstNonEmpty(cmd.TargetNickName, cmd.TargetName, cmd.TargetComponent, cmd.Query);
            if (!string.IsNullOrWhiteSpace(target))
            {
                // Every exact name or nickname match is returned, sorted top to bottom, then left
                // to right, and callers apply their change to all of them.
                return doc.Objects.OfType<GH_NumberSlider>()
                    .Where(s => string.Equals(s.NickName, target, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(GetObjectY).ThenBy(GetObjectX)
                    .ToList();
            }

            return new List<GH_NumberSlider>();
        }

        private static IGH_Param FindParam(IGH_DocumentObject obj, string paramName, bool isInput)
        {
            List<IGH_Param> candidates = null;

            // For components the list is the input or output parameters, depending on isInput.
            if (obj is IGH_Component comp)
            {
                candidates = isInput
                    ? comp.Params.Input.Cast<IGH_Param>().ToList()
                    : comp.Params.Output.Cast<IGH_Param>().ToList();
            }
            else if (obj is IGH_Param p)
            {
                // A standalone parameter object, such as a slider or panel, is returned as itself
                // regardless of paramName and isInput.
                return p;
            }

            if (candidates == null || candidates.Count == 0) return null;

            // A blank name picks the first parameter; a name that matches no parameter's NickName
            // or Name returns null.
            if (string.IsNullOrWhiteSpace(paramName)) return candidates[0];

            return candidates.FirstOrDefault(p =>
                string.Equals(p.NickName, paramName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Name, paramName, StringComparison.OrdinalIgnoreCase));
        }

        private List<Guid> ResolveGroupMemberIds(ExecutionContext ctx, LocalCommand cmd)
        {
            // Ids from the explicit list, recent creations and the selection are combined rather
            // than chosen between; invalid GUID strings are skipped silently.
            var ids = new List<Guid>();

            // Explicit ComponentIds
            if (cmd.ComponentIds != null)
                foreach (var s in cmd.ComponentIds)
                    if (Guid.TryParse(s, out Guid g1)) ids.Add(g1);

            // Recently created in this batch
            if (cmd.RecentCount != null && cmd.RecentCount.Value > 0)
            {
                // RecentCount takes the tail of the created list: with 5 created and RecentCount 3
                // the indices are 2, 3 and 4, and a RecentCount larger than the list starts at 0.
                int start = Math.Max(0, ctx.CreatedIds.Count - cmd.RecentCount.Value);
                for (int i = start; i < ctx.CreatedIds.Count; i++)
                    ids.Add(ctx.CreatedIds[i]);
            }

            // Selected objects
            if (cmd.UseSelected)
            {
                foreach (var o in GetSelectedObjects(ctx.Doc))
                    ids.Add(o.InstanceGuid);
            }

            // Anchor = "selected" shorthand
            if (ids.Count == 0)
            {
                // The "selected" shorthand applies only when no other source produced ids.
                if (string.Equals(cmd.Anchor, "selected", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(cmd.TargetComponent, "selected", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(cmd.Query, "selected", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var o in GetSelectedObjects(ctx.Doc))
                        ids.Add(o.InstanceGuid);
                }
            }

            // Validate each ID exists in doc
            return ids
                .Where(id => ctx.Doc.FindObject(id, true) != null)
                .Distinct()
                .ToList();
        }

        private static bool TrySetSliderValue(GH_NumberSlider slider, double value,
            bool expandRange, out bool outOfRange, out string error)
        {
            outOfRange = false;
            error = null;
            if (slider == null) { error = "Null slider."; return false; }

            try
            {
                // Converting a double to decimal throws for NaN, infinity or magnitudes beyond the
                // decimal range; the catch below turns that into a false return with the message.
                decimal v = (decimal)value;
                decimal lo = slider.Slider.Minimum;
                decimal hi = slider.Slider.Maximum;

                // outOfRange is reported even when expansion succeeds. For a 0 to 10 slider, a
                // value of 12 raises the maximum to 12, returns true and sets outOfRange; with
                // expansion off it returns false and leaves the slider unchanged.
                if (v < lo || v > hi)
                {
                    outOfRange = true;
                    if (expandRange)
                    {
                        if (v < lo) slider.Slider.Minimum = v;
                        if (v > hi) slider.Slider.Maximum = v;
                    }
                    else
                    {
                        return false;
                    }
                }

                slider.SetSliderValue(v);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // ── Decimals control ───────────────────────────────────────────────────────

        private static void ApplyDecimalsToSlider(GH_NumberSlider slider, int decimals)
        {
            // Decimals are clamped to 0 through 10, so 12 becomes 10 and -1 becomes 0.
            int dp = Math.Max(0, Math.Min(10, decimals));

            // Switch to Float mode — Integer mode ignores DecimalPlaces entirely
            if (slider.Slider.Type != Grasshopper.GUI.Base.GH_SliderAccuracy.Float)
                slider.Slider.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Float;

            slider.Slider.DecimalPlaces = dp;
        }

        // ── Fallback-slider creation ───────────────────────────────────────────────

        private GH_NumberSlider CreateFallbackSlider(
            ExecutionContext ctx, LocalCommand baseCmd, int index, double value)
        {
            // Any anchor field switches the new slider to relative placement; otherwise X and Y
            // from the base command are used.
            bool relative = !string.IsNullOrWhiteSpace(baseCmd.AnchorComponent)
                         || !string.IsNullOrWhiteSpace(baseCmd.Anchor)
                         || !string.IsNullOrWhiteSpace(baseCmd.AnchorId)
                         || !string.IsNullOrWhiteSpace(baseCmd.AnchorName)
                         || !string.IsNullOrWhiteSpace(baseCmd.AnchorNickName);

            var subCmd = new LocalCommand
            {
                CommandId = Guid.NewGuid().ToString(),
                CommandType = relative ? "add_number_slider_relative" : "add_number_slider",
                Anchor = baseCmd.Anchor,
                AnchorComponent = baseCmd.AnchorComponent,
                AnchorId = baseCmd.AnchorId,
                AnchorName = baseCmd.AnchorName,
                AnchorNickName = baseCmd.AnchorNickName,
                Side = baseCmd.Side,
                X = baseCmd.X,
                Y = baseCmd.Y + (index * (baseCmd.StepY ?? 90d)),
                DX = baseCmd.DX ?? 220d,
                DY = (baseCmd.DY ?? 0d) + (index * (baseCmd.StepY ?? 90d)),
                Min = JToken.FromObject(baseCmd.NewSliderMin ?? Math.Min(0d, value)),
                Max = JToken.FromObject(baseCmd.NewSliderMax ?? Math.Max(10d, value)),
                Value = JToken.FromObject(value),
                NickName = BuildAutoName(baseCmd, index, value),
                Name = BuildAutoName(baseCmd, index, value),
                Decimals = baseCmd.Decimals
            };

            // Creation reuses the add_number_slider handler, so the slider is registered in the
            // context and counts toward RecentCount and GraphChanged.
            LocalCommandResult result = ExecuteAddNumberSlider(ctx, subCmd, relative);
            if (!result.Success || result.Data == null) return null;

            string createdId = null;
            // The id is read back from the anonymous Data object built by SuccessResult; any
            // failure leaves it null, and the method then returns null.
            try { createdId = JObject.FromObject(result.Data).Value<string>("CreatedId"); }
            catch { }

            return Guid.TryParse(createdId, out Guid g)
                ? ctx.Doc.FindObject(g, true) as GH_NumberSlider
                : null;
        }

        private static string BuildAutoName(LocalCommand cmd, int index, double value)
        {
            // Names[index] is used when present and non-blank; otherwise the prefix, "Slider" by
            // default, plus the one-based index gives names like "Slider 3" for index 2.
            if (cmd.Names != null && index < cmd.Names.Count && !string.IsNullOrWhiteSpace(cmd.Names[index]))
                return cmd.Names[index];

            string prefix = string.IsNullOrWhiteSpace(cmd.NamePrefix) ? "Slider" : cmd.NamePrefix;
            return $"{prefix} {index + 1}";
        }

        // ── Selection helpers ──────────────────────────────────────────────────────

        private static List<GH_NumberSlider> GetSelectedSliders(GH_Document doc)
        {
            // Sliders without attributes count as unselected; the order is top to bottom, then
            // left to right.
            return doc.Objects.OfType<GH_NumberSlider>()
                .Where(s => s.Attributes?.Selected ?? false)
                .OrderBy(GetObjectY).ThenBy(GetObjectX)
                .ToList();
        }

        private static List<IGH_DocumentObject> GetSelectedObjects(GH_Document doc)
        {
            return doc.Objects
                .Where(o => o.Attributes?.Selected ?? false)
                .OrderBy(GetObjectY).ThenBy(GetObjectX)
                .ToList();
        }

        /// <summary>
        /// Objects without attributes sort as float.MaxValue, which places them after every
        /// positioned object.
        /// </summary>
        private static float GetObjectX(IGH_DocumentObject obj) =>
            obj?.Attributes?.Bounds.X ?? float.MaxValue;

        private static float GetObjectY(IGH_DocumentObject obj) =>
            obj?.Attributes?.Bounds.Y ?? float.MaxValue;

        // ── Naming helpers ─────────────────────────────────────────────────────────

        private static int ApplyNamesToSliders(
            List<GH_NumberSlider> sliders, List<string> names, string prefix)
        {
            // Each position takes Names[i], or "prefix i+1" when that is blank. With names ["A"],
            // prefix "W" and three sliders the result is A, W 2, W 3; without a prefix, positions
            // without names are skipped.
            int applied = 0;
            for (int i = 0; i < sliders.Count; i++)
            {
                string name = (names != null && i < names.Count) ? names[i] : null;
                if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(prefix))
                    name = $"{prefix} {i + 1}";
                if (string.IsNullOrWhiteSpace(name)) continue;

                // NickName and Name are both set, so later exact-name lookups by either field find
                // the renamed slider.
                sliders[i].NickName = name;
                sliders[i].Name = name;
                applied++;
            }
            return applied;
        }

        private static int ApplyNamesToObjects(
            List<IGH_DocumentObject> objects, List<string> names, string prefix)
        {
            // Works like ApplyNamesToSliders but for any document object, and returns how many
            // were renamed.
            int applied = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                string name = (names != null && i < names.Count) ? names[i] : null;
                if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(prefix))
                    name = $"{prefix} {i + 1}";
                if (string.IsNullOrWhiteSpace(name)) continue;

                objects[i].NickName = name;
                objects[i].Name = name;
                applied++;
            }
            return applied;
        }

        // ── Numeric list helpers ───────────────────────────────────────────────────

        private static List<double> ReadNumericList(JToken token)
        {
            // Only a JSON array yields values. Items that do not parse are skipped, which shifts
            // later positions: ["1", "x", 3] gives [1, 3].
            var result = new List<double>();
            if (token is JArray arr)
                foreach (var item in arr)
                    if (double.TryParse(item.ToString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double d))
                        result.Add(d);
            return result;
        }

        // ── Envelope & command parsing ─────────────────────────────────────────────

        private static ExecutionEnvelope ParseEnvelope(JToken root)
        {
            // A new GUID stands in as BatchId when the file gives none.
            var envelope = new ExecutionEnvelope { BatchId = Guid.NewGuid().ToString(), Commands = new List<LocalCommand>() };

            // Three shapes are accepted: an object with a Commands array, a bare array of
            // commands, or one command object. An object without a Commands array is read as a
            // single command.
            if (root is JObject obj && obj["Commands"] is JArray arr)
            {
                // Both "BatchId" and "batchId" are read, since JObject.Value lookups are
                // case-sensitive.
                envelope.BatchId = obj.Value<string>("BatchId") ?? obj.Value<string>("batchId") ?? envelope.BatchId;
                foreach (var t in arr)
                {
                    var cmd = t.ToObject<LocalCommand>();
                    if (cmd != null) envelope.Commands.Add(cmd);
                }
            }
            else if (root is JArray topArr)
            {
                foreach (var t in topArr)
                {
                    var cmd = t.ToObject<LocalCommand>();
                    if (cmd != null) envelope.Commands.Add(cmd);
                }
            }
            else
            {
                var cmd = root.ToObject<LocalCommand>();
                if (cmd != null) envelope.Commands.Add(cmd);
            }

            // Each command without an id gets a fresh GUID, so every result in gh_result.json can
            // be tied back to a command.
            foreach (var c in envelope.Commands)
                if (string.IsNullOrWhiteSpace(c.CommandId)) c.CommandId = Guid.NewGuid().ToString();

            return envelope;
        }

        private static string NormalizeCommandKind(string kind)
        {
            // Case, dashes and spaces are folded first, so only compact spellings need mapping.
            // Unmapped names pass through as is, which is how "setslidervalue" reaches the legacy
            // case.
            string v = (kind ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            switch (v)
            {
                case "addpanel": return "add_panel";
                case "addpanelrelative": return "add_panel_relative";
                case "addnumberslider": return "add_number_slider";
                case "addnumbersliderrelative": return "add_number_slider_relative";
                case "creategroup": return "create_group";
                case "deleteobject": return "delete_object";
                case "moveobject": return "move_object";
                case "moveobjectrelative": return "move_object_relative";
                case "setpaneltext": return "set_panel_text";
                case "setsliderrange": return "set_slider_range";
                case "setsliderdecimals": return "set_slider_decimals";
                case "connectwire": return "connect_wire";
                case "disconnectwire": return "disconnect_wire";
                case "setselectedslidersvalues": return "set_selected_sliders_values";
                case "setselectedslidersnames": return "set_selected_sliders_names";
                case "setselectedobjectsnames":
                case "setselectedcomponentsnames": return "set_selected_objects_names";
                case "setslidervaluebyname": return "set_slider_value_by_name";
                case "setslidervaluebyquery": return "set_slider_value_by_query";
                case "ensuresliderswithvalues": return "ensure_sliders_with_values";
                case "insertfile": return "insert_file";
                case "newdocument":
                case "new_doc": return "new_document";
                case "save_doc":
                case "savefile":
                case "savedocument": return "save_document";
                case "getcanvasmap":
                case "canvas_map":
                case "canvasmap": return "get_canvas_map";
                default: return v;
            }
        }

        // ── Value conversion helpers ───────────────────────────────────────────────

        private static decimal ToDecimal(JToken token, decimal fallback)
        {
            // A missing, null or unparsable token yields the fallback; parsing uses the invariant
            // culture so "0.5" reads the same on every system.
            if (token == null || token.Type == JTokenType.Null) return fallback;
            return decimal.TryParse(token.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : fallback;
        }

        private static double ToDouble(JToken token, double fallback)
        {
            if (token == null || token.Type == JTokenType.Null) return fallback;
            return double.TryParse(token.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : fallback;
        }

        private static void NormalizeRange(ref decimal min, ref decimal max, ref decimal val)
        {
            // A reversed range is swapped, then the value is clamped: min 10, max 2, value 15
            // becomes 2, 10, 10.
            if (max < min) { decimal t = min; min = max; max = t; }
            if (val < min) val = min;
            if (val > max) val = max;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, or null when all are
        /// blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] vals)
        {
            foreach (var v in vals)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        /// <summary>
        /// Text longer than the limit is cut and marked with an ellipsis: a 45-character string
        /// gives its first 40 characters plus "…". Null gives an empty string.
        /// </summary>
        private static string Truncate(string s, int max) =>
            s != null && s.Length > max ? s.Substring(0, max) + "…" : (s ?? "");

        // ── Solution scheduling ────────────────────────────────────────────────────

        private void ExpireDocumentSoon(GH_Document doc)
        {
            // The solve is scheduled 1 ms later instead of run inside this solve.
            // NewSolution(false) does not expire every object, so only objects the handlers
            // already expired are recomputed.
            doc.ScheduleSolution(1, d => d.NewSolution(false));
        }

        // ── Quick helpers ──────────────────────────────────────────────────────────

        private void Warn(ref string resultOut, ref string commandOut, List<string> logOut, string msg)
        {
            // Raises a component warning and writes the same text to the result output and the
            // log, each prefixed with ⚠.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);
            resultOut = $"⚠ {msg}";
            // commandOut keeps the raw JSON when the file was read before the warning; otherwise
            // "idle" is replaced with "none".
            commandOut = commandOut == "idle" ? "none" : commandOut;
            logOut.Add($"⚠ {msg}");
        }

        private static string BuildBatchSummary(List<LocalCommandResult> results)
        {
            // Results are only counted here; the summary says "successfully" only when there are
            // no failures.
            int ok = results.Count(x => x.Success);
            int fail = results.Count - ok;
            return fail == 0
                ? $"Executed {results.Count} command(s) successfully."
                : $"Executed {results.Count} command(s): {ok} succeeded, {fail} failed.";
        }

        private static string FormatSummary(GhCanvasSummary s)
        {
            var sb = new StringBuilder();
            // Five labelled lines; the last one has no trailing newline so the panel shows no
            // empty line.
            sb.AppendLine($"Document  : {s.DocumentName}");
            sb.AppendLine($"Objects   : {s.ObjectCount}  (selected: {s.SelectedCount})");
            sb.AppendLine($"Components: {s.ComponentCount}");
            sb.AppendLine($"Warnings  : {s.WarningCount}");
            sb.Append($"Errors    : {s.ErrorCount}");
            return sb.ToString();
        }

        /// <summary>
        /// Gives lines like "Slider | GH_NumberSlider | (120, 340)", with positions rounded to
        /// whole units.
        /// </summary>
        private static string FormatComponentInfo(GhComponentInfo c) =>
            $"{c.NickName} | {c.TypeName} | ({c.PivotX:F0}, {c.PivotY:F0})";

        private static string BuildStatusMessage(
            bool inspected, bool executed, bool okInspect, bool okExecute, long ms)
        {
            // Four cases: nothing ran gives "idle"; one branch gives "inspect" or "exec" with ✓ or
            // ⚠; both give "inspect+exec", which shows ✓ only when both succeeded.
            if (!inspected && !executed) return "idle";
            if (inspected && !executed) return okInspect ? $"inspect ✓ | {ms} ms" : $"inspect ⚠ | {ms} ms";
            if (!inspected && executed) return okExecute ? $"exec ✓ | {ms} ms" : $"exec ⚠ | {ms} ms";
            return (okInspect && okExecute) ? $"inspect+exec ✓ | {ms} ms" : $"inspect+exec ⚠ | {ms} ms";
        }

        // ── Inner classes ──────────────────────────────────────────────────────────

        private sealed class ExecutionContext
        {
            /// <summary>
            /// Per-batch state shared by every handler in one RunExecute call.
            /// </summary>
            public GH_Document Doc { get; }
            /// <summary>
            /// Ids in creation order; create_group's RecentCount reads from the end of this list.
            /// </summary>
            public List<Guid> CreatedIds { get; } = new List<Guid>();
            /// <summary>
            /// Set by RegisterCreated and MarkChanged; RunExecute schedules a re-solve only when
            /// this is true and recompute is on.
            /// </summary>
            public bool GraphChanged { get; private set; }
            /// <summary>
            /// The session folder; get_canvas_map writes gh_objects.json here.
            /// </summary>
            public string Path { get; }

            public ExecutionContext(GH_Document doc, string path = "")
            {
                Doc = doc;
                Path = path ?? "";
            }

            /// <summary>
            /// Null objects are ignored; otherwise the id is recorded and the graph is marked as
            /// changed in one step.
            /// </summary>
            public void RegisterCreated(IGH_DocumentObject obj)
            {
                if (obj == null)
                    return;

                CreatedIds.Add(obj.InstanceGuid);
                GraphChanged = true;
            }

            public void MarkChanged()
            {
                GraphChanged = true;
            }
        }

        /// <summary>
        /// Parsed form of gh_command.json: a batch id plus the commands in file order.
        /// </summary>
        private sealed class ExecutionEnvelope
        {
            public string BatchId { get; set; }
            public List<LocalCommand> Commands { get; set; }
        }

        /// <summary>
        /// One flat shape for every command type, filled by Newtonsoft's ToObject, which matches
        /// JSON property names case-insensitively. Each handler reads only the fields it needs and
        /// ignores the rest.
        /// </summary>
        private sealed class LocalCommand
        {
            public string CommandId { get; set; }
            public string CommandType { get; set; }
            public string Action { get; set; }
            public string Name { get; set; }
            public string NickName { get; set; }
            public string Text { get; set; }
            public string GroupName { get; set; }
            public string GroupColor { get; set; }
            public string Side { get; set; }
            public string NamePrefix { get; set; }
            public string Query { get; set; }
            public string Anchor { get; set; }
            public string AnchorComponent { get; set; }
            public string AnchorId { get; set; }
            public string AnchorName { get; set; }
            public string AnchorNickName { get; set; }
            public string TargetId { get; set; }
            public string TargetComponent { get; set; }
            public string TargetNickName { get; set; }
            public string TargetName { get; set; }
            public string SourceId { get; set; }
            public string SourceComponent { get; set; }
            public string SourceNickName { get; set; }
            public string SourceParam { get; set; }
            public string TargetParam { get; set; }
            public List<string> ComponentIds { get; set; }
            public List<string> Names { get; set; }
            public int? RecentCount { get; set; }
            public bool UseSelected { get; set; }
            public string Filter { get; set; } // get_canvas_map: "all" | "wired" | "wasp"
            public double? DX { get; set; }
            public double? DY { get; set; }
            /// <summary>
            /// Min, Max and Value stay as raw tokens so handlers can tell an absent field from one
            /// that fails to parse.
            /// </summary>
            public JToken Min { get; set; }
            public JToken Max { get; set; }
            public JToken Value { get; set; }
            public int? Decimals { get; set; }
            /// <summary>
            /// ValuesToken is read before Values by the slider list commands.
            /// </summary>
            public JToken ValuesToken { get; set; }
            public JToken Values { get; set; }
            /// <summary>
            /// Default coordinates for absolute placement, used when X or Y is missing.
            /// </summary>
            public double X { get; set; } = 1000d;
            public double Y { get; set; } = 300d;
            public double OffsetX { get; set; } = 0d;
            public double OffsetY { get; set; } = 0d;
            /// <summary>
            /// Nullable flags let each handler choose its own default; ExpandRange, for example,
            /// defaults to true wherever it is read.
            /// </summary>
            public bool? ExpandRange { get; set; }
            public bool? AllowMany { get; set; }
            public bool? CreateMissing { get; set; }
            public bool? CreateIfOutOfRange { get; set; }
            public double? StepY { get; set; }
            public double? NewSliderMin { get; set; }
            public double? NewSliderMax { get; set; }
            public string FilePath { get; set; }
            public string FileName { get; set; }
        }

        /// <summary>
        /// Result of one command, serialized into gh_result.json; Data holds an anonymous object
        /// with CreatedId when a handler made something.
        /// </summary>
        private sealed class LocalCommandResult
        {
            public string CommandId { get; set; }
            public string CommandType { get; set; }
            public bool Success { get; set; }
            public string Message { get; set; }
            public DateTime ExecutedAt { get; set; }
            public object Data { get; set; }

            /// <summary>
            /// CommandType is left unset by both factories; only the legacy path fills it.
            /// </summary>
            public static LocalCommandResult Fail(string commandId, string message) =>
                new LocalCommandResult
                {
                    CommandId = commandId ?? string.Empty,
                    Success = false,
                    Message = message,
                    ExecutedAt = DateTime.UtcNow
                };

            /// <summary>
            /// Data is null unless an id is given, so created objects show up in gh_result.json
            /// with a CreatedId field.
            /// </summary>
            public static LocalCommandResult SuccessResult(string commandId, string message, string createdId = null) =>
                new LocalCommandResult
                {
                    CommandId = commandId ?? string.Empty,
                    Success = true,
                    Message = message,
                    ExecutedAt = DateTime.UtcNow,
                    Data = createdId != null ? new { CreatedId = createdId } : null
                };
        }

        /// <summary>
        /// Written to gh_result.json after every batch that reached the command loop; earlier exits
        /// produce no file.
        /// </summary>
        private sealed class LocalBatchResult
        {
            public string BatchId { get; set; }
            public DateTime ExecutedAt { get; set; }
            public bool AllSucceeded { get; set; }
            public int SuccessCount { get; set; }
            public int FailCount { get; set; }
            public string Summary { get; set; }
            public List<LocalCommandResult> Results { get; set; }
        }
    }
}
