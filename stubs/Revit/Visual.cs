// Stand-in for the Revit API's appearance assets (Autodesk.Revit.DB.Visual), which no registry
// serves: only the members that Motif calls, holding what is set so that it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        internal Asset Asset;

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            if (GetAppearanceAssetElementByName(document, name) != null)
                throw new ArgumentException("The name \"" + name + "\" is already in use.");
            var element = Add(document, new AppearanceAssetElement(), name);
            element.Asset = (Asset)asset.Copy();
            element.Asset.Name = name;
            return element;
        }

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name)
        {
            return new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement))
                    .Cast<AppearanceAssetElement>().FirstOrDefault(element => element.Name == name);
        }

        /// <summary>
        /// This stub hands out the element's own asset, which later commits replace; in Revit the
        /// rendering asset is read-only and changes go through an AppearanceAssetEditScope.
        /// </summary>
        public Asset GetRenderingAsset() { return Asset; }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance = 4, Content = 5 }

    public enum BumpmapType { HeightMap = 0, NormalMap = 1 }

    public static class Generic
    {
        public static string GenericDiffuse { get { return "generic_diffuse"; } }
        public static string GenericBumpMap { get { return "generic_bump_map"; } }
    }

    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap { get { return "unifiedbitmap_Bitmap"; } }
        public static string TextureRealWorldScaleX { get { return "texture_RealWorldScaleX"; } }
        public static string TextureRealWorldScaleY { get { return "texture_RealWorldScaleY"; } }
    }

    public static class BumpMap
    {
        public static string BumpmapBitmap { get { return "bumpmap_Bitmap"; } }
        public static string BumpmapType { get { return "bumpmap_Type"; } }
        public static string TextureRealWorldScaleX { get { return "texture_RealWorldScaleX"; } }
        public static string TextureRealWorldScaleY { get { return "texture_RealWorldScaleY"; } }
    }

    public class AssetProperty
    {
        private Asset connected;

        internal AssetProperty(string name) { Name = name; }

        public string Name { get; internal set; }

        public Asset GetSingleConnectedAsset() { return connected; }

        /// <summary>Connects a new preset asset of the schema "UnifiedBitmap" or "BumpMap".</summary>
        public void AddConnectedAsset(string schema)
        {
            if (connected != null) throw new InvalidOperationException("Asset property is already connected to one asset.");
            if (schema == "UnifiedBitmap")
                connected = new Asset(schema, new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap),
                        new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX), new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY));
            else if (schema == "BumpMap")
                connected = new Asset(schema, new AssetPropertyString(BumpMap.BumpmapBitmap), new AssetPropertyInteger(BumpMap.BumpmapType),
                        new AssetPropertyDistance(BumpMap.TextureRealWorldScaleX), new AssetPropertyDistance(BumpMap.TextureRealWorldScaleY));
            else throw new ArgumentException("The schema name is not valid.");
        }

        public void RemoveConnectedAsset() { connected = null; }

        /// <summary>A deep copy, so that an edit scope changes nothing until it commits.</summary>
        internal virtual AssetProperty Copy()
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.connected = (Asset)connected?.Copy();
            return copy;
        }
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name) : base(name) { }
        public string Value { get; set; } = "";
    }

    public class AssetPropertyInteger : AssetProperty
    {
        internal AssetPropertyInteger(string name) : base(name) { }
        public int Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(string name) : base(name) { }
        /// <summary>In inches, the unit that GetUnitTypeId names.</summary>
        public double Value { get; set; } = 1;
        public ForgeTypeId GetUnitTypeId() { return UnitTypeId.Inches; }
    }

    public class Asset : AssetProperty
    {
        private List<AssetProperty> properties;

        internal Asset(string name, params AssetProperty[] properties) : base(name) { this.properties = properties.ToList(); }

        public AssetProperty FindByName(string name) { return properties.FirstOrDefault(property => property.Name == name); }

        internal override AssetProperty Copy()
        {
            var copy = (Asset)base.Copy();
            copy.properties = properties.Select(property => property.Copy()).ToList();
            return copy;
        }
    }

    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset editing;

        public AppearanceAssetEditScope(Document document) { this.document = document; }

        public Asset Start(ElementId assetElementId)
        {
            element = (AppearanceAssetElement)document.GetElement(assetElementId);
            return editing = (Asset)element.Asset.Copy();
        }

        /// <summary>
        /// This stub ignores updateMaterial, unlike Revit, where true also updates the materials
        /// that use the asset.
        /// </summary>
        public void Commit(bool updateMaterial)
        {
            document.RequireTransaction();
            element.Asset = editing;
            editing = null;
        }

        public void Dispose() { editing = null; }
    }
}
