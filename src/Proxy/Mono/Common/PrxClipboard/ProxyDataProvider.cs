namespace Proxy.Mono.Common.PrxClipboard {
    using AppKit;
    using Foundation;
    using Proxy.Mono.Common.PrxDataObject;

    /// <summary>
    /// The lazy data provider of a pasteboard item that ProxyDataObjectForMac writes. When the
    /// pasteboard asks for a type, it hands the matching cached format to the owner's
    /// SetDataForType. "FileContents" providers render the file of their index from the file
    /// group; the others ("" with index -1) serve every cached format by its pasteboard type.
    /// </summary>
    public class ProxyDataProvider : NSObject, INSPasteboardItemDataProvider {
        private readonly ProxyDataObjectForMac owner_;
        private readonly string typeName_;
        private readonly int index_;

        public ProxyDataProvider(ProxyDataObjectForMac owner, string typeName, int index) {
            owner_ = owner;
            typeName_ = typeName;
            index_ = index;
        }

        public void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type) {
            if (typeName_ == "FileContents") {
                var files = owner_.GetCacheEntry(new FormatEtc((ushort) RegisterClipboardFormatW.FileGroupDescriptorW, "", -1, true, Tymed.TYMED_HGLOBAL, 1)) as FormatEtc;
                if (files != null)
                    owner_.SetDataForType(item, files, index_, type);
                return;
            }
            foreach (var fmt in owner_.formats_) {
                if (fmt.data_ != null && owner_.NameFromFormat(fmt.format_, fmt, out var name, out var remap) && name == type) {
                    owner_.SetDataForType(item, fmt, index_, type);
                    return;
                }
            }
        }
    }
}
