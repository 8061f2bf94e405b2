using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using static Motif.Tests.BridgeTests;

namespace Motif.Tests
{
    public class MaterialTests
    {
        private static readonly byte[] PNG = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        private static readonly byte[] JPEG = { 0xFF, 0xD8, 0xFF, 0xE0, 4, 5, 6 };

        private readonly HostBridge bridge = Bridge("Project");
        private readonly Document document = RevitSession.Current.ActiveUIDocument.Document;

        /// <summary>
        /// Builds one family with angle 90 degrees, origin 304.8 mm, shift 152.4 mm and dashes
        /// 30.48 and 60.96 mm, that is 1, 0.5, 0.1 and 0.2 ft at 304.8 mm per foot; only name,
        /// target, offset and colour vary.
        /// </summary>
        private static object Pattern(string name, string target, double offsetMm, string colour = null)
        {
            return new
            {
                name, target, colour,
                families = new[] { new { angleDegrees = 90, originMm = new[] { 304.8, 0 }, shiftMm = 152.4, offsetMm, dashesMm = new[] { 30.48, 60.96 } } }
            };
        }

        private static object Image(byte[] bytes) { return new { base64 = Convert.ToBase64String(bytes) }; }

        /// <summary>
        /// With T as Element it collects every element, which the tests use to check that the
        /// document stayed empty.
        /// </summary>
        private T[] All<T>() where T : Element
        {
            return new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToArray();
        }

        /// <summary>
        /// The reply text is the assert message, so a refused request shows its error.
        /// </summary>
        private JObject Result(JObject reply)
        {
            Assert.True((bool)reply["ok"], reply.ToString());
            return (JObject)reply["result"];
        }

        [Fact]
        public void FillPatternOpMakesThenReplacesItsOwnPattern()
        {
            JObject made = Result(Send(bridge, "revit.fillpattern.upsert", new { pattern = Pattern("Hatch", "model", 609.6) }));
            FillGrid grid = All<FillPatternElement>().Single().GetFillPattern().GetFillGrids().Single();
            // 90 degrees becomes π/2 radians, 304.8 mm becomes 1 ft and the 609.6 mm offset
            // becomes 2 ft.
            Assert.Equal(Math.PI / 2, grid.Angle, 9);
            Assert.Equal(1, grid.Origin.U, 9);
            Assert.Equal(0.5, grid.Shift, 9);
            Assert.Equal(2, grid.Offset, 9);
            // Rounding to nine places drops the floating-point error of 30.48 / 304.8 before
            // comparing with 0.1 and 0.2.
            Assert.Equal(new[] { 0.1, 0.2 }, grid.GetSegments().Select(length => Math.Round(length, 9)));

            JObject again = Result(Send(bridge, "revit.fillpattern.upsert", new { pattern = Pattern("Hatch", "model", 304.8) }));
            FillPatternElement element = All<FillPatternElement>().Single();
            // The second upsert of the same name with a 304.8 mm offset keeps the element id and
            // replaces the grid, giving an offset of 1 ft and no warning.
            Assert.Equal((long)made["patternId"], (long)again["patternId"]);
            Assert.Equal(1, element.GetFillPattern().GetFillGrids().Single().Offset, 9);
            Assert.Empty(again["warnings"]);
        }

