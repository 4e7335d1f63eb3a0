/*
 * Tests for the bridge component, which edits a Grasshopper document through JSON files. Each test
 * builds a small canvas: a wall component, a slider, a panel wired from the wall, and the bridge.
 * It then calls Start, which solves once so the bridge opens a session folder. Execute then drops
 * a command file and solves again to read the result. The tests share the static active canvas and
 * a temporary folder that Dispose removes, and Execute needs the session path that Start returns.
 * Commands may be given as a batch object, a bare array or a single command.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using BravoNex.AI;
using BravoNex.Components._1_Utils;
using BravoNex.Components._9_Heat_Transfer;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static BravoNex.Tests.Host;

namespace BravoNex.Tests
{
    // The bridge reads the active document, which the host holds in a static: these tests run one at a time.
    [Collection("Active document")]
    public class Ut15AiBridgeTests : IDisposable
    {
        /// <summary>
        /// The tests expect u_val to equal 1/RT and heat_flux to equal the temperature difference
        /// over RT. For example, a slider at 7 gives 7/4.22.
        /// </summary>
        private const double RT = 4.22;  // the wall: 0.13 + 0.0125/0.25 + 0.16/0.04 + 0.04

        /// <summary>
        /// This is a fresh folder for each test instance, and nothing here creates it. Start reads
        /// the bridge's AI_Bridge subfolder beneath it.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "ut15_" + Guid.NewGuid().ToString("N"));
        private readonly GH_Document _doc = new GH_Document();
        private readonly wsp_Ut15_GH_AI_Bridge _bridge = new wsp_Ut15_GH_AI_Bridge();
        private readonly wsp_Ht04_UValue_ISO6946 _wall = new wsp_Ht04_UValue_ISO6946 { NickName = "wall" };
        private readonly GH_NumberSlider _width = new GH_NumberSlider { NickName = "width" };
        private readonly GH_Panel _note = new GH_Panel { NickName = "note", UserText = "old" };

        // The wall, a slider, a panel fed by the wall's U-value, and the bridge, which is solved last.
        public Ut15AiBridgeTests()
        {
            // The x of 200 is what the object map reports. It is also the column that the relative
            // move aligns the new label to.
            _wall.Attributes.Pivot = new PointF(200, 0);
            // Conductivities 0.25 and 0.04 with thicknesses of 12.5 and 160 give the layer
            // resistances 0.05 and 4.0 that make up RT.
            Give(_wall, ("t_cond", new[] { 0.25, 0.04 }), ("thickness", new[] { 12.5, 160.0 }));
            // The maximum is kept below 80 so that setting the slider to 80 with ExpandRange must
            // raise it.
            _width.Slider.Maximum = 10;
            _width.SetSliderValue(5);
            // Output 0 is the U-value, so the map shows this wire as coming from the wall's
            // "U-value" output.
            _note.AddSource(_wall.Params.Output[0]);
            // With recompute left on, the changed objects are solved in the same run, so the
            // asserts can read the new outputs straight away.
            Give(_bridge, ("inspect", true), ("execute", true), ("path", _path), ("recompute", true));
            // The order added here is the order of the map's "ids" list, which the map test checks
            // against _doc.Objects.
            foreach (var obj in new IGH_DocumentObject[] { _wall, _width, _note, _bridge }) _doc.AddObject(obj, false);
            Instances.ActiveCanvas.Document = _doc;
        }

        public void Dispose()
        {
            // Clearing the static document keeps the next test in the collection from seeing this
            // canvas.
            Instances.ActiveCanvas.Document = null;
            if (Directory.Exists(_path)) Directory.Delete(_path, true);
        }

        [Fact]
        public void ExecuteWithoutCommandFileWarns()
        {
            // Execute is on, but no command was written, so the bridge only warns and writes no
            // result.
            string session = Start();

            Assert.Equal(new[] { $"gh_command.json not found in '{session}'." }, _bridge.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.False(File.Exists(Path.Combine(session, "gh_result.json")));
        }

        [Fact]
        public void ExecuteBatchEditsTheCanvasAndReportsEachCommand()
        {
            // The note is selected and grouped, then deleted. This leaves the group holding just
            // the two newest objects.
            _note.Attributes.Selected = true;  // grouped, then deleted: it leaves the group
            string session = Start();
            JObject result = Execute(session, @"{'BatchId': 'b1', 'Commands': [
                {'CommandType': 'add_panel', 'NickName': 'label', 'Text': 'hello', 'X': 400, 'Y': 0},
                {'CommandType': 'add_number_slider', 'NickName': 'dT', 'Min': 0, 'Max': 40, 'Value': 12.3456, 'Decimals': 2},
                {'CommandType': 'connect_wire', 'SourceNickName': 'dT', 'TargetNickName': 'wall', 'TargetParam': 'delta_t'},
                {'CommandType': 'set_slider_value_by_name', 'TargetNickName': 'width', 'Value': 80, 'ExpandRange': true},
                {'CommandType': 'create_group', 'GroupName': 'added', 'RecentCount': 2, 'UseSelected': true},
                {'CommandType': 'delete_object', 'TargetNickName': 'note'},
                {'CommandType': 'move_object_relative', 'TargetNickName': 'label', 'AnchorComponent': 'wall', 'Side': 'below', 'DX': 0, 'DY': 20},
                {'CommandType': 'fold_canvas'}]}");

            Assert.Equal("b1", (string)result["BatchId"]);
            // Eight commands run in order. Only the last fails, and it does not stop the others.
            Assert.Equal(new[] { true, true, true, true, true, true, true, false }, result["Results"].Select(r => (bool)r["Success"]));
            Assert.Equal(1, (int)result["FailCount"]);
            Assert.StartsWith("Unknown CommandType: 'fold_canvas'.", (string)result["Results"][7]["Message"]);
            // The command file is renamed once it has run, so a later solution does not run it
            // again.
            Assert.True(File.Exists(Path.Combine(session, "gh_command.executed.json")));
            Assert.False(File.Exists(Path.Combine(session, "gh_command.json")));

            var label = _doc.Objects.OfType<GH_Panel>().Single(p => p.NickName == "label");
            var dT = _doc.Objects.OfType<GH_NumberSlider>().Single(s => s.NickName == "dT");
            Assert.Equal("hello", label.UserText);
            // The wall's pivot y is 0 and its box is 40 high. Adding DY 20 gives y 60, and x stays
            // at the wall's 200.
            Assert.Equal(new PointF(200, 60), label.Attributes.Pivot);  // below the wall's 40-high box, 20 apart
            // Decimals 2 rounds 12.3456 to 12.35.
            Assert.Equal(12.35m, dT.CurrentValue);
            // The heat flux is 12.35 / 4.22, through the new wire to delta_t.
            Assert.Equal(12.35 / RT, Out1<double>(_wall, "heat_flux"), 9);  // the wall follows the new slider
            Assert.Equal(80m, _width.CurrentValue);
            Assert.Equal(80m, _width.Slider.Maximum);
            var group = _doc.Objects.OfType<GH_Group>().Single();
            Assert.Equal("added", group.NickName);
            Assert.Equal(new[] { label.InstanceGuid, dT.InstanceGuid }, group.ObjectIDs);
            Assert.DoesNotContain(_note, _doc.Objects);
        }

        [Fact]
        public void InspectAndCanvasMapDescribeTheCanvas()
        {
            // Two conductivities against one thickness make this component fail with an error. The
            // "empty" component gets no inputs and so only warns.
            var bad = new wsp_Ht04_UValue_ISO6946 { NickName = "bad" };
            Give(bad, ("t_cond", new[] { 0.25, 0.04 }), ("thickness", new[] { 12.5 }));
            var empty = new wsp_Ht04_UValue_ISO6946 { NickName = "empty" };
            // Inserting at index 0 puts both ahead of the constructor's objects in the document
            // order.
            _doc.AddObject(bad, false, 0);
            _doc.AddObject(empty, false, 0);
            _width.Attributes.Selected = true;
            // The document name in the summary, "wall", is taken from this file path.
            _doc.FilePath = Path.Combine(_path, "wall.gh");

            string session = Start();
            Execute(session, "{'CommandType': 'get_canvas_map'}");

            var snapshot = JsonConvert.DeserializeObject<GhSnapshot>(File.ReadAllText(Path.Combine(session, "gh_snapshot.json")));
            var s = snapshot.Summary;
            // There are six objects: bad, empty, wall, width, note and bridge. Four of them are
            // components, since the slider and panel are not. The one selection is width, with one
            // warning from empty and one error from bad.
            Assert.Equal(("wall", 6, 1, 4, 1, 1), (s.DocumentName, s.ObjectCount, s.SelectedCount, s.ComponentCount, s.WarningCount, s.ErrorCount));
            Assert.Equal(new[]
            {
                "Warning empty: Input parameter t_cond failed to collect data",
                "Error bad: Conductivity (2 items) and Thickness (1 items) lists must have the same length."
            }, snapshot.Issues.Select(i => $"{i.Level} {i.ComponentNickName}: {i.Message}"));
            var selected = Assert.Single(snapshot.SelectedComponents);
            Assert.Equal(("width", "GH_NumberSlider", "5"), (selected.NickName, selected.TypeName, selected.Value));

            // gh_objects.json names objects by their index in "ids"; a wire is [source index, source param].
            var map = JObject.Parse(File.ReadAllText(Path.Combine(session, "gh_objects.json")));
            var ids = map["ids"].Select(t => (string)t).ToList();
            Assert.Equal(_doc.Objects.Select(o => o.InstanceGuid.ToString()), ids);
            // This finds the map entry whose integer id is the object's position in "ids".
            JToken Entry(IGH_DocumentObject o) => map["obj"].Single(e => (int)e["id"] == ids.IndexOf(o.InstanceGuid.ToString()));

            Assert.Equal(("Error", "Warning"), ((string)Entry(bad)["rl"], (string)Entry(empty)["rl"]));
            var wall = Entry(_wall);
            // A wall that solved cleanly has no runtime level, so the key is absent.
            Assert.Null(wall["rl"]);
            Assert.Equal(("wsp_Ht04_UValue_ISO6946", "BravoNex", 200.0), ((string)wall["t"], (string)wall["cat"], (double)wall["x"]));
            Assert.Equal(new[] { "Conductivity", "Thickness", "Heat Flow Direction", "Delta T" }, wall["in"].Select(p => (string)p["n"]));
            Assert.Equal("U-value", (string)wall["out"][0]);
            var note = Entry(_note);
            Assert.Equal(("GH_Panel", "old"), ((string)note["t"], (string)note["v"]));
            int wallIndex = ids.IndexOf(_wall.InstanceGuid.ToString());
            // The wire is written as [source index, source output name] inside the panel's input
            // entry.
            Assert.Equal($"[{{\"n\":\"Panel\",\"src\":[[{wallIndex},\"U-value\"]]}}]", note["in"].ToString(Formatting.None));
            Assert.Equal("Panel", (string)note["out"].Single());
            var width = Entry(_width);
            Assert.Equal(("5", "Number Slider"), ((string)width["v"], (string)width["out"].Single()));
            // A slider has no inputs, so "in" is left out rather than written as empty.
            Assert.Null(width["in"]);
        }

        [Fact]
        public void SavedDocumentInsertsBackWithNewIdsWhereTheyCollide()
        {
            // With recompute off, the output check at the end still passes, because inserted
            // objects get solved afterwards.
            Give(_bridge, ("recompute", false));  // the inserted objects are solved all the same, after this solution
            string session = Start();
            string file = Path.Combine(_path, "saved.gh");
            JObject result = Execute(session, $@"[
                {{'CommandType': 'save_document', 'FilePath': {JsonConvert.ToString(file)}}},
                {{'CommandType': 'delete_object', 'TargetNickName': 'note'}},
                {{'CommandType': 'insert_file', 'FilePath': {JsonConvert.ToString(file)}}}]");

            Assert.All(result["Results"], r => Assert.True((bool)r["Success"], (string)r["Message"]));
            Assert.Equal("Inserted 'saved.gh' — 4 object(s) added to canvas.", (string)result["Results"][2]["Message"]);
            // Three objects remain after the delete (wall, width and bridge), plus the four saved
            // ones.
            Assert.Equal(3 + 4, _doc.ObjectCount);

            // The saved wall, slider and bridge collide with those still here and take new ids; the deleted panel keeps its own.
            var walls = _doc.Objects.Where(o => o.NickName == "wall").ToList();
            Assert.Equal(2, walls.Select(o => o.InstanceGuid).Distinct().Count());
            Assert.Equal(2, _doc.Objects.Where(o => o.NickName == "width").Select(o => o.InstanceGuid).Distinct().Count());
            Assert.Equal(2, _doc.Objects.OfType<wsp_Ut15_GH_AI_Bridge>().Select(o => o.InstanceGuid).Distinct().Count());
            Assert.Equal(_note.InstanceGuid, _doc.Objects.OfType<GH_Panel>().Single().InstanceGuid);
            // walls[1] is the inserted copy. Its U-value is computed from the saved inputs.
            Assert.Equal(1 / RT, Out1<double>((GH_Component)walls[1], "u_val"), 9);
        }

        [Fact]
        public void LegacySliderCommandsSetTheSlidersOfTheNickName()
        {
            // Input 3 is Delta T, the fourth input name in the map order, so the slider now drives
            // the heat flux.
            _wall.Params.Input[3].AddSource(_width);
            string session = Start();
            // 'WIDTH' differs from 'width' only in case, yet it succeeds, so the name match
            // ignores case.
            JObject result = Execute(session, @"[
                {'CommandType': 'setslidervalue', 'TargetNickName': 'WIDTH', 'Value': 7},
                {'CommandType': 'setgenevalues', 'TargetNickName': 'gene', 'Value': 1}]");

            Assert.Equal(new[] { true, false }, result["Results"].Select(r => (bool)r["Success"]));
            Assert.Equal("No number slider named 'gene'.", (string)result["Results"][1]["Message"]);
            Assert.Equal(7m, _width.CurrentValue);
            Assert.Equal(7 / RT, Out1<double>(_wall, "heat_flux"), 9);   // the wired wall follows the slider
        }

        // ── Helpers ────────────────────────────────────────────────────────────────

        // Solves the document once; the bridge opens its session folder and names it in CURRENT_SESSION.txt.
        private string Start()
        {
            // Passing true expires every object, so the bridge runs even when nothing changed
            // since the last solve.
            _doc.NewSolution(true);
            return File.ReadAllText(Path.Combine(_path, "AI_Bridge", "CURRENT_SESSION.txt")).Trim();
        }

        // Writes gh_command.json into the session folder, solves again, and reads gh_result.json.
        private JObject Execute(string session, string commands)
        {
            // Parsing and re-serialising turns the tests' single-quoted JSON into standard
            // double-quoted JSON before the bridge reads it.
            File.WriteAllText(Path.Combine(session, "gh_command.json"), JToken.Parse(commands).ToString());
            _doc.NewSolution(true);
            // The result is read only after the solve, because the bridge writes gh_result.json
            // during that solution.
            return JObject.Parse(File.ReadAllText(Path.Combine(session, "gh_result.json")));
        }
    }
}
