using System;
using System.IO;
using System.Reflection;

namespace Motif
{
    /// <summary>Constants plus the one decision that decides what the window loads.</summary>
    internal static class HostSettings
    {
        /// <summary>The hosted app's identity and the production URL. The panel is
        /// served at <see cref="ProductionUrl" />; this host's job is to load it and
        /// stay in step with its bridge.</summary>
        public const string ProductionOrigin = "https://motif.cysaro.com";
        public const string ProductionUrl = "https://motif.cysaro.com/sketchup/v1/";

        /// <summary>Local panel used while developing; <c>dev.flag</c> can name a
        /// different origin.</summary>
        public const string DefaultDevelopmentOrigin = "http://localhost:5191";
        private const string DEV_FLAG_NAME = "dev.flag";

        /// <summary><c>dev.flag</c> is a one-line origin override: a first line naming
        /// an absolute http origin moves development off the default port. Anything
        /// else falls back to 5191.</summary>
        public static string DevelopmentUrl
        {
            // Both the origin and this URL carry no trailing slash before the path, so the origin
            // must be authority-only.
            get { return DevelopmentOrigin + "/sketchup/v1/?app=motif"; }
        }

        public static string StartUrl
        {
            get { return IsDevelopment ? DevelopmentUrl : ProductionUrl; }
        }

        public static string AllowedOrigin
        {
            get { return IsDevelopment ? DevelopmentOrigin : ProductionOrigin; }
        }

        /// <summary>
        /// Field initializers run in textual order, so AssemblyDirectory and IsDevelopment are set
        /// before ReadDevelopmentOrigin reads them.
        /// </summary>
        public static readonly string AssemblyPath = Assembly.GetExecutingAssembly().Location;
        public static readonly string AssemblyDirectory = Path.GetDirectoryName(AssemblyPath);
        public static readonly bool IsDevelopment =
                File.Exists(Path.Combine(AssemblyDirectory, DEV_FLAG_NAME));
        public static readonly string DevelopmentOrigin = ReadDevelopmentOrigin();
        public static readonly string Version =
                Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>Per-user directory for bridge state and the WebView2 store that keeps
        /// the cached /sketchup/v1/ bundle between launches.</summary>
        private static readonly string DataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "cysaro", "motif");
        public static readonly string StorePath = Path.Combine(DataDirectory, "store.json");
        public static readonly string WebViewDataDirectory = Path.Combine(DataDirectory, "webview");
        /// <summary>The image files that Motif-made appearance assets point at.</summary>
        public static readonly string TexturesDirectory = Path.Combine(DataDirectory, "textures");
        public static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "cysaro-motif");

        private static string ReadDevelopmentOrigin()
        {
            if (!IsDevelopment)
            {
                return DefaultDevelopmentOrigin;
            }

            string[] lines = File.ReadAllLines(Path.Combine(AssemblyDirectory, DEV_FLAG_NAME));
            // Only plain http is accepted; an https line, a relative value or an empty file falls
            // back to the default origin.
            if (lines.Length > 0 && Uri.TryCreate(lines[0].Trim(), UriKind.Absolute, out Uri url)
                    && url.Scheme == Uri.UriSchemeHttp)
            {
                return url.GetLeftPart(UriPartial.Authority);
            }
            return DefaultDevelopmentOrigin;
        }

        /// <returns>true when the page's origin is the one this plugin talks to.</returns>
        public static bool IsAllowedOrigin(string source)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out Uri url))
            {
                return false;
            }
            // Compares scheme, host and port; a different port or http instead of https does not
            // match.
            return string.Equals(url.GetLeftPart(UriPartial.Authority), AllowedOrigin,
                    StringComparison.OrdinalIgnoreCase);
        }

    }
}