        [Fact]
        public void FillPatternNotMadeByMotifIsLeftAsItWas()
        {
            FillPatternElement theirs;
            using (var transaction = new Transaction(document, "theirs"))
            {
                transaction.Start();
                // A same-named drafting pattern with no grids, made outside the bridge.
                theirs = FillPatternElement.Create(document, new FillPattern("Hatch", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
                transaction.Commit();
            }

            JObject result = Result(Send(bridge, "revit.fillpattern.upsert", new { pattern = Pattern("Hatch", "drafting", 3) }));
            // The op answers with that pattern's id but leaves its grids empty, warning instead of
            // overwriting it.
            Assert.Equal(theirs.Id.IntegerValue, (long)result["patternId"]);
            Assert.Empty(theirs.GetFillPattern().GetFillGrids());
            Assert.Contains("not made by Motif", (string)result["warnings"].Single());
        }

        [Fact]
        public void MaterialTakesItsPatternsColoursAndShading()
        {
            JObject result = Result(Send(bridge, "revit.material.upsert", new
            {
                name = "Brick",
                surfacePattern = Pattern("Brick surface", "model", 100, "#102030"),
                cutPattern = Pattern("Brick cut", "drafting", 3, "#a0b0c0"),
                shading = new { colour = "#ff8000", transparency = 40 }
            }));

            Material material = All<Material>().Single();
            Assert.True((bool)result["created"]);
            Assert.Equal(material.Id.IntegerValue, (long)result["materialId"]);
            Assert.Equal((long)result["surfacePatternId"], material.SurfaceForegroundPatternId.IntegerValue);
            Assert.Equal((long)result["cutPatternId"], material.CutForegroundPatternId.IntegerValue);
            // #102030 is read as red 0x10, green 0x20, blue 0x30.
            Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, Rgb(material.SurfaceForegroundPatternColor));
            Assert.Equal(new byte[] { 0xa0, 0xb0, 0xc0 }, Rgb(material.CutForegroundPatternColor));
            Assert.Equal(new byte[] { 0xff, 0x80, 0 }, Rgb(material.Color));
            Assert.Equal(40, material.Transparency);
            // With shading given and no appearance, the material shades with its own colour rather
            // than its render appearance.
            Assert.False(material.UseRenderAppearanceForShading);

            // The same name in another case updates that material.
            Assert.False((bool)Result(Send(bridge, "revit.material.upsert", new { name = "BRICK" }))["created"]);
            // Still one material, so the match on the name in another case made no second one.
            Assert.Single(All<Material>());
        }

        [Fact]
        public void BadMaterialRequestsChangeNothing()
        {
            // A cut pattern targeting model is refused with the field path in the message; the
            // accepted request above used drafting for its cut pattern.
            JObject reply = Send(bridge, "revit.material.upsert", new { name = "Brick", cutPattern = Pattern("Cut", "model", 3) });
            Assert.Equal("bad_args", ErrorCode(reply));
            Assert.Contains("cutPattern.target", (string)reply["error"]["message"]);

            // A colon in the name is refused; the next requests try a named colour instead of hex,
            // transparency 101, a pattern with no families and image bytes of no known kind.
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Bad:Name" })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Brick", shading = new { colour = "red" } })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Brick", shading = new { colour = "#ffffff", transparency = 101 } })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Brick", surfacePattern = new { name = "S", target = "model", families = new object[0] } })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Brick", appearance = new { colour = Image(new byte[] { 1, 2, 3, 4 }), widthMm = 10, heightMm = 10 } })));
            // With existing set and no material called Brick, the reply is not_found instead of a
            // new material.
            Assert.Equal("not_found", ErrorCode(Send(bridge, "revit.material.upsert", new { name = "Brick", existing = true })));
            Assert.Empty(All<Element>());
        }

        [Fact]
        public void FailureRollsBackTheWholeMaterial()
        {
            // GetAssets hands back the stub's own list, so clearing it leaves no library asset to
            // build an appearance from; the next test's new session gets a full list again.
            document.Application.GetAssets(AssetType.Appearance).Clear();
            JObject reply = Send(bridge, "revit.material.upsert", new
            {
                name = "Stone",
                surfacePattern = Pattern("Stone", "model", 100),
                appearance = new { colour = Image(PNG), widthMm = 100, heightMm = 100 }
            });

            Assert.Equal("failed", ErrorCode(reply));
            // Neither the surface pattern nor the material remains, and IsModifiable shows that no
            // transaction was left open.
            Assert.Empty(All<Element>());
            Assert.False(document.IsModifiable);
        }

