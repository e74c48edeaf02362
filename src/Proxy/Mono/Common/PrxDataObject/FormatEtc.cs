namespace Proxy.Mono.Common.PrxDataObject {

    /// <summary>
    /// A clipboard format (the FORMATETC of Windows) with the data cached for it. index_ tells
    /// apart several entries of one format (pasteboard items, or the files of a file group);
    /// -1 when there is only one. local_ is false only for the files rendered from the cache,
    /// whose data is the rendered file's UTF-16 path.
    /// </summary>
    public class FormatEtc {
        public uint format_;
        public string name_;
        public int index_;
        public bool local_;
        public Tymed tymed_;
        public int aspect_;
        public byte[] data_;
        public uint size_;

        public FormatEtc(uint format, string name, int index, bool local, Tymed tymed, int aspect) {
            format_ = format;
            name_ = name;
            index_ = index;
            local_ = local;
            tymed_ = tymed;
            aspect_ = aspect;
        }
    }
}
