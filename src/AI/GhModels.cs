using System;
using System.Collections.Generic;

namespace BravoNex.AI
{
    // ── Canvas snapshot ────────────────────────────────────────────────────────────

    /// <summary>What the canvas holds at one moment: counts, messages, selection and every object.</summary>
    public class GhSnapshot
    {
        /// <summary>Null when there is no active document.</summary>
        public GhCanvasSummary Summary { get; set; }
        /// <summary>
        /// For each component errors come before warnings; components follow document order.
        /// </summary>
        public List<GhIssue> Issues { get; set; } = new List<GhIssue>();
        /// <summary>
        /// Holds the same instances as AllObjects, not copies.
        /// </summary>
        public List<GhComponentInfo> SelectedComponents { get; set; } = new List<GhComponentInfo>();
        /// <summary>
        /// The bridge sets this to null before writing gh_snapshot.json, so the file carries no
        /// full object list.
        /// </summary>
        public List<GhComponentInfo> AllObjects { get; set; } = new List<GhComponentInfo>();
    }

    public class GhCanvasSummary
    {
        public string DocumentName { get; set; }
        public int ObjectCount { get; set; }
        public int SelectedCount { get; set; }
        public int ComponentCount { get; set; }

        /// <summary>Warning messages over all components.</summary>
        public int WarningCount { get; set; }

        /// <summary>Error messages over all components.</summary>
        public int ErrorCount { get; set; }
    }

    /// <summary>One warning or error message of one component.</summary>
    public class GhIssue
    {
        /// <summary>
        /// The message level's enum name as text: "Error" or "Warning".
        /// </summary>
        public string Level { get; set; }
        public string ComponentNickName { get; set; }
        public string Message { get; set; }
    }

    // ── Canvas objects ─────────────────────────────────────────────────────────────

    /// <summary>One object of the canvas: a component, a free param (slider, panel) or a group.</summary>
    public class GhComponentInfo
    {
        /// <summary>The InstanceGuid as text.</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }

        /// <summary>The class name of the object.</summary>
        public string TypeName { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        /// <summary>
        /// Both pivot values stay 0 for an object without attributes.
        /// </summary>
        public double PivotX { get; set; }
        public double PivotY { get; set; }

        /// <summary>"OK", the worst message level of a component ("Remark", "Warning", "Error"), or "N/A" for an object that is no component.</summary>
        public string RuntimeLevel { get; set; }

        /// <summary>A slider's value or a panel's text; null for other objects.</summary>
        public string Value { get; set; }

        /// <summary>The params that take data in: a component's inputs, a panel itself.</summary>
        public List<GhParamInfo> Inputs { get; set; } = new List<GhParamInfo>();

        /// <summary>The params that give data out: a component's outputs, a slider or panel itself.</summary>
        public List<GhParamInfo> Outputs { get; set; } = new List<GhParamInfo>();
    }

    public class GhParamInfo
    {
        /// <summary>
        /// The param's Name, not its NickName.
        /// </summary>
        public string Name { get; set; }

        /// <summary>The wires into the param (none for an output).</summary>
        public List<GhSourceInfo> Sources { get; set; } = new List<GhSourceInfo>();
    }

    /// <summary>The far end of a wire.</summary>
    public class GhSourceInfo
    {
        /// <summary>The InstanceGuid, as text, of the object that owns the source param.</summary>
        public string SourceId { get; set; }

        /// <summary>The Name of the source param.</summary>
        public string SourceParam { get; set; }
    }

    // ── Slider mutations ───────────────────────────────────────────────────────────

    /// <summary>A command that sets the number sliders of one NickName ("setslidervalue", or "setgenevalues" for Galapagos genes).</summary>
    public class GhMutationCommand
    {
        /// <summary>
        /// Copied into the result unchanged so callers can pair each result with its command.
        /// </summary>
        public string CommandId { get; set; }
        public string CommandType { get; set; }
        public string TargetNickName { get; set; }
        /// <summary>
        /// Converted to decimal before use; NaN, infinities and values beyond the decimal range
        /// fail the command.
        /// </summary>
        public double Value { get; set; }
    }

    public class GhMutationResult
    {
        public string CommandId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Stamped in UTC when execution starts.
        /// </summary>
        public DateTime ExecutedAt { get; set; }
    }
}
