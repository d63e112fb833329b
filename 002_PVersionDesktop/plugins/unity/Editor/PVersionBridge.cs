// PVersion for Unity: menu items that ask the PVersion app running on this computer to get the latest files, send
// what changed or show the project in the app. The app answers on 127.0.0.1; where and with which token is in
// bridge.json in the app's settings folder.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using UnityEditor;
using UnityEngine;

namespace PVersion.Unity
{
    static class PVersionBridge
    {
        /// <summary>
        /// JsonUtility fills fields by name, so these lowercase public fields must match the keys
        /// in bridge.json and in the app's replies.
        /// </summary>
        [Serializable] class Discovery { public int port; public string token; }
        [Serializable] class Reply { public bool ok; public string error; public string message; }

        /// <summary>
        /// One client serves every call; the long timeout lets a pull or send run to its end, and
        /// Call blocks the editor for that whole time.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>
        /// Sent as the project parameter: for a dataPath of D:/Game/Assets it becomes
        /// D:\Game\ProjectSettings\ProjectVersion.txt on Windows.
        /// </summary>
        static string Project => Path.GetFullPath(Path.Combine(Application.dataPath, "..", "ProjectSettings", "ProjectVersion.txt"));

        static string Call(string verb, string method, string body, string query = "")
        {
            // bridge.json is read on every call, so a new port or token is picked up; a missing
            // file throws, and Run shows that in a dialog.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PVersion", "bridge.json");
            var d = JsonUtility.FromJson<Discovery>(File.ReadAllText(file));
            // The extra query is appended as it is, so it must start with an ampersand.
            var url = $"http://127.0.0.1:{d.port}/{verb}?project={Uri.EscapeDataString(Project)}{query}";
            var req = new HttpRequestMessage(new HttpMethod(method), url);
            req.Headers.Add("X-PVersion-Token", d.token);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // An error status does not throw here: the body is read either way, so the app's error
            // reply still reaches Run.
            return Http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        }

        static void Run(string verb, string method = "POST", string body = null, string query = "")
        {
            try
            {
                var r = JsonUtility.FromJson<Reply>(Call(verb, method, body, query));
                var text = string.IsNullOrEmpty(r.message) ? r.error : r.message;
                // A reply with no error text is logged even when ok is false; only a failed reply
                // that has an error opens a dialog.
                if (r.ok || string.IsNullOrEmpty(r.error)) Debug.Log("PVersion: " + text);
                else EditorUtility.DisplayDialog("PVersion", text, "Tamam");
                // Unity refreshes after every pull reply, failed ones too, so it sees any files
                // that were written.
                if (verb == "pull") AssetDatabase.Refresh();
            }
            catch (Exception e)
            {
                EditorUtility.DisplayDialog("PVersion", "PVersion uygulamasına ulaşılamadı: " + e.Message, "Tamam");
            }
        }

        [MenuItem("PVersion/Güncel al")]
        static void Pull() => Run("pull");

        [MenuItem("PVersion/Gönder")]
        static void Send()
        {
            // Unsaved assets go to disk first, so the app counts them among the changes.
            AssetDatabase.SaveAssets();
            Run("send", body: "{\"description\":\"\",\"files\":[],\"incomplete_ok\":false}");
        }

        [MenuItem("PVersion/PVersion'da göster")]
        static void Focus() => Run("focus", query: "&tab=changes");

        [MenuItem("PVersion/Durum")]
        static void Status() => Run("status", "GET");
    }
}
