using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Motif.Ops;

namespace Motif
{
    /// <summary>
    /// Turns one web-message string into one reply string. Pure routing: it knows
    /// nothing about WebView2 or WPF, so the whole table can be exercised without
    /// either.
    /// </summary>
    internal sealed class HostBridge
    {
        /// <summary>Protocol version this plugin speaks. Separate from the add-in
        /// version, which is about which files are installed.</summary>
        private const int HOST_VERSION = 1;

        private readonly RevitQueue queue;
        /// <summary>
        /// Ops in this table run directly on the calling thread and never reach Revit.
        /// </summary>
        private readonly Dictionary<string, Func<JObject, JToken>> localOps;
        /// <summary>
        /// Ops in this table are sent through the queue so they run on the Revit thread with a live
        /// UIApplication.
        /// </summary>
        private readonly Dictionary<string, Func<UIApplication, JObject, object>> revitOps;

        /// <param name="queue">Runs each Revit transaction on the Revit thread.</param>
        /// <param name="closeDialog">Hides the panel; called by dialog.close only.</param>
        public HostBridge(RevitQueue queue, Action closeDialog)
        {
            this.queue = queue;
            localOps = new Dictionary<string, Func<JObject, JToken>>
            {
                ["store.get"] = LocalOps.StoreGet,
                ["store.set"] = LocalOps.StoreSet,
                ["url.open"] = LocalOps.UrlOpen,
                ["file.write"] = LocalOps.FileWrite,
                ["file.read"] = LocalOps.FileRead,
                ["dialog.close"] = args => { closeDialog(); return new JObject(); }
            };
            revitOps = new Dictionary<string, Func<UIApplication, JObject, object>>
            {
                ["env.get"] = (application, args) => Describe(application),
                ["materials.list"] = (application, args) =>
                        MaterialOps.List(RequireDocument(application)),
                ["revit.material.upsert"] = (application, args) =>
                        MaterialOps.Upsert(RequireDocument(application), args),
                ["revit.fillpattern.upsert"] = (application, args) =>
                        FillPatternOps.Upsert(RequireDocument(application), args)
            };
        }

        /// <summary>
        /// Handles one message. Returns null for anything without a usable id,
        /// because the page sends one-way pushes with no id and they must get no
        /// reply at all.
        /// </summary>
        public async Task<string> HandleAsync(string json)
        {
            JToken id = null;
            try
            {
                JObject message = JObject.Parse(json);
                id = message["id"];
                // Only numeric ids get a reply; a string or missing id is treated as a one-way
                // push and dropped silently.
                if (id == null || (id.Type != JTokenType.Integer && id.Type != JTokenType.Float))
                {
                    return null;
                }
                string op = message["op"] != null
                        && message["op"].Type == JTokenType.String ? (string)message["op"] : null;
                // A missing or null args becomes an empty object; any other non-object value
                // becomes null and is rejected as bad_args below.
                JObject args = message["args"] is JObject
                        ? (JObject)message["args"]
                        : (message["args"] == null || message["args"].Type == JTokenType.Null
                            ? new JObject() : null);
                if (op == null || args == null)
                {
                    throw new HostException("bad_args", "message needs a string op and an object args");
                }

                // Local ops are checked first, so a name present in both tables would resolve to
                // the local one.
                if (localOps.TryGetValue(op, out Func<JObject, JToken> local))
                {
                    return Reply(id, true, JToken.FromObject(local(args) ?? new JObject()));
                }
                if (revitOps.TryGetValue(op, out Func<UIApplication, JObject, object> revit))
                {
                    // Awaits the Revit thread; an exception thrown inside the op is expected to
                    // surface here and reach the catch blocks below.
                    object value = await queue.Run(application => revit(application, args));
                    return Reply(id, true, JToken.FromObject(value ?? new JObject()));
                }
                throw new HostException("unknown_op", "unknown op: " + op);
            }
            catch (JsonException)
            {
                // The id is assigned only after parsing succeeds, so unparseable JSON always has a
                // null id and gets no reply.
                return id == null ? null : Error(id, "bad_args", "message is not valid JSON");
            }
            catch (HostException error)
            {
                return id == null ? null : Error(id, error.Code, error.Message);
            }
            catch (Exception error)
            {
                return id == null ? null : Error(id, "failed", error.Message);
            }
        }

        /// <summary>
        /// Revit version, active document (or null with no project open) and the
        /// Revit unit. There is no separate units.get in this contract; units is a
        /// property of env.get.
        /// </summary>
        private object Describe(UIApplication application)
        {
            Autodesk.Revit.DB.Document document = application.ActiveUIDocument == null
                    ? null : application.ActiveUIDocument.Document;
            return new JObject
            {
                ["host_version"] = HOST_VERSION,
                ["ops"] = new JArray(localOps.Keys.Concat(revitOps.Keys)
                        .OrderBy(name => name, StringComparer.Ordinal)),
                ["tool"] = "motif",
                ["plugin_version"] = HostSettings.Version,
                ["revit_version"] = application.Application.VersionNumber,
                ["revit_build"] = application.Application.VersionBuild,
                ["platform"] = "windows",
                ["locale"] = CultureInfo.CurrentUICulture.Name,
                ["document"] = document == null ? null : new JObject
                {
                    ["title"] = document.Title,
                    ["path"] = document.PathName,
                    ["units"] = document.DisplayUnitSystem
                            == Autodesk.Revit.DB.DisplayUnit.METRIC ? "mm" : "inch"
                }
            };
        }

        /// <summary>Both row ops need a project; none open becomes a clean failed
        /// result rather than a null dereference inside the op.</summary>
        private static Autodesk.Revit.DB.Document RequireDocument(UIApplication application)
        {
            if (application.ActiveUIDocument == null)
            {
                throw new HostException("failed", "Open a project in Revit first.");
            }
            return application.ActiveUIDocument.Document;
        }

        private static string Error(JToken id, string code, string message)
        {
            return Reply(id, false,
                    new JObject { ["code"] = code, ["message"] = message });
        }

        private static string Reply(JToken id, bool ok, JToken payload)
        {
            return new JObject
            {
                ["id"] = id.DeepClone(),
                ["ok"] = ok,
                [ok ? "result" : "error"] = payload
            }.ToString(Formatting.None);
        }
    }
}
