// Stands in for the Player CMS server: encrypts the audio files the way the player's Cipher
// (001_Alarms/src/Alarms/FileCache.cs) decrypts them, and gives the MD5 the player's
// PlayerClient.ComputeHash computes over the received (encrypted) bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PlayerServer
{
    static class Sifra
    {
        /// <summary>Lozinka i so kao u Cipher (CryptPassword i KeySalt u FileCache.cs).</summary>
        const string CryptPassword = "CRYPT_PASSWORD_PLACEHOLDER";
        static readonly byte[] KeySalt = Encoding.ASCII.GetBytes("KEY_SALT_HERE");

        /// <summary>Rijndael (AES) s ključem od 32 i IV od 16 bajtova iz PasswordDeriveBytes, CBC, PKCS7.</summary>
        public static byte[] Sifruj(byte[] podaci)
        {
            using (var pdb = new PasswordDeriveBytes(CryptPassword, KeySalt))
            using (var rijndael = Rijndael.Create())
            {
                rijndael.Key = pdb.GetBytes(32);
                rijndael.IV = pdb.GetBytes(16);
                using (var transform = rijndael.CreateEncryptor())
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                    {
                        cs.Write(podaci, 0, podaci.Length);
                        cs.FlushFinalBlock();
                    }
                    return ms.ToArray();
                }
            }
        }

        public static string Md5(byte[] podaci)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in md5.ComputeHash(podaci)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        sealed class Sifrovan
        {
            public DateTime Izmjena;
            public long Duzina;
            public byte[] Bajtovi;
            public string Md5;
        }

        static readonly Dictionary<string, Sifrovan> _kes = new Dictionary<string, Sifrovan>();

        /// <summary>Šifrovan sadržaj fajla i njegov MD5; ponovo se računa kad se fajl izmijeni.</summary>
        public static (byte[] Bajtovi, string Md5) Fajl(string put)
        {
            var fi = new FileInfo(put);
            lock (_kes)
            {
                if (!_kes.TryGetValue(put, out var s) || s.Izmjena != fi.LastWriteTimeUtc || s.Duzina != fi.Length)
                {
                    var b = Sifruj(File.ReadAllBytes(put));
                    s = new Sifrovan { Izmjena = fi.LastWriteTimeUtc, Duzina = fi.Length, Bajtovi = b, Md5 = Md5(b) };
                    _kes[put] = s;
                }
                return (s.Bajtovi, s.Md5);
            }
        }
    }
}
