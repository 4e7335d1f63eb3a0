using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace BravoNex.AI
{
    /// <summary>
    /// Runs the slider commands: "setslidervalue", and "setgenevalues" (Galapagos genes are number sliders).
    /// Every number slider of the active document whose NickName matches takes the value.
    /// </summary>
    public static class GhMutator
    {
        // ── Execute ────────────────────────────────────────────────────────────────

        public static GhMutationResult Execute(GhMutationCommand command)
        {
            // ExecutedAt is stamped when the command starts, in UTC, even if it then fails.
            var result = new GhMutationResult { CommandId = command.CommandId, ExecutedAt = DateTime.UtcNow };

            // Case and surrounding spaces are ignored. Both accepted types run the same path
            // below.
            string type = (command.CommandType ?? string.Empty).Trim().ToLowerInvariant();
            if (type != "setslidervalue" && type != "setgenevalues")
                return Fail(result, $"Unknown command type '{command.CommandType}': expected setslidervalue or setgenevalues.");

            GH_Document doc = GhInspector.ActiveDocument();
            if (doc == null)
                return Fail(result, "No active Grasshopper document.");

            decimal value;
            // NaN, infinities and values beyond the decimal range throw here and fail the command
            // before any slider is touched.
            try { value = (decimal)command.Value; }
            catch (OverflowException) { return Fail(result, $"{command.Value} cannot be a slider value."); }

            var sliders = new List<GH_NumberSlider>();
            // Matching ignores case and takes every match, in document order.
            foreach (var obj in doc.Objects)
                if (obj is GH_NumberSlider slider &&
                    string.Equals(slider.NickName, command.TargetNickName, StringComparison.OrdinalIgnoreCase))
                    sliders.Add(slider);

            if (sliders.Count == 0)
                return Fail(result, $"No number slider named '{command.TargetNickName}'.");

            // A slider keeps its value within its range and decimals: report what it holds.
            var held = new List<string>();
            foreach (var slider in sliders)
            {
                slider.SetSliderValue(value);
                // Each slider is only expired here; one solution is scheduled after the loop for
                // all of them.
                slider.ExpireSolution(false);
                held.Add(slider.CurrentValue.ToString(CultureInfo.InvariantCulture));
            }

            // What the sliders feed solves again once the current solution is done.
            doc.ScheduleSolution(1, d => d.NewSolution(false));

            result.Success = true;
            result.Message = $"Set {sliders.Count} slider(s) named '{command.TargetNickName}': value {string.Join(", ", held)}.";
            return result;
        }

        private static GhMutationResult Fail(GhMutationResult result, string message)
        {
            result.Success = false;
            result.Message = message;
            return result;
        }
    }
}
