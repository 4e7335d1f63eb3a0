using System.IO;
using Grasshopper.Kernel;

namespace BravoNex.AI
{
    /// <summary>Takes a snapshot of the active Grasshopper document.</summary>
    public static class GhCapture
    {
        // ── Snapshot ───────────────────────────────────────────────────────────────

        /// <summary>
        /// Summary, warning and error messages, selected objects and all objects of the active document.
        /// Without an active document the Summary is null and the lists are empty.
        /// </summary>
        public static GhSnapshot GetSnapshot()
        {
            // Returned even without a document, so callers always get non-null lists; only Summary
            // stays null.
            var snapshot = new GhSnapshot();
            GH_Document doc = GhInspector.ActiveDocument();
            if (doc == null) return snapshot;

            // ObjectCount comes from the document itself, while the other counts are tallied in
            // the loop below.
            var summary = new GhCanvasSummary
            {
                DocumentName = DocumentName(doc),
                ObjectCount = doc.ObjectCount
            };

            foreach (var obj in doc.Objects)
            {
                // One description serves both lists, so an entry in SelectedComponents is the same
                // instance as in AllObjects.
                GhComponentInfo info = GhInspector.Describe(obj);
                snapshot.AllObjects.Add(info);

                if (obj.Attributes != null && obj.Attributes.Selected)
                {
                    summary.SelectedCount++;
                    snapshot.SelectedComponents.Add(info);
                }

                // Only IGH_Component adds to ComponentCount and the issue list; free params,
                // panels and groups count as objects only.
                if (!(obj is IGH_Component component)) continue;
                summary.ComponentCount++;

                // Errors are listed before warnings for each component. Remarks are not collected.
                foreach (string message in component.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                {
                    snapshot.Issues.Add(Issue(GH_RuntimeMessageLevel.Error, component, message));
                    summary.ErrorCount++;
                }
                foreach (string message in component.RuntimeMessages(GH_RuntimeMessageLevel.Warning))
                {
                    snapshot.Issues.Add(Issue(GH_RuntimeMessageLevel.Warning, component, message));
                    summary.WarningCount++;
                }
            }

            snapshot.Summary = summary;
            return snapshot;
        }

        // ── Helpers ────────────────────────────────────────────────────────────────

        // The file name without extension, or "Untitled" for a document never saved.
        private static string DocumentName(GH_Document doc)
        {
            return string.IsNullOrEmpty(doc.FilePath) ? "Untitled" : Path.GetFileNameWithoutExtension(doc.FilePath);
        }

        private static GhIssue Issue(GH_RuntimeMessageLevel level, IGH_Component component, string message)
        {
            return new GhIssue
            {
                Level = level.ToString(),
                ComponentNickName = component.NickName,
                Message = message
            };
        }
    }
}
