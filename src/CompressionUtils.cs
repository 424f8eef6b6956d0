/*
 * Provides raw Deflate compression and decompression of byte arrays in memory, plus a helper that
 * downloads compressed data and writes the decompressed bytes to a file.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using UnityEngine;

public static class CompressionUtils
{
    public static void DownloadAndDecompressFile(WebClient client, string url, string filePath)
    {
        // Blocks until the whole download completes; the file at filePath is created or
        // overwritten.
        var decompressed = Decompress(client.DownloadData(url));
        File.WriteAllBytes(filePath, decompressed);
    }

    public static byte[] Compress(byte[] data)
    {
        int originalLength = data.Length;

        var compressedStream = new MemoryStream();
        // Disposing the DeflateStream flushes the final compressed block and closes the
        // MemoryStream; ToArray still works on a closed MemoryStream.
        using (var stream = new DeflateStream(compressedStream, CompressionLevel.Optimal))
        {
            stream.Write(data, 0, data.Length);
        }

        var compressedBytes = compressedStream.ToArray();
        // Empty input makes the divisor zero, so the logged ratio is not a finite number.
        Debug.Log(string.Format("source: {0}, compressed: {1} ratio: {2}", originalLength, compressedBytes.Length, (float)compressedBytes.Length / (float)originalLength));
        return compressedBytes;
    }

    public static byte[] Decompress(byte[] data)
    {
        // Expects raw Deflate data without a zlib or gzip header, as Compress produces.
        var compressedStream = new MemoryStream(data);
        var decompressedStream = new MemoryStream();
        using (var decompressor = new DeflateStream(compressedStream, CompressionMode.Decompress))
        {
            decompressor.CopyTo(decompressedStream);
        }
        return decompressedStream.ToArray();
    }
}
