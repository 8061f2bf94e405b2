// The example: a stand-in for Revit and for the panel's page, which can't run here. It starts the
// Revit stand-in, builds the bridge as MotifWindow does, sends each line of standard input as one
// message, prints each reply, and at the end lists the project as Revit would show it.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace Motif.RevitHost
{
    internal static class Program
    {
        private const double MM_PER_FOOT = 304.8;

        /// <param name="args">The title of the project to open; none starts Revit with no project.</param>
        private static void Main(string[] args)
        {
            UIApplication application = RevitSession.Start(args.Length > 0 ? args[0] : null);
            var bridge = new HostBridge(RevitQueue.Create(), () => Console.WriteLine("(the panel was hidden)"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine(bridge.HandleAsync(line).GetAwaiter().GetResult() ?? "(no reply)");
            }

            if (application.ActiveUIDocument != null) List(application.ActiveUIDocument.Document);
        }

        private static void List(Document document)
        {
            Console.WriteLine("Project \"" + document.Title + "\"");
            foreach (Material material in new FilteredElementCollector(document).OfClass(typeof(Material)))
            {
                Console.WriteLine("Material \"" + material.Name + "\" id " + material.Id + ": colour " + Hex(material.Color)
                        + ", transparency " + material.Transparency + ", render appearance for shading " + material.UseRenderAppearanceForShading
                        + ", surface pattern " + material.SurfaceForegroundPatternId + " " + Hex(material.SurfaceForegroundPatternColor)
                        + ", cut pattern " + material.CutForegroundPatternId + " " + Hex(material.CutForegroundPatternColor)
                        + ", appearance asset " + material.AppearanceAssetId);
            }
            foreach (FillPatternElement element in new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)))
            {
                FillPattern pattern = element.GetFillPattern();
                Console.WriteLine("Fill pattern \"" + element.Name + "\" id " + element.Id + ": " + pattern.Target);
                foreach (FillGrid grid in pattern.GetFillGrids())
                {
                    Console.WriteLine("  grid angle " + Number(grid.Angle * 180 / Math.PI) + " deg, origin " + Mm(grid.Origin.U) + ", " + Mm(grid.Origin.V)
                            + " mm, shift " + Mm(grid.Shift) + " mm, offset " + Mm(grid.Offset) + " mm, dashes ["
                            + string.Join(", ", grid.GetSegments().Select(Mm)) + "] mm");
                }
            }
            foreach (AppearanceAssetElement element in new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement)))
            {
                Asset asset = element.GetRenderingAsset();
                Console.WriteLine("Appearance asset \"" + element.Name + "\" id " + element.Id);
                Map("texture", asset.FindByName(Generic.GenericDiffuse).GetSingleConnectedAsset(), UnifiedBitmap.UnifiedbitmapBitmap);
                Asset relief = asset.FindByName(Generic.GenericBumpMap).GetSingleConnectedAsset();
                if (relief != null)
                    Map((BumpmapType)((AssetPropertyInteger)relief.FindByName(BumpMap.BumpmapType)).Value + "", relief, BumpMap.BumpmapBitmap);
            }
        }

        private static void Map(string label, Asset bitmap, string pathProperty)
        {
            if (bitmap == null) return;
            var width = (AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX);
            var height = (AssetPropertyDistance)bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY);
            Console.WriteLine("  " + label + " " + ((AssetPropertyString)bitmap.FindByName(pathProperty)).Value + ", "
                    + Number(UnitUtils.Convert(width.Value, width.GetUnitTypeId(), UnitTypeId.Millimeters)) + " x "
                    + Number(UnitUtils.Convert(height.Value, height.GetUnitTypeId(), UnitTypeId.Millimeters)) + " mm");
        }

        private static string Hex(Color colour) { return "#" + colour.Red.ToString("x2") + colour.Green.ToString("x2") + colour.Blue.ToString("x2"); }

        private static string Mm(double feet) { return Number(feet * MM_PER_FOOT); }

        private static string Number(double value) { return Math.Round(value, 3).ToString(CultureInfo.InvariantCulture); }
    }
}
