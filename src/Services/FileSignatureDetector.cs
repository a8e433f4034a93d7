/*
 * Classifies files as images or videos by their leading bytes rather than trusting extensions.
 * ShouldCheckFileSignature is a cheap name-based filter that decides which files merit a read.
 * IsSupportedMediaFile reads up to 32 bytes and passes that buffer to the private Is* detectors,
 * each comparing fixed offsets against a signature array or short byte pattern.
 * GetFileTypeDescription runs the same detectors in a fixed order to produce a label. Every public
 * method catches its own exceptions and answers false or "Unknown", so callers never see I/O
 * errors from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace api.Services
{
    public static class FileSignatureDetector
    {
        #region File Signature Constants
        
        /// <summary>
        /// Each signature array is matched from offset 0 by the detector of the same format, and
        /// the array length doubles as that detector's minimum byte count.
        /// </summary>
        private static readonly byte[] PNG_SIGNATURE = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] JPEG_SIGNATURE = { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] GIF_SIGNATURE = { 0x47, 0x49, 0x46, 0x38 }; // GIF8
        private static readonly byte[] FLV_SIGNATURE = { 0x46, 0x4C, 0x56 }; // FLV
        private static readonly byte[] WMV_SIGNATURE = { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 };
        private static readonly byte[] BMP_SIGNATURE = { 0x42, 0x4D }; // BM
        private static readonly byte[] TIFF_LE_SIGNATURE = { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] TIFF_BE_SIGNATURE = { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] ICO_SIGNATURE = { 0x00, 0x00, 0x01, 0x00 };
        private static readonly byte[] DDS_SIGNATURE = { 0x44, 0x44, 0x53, 0x20 }; // DDS 
        
        #endregion

        /// <summary>
        /// Determines if a file should be checked for file signatures based on extension or other indicators
        /// </summary>
        public static bool ShouldCheckFileSignature(FileInfo fileInfo)
        {
            // The catch makes this a predicate that never throws; a null fileInfo or an error
            // reading its properties yields false, so the file is skipped.
            try
            {
                // Missing files are never checked
                if (!fileInfo.Exists)
                    return false;

                string extension = fileInfo.Extension.ToLower();
                string fileName = fileInfo.Name.ToLower();

                // Known media extensions - always check these
                if (MediaExtensions.Contains(extension))
                    return true;

                // Check files without extensions
                if (string.IsNullOrEmpty(extension))
                    return true;

                // Check suspicious extensions commonly used to mask media files
                if (SuspiciousExtensions.Contains(extension))
                    return true;

                // Check for double extensions (e.g., file.txt.jpg, image.png.exe, etc.)
                if (fileName.Contains('.') && fileName.Split('.').Length > 2)
                {
                    // For "report.jpg.exe" the split gives three parts, so secondToLast is ".jpg"
                    // and the file is checked. "archive.tar.gz" gives ".tar" and falls through to
                    // false. Only the part just before the final extension is tested, so
                    // "a.png.b.c" is not matched.
                    var parts = fileName.Split('.');
                    // Check if second-to-last extension is a media extension
                    var secondToLast = "." + parts[parts.Length - 2];
                    if (MediaExtensions.Contains(secondToLast))
                        return true;
                }

                // Reached for an extension in neither set without a media part before it, such as
                // a plain "setup.exe".
                return false;
            }
            catch (Exception)
            {
                // If we can't determine, skip the file
                return false;
            }
        }

        /// <summary>
        /// OrdinalIgnoreCase makes lookups case-insensitive on their own, so ".JPG" matches even
        /// without the ToLower calls above. Membership here means a file is read for its signature.
        /// </summary>
        private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            // Video formats
            ".flv", ".mp4", ".m3u8", ".ts", ".3gp", ".mov", ".avi", ".wmv",
            // Image formats
            ".gif", ".jpg", ".jpeg", ".png", ".svg", ".tiff", ".tif",
            // Additional image formats
            ".webp", ".bmp", ".ico", ".avif", ".tga", ".pcx", ".ppm", ".dds"
        };

        /// <summary>
        /// None of these is a media type, yet files carrying them are always sent for a signature
        /// read; "notes.txt" therefore counts as a candidate.
        /// </summary>
        private static readonly HashSet<string> SuspiciousExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".doc", ".docx", ".pdf", ".zip", ".dat", ".tmp", ".bin", ".log",
            ".cfg", ".ini", ".xml", ".json", ".csv"
        };

        /// <summary>
        /// Determines if a file is a supported media file based on its signature
        /// </summary>
        public static bool IsSupportedMediaFile(FileInfo fileInfo)
        {
            try
            {
                // Files shorter than 8 bytes are rejected before opening, so even a file holding
                // only a 3-byte JPEG prefix returns false.
                if (!fileInfo.Exists || fileInfo.Length < 8)
                    return false;

                // The using block disposes the stream on return or exception; a locked or
                // unreadable file throws on open and the catch turns that into false.
                using (var fileStream = File.OpenRead(fileInfo.FullName))
                {
                    return IsSupportedMediaFile(fileStream);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Determines if a file stream contains a supported media file based on its signature
        /// </summary>
        public static bool IsSupportedMediaFile(Stream stream)
        {
            // Length and Position need a seekable stream; a non-seekable one throws
            // NotSupportedException here, which becomes false.
            try
            {
                if (stream.Length < 8)
                    return false;

                byte[] buffer = new byte[32]; // Read first 32 bytes for detection
                // Seeking to 0 makes the check read the header even when the caller has already
                // consumed part of the stream.
                stream.Position = 0;
                // One Read may return fewer than 32 bytes. Each detector checks its own minimum
                // against bytesRead, so the zero-filled tail of the buffer is never treated as
                // file content.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                stream.Position = 0; // Reset position for subsequent operations

                // Length can be 8 or more while a single Read still returns fewer bytes, so the
                // count is checked again.
                if (bytesRead < 8)
                    return false;

                // Check image formats first
                if (IsPNG(buffer, bytesRead) || IsJPEG(buffer, bytesRead) || 
                    IsGIF(buffer, bytesRead) || IsSVG(buffer, bytesRead) || 
                    IsBMP(buffer, bytesRead) || IsTIFF(buffer, bytesRead) ||
                    IsWebP(buffer, bytesRead) || IsICO(buffer, bytesRead) ||
                    IsAVIF(buffer, bytesRead) || IsDDS(buffer, bytesRead) ||
                    IsPCX(buffer, bytesRead) || IsPPM(buffer, bytesRead) ||
                    IsTGA(buffer, bytesRead))
                {
                    return true;
                }

                // Check video formats
                if (IsMP4(buffer, bytesRead) || IsAVI(buffer, bytesRead) || 
                    IsMOV(buffer, bytesRead) || IsFLV(buffer, bytesRead) || 
                    IsWMV(buffer, bytesRead) || Is3GP(buffer, bytesRead))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Exceptions from the caller's stream land here too and become false, matching the
                // FileInfo overload.
                return false;
            }
        }

        /// <summary>
        /// Byte-for-byte compare of the first 8 bytes with PNG_SIGNATURE; the first mismatch
        /// returns false.
        /// </summary>
        private static bool IsPNG(byte[] buffer, int length)
        {
            if (length < PNG_SIGNATURE.Length) return false;
            for (int i = 0; i < PNG_SIGNATURE.Length; i++)
            {
                if (buffer[i] != PNG_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Same prefix compare as IsPNG over the 3 JPEG_SIGNATURE bytes, so nothing past offset 2
        /// is examined.
        /// </summary>
        private static bool IsJPEG(byte[] buffer, int length)
        {
            if (length < JPEG_SIGNATURE.Length) return false;
            for (int i = 0; i < JPEG_SIGNATURE.Length; i++)
            {
                if (buffer[i] != JPEG_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Only the 4-byte GIF8 prefix is compared, so headers of both GIF87a and GIF89a pass.
        /// </summary>
        private static bool IsGIF(byte[] buffer, int length)
        {
            if (length < GIF_SIGNATURE.Length) return false;
            for (int i = 0; i < GIF_SIGNATURE.Length; i++)
            {
                if (buffer[i] != GIF_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// length is at most 32 here, so at most 32 bytes are decoded and the 100 never applies. An
        /// XML declaration counts only if "svg" appears within those bytes. "&lt;?xml
        /// version="1.0"?&gt;&lt;svg" is 25 bytes and matches, but a declaration with an encoding
        /// attribute can push the tag past byte 32 and fail. "svg" anywhere in the text, even
        /// inside an attribute, satisfies Contains.
        /// </summary>
        private static bool IsSVG(byte[] buffer, int length)
        {
            if (length < 10) return false;
            
            // Check for XML declaration and SVG tag
            string header = System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Min(length, 100));
            return (header.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && 
                    header.Contains("svg", StringComparison.OrdinalIgnoreCase)) ||
                   header.StartsWith("<svg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the two-byte BM prefix is compared, so any file starting with those two characters,
        /// including plain text, passes.
        /// </summary>
        private static bool IsBMP(byte[] buffer, int length)
        {
            if (length < BMP_SIGNATURE.Length) return false;
            for (int i = 0; i < BMP_SIGNATURE.Length; i++)
            {
                if (buffer[i] != BMP_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries the little-endian array first and then the big-endian one; both are 4 bytes long,
        /// so the single length guard covers both loops.
        /// </summary>
        private static bool IsTIFF(byte[] buffer, int length)
        {
            if (length < TIFF_LE_SIGNATURE.Length) return false;
            
            // Check both little-endian and big-endian TIFF signatures
            bool isLittleEndian = true;
            for (int i = 0; i < TIFF_LE_SIGNATURE.Length; i++)
            {
                if (buffer[i] != TIFF_LE_SIGNATURE[i])
                {
                    isLittleEndian = false;
                    break;
                }
            }

            if (isLittleEndian) return true;

            bool isBigEndian = true;
            for (int i = 0; i < TIFF_BE_SIGNATURE.Length; i++)
            {
                if (buffer[i] != TIFF_BE_SIGNATURE[i])
                {
                    isBigEndian = false;
                    break;
                }
            }

            return isBigEndian;
        }

        /// <summary>
        /// Bytes 4 to 7, the RIFF size field, are skipped. Only the RIFF tag at 0 to 3 and the form
        /// type at 8 to 11 are compared.
        /// </summary>
        private static bool IsWebP(byte[] buffer, int length)
        {
            if (length < 12) return false;
            // WebP format: RIFF....WEBP
            return buffer[0] == 'R' && buffer[1] == 'I' && buffer[2] == 'F' && buffer[3] == 'F' &&
                   buffer[8] == 'W' && buffer[9] == 'E' && buffer[10] == 'B' && buffer[11] == 'P';
        }

        private static bool IsICO(byte[] buffer, int length)
        {
            if (length < ICO_SIGNATURE.Length) return false;
            for (int i = 0; i < ICO_SIGNATURE.Length; i++)
            {
                if (buffer[i] != ICO_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Requires "ftyp" at offset 4, then the brand "avif" either at 8 to 11 or, when at least
        /// 16 bytes were read, at 12 to 15. A 12-byte read can therefore match only the first
        /// position.
        /// </summary>
        private static bool IsAVIF(byte[] buffer, int length)
        {
            if (length < 12) return false;
            // AVIF format: ....ftypavif or ....ftypavic
            if (buffer[4] == 'f' && buffer[5] == 't' && buffer[6] == 'y' && buffer[7] == 'p')
            {
                if (length >= 12 && buffer[8] == 'a' && buffer[9] == 'v' && buffer[10] == 'i' && buffer[11] == 'f')
                    return true;
                if (length >= 16 && buffer[12] == 'a' && buffer[13] == 'v' && buffer[14] == 'i' && buffer[15] == 'f')
                    return true;
            }
            return false;
        }

        private static bool IsDDS(byte[] buffer, int length)
        {
            if (length < DDS_SIGNATURE.Length) return false;
            for (int i = 0; i < DDS_SIGNATURE.Length; i++)
            {
                if (buffer[i] != DDS_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Needs 4 bytes but compares three: byte 0 must be 0x0A, byte 1 one of 0, 2, 3, 4 or 5,
        /// and byte 2 exactly 1. For example 0A 05 01 passes, while 0A 01 01 fails on the version.
        /// </summary>
        private static bool IsPCX(byte[] buffer, int length)
        {
            if (length < 4) return false;
            // PCX: 0x0A followed by version (0, 2, 3, 4, 5) and encoding (typically 1)
            if (buffer[0] == 0x0A)
            {
                int version = buffer[1];
                int encoding = buffer[2];
                return (version == 0 || version == 2 || version == 3 || version == 4 || version == 5) &&
                       (encoding == 1);
            }
            return false;
        }

        /// <summary>
        /// Only two bytes are checked, so any content starting with "P" and a digit from 1 to 6,
        /// such as a text file beginning "P3", is reported as PPM.
        /// </summary>
        private static bool IsPPM(byte[] buffer, int length)
        {
            if (length < 2) return false;
            // PPM: 'P' followed by '1' through '6'
            if (buffer[0] == 'P')
            {
                char format = (char)buffer[1];
                return format >= '1' && format <= '6';
            }
            return false;
        }

        /// <summary>
        /// Needs 18 bytes read; three independent bytes decide the result. Byte 2 must be one of 0,
        /// 1, 2, 3, 9, 10 or 11, byte 1 must be 0 or 1, and byte 16 one of 8, 15, 16, 24 or 32. A
        /// header whose bytes 1, 2 and 16 are 0, 2 and 24 passes whatever the other fifteen bytes
        /// hold.
        /// </summary>
        private static bool IsTGA(byte[] buffer, int length)
        {
            if (length < 18) return false;
            // TGA: Check common image type values and pixel depths
            // This is a heuristic check since TGA has no signature
            int imageType = buffer[2];
            bool validImageType = imageType == 0 || imageType == 1 || imageType == 2 || 
                                  imageType == 3 || imageType == 9 || imageType == 10 || 
                                  imageType == 11;
            
            if (!validImageType) return false;
            
            // Check colormap type (should be 0 or 1)
            int colormapType = buffer[1];
            if (colormapType != 0 && colormapType != 1) return false;
            
            // Check pixel depth (common values)
            int pixelDepth = buffer[16];
            return pixelDepth == 8 || pixelDepth == 15 || pixelDepth == 16 || 
                   pixelDepth == 24 || pixelDepth == 32;
        }

        // Video format detectors
        private static bool IsMP4(byte[] buffer, int length)
        {
            // Only the "ftyp" tag at offset 4 is checked and the brand at 8 to 11 is ignored, so
            // MOV, 3GP and AVIF headers match here too. Twelve bytes are required although only
            // bytes 4 to 7 are read.
            if (length < 12) return false;
            // Check for "ftyp" at offset 4, which indicates MP4 container
            return buffer[4] == 'f' && buffer[5] == 't' && buffer[6] == 'y' && buffer[7] == 'p';
        }

        /// <summary>
        /// Same RIFF layout as IsWebP, with form type "AVI " including the trailing space at byte
        /// 11. The two cannot both match because bytes 8 to 11 differ.
        /// </summary>
        private static bool IsAVI(byte[] buffer, int length)
        {
            if (length < 12) return false;
            // AVI format: RIFF + size + AVI
            return buffer[0] == 'R' && buffer[1] == 'I' && buffer[2] == 'F' && buffer[3] == 'F' && 
                   buffer[8] == 'A' && buffer[9] == 'V' && buffer[10] == 'I' && buffer[11] == ' ';
        }
        
        /// <summary>
        /// All four brand bytes at 8 to 11 must be "qt" followed by two spaces; any other ftyp
        /// brand fails here.
        /// </summary>
        private static bool IsMOV(byte[] buffer, int length)
        {
            if (length < 12) return false;
            // MOV (QuickTime) format: similar to MP4 but with 'qt  ' as brand
            return buffer[4] == 'f' && buffer[5] == 't' && buffer[6] == 'y' && buffer[7] == 'p' &&
                   buffer[8] == 'q' && buffer[9] == 't' && buffer[10] == ' ' && buffer[11] == ' ';
        }

        /// <summary>
        /// Three-byte prefix compare against FLV_SIGNATURE.
        /// </summary>
        private static bool IsFLV(byte[] buffer, int length)
        {
            if (length < FLV_SIGNATURE.Length) return false;
            for (int i = 0; i < FLV_SIGNATURE.Length; i++)
            {
                if (buffer[i] != FLV_SIGNATURE[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// All 8 bytes of WMV_SIGNATURE must match, the same length as the PNG prefix.
        /// </summary>
        private static bool IsWMV(byte[] buffer, int length)
        {
            if (length < WMV_SIGNATURE.Length) return false;
            for (int i = 0; i < WMV_SIGNATURE.Length; i++)
            {
                if (buffer[i] != WMV_SIGNATURE[i]) return false;
            }
            return true;
        }

        private static bool Is3GP(byte[] buffer, int length)
        {
            // Compares only three brand bytes at 8 to 10 and ignores byte 11, so brands such as
            // "3gp4" and "3gp5" both match.
            if (length < 12) return false;
            // 3GP format: similar to MP4 but with 3gp
            return buffer[4] == 'f' && buffer[5] == 't' && buffer[6] == 'y' && buffer[7] == 'p' &&
                   buffer[8] == '3' && buffer[9] == 'g' && buffer[10] == 'p';
        }

        /// <summary>
        /// Gets a description of the media type for debugging purposes
        /// </summary>
        public static string GetFileTypeDescription(FileInfo fileInfo)
        {
            // Opens its own stream and returns a label instead of a bool. It falls back to
            // "Unknown" for a missing file, fewer than 8 bytes, a short read, no match or any
            // exception.
            try
            {
                if (!fileInfo.Exists || fileInfo.Length < 8)
                    return "Unknown";

                using (var fileStream = File.OpenRead(fileInfo.FullName))
                {
                    byte[] buffer = new byte[32];
                    fileStream.Position = 0;
                    int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    
                    if (bytesRead < 8)
                        return "Unknown";

                    // The first match wins, so this order decides the label. Strict signatures
                    // come before the looser PPM and TGA checks, and AVIF, MOV and 3GP come before
                    // IsMP4, which accepts any ftyp brand.
                    if (IsPNG(buffer, bytesRead)) return "PNG Image";
                    if (IsJPEG(buffer, bytesRead)) return "JPEG Image";
                    if (IsGIF(buffer, bytesRead)) return "GIF Image";
                    if (IsSVG(buffer, bytesRead)) return "SVG Image";
                    if (IsBMP(buffer, bytesRead)) return "BMP Image";
                    if (IsTIFF(buffer, bytesRead)) return "TIFF Image";
                    if (IsWebP(buffer, bytesRead)) return "WebP Image";
                    if (IsICO(buffer, bytesRead)) return "ICO Image";
                    if (IsAVIF(buffer, bytesRead)) return "AVIF Image";
                    if (IsDDS(buffer, bytesRead)) return "DDS Image";
                    if (IsPCX(buffer, bytesRead)) return "PCX Image";
                    if (IsPPM(buffer, bytesRead)) return "PPM Image";
                    if (IsTGA(buffer, bytesRead)) return "TGA Image";
                    if (IsAVI(buffer, bytesRead)) return "AVI Video";
                    if (IsMOV(buffer, bytesRead)) return "MOV Video";
                    if (IsFLV(buffer, bytesRead)) return "FLV Video";
                    if (IsWMV(buffer, bytesRead)) return "WMV Video";
                    if (Is3GP(buffer, bytesRead)) return "3GP Video";
                    // Any header with "ftyp" at offset 4 and a brand not caught above ends here,
                    // so an unlisted brand is labelled MP4.
                    if (IsMP4(buffer, bytesRead)) return "MP4 Video";

                    return "Unknown";
                }
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }
    }
}
