using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Motif.Ops
{
    /// <summary>Reads the images that a request carries as base64.</summary>
    internal static class ImageFiles
    {
        private static readonly byte[] PNG_SIGNATURE = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] JPEG_SIGNATURE = { 0xFF, 0xD8, 0xFF };

        /// <summary>Reads <c>{ base64 }</c>; the extension comes from the bytes' own signature.</summary>
        public static ImageRequest Parse(JObject image, string path)
        {
            string base64 = Args.String(image["base64"], path + ".base64", int.MaxValue);
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                throw Args.Bad(path + ".base64 is not valid base64.");
            }

            string extension = StartsWith(bytes, PNG_SIGNATURE) ? ".png" : StartsWith(bytes, JPEG_SIGNATURE) ? ".jpg" : null;
            if (extension == null) throw Args.Bad(path + " must be a PNG or JPEG image.");
            return new ImageRequest { Bytes = bytes, Extension = extension };
        }

        /// <returns>null for a missing or null map.</returns>
        public static ImageRequest ParseOptional(JToken token, string path)
        {
            JObject image = Args.Object(token, path, false);
            return image == null ? null : Parse(image, path);
        }

        private static bool StartsWith(byte[] bytes, byte[] signature)
        {
            return bytes.Length >= signature.Length && signature.SequenceEqual(bytes.Take(signature.Length));
        }
    }

    /// <summary>Gives a material a Generic appearance with its texture, bump and normal maps.</summary>
    internal static class AppearanceAssets
    {
        /// <summary>Edits the material's appearance asset in place when Motif made it, and then
        /// returns its name in <paramref name="reused" />; otherwise makes a new one.</summary>
        public static AppearanceAssetElement Apply(Document document, Material material, string name,
                AppearanceRequest request, List<string> warnings, out string reused)
        {
            // One fresh name per call, so no two materials (and no two updates) share a file.
            string stem = Path.Combine(HostSettings.TexturesDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(HostSettings.TexturesDirectory);
            string colour = Write(stem + "-colour", request.Colour);
            string bump = request.Bump == null ? null : Write(stem + "-bump", request.Bump);
            string normal = request.Normal == null ? null : Write(stem + "-normal", request.Normal);

            var element = document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            reused = element != null && MotifMark.IsMadeByMotif(element) ? element.Name : null;
            if (reused == null) element = Create(document, name);

            using (var transaction = new Transaction(document, "Motif appearance"))
            {
                transaction.Start();
                using (var scope = new AppearanceAssetEditScope(document))
                {
                    Asset asset = scope.Start(element.Id);
                    Asset diffuse = Connect(asset.FindByName(Generic.GenericDiffuse), "UnifiedBitmap");
                    ((AssetPropertyString)diffuse.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value = colour;
                    SetSize(diffuse, UnifiedBitmap.TextureRealWorldScaleX, request.WidthMm);
                    SetSize(diffuse, UnifiedBitmap.TextureRealWorldScaleY, request.HeightMm);

                    // The one relief slot takes the normal map before the bump map, and is emptied
                    // when the request has neither.
                    if (normal != null && bump != null)
                        warnings.Add("Revit takes one relief map: the normal map was used and the bump map was left out.");
                    AssetProperty reliefSlot = asset.FindByName(Generic.GenericBumpMap);
                    if (normal == null && bump == null) reliefSlot.RemoveConnectedAsset();
                    else
                    {
                        Asset relief = Connect(reliefSlot, "BumpMap");
                        ((AssetPropertyString)relief.FindByName(BumpMap.BumpmapBitmap)).Value = normal ?? bump;
                        ((AssetPropertyInteger)relief.FindByName(BumpMap.BumpmapType)).Value =
                                (int)(normal != null ? BumpmapType.NormalMap : BumpmapType.HeightMap);
                        SetSize(relief, BumpMap.TextureRealWorldScaleX, request.WidthMm);
                        SetSize(relief, BumpMap.TextureRealWorldScaleY, request.HeightMm);
                    }
                    scope.Commit(true);
                }
                transaction.Commit();
            }
            return element;
        }

        /// <summary>A new asset from the application's Generic one, named after the material, or
        /// the first free name after it.</summary>
        private static AppearanceAssetElement Create(Document document, string name)
        {
            Asset generic = document.Application.GetAssets(AssetType.Appearance).FirstOrDefault(asset => asset.Name == "Generic");
            if (generic == null) throw new HostException("failed", "Revit's Generic appearance asset was not found.");

            string free = name;
            for (int number = 2; AppearanceAssetElement.GetAppearanceAssetElementByName(document, free) != null; number++)
                free = name + " (" + number + ")";

            using (var transaction = new Transaction(document, "Motif appearance asset"))
            {
                transaction.Start();
                AppearanceAssetElement element = AppearanceAssetElement.Create(document, free, generic);
                MotifMark.Mark(element);
                transaction.Commit();
                return element;
            }
        }

        private static string Write(string stem, ImageRequest image)
        {
            string path = stem + image.Extension;
            File.WriteAllBytes(path, image.Bytes);
            return path;
        }

        /// <returns>The asset connected to the property, connecting a new one of that schema when none is.</returns>
        private static Asset Connect(AssetProperty property, string schema)
        {
            if (property.GetSingleConnectedAsset() == null) property.AddConnectedAsset(schema);
            return property.GetSingleConnectedAsset();
        }

        private static void SetSize(Asset asset, string name, double millimetres)
        {
            var distance = (AssetPropertyDistance)asset.FindByName(name);
            distance.Value = UnitUtils.Convert(millimetres, UnitTypeId.Millimeters, distance.GetUnitTypeId());
        }
    }
}
