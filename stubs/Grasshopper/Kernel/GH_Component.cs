// Stand-in for the Grasshopper host (Grasshopper.Kernel): components, their param managers and the data access
// handed to SolveInstance. Not Grasshopper itself; only the called members, behaving as the host does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages =
            new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages) _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        // The messages of the last solution at one level.
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages) return _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        // The worst level among the messages of the last solution.
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (_messages) return _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Key); }
        }

        internal override IEnumerable<GH_Param> OutputParams() => Params.Output.Cast<GH_Param>();
        internal override IEnumerable<GH_Param> InputParams() => Params.Input.Cast<GH_Param>();

        // As in Grasshopper: inputs collect their data; a non-optional input without data stops the solution.
        internal override void ComputeData()
        {
            lock (_messages) _messages.Clear();
            foreach (GH_Param output in Params.Output) output.VolatileData.Clear();
            foreach (GH_Param input in Params.Input) input.ComputeData();

            foreach (GH_Param input in Params.Input)
                if (!input.Optional && input.VolatileData.AllData().All(item => item == null))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    return;
                }

            // SolveInstance runs just once per solution here, while Grasshopper runs it once per
            // iteration over the inputs' data. In Grasshopper, item inputs are matched item by
            // item and list inputs are handed one branch at a time. A component that handles
            // several items in Grasshopper therefore sees only its first item in this stub.
            try { SolveInstance(new GH_DataAccess(this)); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
        }
    }

    // ---------- the input and output lists of a component ----------
    public class GH_ComponentParamServer
    {
        private readonly GH_Component _owner;

        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterOutputParam(IGH_Param param)
        {
            ((GH_Param)param).Owner = _owner;
            Output.Add(param);
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            return Output.Remove(param);
        }

        /// <summary>
        /// This method does nothing in this stub. In Grasshopper, the call updates the component
        /// after its input or output lists have changed, for example its layout.
        /// </summary>
        public void OnParametersChanged() { }
    }

    public abstract class GH_ParamManager
    {
        protected readonly GH_Component Owner;

        internal GH_ParamManager(GH_Component owner) { Owner = owner; }

        protected abstract List<IGH_Param> Params { get; }

        public int ParamCount => Params.Count;
        public IGH_Param this[int index] => Params[index];

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, @default);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, @default);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, @default);
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access);
        public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Box(), name, nickname, description, access);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);

        // A default becomes the param's persistent data.
        private int Add(GH_Param param, string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            if (defaults.Length > 0) param.SetPersistentData(defaults);
            ((GH_Param)param).Owner = Owner;
            Params.Add(param);
            return Params.Count - 1;
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(GH_Component owner) : base(owner) { }
        protected override List<IGH_Param> Params => Owner.Params.Input;
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
        protected override List<IGH_Param> Params => Owner.Params.Output;
    }

    // ---------- what SolveInstance reads and writes ----------
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(string name, IGH_DataTree tree);
    }

    // The stand-in solves a component once: an item input reads its first item, a list input all of its items.
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;

        public GH_DataAccess(GH_Component component) { _component = component; }

        public bool GetData<T>(int index, ref T destination) => GetData(Input(index), ref destination);
        public bool GetData<T>(string name, ref T destination) => GetData(Input(name), ref destination);
        public bool GetDataList<T>(int index, List<T> list) => GetDataList(Input(index), list);
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(Input(name), list);
        public bool SetData(int index, object data) => SetData(Output(index), data);
        public bool SetData(string name, object data) => SetData(Output(name), data);
        public bool SetDataList(int index, IEnumerable data) => SetDataList(Output(index), data);
        public bool SetDataList(string name, IEnumerable data) => SetDataList(Output(name), data);
        public bool SetDataTree(int index, IGH_DataTree tree) => SetDataTree(Output(index), tree);
        public bool SetDataTree(string name, IGH_DataTree tree) => SetDataTree(Output(name), tree);

        private GH_Param Input(int index) => (GH_Param)_component.Params.Input[index];
        private GH_Param Output(int index) => index < _component.Params.Output.Count ? (GH_Param)_component.Params.Output[index] : null;
        private GH_Param Input(string name) => Find(_component.Params.Input, name);
        private GH_Param Output(string name) => Find(_component.Params.Output, name);

        private static GH_Param Find(List<IGH_Param> list, string name) =>
            (GH_Param)(list.FirstOrDefault(p => p.Name == name) ?? list.FirstOrDefault(p => p.NickName == name));

        private static bool GetData<T>(GH_Param param, ref T destination)
        {
            var items = param?.VolatileData.AllData();
            if (items == null || items.Count == 0 || !GH_Convert.TryCast(items[0], typeof(T), out object value)) return false;
            destination = (T)value;
            return true;
        }

        private static bool GetDataList<T>(GH_Param param, List<T> list)
        {
            // AllData gathers the items of every branch into one list, while Grasshopper hands a
            // list input one branch per iteration. With items in paths {0} and {1}, this stub
            // returns both branches joined as one list.
            var items = param?.VolatileData.AllData();
            if (items == null || items.Count == 0) return false;
            foreach (var item in items)
            {
                if (GH_Convert.TryCast(item, typeof(T), out object value)) list.Add((T)value);
                else if (item == null && default(T) == null) list.Add(default(T));
            }
            return true;
        }

        private static bool SetData(GH_Param param, object data)
        {
            if (param == null) return false;
            var tree = new DataTree<object>();
            // Each call replaces the output's whole data with this one item at path {0}, since
            // SetVolatileData clears first. In Grasshopper, SetData puts the item under the path
            // of the current iteration, so the output builds up over the iterations.
            tree.Add(data, new GH_Path(0));
            param.SetVolatileData(tree);
            return true;
        }

        private static bool SetDataList(GH_Param param, IEnumerable data)
        {
            if (param == null) return false;
            var tree = new DataTree<object>();
            tree.EnsurePath(new GH_Path(0));
            if (data != null) tree.AddRange(data.Cast<object>(), new GH_Path(0));
            param.SetVolatileData(tree);
            return true;
        }

        private static bool SetDataTree(GH_Param param, IGH_DataTree tree)
        {
            if (param == null) return false;
            param.SetVolatileData(tree);
            return true;
        }
    }
}
