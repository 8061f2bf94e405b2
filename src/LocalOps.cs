using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Motif.Ops;

namespace Motif
{
    /// <summary>
    /// The bridge ops that never touch Revit. Results are built with the same
    /// snake_case keys as the rest of the bridge because HostBridge writes the
    /// JToken as-is and the page expects exactly those keys. All of them return
    /// synchronously.
    /// </summary>
    internal static class LocalOps
    {
        /// <summary>
        /// Counted in UTF-8 bytes, not characters, so non-ASCII text reaches the limit sooner.
        /// </summary>
        private const int STORE_VALUE_MAX_BYTES = 65536;

        /// <summary>Large enough for a self-contained HTML export with room to
        /// spare; small enough that the page crossing base64 through is not the
        /// slow part.</summary>
        private const long FILE_MAX_BYTES = 48L * 1024 * 1024;

        /// <summary>
        /// Lowercase letters, digits and underscores only, 1 to 64 characters, which keeps keys
        /// predictable as JSON property names.
        /// </summary>
        private static readonly Regex StoreKey =
                new Regex(@"\A[a-z0-9_]{1,64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// No separators are allowed, so a name can never leave the temp directory; "." and ".."
        /// still match the pattern.
        /// </summary>
        private static readonly Regex FileName =
                new Regex(@"\A[A-Za-z0-9._-]{1,128}\z", RegexOptions.CultureInvariant);

        /// <summary>Temp files are single-use and only ever reached through
        /// file.read, so anything older than a day is either already finished with
        /// or abandoned. Deleted at plugin start rather than after each file.read,
        /// because the plugin has no way of knowing when the page is done with a
        /// path.</summary>
        private static readonly TimeSpan TEMP_FILE_MAX_AGE = TimeSpan.FromDays(1);

        /// <summary>Removes temp files older than one day, on plugin start. Best
        /// effort only: a file the OS still has open cannot be deleted and is left
        /// for the next start.</summary>
        public static void DeleteStaleTempFiles()
        {
            try
            {
                if (!Directory.Exists(HostSettings.TempDirectory))
                {
                    return;
                }
                foreach (string path in Directory.GetFiles(HostSettings.TempDirectory))
                {
                    try
                    {
                        // Uses the last write time, so a file rewritten under the same name counts
                        // as new again.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TEMP_FILE_MAX_AGE)
                        {
                            File.Delete(path);
                        }
                    }
                    catch (IOException)
                    {
                        // The OS still holds this one; the next start looks again.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Same as above.
                    }
                }
            }
            catch (Exception)
            {
                // The directory disappearing mid-scan is not worth surfacing.
            }
        }

        /// <returns>The store value as a JSON string, or JSON null when absent.</returns>
        public static JToken StoreGet(JObject args)
        {
            return new JObject { ["value"] = StoreRead(RequireStoreKey(args)) };
        }

        /// <summary>Null removes the key outright rather than storing a JSON null;
        /// the page treats missing and null as the same, and leaving null values
        /// around would make store.json the odd one out.</summary>
        public static JToken StoreSet(JObject args)
        {
            string key = RequireStoreKey(args);
            JToken value = args["value"];
            // Read, modify and write is not locked, so two concurrent setters can each overwrite
            // the other's change.
            JObject store = ReadStore(true);
            if (value == null || value.Type == JTokenType.Null)
            {
                store.Remove(key);
            }
            else
            {
                if (value.Type != JTokenType.String)
                {
                    throw new HostException("bad_args", "store value must be a string or null");
                }
                if (Encoding.UTF8.GetByteCount((string)value) > STORE_VALUE_MAX_BYTES)
                {
                    throw new HostException("forbidden",
                            "store value must be <= " + STORE_VALUE_MAX_BYTES + " bytes");
                }
                // A key that already exists is overwritten.
                store[key] = (string)value;
            }
            WriteStore(store);
            return new JObject();
        }

        /// <summary>In-process access to the same store.json the page reaches through
        /// the bridge, so there is exactly one place to find a value in by hand.</summary>
        public static string StoreRead(string key)
        {
            JToken value = ReadStore()[key];
            return value != null && value.Type == JTokenType.String ? (string)value : null;
        }

        public static void StoreWrite(string key, string value)
        {
            JObject store = ReadStore(true);
            store[key] = value;
            WriteStore(store);
        }

        /// <summary>Opens an https url in the default browser and returns an empty
        /// result; anything other than https is rejected as forbidden.</summary>
        public static JToken UrlOpen(JObject args)
        {
            string url = OptionalString(args, "url");
            OpenUrl(url);
            return new JObject();
        }

        /// <summary>What url.open and any webview navigation open go through: only
        /// https, after parsing the scheme off a real URI. Falls back on
        /// <see cref="Process.Start" /> with shell execute so the default browser
        /// handles it.</summary>
        public static void OpenUrl(string url)
        {
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                    || uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new HostException("forbidden", "only https:// urls may be opened");
            }
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>Writes bytes to a fresh path in the plugin's temp directory. The
        /// page names the file; the directory part is wherever this plugin puts it,
        /// which is what lets <see cref="FileRead" /> accept that same path back
        /// without trusting anything else the page sends.</summary>
        public static JToken FileWrite(JObject args)
        {
            string name = OptionalString(args, "name");
            if (name == null || !FileName.IsMatch(name))
            {
                throw new HostException("forbidden", "name must be a plain file name");
            }
            string base64 = OptionalString(args, "base64");
            if (base64 == null)
            {
                throw new HostException("bad_args", "base64 must be a string");
            }
            // Base64 turns every 3 bytes into 4 characters; 48 MiB gives a limit of 67,108,864
            // characters, checked before decoding so oversized payloads are never allocated.
            if (base64.Length > FILE_MAX_BYTES / 3 * 4)
            {
                throw new HostException("forbidden", "base64 payload is larger than the transfer bound");
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                throw new HostException("bad_args", "base64 is not valid base64");
            }

            Directory.CreateDirectory(HostSettings.TempDirectory);
            string path = Path.Combine(HostSettings.TempDirectory, name);
            // An existing file with the same name is overwritten, so a reused name replaces the
            // earlier contents.
            File.WriteAllBytes(path, bytes);
            return new JObject { ["path"] = path };
        }

        /// <summary>Only ever a path <see cref="FileWrite" /> put in the temp directory.
        /// That is the whole of this op's reason to exist: it hands back bytes the
        /// host itself wrote, so it is not a general file read even though it takes a path.</summary>
        public static JToken FileRead(JObject args)
        {
            string path = OptionalString(args, "path");
            if (string.IsNullOrEmpty(path))
            {
                throw new HostException("bad_args", "path must be a string");
            }

            string target;
            try
            {
                // Normalising first resolves ".." segments, so the prefix test below checks where
                // the path really points.
                target = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                throw new HostException("bad_args", "path is not a valid path");
            }

            string prefix = Path.GetFullPath(HostSettings.TempDirectory);
            // Adding the separator keeps a sibling such as cysaro-motif2 from passing as a prefix
            // match, and also rejects the directory itself.
            if (!target.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new HostException("forbidden", "path must be inside the host temp directory");
            }

            FileInfo info = new FileInfo(target);
            if (!info.Exists)
            {
                throw new HostException("not_found", "file does not exist");
            }
            // The same 48 MiB limit as FileWrite, checked before reading so a large file is never
            // loaded.
            if (info.Length > FILE_MAX_BYTES)
            {
                throw new HostException("forbidden", "file is larger than the transfer bound");
            }
            return new JObject
            {
                ["base64"] = Convert.ToBase64String(File.ReadAllBytes(target)),
                ["size"] = info.Length
            };
        }

        /// <returns>The string at <paramref name="name"/>, or null when it is absent
        /// or not a string.</returns>
        private static string OptionalString(JObject args, string name)
        {
            JToken token = args[name];
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static string RequireStoreKey(JObject args)
        {
            string key = OptionalString(args, "key");
            if (key == null || !StoreKey.IsMatch(key))
            {
                throw new HostException("forbidden", "store key must match /\\A[a-z0-9_]{1,64}\\z/");
            }
            return key;
        }

        /// <returns>The whole store, or an empty object when the file is missing or
        /// unreadable. A broken store.json loses its contents but never fails the
        /// call; only a read for writing back fails while the file exists but
        /// cannot be read, so a locked store is not overwritten with an empty one.</returns>
        private static JObject ReadStore(bool forWrite = false)
        {
            try
            {
                // Read as UTF-8, matching the BOM-less UTF-8 written by WriteStore.
                return JObject.Parse(File.ReadAllText(HostSettings.StorePath, Encoding.UTF8));
            }
            catch (Exception error) when (!forWrite || error is FileNotFoundException
                    || error is DirectoryNotFoundException || error is JsonException)
            {
                // Missing or not JSON, or unreadable on a plain read: an empty store, not an error.
                return new JObject();
            }
        }

        /// <summary>Write-then-rename with UTF-8 without a BOM. The temp file is named
        /// per process, so two Revit instances writing at once do not share it.</summary>
        private static void WriteStore(JObject store)
        {
            string path = HostSettings.StorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The process id in the name keeps two Revit instances from writing the same temp
            // file.
            string temp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(temp, store.ToString(Formatting.None), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace requires the target to exist, which is why a first write uses Move
                // instead.
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
