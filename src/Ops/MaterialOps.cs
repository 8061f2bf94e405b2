/*
 * Turns a JSON request into a Revit material. MaterialRequest.Parse checks every argument into
 * plain request objects before the document is touched. Upsert then finds the material by name or
 * creates it, builds any surface and cut fill patterns and an appearance asset through helper
 * classes, and sets them all on the material in one final transaction. All of these steps run
 * inside one transaction group that is assimilated on success and rolled back on any exception, so
 * a failed request leaves no partial material behind. List gives a read-only listing of names and
 * numeric ids.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Motif.Ops
{
    /// <summary>Builds materials for a project.</summary>
    public static class MaterialOps
    {
        /// <summary>Lists the document's materials as <c>{ name, id }</c>.</summary>
        public static object List(Document document)
        {
            // Checked first, so a missing document is reported with the host's own "failed"
            // message.
            RequireDocument(document);

            var materials = new JArray();
            // Every Material element is listed, and IdNumber turns each id into a plain number for
            // the JSON.
            foreach (Material material in new FilteredElementCollector(document).OfClass(typeof(Material)))
                materials.Add(new JObject { ["name"] = material.Name, ["id"] = IdNumber(material.Id) });
            return new JObject { ["materials"] = materials };
        }

        /// <summary>Makes the material and everything the request gives it, in one Revit transaction
        /// group, and returns what it did.</summary>
        public static object Upsert(Document document, JObject args)
        {
            // Parsing comes before the document check, so a malformed request is rejected even
            // when no document is open.
            var request = MaterialRequest.Parse(args);
            RequireDocument(document);

            if (document.IsReadOnly)
                throw new HostException("failed", "This Revit document is read-only, so a material cannot be added to it.");
            // IsModifiable is true while another transaction is already open in the document, and
            // a transaction group cannot be started then, so the request is refused with a message
            // instead.
            if (document.IsModifiable)
                throw new HostException("failed", "Revit is busy with another command. Finish it and try again.");

            // The pattern and appearance helpers add to this list, and it is always returned, even
            // when empty.
            var warnings = new List<string>();
            var result = new JObject();

            // One group for the whole material, so the pieces succeed or fail together.
            using (var group = new TransactionGroup(document, "Motif: " + request.Name))
            {
                group.Start();
                try
                {
                    // The lookup ignores case, so asking for "brick" when "Brick" exists updates
                    // that material instead of making a second one.
                    var material = FindMaterial(document, request.Name);
                    // Existing means the caller expects to update a material it saw before; if
                    // that material has since been deleted, it is not quietly recreated, and the
                    // HostException catch below rolls the group back.
                    if (material == null && request.Existing)
                        throw new HostException("not_found", "The material \"" + request.Name + "\" is no longer in this project.");

                    // Recorded before material is replaced by the new one, because it is reported
                    // as "created" in the result.
                    bool created = material == null;
                    if (created) material = CreateMaterial(document, request.Name);

                    // A pattern is only built when the request has one; otherwise the material's
                    // pattern is left unchanged.
                    FillPatternElement surface = request.SurfacePattern == null ? null : FillPatterns.Upsert(document, request.SurfacePattern, warnings);
                    FillPatternElement cut = request.CutPattern == null ? null : FillPatterns.Upsert(document, request.CutPattern, warnings);

                    AppearanceAssetElement asset = null;
                    string reused = null;
                    if (request.Appearance != null)
                        asset = AppearanceAssets.Apply(document, material, request.Name, request.Appearance, warnings, out reused);

                    // Runs last, so it can point the material at the pattern and asset elements
                    // made earlier in the same group.
                    Assign(document, material, request, surface, cut, asset);

                    result["created"] = created;
                    result["materialId"] = IdNumber(material.Id);
                    if (reused != null) result["appearanceAsset"] = reused;
                    if (surface != null) result["surfacePatternId"] = IdNumber(surface.Id);
                    if (cut != null) result["cutPatternId"] = IdNumber(cut.Id);
                    result["warnings"] = new JArray(warnings);

                    // Assimilate merges the inner transactions into one undo step named after the
                    // group, "Motif: " plus the material name.
                    group.Assimilate();
                }
                catch (HostException)
                {
                    // HostExceptions are already worded for the caller, so they are rethrown
                    // unchanged once the group is rolled back.
                    group.RollBack();
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure is rolled back and wrapped, keeping its message after a
                    // readable prefix.
                    group.RollBack();
                    throw new HostException("failed", "Revit could not make the material: " + exception.Message);
                }
            }

            return result;
        }

        private static void RequireDocument(Document document)
        {
            if (document == null)
                throw new HostException("failed", "No Revit document is open. Open or create a project first.");
        }

        private static Material FindMaterial(Document document, string name)
        {
            foreach (Material material in new FilteredElementCollector(document).OfClass(typeof(Material)))
                if (string.Equals(material.Name, name, StringComparison.OrdinalIgnoreCase))
                    return material;
            return null;
        }

        /// <summary>
        /// Material.Create needs an open transaction. Because this transaction is committed inside
        /// the group, a later rollback of the group still removes the new material.
        /// </summary>
        private static Material CreateMaterial(Document document, string name)
        {
            using (var transaction = new Transaction(document, "Motif material"))
            {
                transaction.Start();
                ElementId id = Material.Create(document, name);
                transaction.Commit();
                return (Material)document.GetElement(id);
            }
        }

        private static void Assign(Document document, Material material, MaterialRequest request, FillPatternElement surface, FillPatternElement cut, AppearanceAssetElement asset)
        {
            using (var transaction = new Transaction(document, "Motif material graphics"))
            {
                transaction.Start();

                // The asset is only assigned when one was built or reused; otherwise the material
                // keeps its current appearance.
                if (asset != null) material.AppearanceAssetId = asset.Id;

                // Each colour travels with its pattern, and is only set when the request gave one.
                if (surface != null)
                {
                    material.SurfaceForegroundPatternId = surface.Id;
                    if (request.SurfacePattern.Colour != null)
                        material.SurfaceForegroundPatternColor = Colour(request.SurfacePattern.Colour);
                }
                if (cut != null)
                {
                    material.CutForegroundPatternId = cut.Id;
                    if (request.CutPattern.Colour != null)
                        material.CutForegroundPatternColor = Colour(request.CutPattern.Colour);
                }

                // An explicit shading colour is used as it is; otherwise an appearance shades with
                // its rendered colour.
                if (request.ShadingColour != null)
                {
                    // Transparency was parsed as 0 to 100 and defaults to 0 when the request gives
                    // none.
                    material.Color = Colour(request.ShadingColour);
                    material.Transparency = request.ShadingTransparency;
                    // Turned off so the explicit colour is what the shaded view shows.
                    material.UseRenderAppearanceForShading = false;
                }
                else if (asset != null)
                {
                    // When there is neither a shading colour nor an asset, the current shading
                    // setting is left as it is.
                    material.UseRenderAppearanceForShading = true;
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Precondition: rgb holds at least three bytes, read in the order red, green, blue.
        /// </summary>
        private static Color Colour(byte[] rgb) { return new Color(rgb[0], rgb[1], rgb[2]); }

        internal static long IdNumber(ElementId id)
        {
            // IntegerValue is an int, widened here to long.
            return id.IntegerValue;
        }
    }

    /// <summary>One line family of a pattern, checked into plain values.</summary>
    internal sealed class FamilyRequest
    {
        /// <summary>
        /// Values are kept in degrees and millimetres as parsed; nothing is converted here.
        /// </summary>
        public double AngleDegrees;
        public double OriginX, OriginY;
        public double Shift;
        public double Offset;
        /// <summary>Dash and gap lengths; empty when none were given.</summary>
        public double[] Dashes;
    }

    internal sealed class PatternRequest
    {
        public string Name;
        public bool Model;
        public byte[] Colour; // null when none was asked for
        public List<FamilyRequest> Families = new List<FamilyRequest>();
    }

    /// <summary>
    /// The image's bytes with its file extension, as ImageFiles produces them.
    /// </summary>
    internal sealed class ImageRequest { public byte[] Bytes; public string Extension; }

    internal sealed class AppearanceRequest
    {
        public ImageRequest Colour;
        /// <summary>
        /// Each size must lie between 0.01 mm and LENGTH_MAXIMUM_MM.
        /// </summary>
        public double WidthMm, HeightMm;
        public ImageRequest Bump, Normal; // null when not asked for
    }

    internal sealed class MaterialRequest
    {
        public string Name;
        /// <summary>
        /// Stays false when the key is absent or null.
        /// </summary>
        public bool Existing;
        public AppearanceRequest Appearance; // null when none was asked for
        public PatternRequest SurfacePattern, CutPattern;
        public byte[] ShadingColour; // null when none was asked for
        public int ShadingTransparency;

        /// <summary>
        /// Upper limit on a name's length, passed to Args.String.
        /// </summary>
        private const int NAME_MAXIMUM = 250;
        private const int FAMILIES_MAXIMUM = 4096;
        private const int DASHES_MAXIMUM = 32;
        /// <summary>
        /// Bound on every length and coordinate: 100,000,000 mm, which is 100 km.
        /// </summary>
        private const double LENGTH_MAXIMUM_MM = 100000000;
        /// <summary>
        /// Characters refused in any name, listed again in ParseName's error message.
        /// </summary>
        private const string PROHIBITED_NAME_CHARACTERS = "\\:{}[]|;<>?`~";

        public static MaterialRequest Parse(JObject args)
        {
            if (args == null) throw Args.Bad("The arguments are missing.");

            var request = new MaterialRequest { Name = ParseName(args["name"], "name") };

            JToken existing = args["existing"];
            // A JSON null counts the same as leaving the key out.
            if (existing != null && existing.Type != JTokenType.Null)
            {
                if (existing.Type != JTokenType.Boolean) throw Args.Bad("existing must be true or false.");
                request.Existing = (bool)existing;
            }

            JObject appearance = Args.Object(args["appearance"], "appearance", false);
            if (appearance != null) request.Appearance = ParseAppearance(appearance);

            // ParsePattern returns null when the object is absent, so Upsert then skips that
            // pattern.
            request.SurfacePattern = ParsePattern(Args.Object(args["surfacePattern"], "surfacePattern", false), "surfacePattern");
            request.CutPattern = ParsePattern(Args.Object(args["cutPattern"], "cutPattern", false), "cutPattern");
            // Refused here, before any change is made, rather than failing partway through Upsert.
            if (request.CutPattern != null && request.CutPattern.Model)
                throw Args.Bad("cutPattern.target must be \"drafting\": Revit only takes a drafting pattern as a material's cut pattern.");

            JObject shading = Args.Object(args["shading"], "shading", false);
            if (shading != null)
            {
                request.ShadingColour = Args.Colour(shading["colour"], "shading.colour");
                // Math.Round uses banker's rounding, so 42.6 becomes 43, but 42.5 becomes 42.
                request.ShadingTransparency = shading["transparency"] == null ? 0 : (int)Math.Round(Args.Number(shading["transparency"], "shading.transparency", 0, 100));
            }

            return request;
        }

        private static string ParseName(JToken token, string path)
        {
            string name = Args.String(token, path, NAME_MAXIMUM);

            foreach (char character in name)
            {
                // Each character is checked, and the first prohibited one ends the parse.
                if (PROHIBITED_NAME_CHARACTERS.IndexOf(character) >= 0)
                    throw Args.Bad(path + " cannot contain any of these characters: \\ : { } [ ] | ; < > ? ` ~ (Revit does not allow them in names).");
                if (character < 32)
                    throw Args.Bad(path + " cannot contain control characters.");
            }
            // Runs after the character loop, so "   " passes that loop and is rejected here;
            // leading and trailing spaces in an accepted name are kept.
            if (name.Trim().Length == 0)
                throw Args.Bad(path + " cannot be only spaces.");

            return name;
        }

        private static AppearanceRequest ParseAppearance(JObject appearance)
        {
            // The colour image is required (true), while the bump and normal maps are optional.
            var result = new AppearanceRequest
            {
                Colour = ImageFiles.Parse(Args.Object(appearance["colour"], "appearance.colour", true), "appearance.colour"),
                WidthMm = Args.Number(appearance["widthMm"], "appearance.widthMm", 0.01, LENGTH_MAXIMUM_MM),
                HeightMm = Args.Number(appearance["heightMm"], "appearance.heightMm", 0.01, LENGTH_MAXIMUM_MM),
            };

            JObject maps = Args.Object(appearance["maps"], "appearance.maps", false);
            if (maps != null)
            {
                result.Bump = ImageFiles.ParseOptional(maps["bump"], "appearance.maps.bump");
                result.Normal = ImageFiles.ParseOptional(maps["normal"], "appearance.maps.normal");
            }

            return result;
        }

        internal static PatternRequest ParsePattern(JObject pattern, string path)
        {
            if (pattern == null) return null;

            var result = new PatternRequest { Name = ParseName(pattern["name"], path + ".name") };

            // The comparison is exact and case-sensitive, so "Model" is rejected.
            string target = Args.String(pattern["target"], path + ".target", 16);
            if (target == "model") result.Model = true;
            else if (target != "drafting") throw Args.Bad(path + ".target must be \"model\" or \"drafting\".");

            if (pattern["colour"] != null && pattern["colour"].Type != JTokenType.Null)
                result.Colour = Args.Colour(pattern["colour"], path + ".colour");

            // A pattern needs from 1 to FAMILIES_MAXIMUM line families.
            JArray families = Args.Array(pattern["families"], path + ".families", 1, FAMILIES_MAXIMUM);
            for (int index = 0; index < families.Count; index++)
            {
                string source = path + ".families[" + index + "]";
                JObject family = Args.Object(families[index], source, true);
                // The origin must be an array of exactly two numbers, x then y.
                JArray origin = Args.Array(family["originMm"], source + ".originMm", 2, 2);

                var item = new FamilyRequest
                {
                    AngleDegrees = Args.Number(family["angleDegrees"], source + ".angleDegrees", -360000, 360000),
                    OriginX = Args.Number(origin[0], source + ".originMm[0]", -LENGTH_MAXIMUM_MM, LENGTH_MAXIMUM_MM),
                    OriginY = Args.Number(origin[1], source + ".originMm[1]", -LENGTH_MAXIMUM_MM, LENGTH_MAXIMUM_MM),
                    Shift = Args.Number(family["shiftMm"], source + ".shiftMm", -LENGTH_MAXIMUM_MM, LENGTH_MAXIMUM_MM),
                    Offset = Args.Number(family["offsetMm"], source + ".offsetMm", -LENGTH_MAXIMUM_MM, LENGTH_MAXIMUM_MM),
                };
                // A negative offset is accepted; only zero is refused.
                if (item.Offset == 0)
                    throw Args.Bad(source + ".offsetMm cannot be zero (Revit needs a distance between the parallel lines).");

                // When the key is absent, an empty array is used, so Dashes is never null.
                JArray dashes = family["dashesMm"] == null ? new JArray() : Args.Array(family["dashesMm"], source + ".dashesMm", 0, DASHES_MAXIMUM);
                item.Dashes = new double[dashes.Count];
                for (int segment = 0; segment < dashes.Count; segment++)
                    item.Dashes[segment] = Args.Number(dashes[segment], source + ".dashesMm[" + segment + "]", -LENGTH_MAXIMUM_MM, LENGTH_MAXIMUM_MM);

                result.Families.Add(item);
            }

            return result;
        }
    }
}
