namespace Proxy.Mono.Common.PrxDataObject {
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// The Windows DROPFILES header of an HDROP: pFiles (the offset of the name list), pt, fNC
    /// and fWide. The names follow it, each null-terminated, with an empty name ending the list.
    /// </summary>
    public class DropFiles {
        public uint pFiles;
        public int pt_x;
        public int pt_y;
        public int fNC;
        public int fWide;
        public string[] names = new string[0];

        public static uint SizeBytes() {
            return 20;
        }

        public byte[] GetBytes() {
            var data = new byte[SizeBytes()];
            BitConverter.GetBytes(pFiles).CopyTo(data, 0);
            BitConverter.GetBytes(pt_x).CopyTo(data, 4);
            BitConverter.GetBytes(pt_y).CopyTo(data, 8);
            BitConverter.GetBytes(fNC).CopyTo(data, 12);
            BitConverter.GetBytes(fWide).CopyTo(data, 16);
            return data;
        }

        /// <summary>
        /// Reads an HDROP: the header and its names (UTF-16 when fWide is set, else 8-bit).
        /// </summary>
        public static DropFiles GetDropFiles(byte[] data) {
            var dropFiles = new DropFiles {
                pFiles = BitConverter.ToUInt32(data, 0),
                pt_x = BitConverter.ToInt32(data, 4),
                pt_y = BitConverter.ToInt32(data, 8),
                fNC = BitConverter.ToInt32(data, 12),
                fWide = BitConverter.ToInt32(data, 16)
            };
            var encoding = dropFiles.fWide != 0 ? Encoding.Unicode : Encoding.ASCII;
            var text = encoding.GetString(data, (int) dropFiles.pFiles, data.Length - (int) dropFiles.pFiles);
            var names = new List<string>();
            foreach (var name in text.Split('\0')) {
                if (name.Length == 0)
                    break;
                names.Add(name);
            }
            dropFiles.names = names.ToArray();
            return dropFiles;
        }
    }
}
