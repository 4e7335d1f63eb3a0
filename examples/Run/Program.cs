// Example host for BravoNex: does Grasshopper's part with the stand-in in stubs/Grasshopper.
// It loads the plug-in, opens a document file, solves it and prints every component's messages and outputs;
// then each line of standard input solves the document again and prints again, until the input ends.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;

namespace BravoNex.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Run.exe <document.json>");
                return 2;
            }

            // The host loads the plug-in assembly, so that the document's component types can be found.
            Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BravoNex.dll"));

            var io = new GH_DocumentIO();
            if (!io.Open(args[0]))
            {
                Console.Error.WriteLine("Could not open " + args[0]);
                return 1;
            }

            GH_Document doc = io.Document;
            Instances.DocumentServer.AddDocument(doc);
            Instances.ActiveCanvas.Document = doc;
            doc.NewSolution(true);
            Print(doc);

            // Each line of input is a user's recompute: the active document is solved again, all objects expired.
            while (Console.ReadLine() != null)
            {
                doc = Instances.ActiveCanvas.Document;
                doc.NewSolution(true);
                Print(doc);
            }
            return 0;
        }

        private static void Print(GH_Document doc)
        {
            foreach (var obj in doc.Objects)
            {
                if (!(obj is GH_Component component)) continue;
                Console.WriteLine($"=== {component.NickName} ({component.Name})");
                foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    foreach (var message in component.RuntimeMessages(level))
                        Console.WriteLine($"  [{level}] {message}");

                foreach (var output in component.Params.Output)
                {
                    Console.WriteLine($"  {output.Name}:");
                    var data = output.VolatileData;
                    foreach (var path in data.Paths)
                    {
                        string prefix = output.Access == GH_ParamAccess.tree ? "    " + path + " " : "    ";
                        foreach (var item in data.Branch(path))
                            Console.WriteLine(prefix + Format(item).Replace("\n", "\n" + prefix));
                        if (output.Access == GH_ParamAccess.tree && data.Branch(path).Count == 0)
                            Console.WriteLine(prefix + "(empty)");
                    }
                }
            }
        }

        private static string Format(object item)
        {
            if (item == null) return "<null>";
            if (item is double d) return d.ToString("G10", CultureInfo.InvariantCulture);
            return Convert.ToString(item, CultureInfo.InvariantCulture).TrimEnd();
        }
    }
}
