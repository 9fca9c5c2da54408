/*
 * Holds the settings object and the server list in memory and stores both as one JSON object with
 * settings and servers members, encrypted with AES under a 256-bit key derived from the password
 * by PBKDF2. Load must succeed before Save if an existing file's contents are to be kept; a Save
 * without a successful Load writes the in-memory state, the defaults on a fresh instance, over the
 * file. Load and Save take the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TtCmd
{
    // The settings and the saved servers, kept encrypted in tt_secure.enc with a key made from the
    // password and the random salt in tt_salt.bin.
    internal sealed class SecureConfig
    {
        /// <summary>
        /// Numbers are stored as long, the type AudioDevices.Upgrade checks saved values against.
        /// </summary>
        private JObj settings = Defaults();
        private List<object> servers = new List<object>();
        public JObj Settings { get { return settings; } }
        public List<object> Servers { get { return servers; } }

        private readonly string folder, password;
        /// <summary>
        /// The derived key, null until Load succeeds or Save first derives it; cached so that later
        /// saves skip the 50,000-iteration derivation.
        /// </summary>
        private byte[] key;
        private readonly object gate = new object();

        public SecureConfig(string folder, string password)
        {
            this.folder = folder;
            this.password = password;
        }

        private string SaltFile { get { return Path.Combine(folder, "tt_salt.bin"); } }
        private string DataFile { get { return Path.Combine(folder, "tt_secure.enc"); } }

        // What a new file starts from; these agree with the fallbacks the menus and Session use.
        private static JObj Defaults()
        {
            return new JObj
            {
                { "output_volume", 100L }, { "input1_volume", 50L }, { "input2_volume", 50L },
                { "hear_volume1", 50L }, { "hear_volume2", 50L }, { "hear_sent_volume", 50L }, { "hear_server_volume", 50L },
                { "auto_login_idx", -1L }, { "reconnect_interval", 5L }, { "mic_enabled", true },
                { "reverb_room", 50L }, { "reverb_damp", 50L }, { "reverb_wet", 30L }, { "reverb_dry", 100L }, { "reverb_width", 100L },
            };
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 50000, HashAlgorithmName.SHA256)) return kdf.GetBytes(32);
        }

        // True only when the file exists and opens with this password.
        public bool Load()
        {
            try
            {
                if (!File.Exists(DataFile) || !File.Exists(SaltFile)) return false;
                byte[] k = DeriveKey(password, File.ReadAllBytes(SaltFile));
                // The file is Base64 text of a 16-byte IV followed by the ciphertext, as Save
                // writes it.
                byte[] data = Convert.FromBase64String(File.ReadAllText(DataFile).Trim());
                string text;
                using (var aes = Aes.Create())
                using (var dec = aes.CreateDecryptor(k, data.Take(16).ToArray()))
                    text = Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 16, data.Length - 16));
                // A wrong password makes decryption or parsing fail, which the catch turns into
                // false; the current state is replaced only when all three parts are present and
                // of the right type.
                if (!(Json.Parse(text) is JObj all) || !(all["settings"] is JObj loaded) || !(all["servers"] is List<object> list))
                    return false;
                lock (gate) { key = k; settings = loaded; servers = list; }
                return true;
            }
            catch { return false; }
        }

        // Writes the settings and servers; the salt is made on the first save.
        public void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(folder);
                if (key == null)
                {
                    byte[] salt;
                    // An existing salt is kept, so the same password still derives the key that
                    // opened the file before.
                    if (File.Exists(SaltFile)) salt = File.ReadAllBytes(SaltFile);
                    else
                    {
                        salt = new byte[16];
                        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                        File.WriteAllBytes(SaltFile, salt);
                    }
                    key = DeriveKey(password, salt);
                }
                byte[] plain = Encoding.UTF8.GetBytes(Json.Write(new JObj { { "settings", Settings }, { "servers", Servers } }));
                using (var aes = Aes.Create())
                {
                    // A fresh random IV on every save means the same settings never produce the
                    // same file.
                    aes.GenerateIV();
                    using (var enc = aes.CreateEncryptor(key, aes.IV))
                        File.WriteAllText(DataFile, Convert.ToBase64String(aes.IV.Concat(enc.TransformFinalBlock(plain, 0, plain.Length)).ToArray()));
                }
            }
        }

        /// <summary>
        /// Each change rewrites and re-encrypts the whole file.
        /// </summary>
        public void Set(string key, object value)
        {
            Settings[key] = value;
            Save();
        }

        public bool GetBool(string key) { return Settings.Bool(key); }
        public int GetInt(string key) { return Settings.Int(key); }
    }
}
