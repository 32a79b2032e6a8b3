/*
 * Holds the application's settings, writes them as hand-built JSON text, reads them back, and
 * mirrors the auto-start choice into the Windows per-user Run key. Load passes the file text to
 * Deserialize. Deserialize starts from a default instance and overwrites only the fields it can
 * parse, so a missing, empty or malformed file yields defaults rather than an error. Save writes
 * Serialize's output to ConfigFilePath when it is set, otherwise to DefaultConfigPath, and creates
 * the folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using LomoType.Core;

namespace LomoType
{
    public class PairedDevice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>
        /// Returns a separate copy, so a caller can edit Id or Name without touching the entry held
        /// in a config list.
        /// </summary>
        public PairedDevice Clone() => new PairedDevice { Id = Id, Name = Name };
    }

    public class AppConfig
    {
        public int TcpPort { get; set; } = 6000;
        public bool AutoStart { get; set; }
        public bool AutoDimBrightness { get; set; }
        public bool AutoCheckUpdates { get; set; } = true;
        public bool PairingCodeEnabled { get; set; } = true;
        public List<PairedDevice> PairedDevices { get; set; } = new List<PairedDevice>();
        public int InputMode { get; set; }
        public HotkeySpec Hotkey { get; set; } = HotkeySpec.Default;
        public InputSuffixPreset InputSuffixPreset { get; set; }
        public int InputSuffixDelay { get; set; } = 100;
        public string AppLanguage { get; set; } = "system";
        public bool DeveloperMode { get; set; }

        /// <summary>
        /// Resolves to LomoType\config.json under the current user's roaming application-data
        /// folder.
        /// </summary>
        internal static string DefaultConfigPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "LomoType", "config.json");

        /// <summary>
        /// Neither Load overload assigns this, so unless a caller sets it, Save() writes to
        /// DefaultConfigPath even for a config loaded from another path.
        /// </summary>
        public string ConfigFilePath { get; set; }

        public static AppConfig Load() => Load(DefaultConfigPath);

        public static AppConfig Load(string path)
        {
            if (!File.Exists(path)) return new AppConfig();
            // Any read or parse exception is swallowed and replaced by defaults, so a corrupt file
            // is ignored and the next Save to that path replaces it.
            try { return Deserialize(File.ReadAllText(path)); }
            catch { return new AppConfig(); }
        }

        public void Save() => Save(ConfigFilePath ?? DefaultConfigPath);

        public void Save(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, Serialize());
        }

        /// <summary>
        /// Fields are emitted in a fixed order with two-space indentation. Booleans are written as
        /// lowercase literals, and string values go through JsonCodec.Escape, whose result is
        /// inserted with no added quotes. The last field carries no trailing comma.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append(string.Format("  \"tcpPort\": {0},\n", TcpPort));
            sb.Append("  \"autoStart\": " + (AutoStart ? "true" : "false") + ",\n");
            sb.Append("  \"autoDimBrightness\": " + (AutoDimBrightness ? "true" : "false") + ",\n");
            sb.Append("  \"autoCheckUpdates\": " + (AutoCheckUpdates ? "true" : "false") + ",\n");
            sb.Append("  \"pairingCodeEnabled\": " + (PairingCodeEnabled ? "true" : "false") + ",\n");
            // With no devices this yields "pairedDevices": [],. With two devices, each object sits
            // on its own line indented four spaces, the objects are separated by commas, and the
            // closing bracket goes on a new line indented two spaces.
            sb.Append("  \"pairedDevices\": [");
            for (int i = 0; i < PairedDevices.Count; i++)
            {
                var d = PairedDevices[i];
                if (i > 0) sb.Append(",");
                sb.Append("\n    {");
                sb.Append("\"id\": " + JsonCodec.Escape(d.Id) + ", ");
                sb.Append("\"name\": " + JsonCodec.Escape(d.Name));
                sb.Append("}");
            }
            if (PairedDevices.Count > 0) sb.Append("\n  ");
            sb.Append("],\n");
            sb.Append(string.Format("  \"inputMode\": {0},\n", InputMode));
            // Doubled braces are literal braces in string.Format. The modifiers enum is written as
            // its integer value so that Deserialize can read it back with int.TryParse.
            sb.Append(string.Format("  \"hotkey\": {{ \"modifiers\": {0}, \"mainKey\": {1} }},\n", (int)Hotkey.Modifiers, Hotkey.MainKey));
            sb.Append(string.Format("  \"inputSuffixPreset\": \"{0}\",\n", InputSuffixPreset));
            sb.Append(string.Format("  \"inputSuffixDelay\": {0},\n", InputSuffixDelay));
            sb.Append("  \"developerMode\": " + (DeveloperMode ? "true" : "false") + ",\n");
            sb.Append("  \"appLanguage\": " + JsonCodec.Escape(AppLanguage) + "\n");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Each key is looked up on its own, so field order in the text does not matter. A missing
        /// key, or a value that fails to parse, leaves that field at its default; for example,
        /// "tcpPort": "abc" keeps 6000. String fields are passed through Unquote, while numbers and
        /// booleans are parsed directly.
        /// </summary>
        public static AppConfig Deserialize(string content)
        {
            var cfg = new AppConfig();
            if (string.IsNullOrEmpty(content)) return cfg;

            var obj = JsonCodec.ParseObject(content);
            if (obj == null) return cfg;

            if (obj.TryGetValue("tcpPort", out var tp) && int.TryParse(tp, out var port))
                cfg.TcpPort = port;
            if (obj.TryGetValue("autoStart", out var als) && bool.TryParse(als, out var al))
                cfg.AutoStart = al;
            if (obj.TryGetValue("autoDimBrightness", out var ads) && bool.TryParse(ads, out var ad))
                cfg.AutoDimBrightness = ad;
            if (obj.TryGetValue("autoCheckUpdates", out var acus) && bool.TryParse(acus, out var acu))
                cfg.AutoCheckUpdates = acu;
            if (obj.TryGetValue("pairingCodeEnabled", out var pces) && bool.TryParse(pces, out var pce))
                cfg.PairingCodeEnabled = pce;
            if (obj.TryGetValue("pairedDevices", out var pds))
            {
                var trimmed = pds.Trim();
                if (trimmed.StartsWith("["))
                {
                    foreach (var pd in JsonCodec.ParseArray(trimmed))
                    {
                        var device = new PairedDevice();
                        if (pd.TryGetValue("id", out var pdi))
                            device.Id = JsonCodec.Unquote(pdi);
                        if (pd.TryGetValue("name", out var pdn))
                            device.Name = JsonCodec.Unquote(pdn);
                        // Entries with no Id are dropped, and a repeated Id keeps only its first
                        // occurrence. A kept entry with an empty name takes its Id as the name,
                        // the same rule AddPairedDevice applies.
                        if (!string.IsNullOrEmpty(device.Id) && !cfg.PairedDevices.Exists(p => p.Id == device.Id))
                        {
                            if (string.IsNullOrEmpty(device.Name))
                                device.Name = device.Id;
                            cfg.PairedDevices.Add(device);
                        }
                    }
                }
            }
            if (obj.TryGetValue("inputMode", out var im) && int.TryParse(im, out var mode))
                cfg.InputMode = mode;
            if (obj.TryGetValue("hotkey", out var hk))
            {
                var hv = hk.Trim();
                if (hv.StartsWith("{"))
                {
                    var hkObj = JsonCodec.ParseObject(hv);
                    if (hkObj.TryGetValue("modifiers", out var ms) && int.TryParse(ms, out var m) &&
                        hkObj.TryGetValue("mainKey", out var ks) && uint.TryParse(ks, out var k))
                    {
                        var spec = new HotkeySpec((HotkeyModifiers)m, k);
                        // The parsed pair is turned into its display string and kept only if
                        // HotkeySpec accepts that form; otherwise the default hotkey stays.
                        if (HotkeySpec.IsValid(spec.ToDisplayString()))
                            cfg.Hotkey = spec;
                    }
                }
            }
            if (obj.TryGetValue("inputSuffixPreset", out var isp) &&
                Enum.TryParse(JsonCodec.Unquote(isp), out InputSuffixPreset preset))
                cfg.InputSuffixPreset = preset;
            if (obj.TryGetValue("inputSuffixDelay", out var isd) && int.TryParse(isd, out var delay))
                cfg.InputSuffixDelay = delay;
            if (obj.TryGetValue("appLanguage", out var al2))
            {
                string lang = JsonCodec.Unquote(al2);
                // Only these four language tags are accepted; any other value leaves the default
                // "system".
                if (lang == "system" || lang == "en" || lang == "zh-CN" || lang == "zh-TW")
                    cfg.AppLanguage = lang;
            }
            if (obj.TryGetValue("developerMode", out var dm) && bool.TryParse(dm, out var dmOn))
                cfg.DeveloperMode = dmOn;
            return cfg;
        }

        /// <summary>
        /// The setting is saved before the registry is touched, so the config keeps the requested
        /// value even when the registry write fails. That failure is logged, not thrown.
        /// </summary>
        public void SetAutoStart(bool enable)
        {
            AutoStart = enable;
            Save();

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (enable)
                    {
                        // The Run value holds the entry assembly's file path, which Windows
                        // launches when the current user signs in.
                        string exePath = Assembly.GetEntryAssembly().Location;
                        key.SetValue("LomoType", exePath);
                    }
                    else
                    {
                        // Passing false means a value that is already absent raises no error.
                        key.DeleteValue("LomoType", false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("AutoStart registry write failed: " + ex.Message);
            }
        }
    }
}
