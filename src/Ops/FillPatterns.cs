using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Motif.Ops
{
    /// <summary>The op revit.fillpattern.upsert: one fill pattern alone.</summary>
    internal static class FillPatternOps
    {
        /// <summary>Args <c>{ pattern }</c>, the pattern in the same form as a material's
        /// surfacePattern; returns <c>{ patternId, warnings }</c>.</summary>
        public static object Upsert(Document document, JObject args)
        {
            if (args == null) throw Args.Bad("The arguments are missing.");
            PatternRequest request = MaterialRequest.ParsePattern(Args.Object(args["pattern"], "pattern", true), "pattern");

            var warnings = new List<string>();
            FillPatternElement element = FillPatterns.Upsert(document, request, warnings);
            return new JObject { ["patternId"] = MaterialOps.IdNumber(element.Id), ["warnings"] = new JArray(warnings) };
        }
    }

    /// <summary>Turns a pattern request into a Revit fill pattern element.</summary>
    internal static class FillPatterns
    {
        /// <summary>Creates the pattern, or replaces the grids of the one Motif made under that name
        /// and target. One that Motif did not make is used as it is, with a warning.</summary>
        public static FillPatternElement Upsert(Document document, PatternRequest request, List<string> warnings)
        {
            FillPatternTarget target = request.Model ? FillPatternTarget.Model : FillPatternTarget.Drafting;
            FillPatternElement element = FillPatternElement.GetFillPatternElementByName(document, target, request.Name);
            if (element != null && !MotifMark.IsMadeByMotif(element))
            {
                warnings.Add("The fill pattern \"" + request.Name + "\" was already in this project and was not made by Motif, so it was used as it is.");
                return element;
            }

            // Model patterns keep their size on the host; drafting patterns keep theirs on the sheet.
            var pattern = new FillPattern(request.Name, target,
                    request.Model ? FillPatternHostOrientation.ToHost : FillPatternHostOrientation.ToView);
            pattern.SetFillGrids(request.Families.Select(Grid).ToList());

            // Its own transaction, so that a material's transaction group can take it in.
            using (var transaction = new Transaction(document, "Motif fill pattern"))
            {
                transaction.Start();
                if (element == null)
                {
                    element = FillPatternElement.Create(document, pattern);
                    MotifMark.Mark(element);
                }
                else
                {
                    // Replacing the pattern keeps the element, so materials that use it keep it.
                    element.SetFillPattern(pattern);
                }
                transaction.Commit();
            }
            return element;
        }

        /// <summary>Degrees to radians and millimetres to Revit's internal feet.</summary>
        private static FillGrid Grid(FamilyRequest family)
        {
            var grid = new FillGrid
            {
                Angle = family.AngleDegrees * Math.PI / 180,
                Origin = new UV(Feet(family.OriginX), Feet(family.OriginY)),
                Shift = Feet(family.Shift),
                Offset = Feet(family.Offset)
            };
            grid.SetSegments(family.Dashes.Select(Feet).ToList());
            return grid;
        }

        private static double Feet(double millimetres)
        {
            return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
        }
    }
}
