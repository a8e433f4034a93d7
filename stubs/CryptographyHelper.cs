// Stand-in for the maker's CryptographyHelperLibrary, which can't be had here. It holds only the
// members that ScanningService calls, with a key, a salt and a checksum list of this project's own.
using System.Security.Cryptography;
using System.Text;

namespace CryptographyHelperLibrary;

public static class CryptographyHelper
{
    /// <summary>
    /// Base64 of the text "IV,key", each part base64 (16-byte IV, 32-byte AES key), the format that
    /// ScanningService.GenerateKey makes. The default hash database is encrypted with it.
    /// </summary>
    public const string iCompleteEncodedKey = "NW90bzA3YXlRMGttVUFFK1J2S0ZqUT09LFR2QktrcGxPcnFpL3BXQzFtMTFzRlpxamNhQXc1Nmc1c2tCZ1BXL0RMVzQ9";

    private static readonly byte[] ChecksumSalt = Encoding.UTF8.GetBytes("eq6MBmESOqWZNVxh");

    /// <summary>
    /// The default database's checksum of a file: MD5 over the salt followed by the file's bytes,
    /// as base64.
    /// </summary>
    public static string CalculateChecksum(FileInfo fileInfo)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(ChecksumSalt);
        using (var stream = fileInfo.OpenRead())
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                md5.AppendData(buffer, 0, read);
            }
        }
        return Convert.ToBase64String(md5.GetHashAndReset());
    }

    /// <summary>
    /// The default checksum list that the library carries (DefaultChecksums.txt, one checksum a
    /// line), as bytes. It ships empty: no real list is part of this source.
    /// </summary>
    public static byte[] GetDataFile()
    {
        using var resource = typeof(CryptographyHelper).Assembly.GetManifestResourceStream("DefaultChecksums.txt")!;
        using var data = new MemoryStream();
        resource.CopyTo(data);
        return data.ToArray();
    }
}
