/*
 * Holds update metadata read as JSON from a URL stored in assembly metadata, and compares the
 * manifest's version with a given version.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LomoType
{
    public class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string changelog { get; set; }
        public string md5 { get; set; }

        /// <summary>
        /// First AssemblyMetadata entry keyed UpdateUrl; it is null when absent, and then Fetch
        /// skips any request.
        /// </summary>
        private static string UpdateUrl
        {
            get
            {
                foreach (var a in Assembly.GetExecutingAssembly().GetCustomAttributes(false))
                {
                    if (a is AssemblyMetadataAttribute m && m.Key == "UpdateUrl")
                        return m.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null when no URL is configured or when the download or JSON parsing throws, so
        /// callers see a single failure value.
        /// </summary>
        public static async Task<UpdateManifest> Fetch()
        {
            if (string.IsNullOrEmpty(UpdateUrl)) return null;
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "LomoType-Updater";
                    byte[] data = await wc.DownloadDataTaskAsync(UpdateUrl);
                    string json = Encoding.UTF8.GetString(data);
                    var ser = new JavaScriptSerializer();
                    return ser.Deserialize<UpdateManifest>(json);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// False for an empty or unparsable version; comparison is numeric per component, e.g.
        /// "1.10.0" is newer than 1.9.0.
        /// </summary>
        public bool IsNewerThan(Version current, out Version latest)
        {
            latest = null;
            if (string.IsNullOrEmpty(version)) return false;
            if (!Version.TryParse(version, out latest)) return false;
            return latest > current;
        }
    }
}
