/*
 * Runs a component the way Grasshopper does: it adds the component to a new document, sets
 * persistent data on the named inputs, solves the document and reads the flattened outputs back.
 * Tests may call Give again and re-solve the returned document.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace BravoNex.Tests
{
    // Drives a component as Grasshopper does: in a document, inputs given data, the document solved, outputs read.
    internal static class Host
    {
        public static GH_Document Solve(GH_Component component, params (string input, object value)[] inputs)
        {
            var doc = new GH_Document();
            doc.AddObject(component, false);
            Give(component, inputs);
            // Passing true expires every object, so the component recomputes even on a repeat
            // solve of the same document.
            doc.NewSolution(true);
            return doc;
        }

        // A list or array gives several items; anything else one item.
        public static void Give(GH_Component component, params (string input, object value)[] inputs)
        {
            foreach (var (input, value) in inputs)
            {
                // Matches either Name or NickName; Single throws if the input does not exist.
                var param = (GH_Param)component.Params.Input.Single(p => p.Name == input || p.NickName == input);
                // A string is excluded because it is also IEnumerable and would otherwise be split
                // into characters.
                param.SetPersistentData(value is IEnumerable list && !(value is string) ? list.Cast<object>().ToArray() : new[] { value });
            }
        }

        /// <summary>
        /// AllData flattens every branch into one list.
        /// </summary>
        public static List<object> Out(GH_Component component, string output) =>
            component.Params.Output.Single(p => p.Name == output || p.NickName == output).VolatileData.AllData();

        /// <summary>
        /// Single throws unless the output holds exactly one item.
        /// </summary>
        public static T Out1<T>(GH_Component component, string output) => (T)Out(component, output).Single();

        public static List<double> Numbers(GH_Component component, string output) => Out(component, output).Cast<double>().ToList();
    }
}
