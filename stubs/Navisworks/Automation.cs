// Stand-in for the Navisworks host API: automation of a separate host instance that opens a
// stand-in NWC or NWD file and saves it as a stand-in NWD.
//
// Stand-in NWD layout (little-endian), in 4096-byte pages:
//   page 0 (header): bytes 0..7 magic 8E 4E 57 44 0D 0A 1A 0A, 8..11 format version (1),
//                    12..15 page size (4096), 16..23 content length, 24..27 content page count,
//                    28..31 FNV-1a hash of the content; the rest is zero.
//   pages 1..n:      the content (the stand-in NWC text that was opened), zero-padded; n >= 1.
// So a saved NWD is binary, at least 8192 bytes and never a byte copy of its source.
using System;
using System.IO;
using System.Text;

namespace Autodesk.Navisworks.Api.Automation
{
    /// <summary>
    /// A separate, windowless host instance that opens one file at a time and saves it as NWD.
    /// </summary>
    public class NavisworksApplication : IDisposable
    {
        private const int PageSize = 4096;
        private const int FormatVersion = 1;
        private static readonly byte[] Magic = { 0x8E, 0x4E, 0x57, 0x44, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] NwcMarker = Encoding.ASCII.GetBytes("NWC-STANDIN");
        private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

        private byte[] _content;
        private bool _disposed;

        /// <summary>Starts the instance.</summary>
        public NavisworksApplication()
        {
        }

        /// <summary>Whether the instance's window is shown (it has none; the value is kept).</summary>
        public bool Visible { get; set; }

        /// <summary>True while progress reporting is enabled.</summary>
        internal bool ProgressEnabled { get; private set; } = true;

        /// <summary>Turns progress reporting off.</summary>
        public void DisableProgress()
        {
            CheckNotDisposed();
            ProgressEnabled = false;
        }

        /// <summary>Turns progress reporting back on.</summary>
        public void EnableProgress()
        {
            CheckNotDisposed();
            ProgressEnabled = true;
        }

        /// <summary>
        /// Opens a stand-in NWC (text whose first line starts with NWC-STANDIN) or a stand-in NWD;
        /// anything else fails with <see cref="InvalidDataException"/>.
        /// </summary>
        public void OpenFile(string path)
        {
            CheckNotDisposed();
            byte[] bytes = File.ReadAllBytes(path);
            byte[] content = StartsWith(bytes, Magic, 0) ? ReadNwd(bytes, path) : bytes;
            int start = StartsWith(content, Utf8Bom, 0) ? Utf8Bom.Length : 0;
            if (!StartsWith(content, NwcMarker, start))
            {
                throw new InvalidDataException("Cannot open '" + path + "': not a stand-in NWC or NWD file.");
            }

            _content = content;
        }

        /// <summary>Saves the open file as a stand-in NWD.</summary>
        public void SaveFile(string path)
        {
            CheckNotDisposed();
            if (_content == null)
            {
                throw new InvalidOperationException("No file is open.");
            }

            int contentPages = Math.Max(1, (_content.Length + PageSize - 1) / PageSize);
            var file = new byte[PageSize * (1 + contentPages)];
            Buffer.BlockCopy(Magic, 0, file, 0, Magic.Length);
            WriteInt32(file, 8, FormatVersion);
            WriteInt32(file, 12, PageSize);
            WriteInt32(file, 16, _content.Length);
            WriteInt32(file, 20, 0);
            WriteInt32(file, 24, contentPages);
            WriteInt32(file, 28, (int)Hash(_content));
            Buffer.BlockCopy(_content, 0, file, PageSize, _content.Length);
            File.WriteAllBytes(path, file);
        }

        /// <summary>Closes the open file and ends the instance.</summary>
        public void Dispose()
        {
            _content = null;
            _disposed = true;
        }

        private static byte[] ReadNwd(byte[] bytes, string path)
        {
            long length = bytes.Length >= PageSize ? (uint)ReadInt32(bytes, 16) | ((long)ReadInt32(bytes, 20) << 32) : -1;
            int pages = bytes.Length >= PageSize ? ReadInt32(bytes, 24) : -1;
            bool valid = bytes.Length >= PageSize * 2
                && ReadInt32(bytes, 8) == FormatVersion
                && ReadInt32(bytes, 12) == PageSize
                && pages >= 1
                && bytes.Length == (long)PageSize * (1 + pages)
                && length >= 0
                && length <= (long)PageSize * pages;
            if (!valid)
            {
                throw new InvalidDataException("Cannot open '" + path + "': damaged NWD header.");
            }

            var content = new byte[length];
            Buffer.BlockCopy(bytes, PageSize, content, 0, (int)length);
            bool paddingClear = true;
            for (long i = PageSize + length; i < bytes.Length; i++)
            {
                paddingClear &= bytes[i] == 0;
            }

            if ((int)Hash(content) != ReadInt32(bytes, 28) || !paddingClear)
            {
                throw new InvalidDataException("Cannot open '" + path + "': NWD content is damaged.");
            }

            return content;
        }

        private static bool StartsWith(byte[] bytes, byte[] prefix, int offset)
        {
            if (bytes.Length < offset + prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (bytes[offset + i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static uint Hash(byte[] bytes)
        {
            uint hash = 2166136261;
            foreach (byte b in bytes)
            {
                hash = unchecked((hash ^ b) * 16777619);
            }

            return hash;
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
        }

        private void CheckNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(NavisworksApplication));
            }
        }
    }
}
