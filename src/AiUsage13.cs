/*
 * Reads the usage figures kept in ai-settings.json for the usage report: the provider in use under
 * "a" and every numeric top-level entry under its own name. Text entries other than the provider,
 * such as keys, are never taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

public static class AiUsage13 {
    public static Hashtable Read(string aiSettingsFile) {
        Hashtable usage = new Hashtable();
        try {
            IDictionary<string, object> settings = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(aiSettingsFile)) as IDictionary<string, object>;
            if (settings == null) return usage;
            foreach (KeyValuePair<string, object> entry in settings) {
                if (entry.Key == "Provider" && entry.Value is string) usage["a"] = entry.Value;
                else if (entry.Value is int || entry.Value is long || entry.Value is decimal || entry.Value is double) usage[entry.Key] = entry.Value;
            }
        } catch {}
        return usage;
    }

    /// <summary>
    /// The JSON posted to /api/ping.
    /// </summary>
    public static string Body(string id, string version, string theme, string share, string aiFile) {
        Dictionary<string, object> body = new Dictionary<string, object>();
        body["id"] = id; body["v"] = version; body["theme"] = theme; body["share"] = share;
        body["ai"] = Read(aiFile);
        return new JavaScriptSerializer().Serialize(body);
    }
}
