// Stand-in for NeoSmart's SecureStore package (NuGet id SecureStore), which is not served here.
// Only the members that CaldeNor's SecureStoreService calls. Each value is encrypted with AES under
// the generated key and kept in the store file; the key is kept in the key file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NeoSmart.SecureStore
{
    public sealed class SecretsManager : IDisposable
    {
        private readonly Dictionary<string, byte[]> _secrets = new Dictionary<string, byte[]>();
        private byte[] _key;

        private SecretsManager()
        {
        }

        public IEnumerable<string> Keys => _secrets.Keys;

        public static SecretsManager CreateStore()
        {
            return new SecretsManager();
        }

        /// <summary>
        /// In this stub, LoadStore reads and SaveStore writes one line per secret: the name, a tab,
        /// then base64 of the IV followed by the ciphertext. NeoSmart's SecureStore keeps its store
        /// as a JSON file instead, so the two file formats differ.
        /// </summary>
        public static SecretsManager LoadStore(string path)
        {
            var secretsManager = new SecretsManager();
            foreach (var line in File.ReadAllLines(path).Where(l => l.Length > 0))
            {
                var parts = line.Split('\t');
                secretsManager._secrets[parts[0]] = Convert.FromBase64String(parts[1]);
            }

            return secretsManager;
        }

        public void GenerateKey()
        {
            _key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(_key);
            }
        }

        public void LoadKeyFromFile(string path)
        {
            _key = File.ReadAllBytes(path);
        }

        public Task LoadKeyFromFileAsync(string path)
        {
            LoadKeyFromFile(path);
            return Task.CompletedTask;
        }

        public Task ExportKeyAsync(string path)
        {
            File.WriteAllBytes(path, RequireKey());
            return Task.CompletedTask;
        }

        public void Set(string key, string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = RequireKey();
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(value);
                using (var encryptor = aes.CreateEncryptor())
                {
                    _secrets[key] = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            value = null;
            if (!_secrets.TryGetValue(key, out var encrypted))
            {
                return false;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = RequireKey();
                aes.IV = encrypted.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    value = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 16, encrypted.Length - 16));
                }
            }

            return true;
        }

        public void SaveStore(string path)
        {
            File.WriteAllLines(path, _secrets.Select(s => s.Key + "\t" + Convert.ToBase64String(s.Value)));
        }

        public void Dispose()
        {
            if (_key != null)
            {
                Array.Clear(_key, 0, _key.Length);
                _key = null;
            }
        }

        private byte[] RequireKey()
        {
            return _key ?? throw new InvalidOperationException("No key has been generated or loaded.");
        }
    }
}
