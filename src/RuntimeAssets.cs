using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace E_SysLauncher
{
    /// <summary>
    /// Unpacks the embedded, authenticated and encrypted zip into a per-process temporary folder,
    /// and wipes that folder afterwards.
    /// </summary>
    static class RuntimeAssets
    {
        const string ResourceName = "E_SysLauncher.RuntimeAssets.pak";
        const string Header = "ESRES001";

        static byte[] AesKey() {
            return HexBytes("AES_KEY_PLACEHOLDER_64_HEX_DIGITS");
        }
        static byte[] MacKey() {
            return HexBytes("MAC_KEY_PLACEHOLDER_64_HEX_DIGITS");
        }
        internal static string Extract()
        {
            // Each process gets its own folder and each call a new random subfolder, so runs never
            // share files. Delete accepts only this shape of path.
            string directory = Path.Combine(Path.GetTempPath(), "ESYSNCD", Process.GetCurrentProcess().Id.ToString(), "runtime-" + Guid.NewGuid().ToString("N"));
            byte[] encrypted = null, plain = null;
            try {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) ?? throw new InvalidDataException("Encrypted runtime resources are missing.")) {
                    using (var buffer = new MemoryStream()) { resource.CopyTo(buffer); encrypted = buffer.ToArray(); }
                }
                // Layout is header, 16-byte IV, ciphertext, then a 32-byte tag. The minimum of 72
                // bytes leaves room for at least one cipher block.
                if (encrypted.Length < Header.Length + 16 + 32 + 16 || Encoding.ASCII.GetString(encrypted, 0, Header.Length) != Header)
                    throw new InvalidDataException("Encrypted runtime resources have an invalid format.");
                int tagOffset = encrypted.Length - 32;
                var macKey = MacKey();
                try {
                    using (var mac = new HMACSHA256(macKey))
                    {
                        // The tag covers the header, IV and ciphertext and is checked before
                        // anything is decrypted.
                        var expected = mac.ComputeHash(encrypted, 0, tagOffset);
                        int difference = 0;
                        // Every byte is compared with no early exit, so the time taken does not
                        // depend on where a mismatch is.
                        for (int index = 0; index < 32; index++) difference |= expected[index] ^ encrypted[tagOffset + index];
                        Array.Clear(expected, 0, expected.Length);
                        if (difference != 0) throw new InvalidDataException("Runtime resource authentication failed.");
                    }
                } finally { Array.Clear(macKey, 0, macKey.Length); }
                var aesKey = AesKey();
                try {
                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = aesKey;
                        var iv = new byte[16];
                        Buffer.BlockCopy(encrypted, Header.Length, iv, 0, 16);
                        aes.IV = iv;
                        Array.Clear(iv, 0, iv.Length);
                        using (var decryptor = aes.CreateDecryptor())
                            plain = decryptor.TransformFinalBlock(encrypted, Header.Length + 16, tagOffset - Header.Length - 16);
                    }
                } finally { Array.Clear(aesKey, 0, aesKey.Length); }
                Directory.CreateDirectory(directory);
                using (var source = new MemoryStream(plain, false))
                using (var archive = new ZipArchive(source, ZipArchiveMode.Read, true)) {
                    // Names compare case-insensitively so two entries that differ only by case
                    // cannot target the same file. CreateNew also refuses existing files.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long total = 0;
                    foreach (ZipArchiveEntry item in archive.Entries) {
                        string name = item.FullName;
                        // Each entry may declare at most 16 MiB and all entries together at most
                        // 64 MiB. The written length is checked against the declared one below.
                        if (!ValidName(name) || !seen.Add(name) || item.Length > 16L * 1024 * 1024 || (total += item.Length) > 64L * 1024 * 1024)
                            throw new InvalidDataException("Runtime resource archive contains an invalid file.");
                        string target = Path.Combine(directory, name.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream input = item.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[64 * 1024];
                            try { int count; while ((count = input.Read(buffer, 0, buffer.Length)) != 0) output.Write(buffer, 0, count); }
                            finally { Array.Clear(buffer, 0, buffer.Length); }
                            if (output.Length != item.Length) throw new InvalidDataException("Runtime resource extraction is incomplete.");
                        }
                    }
                    if (!seen.Contains("fat/startTransmitter.bat") || !seen.Contains("fat/transmitter.jar") || !seen.Contains("device/ESYS_Device_Agent.exe"))
                        throw new InvalidDataException("Required runtime resources are missing.");
                }
                File.SetAttributes(directory, FileAttributes.Hidden);
                return directory;
            } catch { Delete(directory); throw; }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length); }
        }
        /// <summary>
        /// Accepts only relative forward-slash names with no empty, "." or ".." parts, and only
        /// under fat/ or the one agent file. Directory entries end in "/" and so fail.
        /// </summary>
        static bool ValidName(string name) {
            if (string.IsNullOrEmpty(name) || name.StartsWith("/", StringComparison.Ordinal) || name.Contains("\\") || name.Contains(":") || name.Contains("\0")) return false;
            if (name.Split('/').Any(part => part.Length == 0 || part == "." || part == "..")) return false;
            return name.StartsWith("fat/", StringComparison.Ordinal) || name == "device/ESYS_Device_Agent.exe";
        }
        internal static void Delete(string directory) {
            // The trailing separator keeps the folder for process 12 from matching one for process
            // 123.
            string temp = Path.GetFullPath(Path.GetTempPath()), managed = Path.GetFullPath(Path.Combine(temp, "ESYSNCD", Process.GetCurrentProcess().Id.ToString())).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(directory);
            // Paths outside this process's runtime folders are ignored without error.
            if (!full.StartsWith(managed, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("runtime-", StringComparison.Ordinal)) return;
            if (!Directory.Exists(full)) return;
            foreach (string path in Directory.GetFiles(full, "*", SearchOption.AllDirectories)) {
                try {
                    File.SetAttributes(path, FileAttributes.Normal);
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None)) {
                        var zeros = new byte[64 * 1024]; long remaining = stream.Length;
                        // Each file is zeroed in 64 KiB chunks, with the last chunk trimmed. A 100
                        // KiB file gets 64 KiB, then 36 KiB.
                        while (remaining > 0) { stream.Write(zeros, 0, (int)Math.Min(remaining, zeros.Length)); remaining -= zeros.Length; }
                        stream.Flush(true);
                    }
                } catch (IOException) { }
            }
            File.SetAttributes(full, FileAttributes.Normal);
            Directory.Delete(full, true);
        }
        /// <summary>
        /// Two hex digits per byte; an odd final digit is dropped.
        /// </summary>
        static byte[] HexBytes(string hex) {
            var result = new byte[hex.Length / 2];
            for (int index = 0; index < result.Length; index++) result[index] = Convert.ToByte(hex.Substring(index * 2, 2), 16);
            return result;
        }
    }
}
