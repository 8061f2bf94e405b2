// Stand-in for the Revit API's fill patterns (Autodesk.Revit.DB), which no registry serves: only the
// members that Motif calls, holding the grids so that they can be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget { Drafting, Model }

    public enum FillPatternHostOrientation { ToView, ToHost }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class FillGrid
    {
        private List<double> segments = new List<double>();

        /// <summary>Radians.</summary>
        public double Angle { get; set; }
        /// <summary>Origin, shift, offset and segments are in feet.</summary>
        public UV Origin { get; set; } = new UV(0, 0);
        public double Shift { get; set; }
        public double Offset { get; set; }
        public void SetSegments(IList<double> segments) { this.segments = segments.ToList(); }
        public IList<double> GetSegments() { return segments.ToList(); }
    }

    public class FillPattern
    {
        private List<FillGrid> grids = new List<FillGrid>();

        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation)
        {
            Name = name;
            Target = target;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public void SetFillGrids(IList<FillGrid> grids) { this.grids = grids.ToList(); }
        public IList<FillGrid> GetFillGrids() { return grids.ToList(); }
    }

    public class FillPatternElement : Element
    {
        private FillPattern pattern;

        public static FillPatternElement Create(Document document, FillPattern pattern)
        {
            if (GetFillPatternElementByName(document, pattern.Target, pattern.Name) != null)
                throw new ArgumentException("A fill pattern named \"" + pattern.Name + "\" already exists.");
            var element = Add(document, new FillPatternElement(), pattern.Name);
            element.pattern = pattern;
            return element;
        }

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
        {
            return new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(element => element.pattern.Target == target && element.Name == name);
        }

        public FillPattern GetFillPattern() { return pattern; }

        public void SetFillPattern(FillPattern pattern)
        {
            Modify();
            if (pattern.Target != this.pattern.Target) throw new ArgumentException("The target cannot change.");
            this.pattern = pattern;
            Name = pattern.Name;
        }
    }
}
