/*
 * Stores mod assets in a zip archive whose entries are named by the SHA-256 hash of the normalized
 * asset path, each entry gzipped, encrypted with AES-CBC and followed by an HMAC-SHA256 tag. The
 * encryption and authentication keys both come from one master key through HMAC with distinct
 * purpose labels. The static facade opens the archive lazily beside the plugin assembly on first
 * use, and reads plain files from the assets folder when no archive exists. Close disposes the
 * archive and resets the lazy state, so the next access looks for it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace GalbeZa;

internal sealed class SevenAssetArchive : IDisposable
{
    internal const string FileName = "seven.assets";
    /// <summary>
    /// Applies to the zip entry's declared length, the sealed input to Decode, the plaintext Encode
    /// accepts and the decompressed output, each 256 MiB.
    /// </summary>
    const int MaxAssetBytes = 256 * 1024 * 1024;
    readonly ZipArchive zip;
    static readonly byte[] Master = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    internal SevenAssetArchive(string path) { zip = ZipFile.OpenRead(path); }
    /// <summary>
    /// Turns backslashes into slashes and rejects rooted paths, any colon, and empty, "." or ".."
    /// segments, so "a\b.png" and "a/b.png" name the same asset while "a//b" or "a/" throw.
    /// </summary>
    internal static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Empty asset name");
        path = path.Replace('\\', '/');
        if (path.StartsWith("/") || path.IndexOf(':') >= 0) throw new ArgumentException("Absolute asset path");
        foreach (var part in path.Split('/'))
            if (part == ".." || part == "." || part.Length == 0) throw new ArgumentException("Unsafe asset path");
        return path;
    }
    /// <summary>
    /// Yields a 32-byte key per label, so "encryption" and "authentication" get independent keys
    /// from the same master.
    /// </summary>
    static byte[] Derive(string purpose)
    {
        using var h = new HMACSHA256(Master);
        return h.ComputeHash(Encoding.UTF8.GetBytes("SevenAssets/v1/" + purpose));
    }
    /// <summary>
    /// The entry name is 64 lowercase hex characters plus ".bin", so the archive holds no readable
    /// asset paths and a lookup matches only if the name normalizes exactly as it did when sealed.
    /// </summary>
    internal static string EntryName(string name)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Normalize(name)))).Replace("-", "").ToLowerInvariant() + ".bin";
    }
    internal bool Exists(string name) => zip.GetEntry(EntryName(name)) != null;
    internal byte[] Read(string name)
    {
        var entry = zip.GetEntry(EntryName(name));
        if (entry == null) throw new FileNotFoundException("Missing encrypted asset", name);
        // Checks the declared uncompressed size before anything is copied into memory.
        if (entry.Length > MaxAssetBytes) throw new InvalidDataException("Encrypted asset exceeds limit");
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Decode(name, memory.ToArray());
    }
    /// <summary>
    /// Sealed layout is the magic "SEA" plus version byte 1, a random 16-byte IV, the ciphertext,
    /// then a 32-byte tag; data that gzips to 120 bytes pads to 128, giving 4+16+128+32 = 180
    /// bytes.
    /// </summary>
    internal static byte[] Encode(string name, byte[] plain)
    {
        Normalize(name);
        if (plain.Length > MaxAssetBytes) throw new InvalidDataException("Asset exceeds limit");
        using var compressed = new MemoryStream();
        // leaveOpen keeps the memory stream usable, and disposing the GZipStream at the end of
        // this statement writes the gzip footer before ToArray reads it.
        using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, true)) gzip.Write(plain, 0, plain.Length);
        using var aes = Aes.Create();
        aes.Key = Derive("encryption"); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        var raw = compressed.ToArray();
        var encrypted = enc.TransformFinalBlock(raw, 0, raw.Length);
        using var output = new MemoryStream();
        output.Write(new byte[] { (byte)'S', (byte)'E', (byte)'A', 1 }, 0, 4);
        output.Write(aes.IV, 0, 16); output.Write(encrypted, 0, encrypted.Length);
        // The tag covers magic, IV and ciphertext, so it is computed over the bytes written so far
        // and then appended.
        var body = output.ToArray(); var tag = Tag(name, body); output.Write(tag, 0, tag.Length);
        return output.ToArray();
    }
    /// <summary>
    /// Authenticates the normalized name and a NUL separator ahead of the body, so a blob stored
    /// under one asset name fails verification under another.
    /// </summary>
    static byte[] Tag(string name, byte[] body)
    {
        using var h = new HMACSHA256(Derive("authentication"));
        var n = Encoding.UTF8.GetBytes(Normalize(name) + "\0"); h.TransformBlock(n, 0, n.Length, n, 0);
        h.TransformFinalBlock(body, 0, body.Length); return h.Hash;
    }
    internal static byte[] Decode(string name, byte[] sealedBytes)
    {
        Normalize(name);
        // 52 bytes is the smallest possible blob: header, IV and tag with empty ciphertext.
        if (sealedBytes.Length < 4 + 16 + 32 || sealedBytes.Length > MaxAssetBytes || sealedBytes[0] != 'S' || sealedBytes[1] != 'E' || sealedBytes[2] != 'A' || sealedBytes[3] != 1)
            throw new InvalidDataException("Encrypted asset format");
        int bodyLength = sealedBytes.Length - 32;
        var body = new byte[bodyLength]; Buffer.BlockCopy(sealedBytes, 0, body, 0, bodyLength);
        // Accumulates differences over all 32 bytes instead of stopping at the first mismatch, and
        // verifies before any decryption is attempted.
        var expected = Tag(name, body); int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ sealedBytes[bodyLength + i];
        if (diff != 0) throw new System.Security.Cryptography.CryptographicException("Encrypted asset authentication failed: " + name);
        var iv = new byte[16]; Buffer.BlockCopy(body, 4, iv, 0, 16);
        using var aes = Aes.Create();
        aes.Key = Derive("encryption"); aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        // Ciphertext begins at offset 20, after the 4-byte header and the IV.
        using var compressed = new MemoryStream(dec.TransformFinalBlock(body, 20, body.Length - 20), false);
        using var gzip = new GZipStream(compressed, CompressionMode.Decompress);
        using var output = new MemoryStream(); var buffer = new byte[81920]; int count;
        // Decompresses in 80 KiB chunks and stops as soon as the running total would pass the
        // limit.
        while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + count > MaxAssetBytes) throw new InvalidDataException("Decoded asset exceeds limit");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    public void Dispose() => zip.Dispose();
}

internal static class SevenAssetFiles
{
    /// <summary>
    /// Stays null when no archive file was found; initialized records that the lookup already ran
    /// so it is not repeated per call.
    /// </summary>
    static SevenAssetArchive archive;
    static bool initialized;
    static SevenAssetArchive Archive
    {
        get
        {
            if (!initialized)
            {
                var path = Path.Combine(Path.GetDirectoryName(typeof(SevenPlugin).Assembly.Location), SevenAssetArchive.FileName);
                if (File.Exists(path)) archive = new SevenAssetArchive(path);
                initialized = true;
            }
            return archive;
        }
    }
    /// <summary>
    /// Both branches normalize the name, so an unsafe path throws whether or not an archive is
    /// present.
    /// </summary>
    internal static bool Exists(string name) => Archive == null
        ? File.Exists(Path.Combine(SevenAssets.Folder, SevenAssetArchive.Normalize(name)))
        : Archive.Exists(name);
    internal static byte[] ReadAllBytes(string name) => Archive == null
        ? File.ReadAllBytes(Path.Combine(SevenAssets.Folder, SevenAssetArchive.Normalize(name)))
        : Archive.Read(name);
    /// <summary>
    /// Loads the whole asset into memory and returns a read-only stream over that buffer.
    /// </summary>
    internal static Stream OpenRead(string name) => new MemoryStream(ReadAllBytes(name), false);
    internal static void Close()
    {
        archive?.Dispose();
        archive = null;
        initialized = false;
    }
}
