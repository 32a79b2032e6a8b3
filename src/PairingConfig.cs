/*
 * Wraps an AppConfig to manage paired devices and the pairing-code switch, saving the config after
 * each change. It keeps one rule: pairing cannot be off while no device is paired. The
 * constructor, RemovePairedDevice and ClearPairedDevices turn the switch back on, and the setter
 * ignores a request to turn it off in that state. ClearPairedDevices raises PairingEnabledChanged
 * even when pairing was already on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LomoType
{
    public class PairingConfig
    {
        private readonly AppConfig _config;
        private bool _pairingEnabled;

        public bool PairingEnabled
        {
            get { return _pairingEnabled; }
            set
            {
                // A request to turn pairing off with no paired devices is ignored, and the event
                // is not raised.
                if (!value && _config.PairedDevices.Count == 0)
                    return;
                // Setting the current value again neither saves nor raises the event.
                if (_pairingEnabled == value) return;
                _pairingEnabled = value;
                _config.PairingCodeEnabled = value;
                _config.Save();
                if (PairingEnabledChanged != null)
                    PairingEnabledChanged(value);
            }
        }

        public event Action<bool> PairingEnabledChanged;

        public PairingConfig(AppConfig config)
        {
            _config = config;
            _pairingEnabled = config.PairingCodeEnabled;
            // Forces pairing on and saves when the loaded config has it off with no devices. No
            // event is raised here because no handler can be attached yet.
            if (!_pairingEnabled && _config.PairedDevices.Count == 0)
            {
                _pairingEnabled = true;
                _config.PairingCodeEnabled = true;
                _config.Save();
            }
        }

        public IList<PairedDevice> GetPairedDeviceEntries()
        {
            // Returns copies, so renaming an entry in the result does not alter or persist the
            // config.
            return _config.PairedDevices.Select(d => d.Clone()).ToList();
        }

        public bool IsDevicePaired(string deviceId)
        {
            return _config.PairedDevices.Any(p => p.Id == deviceId);
        }

        public void AddPairedDevice(string deviceId, string deviceName = null)
        {
            int idx = _config.PairedDevices.FindIndex(p => p.Id == deviceId);
            // An existing Id keeps its entry, and its name is replaced and saved only when a
            // different non-empty name is given. A new entry with no name uses its Id, so
            // AddPairedDevice("abc") stores Name "abc".
            if (idx >= 0)
            {
                if (!string.IsNullOrEmpty(deviceName) && _config.PairedDevices[idx].Name != deviceName)
                {
                    _config.PairedDevices[idx].Name = deviceName;
                    _config.Save();
                }
                return;
            }
            string name = string.IsNullOrEmpty(deviceName) ? deviceId : deviceName;
            _config.PairedDevices.Add(new PairedDevice { Id = deviceId, Name = name });
            _config.Save();
        }

        public bool RemovePairedDevice(string deviceId)
        {
            int removed = _config.PairedDevices.RemoveAll(p => p.Id == deviceId);
            if (removed == 0) return false;
            if (_config.PairedDevices.Count == 0 && !_pairingEnabled)
            {
                _pairingEnabled = true;
                _config.PairingCodeEnabled = true;
                // The event is raised before the save that persists the re-enabled flag.
                if (PairingEnabledChanged != null)
                    PairingEnabledChanged(true);
            }
            _config.Save();
            return true;
        }

        public void ClearPairedDevices()
        {
            _config.PairedDevices.Clear();
            _pairingEnabled = true;
            _config.PairingCodeEnabled = true;
            _config.Save();
            if (PairingEnabledChanged != null)
                PairingEnabledChanged(true);
        }

        public int PairedDeviceCount => _config.PairedDevices.Count;
    }
}
