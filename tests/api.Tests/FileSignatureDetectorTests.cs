/*
 * Checks the static signature detector against real files in a temporary folder: which files it
 * opens, which headers it takes as media, and how it names container formats that overlap. Each
 * test instance makes its own folder and deletes it on Dispose.
 */
using System.Text;
using api.Services;

namespace api.Tests;

public class FileSignatureDetectorTests : IDisposable
{
    /// <summary>
    /// A new temporary folder for each instance, so no test sees another's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("signatures-").FullName;

    /// <summary>
    /// Writes the bytes to a file in the test folder, replacing any file of that name, and returns
    /// its FileInfo.
    /// </summary>
    private FileInfo Write(string name, byte[] content)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return new FileInfo(path);
    }

    /// <summary>The header followed by zeros up to 32 bytes, the most the detector reads.</summary>
    private FileInfo WriteHeader(string name, string header) =>
        Write(name, [.. Encoding.Latin1.GetBytes(header), .. new byte[32 - header.Length]]);

    [Fact]
    public void ShouldCheckFileSignature_OpensMediaBareSuspiciousAndDoubleExtensionsOnly()
    {
        // Extension matching ignores case: the upper-case MP4 is accepted.
        Assert.True(FileSignatureDetector.ShouldCheckFileSignature(Write("clip.MP4", [1])));
        Assert.True(FileSignatureDetector.ShouldCheckFileSignature(Write("noextension", [1])));
        Assert.True(FileSignatureDetector.ShouldCheckFileSignature(Write("notes.log", [1])));
        // A media extension before a final executable one is opened, though a plain executable
        // name is not.
        Assert.True(FileSignatureDetector.ShouldCheckFileSignature(Write("image.png.exe", [1])));
        Assert.False(FileSignatureDetector.ShouldCheckFileSignature(Write("program.exe", [1])));
        // A file that does not exist gives false.
        Assert.False(FileSignatureDetector.ShouldCheckFileSignature(new FileInfo(Path.Combine(_folder, "gone.png"))));
    }

    [Fact]
    public void IsSupportedMediaFile_KnowsEachSignature_AndRejectsOthersAndShortFiles()
    {
        // Strings are split with + wherever a \x escape would be followed by a hex letter, such as
        // the f of ftyp, because a C# \x escape takes up to four hex digits.
        string[] headers =
        [
            "\x89PNG\r\n\x1a\n", "\xFF\xD8\xFF", "GIF89a", "<svg xmlns", "BM", "II*\0", "MM\0*",
            "RIFF\0\0\0\0WEBP", "\0\0\x01\0", "\0\0\0\x1c" + "ftypavif", "DDS ", "\x0A\x05\x01", "P6",
            "\0\0\x02" + new string('\0', 13) + "\x18", "\0\0\0\x18" + "ftypisom", "RIFF\0\0\0\0AVI ",
            "\0\0\0\x14" + "ftypqt  ", "FLV", "0&\xB2u\x8E" + "f\xCF\x11", "\0\0\0\x14" + "ftyp3gp4"
        ];
        // The header is the assertion message, so a failure names the missed signature.
        for (int i = 0; i < headers.Length; i++)
            Assert.True(FileSignatureDetector.IsSupportedMediaFile(WriteHeader("media" + i, headers[i])), headers[i]);

        Assert.False(FileSignatureDetector.IsSupportedMediaFile(WriteHeader("text.txt", "just some plain text")));
        // Seven of the PNG signature's eight bytes, so a file shorter than its signature is
        // rejected.
        Assert.False(FileSignatureDetector.IsSupportedMediaFile(Write("short.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A])));
    }

    [Fact]
    public void GetFileTypeDescription_NamesAvifBeforeTheWiderMp4Test()
    {
        // Both headers start with a box size and ftyp, so AVIF must be tested for before MP4.
        Assert.Equal("AVIF Image", FileSignatureDetector.GetFileTypeDescription(WriteHeader("a", "\0\0\0\x1c" + "ftypavif")));
        // The avif brand is still found after another brand, here mif1.
        Assert.Equal("AVIF Image", FileSignatureDetector.GetFileTypeDescription(WriteHeader("b", "\0\0\0\x1c" + "ftypmif1avif")));
        Assert.Equal("MP4 Video", FileSignatureDetector.GetFileTypeDescription(WriteHeader("c", "\0\0\0\x18" + "ftypisom")));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
