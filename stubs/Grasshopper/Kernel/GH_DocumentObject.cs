// Stand-in for the Grasshopper host (Grasshopper.Kernel): the document objects that BravoNex and its
// example runner touch. Not Grasshopper itself; only the called members, behaving as the host does.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_DataMapping { None, Flatten, Graft }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        bool Selected { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        void ExpireLayout();
    }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        void NewInstanceGuid();
        void NewInstanceGuid(Guid id);
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
    }

    // ---------- attributes: where an object sits on the canvas ----------
    public class GH_ObjectAttributes : IGH_Attributes
    {
        private readonly GH_DocumentObject _owner;

        public GH_ObjectAttributes(GH_DocumentObject owner) { _owner = owner; }

        // The stand-in draws nothing: every object occupies a box of this size below-right of its pivot.
        public const float Width = 120f;
        public const float Height = 40f;

        public PointF Pivot { get; set; }
        public RectangleF Bounds => new RectangleF(Pivot.X, Pivot.Y, Width, Height);
        public bool Selected { get; set; }
        public IGH_DocumentObject DocObject => _owner;

        // A component's param answers with its component's attributes.
        public IGH_Attributes GetTopLevel => _owner.TopLevelObject.Attributes;

        public void ExpireLayout() { }
    }

    // ---------- base of every object on the canvas ----------
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document Document;
        internal bool Expired = true;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            InstanceGuid = Guid.NewGuid();
            CreateAttributes();
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; }
        public IGH_Attributes Attributes { get; private set; }

        public void CreateAttributes() { Attributes = new GH_ObjectAttributes(this); }
        public void NewInstanceGuid() { InstanceGuid = Guid.NewGuid(); }
        public void NewInstanceGuid(Guid id) { InstanceGuid = id; }
        public GH_Document OnPingDocument() => TopLevelObject.Document;

        // The object on the canvas: a component's param answers with its component.
        internal virtual GH_DocumentObject TopLevelObject => this;

        // Expires this object and everything downstream of it; with recompute the document solves again
        // (unless it is solving already, as in Grasshopper).
        public void ExpireSolution(bool recompute)
        {
            TopLevelObject.ExpireDownstream();
            var doc = OnPingDocument();
            if (recompute && doc != null && !doc.IsSolving) doc.NewSolution(false);
        }

        internal void ExpireDownstream()
        {
            Expired = true;
            foreach (var output in OutputParams())
                foreach (GH_Param recipient in output.Recipients)
                {
                    var owner = recipient.TopLevelObject;
                    if (!owner.Expired) owner.ExpireDownstream();
                }
        }

        // Params whose data leaves this object (a component's outputs, or a free param itself) and that take data in.
        internal abstract IEnumerable<GH_Param> OutputParams();
        internal abstract IEnumerable<GH_Param> InputParams();

        // Computes this object's output data; its upstream objects are solved already.
        internal abstract void ComputeData();
    }
}
