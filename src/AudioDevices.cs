using System.Linq;
using BearWare;

namespace TtCmd
{
    /// <summary>
    /// The sound devices, as the TeamTalk SDK lists them, and the ones chosen in the settings
    /// under output_device_id, input_device_id and input_device_id_2, saved by szDeviceID.
    /// </summary>
    internal static class AudioDevices
    {
        private static readonly string[] Keys = { "output_device_id", "input_device_id", "input_device_id_2" };

        public static SoundDevice[] List()
        {
            return TeamTalkBase.GetSoundDevices(out SoundDevice[] devs) && devs != null ? devs : new SoundDevice[0];
        }

        /// <summary>Outputs for the output key, inputs for the two input keys.</summary>
        public static SoundDevice[] Choices(SoundDevice[] devices, string key)
        {
            return devices.Where(d => key == "output_device_id" ? d.nMaxOutputChannels > 0 : d.nMaxInputChannels > 0).ToArray();
        }

        /// <summary>The device saved under key, or null when none is saved or it is unplugged.</summary>
        public static SoundDevice? Find(SecureConfig config, string key, SoundDevice[] devices)
        {
            string id = config.Settings.Str(key);
            return id == "" ? null : Choices(devices, key).Cast<SoundDevice?>().FirstOrDefault(d => d.Value.szDeviceID == id);
        }

        public static bool IsChosen(SecureConfig config, string key)
        {
            return config.Settings.Str(key) != "";
        }

        /// <summary>Saves the device under key; null clears it.</summary>
        public static void Choose(SecureConfig config, string key, SoundDevice? device)
        {
            if (device.HasValue)
                config.Settings[key] = device.Value.szDeviceID;
            else
                config.Settings.Remove(key);
            config.Save();
        }

        /// <summary>The SDK's default output or input device id.</summary>
        public static int Default(bool output)
        {
            int inputId = -1, outputId = -1;
            TeamTalkBase.GetDefaultSoundDevices(ref inputId, ref outputId);
            return output ? outputId : inputId;
        }

        /// <summary>A device saved by number (nDeviceID) becomes its szDeviceID string.</summary>
        public static void Upgrade(SecureConfig config)
        {
            SoundDevice[] devices = null;
            bool changed = false;
            foreach (string key in Keys)
            {
                if (!(config.Settings[key] is long number))
                    continue;
                devices = devices ?? List();
                foreach (SoundDevice d in devices)
                    if (d.nDeviceID == number && !string.IsNullOrEmpty(d.szDeviceID))
                    {
                        config.Settings[key] = d.szDeviceID;
                        changed = true;
                    }
            }
            if (changed)
                config.Save();
        }
    }
}