        [Fact]
        public void AppearanceIsMadeOnceThenEditedInPlace()
        {
            JObject first = Result(Send(bridge, "revit.material.upsert", new
            {
                name = "Tile",
                appearance = new { colour = Image(PNG), widthMm = 254, heightMm = 127 }
            }));
            // A first appearance makes a new asset, named after the material, so appearanceAsset
            // is null.
            Assert.Null(first["appearanceAsset"]);
            Material material = All<Material>().Single();
            var element = (AppearanceAssetElement)document.GetElement(material.AppearanceAssetId);
            Assert.Equal("Tile", element.Name);
            // With an appearance, shading switches to the render appearance.
            Assert.True(material.UseRenderAppearanceForShading);
            Asset diffuse = element.GetRenderingAsset().FindByName(Generic.GenericDiffuse).GetSingleConnectedAsset();
            string path = ((AssetPropertyString)diffuse.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value;
            Assert.Equal(".png", Path.GetExtension(path));
            Assert.Equal(PNG, File.ReadAllBytes(path));
            // The stub's distances are in inches: 254 mm is 10 in and 127 mm is 5 in.
            Assert.Equal(10, ((AssetPropertyDistance)diffuse.FindByName(UnifiedBitmap.TextureRealWorldScaleX)).Value, 9);
            Assert.Equal(5, ((AssetPropertyDistance)diffuse.FindByName(UnifiedBitmap.TextureRealWorldScaleY)).Value, 9);

            JObject second = Result(Send(bridge, "revit.material.upsert", new
            {
                name = "Tile",
                appearance = new { colour = Image(JPEG), widthMm = 100, heightMm = 100, maps = new { bump = Image(PNG), normal = Image(JPEG) } }
            }));
            // The second upsert edits the existing asset, names it in appearanceAsset and adds no
            // second asset element.
            Assert.Equal("Tile", (string)second["appearanceAsset"]);
            Assert.Single(All<AppearanceAssetElement>());
            // Read again from the same element, through which the stub shows the committed edit.
            Asset asset = element.GetRenderingAsset();
            diffuse = asset.FindByName(Generic.GenericDiffuse).GetSingleConnectedAsset();
            Assert.Equal(JPEG, File.ReadAllBytes(((AssetPropertyString)diffuse.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value));
            Asset relief = asset.FindByName(Generic.GenericBumpMap).GetSingleConnectedAsset();
            // Given both a bump and a normal map, the normal map is used, with its JPEG file
            // ending in -normal.jpg, and the bump map is dropped with a warning.
            Assert.Equal((int)BumpmapType.NormalMap, ((AssetPropertyInteger)relief.FindByName(BumpMap.BumpmapType)).Value);
            Assert.EndsWith("-normal.jpg", ((AssetPropertyString)relief.FindByName(BumpMap.BumpmapBitmap)).Value);
            Assert.Contains("bump map was left out", (string)second["warnings"].Single());
        }

        [Fact]
        public void AppearanceNotMadeByMotifIsReplacedByOneOfItsOwn()
        {
            using (var transaction = new Transaction(document, "theirs"))
            {
                transaction.Start();
                ElementId id = Material.Create(document, "Oak");
                // An appearance asset named Oak, built from the library's generic asset and tied
                // to an Oak material outside the bridge.
                var theirs = AppearanceAssetElement.Create(document, "Oak", document.Application.GetAssets(AssetType.Appearance)[0]);
                ((Material)document.GetElement(id)).AppearanceAssetId = theirs.Id;
                transaction.Commit();
            }

            JObject result = Result(Send(bridge, "revit.material.upsert", new { name = "Oak", appearance = new { colour = Image(JPEG), widthMm = 10, heightMm = 10 } }));
            // The upsert makes a fresh asset instead of editing that one, so appearanceAsset is
            // null.
            Assert.Null(result["appearanceAsset"]);
            Material material = All<Material>().Single();
            // Oak is taken and asset names must be unique, so the new one is named Oak (2).
            Assert.Equal("Oak (2)", document.GetElement(material.AppearanceAssetId).Name);
        }

        /// <summary>
        /// Gives the three channel bytes so colours compare as arrays.
        /// </summary>
        private static byte[] Rgb(Color colour) { return new[] { colour.Red, colour.Green, colour.Blue }; }
    }
}
