// Stand-in for the Grasshopper host (Grasshopper.Kernel.Special, Grasshopper.GUI.Base): the panel, the number
// slider and the group of the canvas. Not Grasshopper itself; only the called members, behaving as the host does.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Data;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer }

    // The range and precision of a number slider.
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public int DecimalPlaces { get; set; } = 3;
    }
}

namespace Grasshopper.Kernel.Special
{
    // A panel shows its sources' data as text; without sources its output is its own text.
    public class GH_Panel : GH_Param
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input") { }

        public string UserText { get; set; } = string.Empty;

        internal override Type DataType => typeof(string);

        internal override void ComputeData()
        {
            if (Sources.Count > 0) { base.ComputeData(); return; }
            VolatileData.Clear();
            VolatileData.Add(UserText, new GH_Path(0));
        }
    }

    // A number slider's output is its value, rounded to its decimals and kept within its range.
    public class GH_NumberSlider : GH_Param
    {
        private decimal _value = 0.25m;

        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input") { }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        public decimal CurrentValue
        {
            get
            {
                int decimals = Slider.Type == GH_SliderAccuracy.Integer ? 0 : Slider.DecimalPlaces;
                decimal value = Math.Round(_value, decimals, MidpointRounding.AwayFromZero);
                return Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, value));
            }
        }

        public bool SetSliderValue(decimal value)
        {
            _value = value;
            ExpireDownstream();
            return true;
        }

        internal override Type DataType => typeof(double);

        internal override void ComputeData()
        {
            VolatileData.Clear();
            VolatileData.Add((double)CurrentValue, new GH_Path(0));
        }
    }

    // A coloured frame around a set of objects, named by their InstanceGuids.
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }

        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public List<Guid> ObjectIDs { get; } = new List<Guid>();

        public void AddObject(Guid id)
        {
            if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
        }

        internal override IEnumerable<GH_Param> OutputParams() { yield break; }
        internal override IEnumerable<GH_Param> InputParams() { yield break; }
        internal override void ComputeData() { }
    }
}
