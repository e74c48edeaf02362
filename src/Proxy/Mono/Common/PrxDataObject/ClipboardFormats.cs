namespace Proxy.Mono.Common.PrxDataObject {

    /// <summary>
    /// Windows clipboard format ids. The standard formats keep their Windows values; the
    /// registered ones (above 0xC000) equal the matching RegisterClipboardFormatW ids, so that
    /// FormatName and NameFromFormat map them back and forth.
    /// </summary>
    public enum ClipboardFormats {
        CF_INVALID = 0,
        CF_TEXT = 1,
        CF_BITMAP = 2,
        CF_OEMTEXT = 7,
        CF_DIB = 8,
        CF_UNICODETEXT = 13,
        CF_HDROP = 15,
        CF_HTML = (int) RegisterClipboardFormatW.HTMLFormat,
        CF_RTF = (int) RegisterClipboardFormatW.RichTextFormat,
        CF_CSV = (int) RegisterClipboardFormatW.Csv,
        CF_FILEGROUPDESCRIPTORW = (int) RegisterClipboardFormatW.FileGroupDescriptorW,
        CF_FILECONTENTS = (int) RegisterClipboardFormatW.FileContents,
        CF_PREFERREDDROPEFFECT = (int) RegisterClipboardFormatW.PreferredDropEffect,
        CF_PERFORMEDDROPEFFECT = (int) RegisterClipboardFormatW.PerformedDropEffect
    }

    /// <summary>
    /// The ids this side gives the formats that Windows registers by name (RegisterFormat maps
    /// the names to them). HDrop is the standard CF_HDROP.
    /// </summary>
    public enum RegisterClipboardFormatW {
        HDrop = 15,
        HTMLFormat = 0xC001,
        RichTextFormat = 0xC002,
        Csv = 0xC003,
        FileGroupDescriptorW = 0xC004,
        FileContents = 0xC005,
        PreferredDropEffect = 0xC006,
        PerformedDropEffect = 0xC007,
        AsyncDataObject = 0xC008
    }

    public enum Tymed {
        TYMED_HGLOBAL = 1
    }

    [System.Flags]
    public enum FileDescriptorFlags : uint {
        FD_ATTRIBUTES = 0x4,
        FD_CREATETIME = 0x8,
        FD_ACCESSTIME = 0x10,
        FD_WRITESTIME = 0x20,
        FD_FILESIZE = 0x40
    }
}
