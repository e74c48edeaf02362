namespace Proxy.Mono.Common.PrxDataObject {
    using System;
    using System.Text;

    /// <summary>
    /// One file of a file group, laid out as the Windows FILEDESCRIPTORW: dwFlags, clsid (16),
    /// sizel (8), pointl (8), dwFileAttributes, the three FILETIMEs, nFileSizeHigh, nFileSizeLow,
    /// then cFileName as 260 UTF-16 characters. The clsid, size and point are left zero.
    /// </summary>
    public class FileDescriptor {
        private const int MAX_PATH = 260;
        private const int NameOffset = 72;

        public uint dwFlags;
        public uint dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public string cFileName = "";

        public static uint SizeBytes() {
            return NameOffset + MAX_PATH * 2;
        }

        public byte[] GetBytes() {
            var data = new byte[SizeBytes()];
            BitConverter.GetBytes(dwFlags).CopyTo(data, 0);
            BitConverter.GetBytes(dwFileAttributes).CopyTo(data, 36);
            BitConverter.GetBytes(ftCreationTime).CopyTo(data, 40);
            BitConverter.GetBytes(ftLastAccessTime).CopyTo(data, 48);
            BitConverter.GetBytes(ftLastWriteTime).CopyTo(data, 56);
            BitConverter.GetBytes(nFileSizeHigh).CopyTo(data, 64);
            BitConverter.GetBytes(nFileSizeLow).CopyTo(data, 68);
            // The name keeps at least one null character at the end of its 260.
            var name = cFileName.Length < MAX_PATH ? cFileName : cFileName.Substring(0, MAX_PATH - 1);
            Encoding.Unicode.GetBytes(name).CopyTo(data, NameOffset);
            return data;
        }

        public static FileDescriptor FromData(byte[] data) {
            var name = Encoding.Unicode.GetString(data, NameOffset, MAX_PATH * 2);
            var end = name.IndexOf('\0');
            return new FileDescriptor {
                dwFlags = BitConverter.ToUInt32(data, 0),
                dwFileAttributes = BitConverter.ToUInt32(data, 36),
                ftCreationTime = BitConverter.ToInt64(data, 40),
                ftLastAccessTime = BitConverter.ToInt64(data, 48),
                ftLastWriteTime = BitConverter.ToInt64(data, 56),
                nFileSizeHigh = BitConverter.ToUInt32(data, 64),
                nFileSizeLow = BitConverter.ToUInt32(data, 68),
                cFileName = end < 0 ? name : name.Substring(0, end)
            };
        }
    }
}
