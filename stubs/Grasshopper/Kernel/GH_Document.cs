// Stand-in for the Grasshopper host (Grasshopper.Kernel): the document that holds the canvas objects and solves
// them in the order of their wires. Not Grasshopper itself; only the called members, behaving as the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;
        public string FilePath { get; set; }
        internal bool IsSolving { get; private set; }

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            var docObject = (GH_DocumentObject)obj;
            docObject.Document = this;
            docObject.Expired = true;
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            return true;
        }

        // Removes the object, its wires and its place in every group; what it fed is expired.
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            foreach (var group in _objects.OfType<Special.GH_Group>()) group.ObjectIDs.Remove(obj.InstanceGuid);
            var docObject = (GH_DocumentObject)obj;
            docObject.ExpireDownstream();
            foreach (var input in docObject.InputParams()) input.RemoveAllSources();
            foreach (var output in docObject.OutputParams())
                foreach (var recipient in output.Recipients.ToList()) recipient.RemoveSource(output);
            docObject.Document = null;
            return true;
        }

        // Moves every object of the other document into this one; an object whose InstanceGuid is taken here gets
        // a new one, and the groups that name it follow.
        public void MergeDocument(GH_Document other, bool update, bool selectNewObjects)
        {
            var incoming = other._objects.ToList();
            foreach (var obj in incoming)
            {
                if (FindObject(obj.InstanceGuid, true) == null) continue;
                Guid old = obj.InstanceGuid;
                obj.NewInstanceGuid();
                foreach (var group in incoming.OfType<Special.GH_Group>())
                {
                    int at = group.ObjectIDs.IndexOf(old);
                    if (at >= 0) group.ObjectIDs[at] = obj.InstanceGuid;
                }
            }
            if (selectNewObjects)
                foreach (var obj in _objects) obj.Attributes.Selected = false;
            foreach (var obj in incoming)
            {
                other._objects.Remove(obj);
                AddObject(obj, false);
                if (selectNewObjects) obj.Attributes.Selected = true;
            }
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component component)
                    foreach (var param in component.Params.Input.Concat(component.Params.Output))
                        if (param.InstanceGuid == id) return param;
            }
            return null;
        }

        // Runs the callback after the current solution, then solves again what it expired.
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // The delay is ignored here. The callback runs after the current solution ends, or at
            // once through a new solution when none is running, while Grasshopper waits the given
            // milliseconds first.
            _scheduled.Add(callback);
            if (!IsSolving) NewSolution(false);
        }

        // Solves every expired object after its upstream objects; then runs what ScheduleSolution queued.
        public void NewSolution(bool expireAllObjects)
        {
            if (IsSolving) return;
            if (expireAllObjects)
                foreach (GH_DocumentObject obj in _objects) obj.Expired = true;

            for (int round = 0; round < 100; round++)
            {
                IsSolving = true;
                try
                {
                    var visited = new HashSet<GH_DocumentObject>();
                    foreach (GH_DocumentObject obj in _objects.ToList()) Solve(obj, visited);
                }
                finally { IsSolving = false; }

                if (_scheduled.Count == 0) return;
                var callbacks = _scheduled.ToList();
                _scheduled.Clear();
                foreach (var callback in callbacks) callback(this);
            }
        }

        private static void Solve(GH_DocumentObject obj, HashSet<GH_DocumentObject> visited)
        {
            if (!obj.Expired || !visited.Add(obj)) return;
            foreach (var input in obj.InputParams())
                foreach (GH_Param source in input.Sources)
                    Solve(source.TopLevelObject, visited);
            obj.Expired = false;
            obj.ComputeData();
        }
    }

    // Reads and writes documents in the stand-in's own JSON format (see the README).
    public class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) { Document = document; }

        public GH_Document Document { get; private set; }

        public bool Open(string path)
        {
            Document = GH_Archive.ReadDocument(path);
            return Document != null;
        }

        public bool SaveQuiet(string path)
        {
            GH_Archive.WriteDocument(Document, path);
            Document.FilePath = path;
            return true;
        }
    }

    public class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public void AddDocument(GH_Document document) => _documents.Add(document);
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public Kernel.GH_Document Document { get; set; }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; } = new GUI.Canvas.GH_Canvas();
        public static Kernel.GH_DocumentServer DocumentServer { get; } = new Kernel.GH_DocumentServer();
        /// <summary>
        /// This method does nothing in this stub, which has no canvas to draw. In Grasshopper, it
        /// redraws the active canvas.
        /// </summary>
        public static void RedrawCanvas() { }
    }
}
