namespace Proxy.Mono.Common.PrxDataObject {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Proxy.Mono.Utility.PrxLog;

    /// <summary>
    /// The clipboard data object of a platform: the formats it offers, with the data cached for
    /// each. An entry is keyed by format, index and local_. The platform class converts its
    /// clipboard to and from these formats.
    /// </summary>
    public abstract class ProxyDataObject {
        private const int E_ACCESSDENIED = unchecked((int) 0x80070005);
        private const int DV_E_FORMATETC = unchecked((int) 0x80040064);

        protected internal List<FormatEtc> formats_ = new List<FormatEtc>();

        public abstract InstanceLogger Log { get; }
        public abstract uint FormatFromName(string format);
        public abstract string FormatName(uint format);
        public abstract object FormatValue(FormatEtc fmtetc);
        public abstract uint RegisterFormat(string formatName);
        public abstract byte[] DataFromObject(uint format, object obj);
        protected abstract System.IO.Stream GetWriteStreamForFile(string filename);
        public abstract int BeginEnumData(FormatEtc fmtetc);
        public abstract byte[] EnumNextData(int n);
        public abstract int EndEnumData();
        public abstract int BeginEnumErrors();
        public abstract int EnumNextError(out Record record);
        public abstract int EndEnumErrors();

        /// <summary>The fields of the records that EnumNextError gives.</summary>
        public static readonly string[] ClipboardErrorSchema = { "message", "hresult" };

        public static int GetFieldIndex(string[] schema, string field) {
            return Array.IndexOf(schema, field);
        }

        private FormatEtc FindEntry(FormatEtc fmtetc) {
            return formats_.FirstOrDefault(f => f.format_ == fmtetc.format_ && f.index_ == fmtetc.index_ && f.local_ == fmtetc.local_);
        }

        /// <summary>Offers the format; its data follows through CacheData.</summary>
        public void DelayRenderData(FormatEtc fmtetc) {
            if (FindEntry(fmtetc) == null)
                formats_.Add(fmtetc);
        }

        public void CacheData(FormatEtc fmtetc, byte[] data) {
            var entry = FindEntry(fmtetc);
            if (entry == null) {
                entry = fmtetc;
                formats_.Add(entry);
            }
            entry.data_ = data;
        }

        public byte[] RetrieveData(FormatEtc fmtetc) {
            return FindEntry(fmtetc)?.data_;
        }

        public object GetCacheEntry(FormatEtc fmtetc) {
            return FindEntry(fmtetc);
        }

        /// <summary>
        /// The proxy format of each of a pasteboard item's types, in the item's order of
        /// preference (0 for none). The item's first format is entered in mapProxyToUTI with its
        /// type, unless an item before it already offers that format first.
        /// </summary>
        public uint[] MapFormats(string[] types, Dictionary<uint, string> mapProxyToUTI) {
            var formats = types.Select(FormatFromName).ToArray();
            var first = Array.FindIndex(formats, f => f > 0);
            if (first >= 0 && !mapProxyToUTI.ContainsKey(formats[first]))
                mapProxyToUTI[formats[first]] = types[first];
            return formats;
        }

        /// <summary>
        /// A format is redundant on an item that offers it only after another format while an
        /// item before it offers it first.
        /// </summary>
        public bool IsRedundantFormat(uint format, uint[] itemFormats, Dictionary<uint, string> mapProxyToUTI) {
            return format != itemFormats.FirstOrDefault(f => f > 0) && mapProxyToUTI.ContainsKey(format);
        }

        /// <summary>True when the format is already recorded in the mask.</summary>
        public bool IsDuplicateFormat(uint format, uint mask) {
            return (mask & FormatBit(format)) != 0;
        }

        public void RecordFormat(ref uint mask, uint format) {
            mask |= FormatBit(format);
        }

        // Each ClipboardFormats value has its own bit; other formats have none.
        private static uint FormatBit(uint format) {
            var i = Array.IndexOf(Enum.GetValues<ClipboardFormats>(), (ClipboardFormats) format);
            return i < 0 ? 0 : 1u << i;
        }

        /// <summary>
        /// Renders a FileContents request: writes the contents cached for its index into the file
        /// whose UTF-16 path is the request's data. The request is then cached too (local_ false),
        /// so that the platform class can remove the file later. Returns 0 or an HRESULT.
        /// </summary>
        public async Task<int> RenderDataViaDataset(FormatEtc fmtetc) {
            var contents = RetrieveData(new FormatEtc(fmtetc.format_, fmtetc.name_, fmtetc.index_, true, Tymed.TYMED_HGLOBAL, 1));
            if (contents == null || fmtetc.data_ == null) {
                Log.WriteError(Debug.Log.Levels.CLIPBOARD, "RenderDataViaDataset: no data cached for fmt={0} index={1}", fmtetc.format_, fmtetc.index_);
                return DV_E_FORMATETC;
            }
            var filename = Encoding.Unicode.GetString(fmtetc.data_);
            using (var stream = GetWriteStreamForFile(filename)) {
                if (stream == null)
                    return E_ACCESSDENIED;
                try {
                    stream.SetLength(0);
                    await stream.WriteAsync(contents, 0, contents.Length);
                }
                catch (Exception ex) {
                    Log.WriteError(Debug.Log.Levels.CLIPBOARD, "RenderDataViaDataset: writing {0} threw exception {1}", filename, ex);
                    return ex.HResult;
                }
            }
            CacheData(fmtetc, fmtetc.data_);
            return 0;
        }
    }
}
