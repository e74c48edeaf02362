/*
 * Moves clipboard data in both directions between the macOS general pasteboard and a Windows-style
 * data object that identifies data by numeric format ids. CacheClipboard runs CacheClipboardImpl
 * on the main thread. That method turns each pasteboard item's types into format ids and byte
 * payloads: CR-LF text with zero terminators, plus FILEGROUPDESCRIPTORW and HDROP blocks and one
 * FileContents entry per file holding that file's local path. BeginEnumData, EnumNextData and
 * EndEnumData then stream such a file through one shared FileStream. In the other direction,
 * DelayRenderDataObject puts provider-backed items on the pasteboard. SetDataForType converts
 * cached formats back to pasteboard strings, or recreates a described file under the temp folder
 * through Renderer. Rendering failures are kept in a list that BeginEnumErrors, EnumNextError and
 * EndEnumErrors walk.
 */
namespace Proxy.Mono.Common.PrxClipboard {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using AppKit;
    using Foundation;
    using System.Linq;
    using System.Threading.Tasks;
    using Proxy.Mono.Utility.PrxCom;
    using Proxy.Mono.Utility.PrxLog;
    using Proxy.Mono.Common.PrxDataObject;
    using System.Web;

    /// <summary>
    /// Pasteboard access runs through InvokeOnMainThread or BeginInvokeOnMainThread, since
    /// NSPasteboard must be used from the main thread.
    /// </summary>
    public class ProxyDataObjectForMac : ProxyDataObject, IDisposable {
        /// <summary>
        /// Renders one format. SetDataForType treats 0 as success and records any other value as an
        /// error code for the file.
        /// </summary>
        public delegate Task<int> RenderData(FormatEtc fmt);
        private string id = "";
        /// <summary>
        /// Starts as RenderDataViaDataset and may be replaced. SetDataForType passes it a non-local
        /// FileContents FormatEtc whose data is the UTF-16 path the file must be written to.
        /// </summary>
        public RenderData Renderer;
        /// <summary>
        /// Makes a second Dispose call a no-op, so temporary files are not deleted twice.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Pasteboard folder paths already published as file URLs; created lazily through
        /// TopLevels.
        /// </summary>
        private List<string> topLevels_;
        /// <summary>
        /// Pairs of the descriptor file name and the non-zero code Renderer returned for it, in the
        /// order they occurred.
        /// </summary>
        private List<Tuple<string, int>> errors_;
        private ClipboardAlerts clipboardAlerts_ = null;
        /// <summary>
        /// Cursor into Errors for EnumNextError; reset by BeginEnumErrors and EndEnumErrors.
        /// </summary>
        private int nNextError_ = 0;

        public ProxyDataObjectForMac() {
            // Without this default, SetDataForType would call a null delegate when it renders file
            // contents.
            Renderer = new RenderData(RenderDataViaDataset);
            id = string.Format("{0}", GetHashCode());
        }

        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// On an explicit Dispose this also closes any open FileContents read stream. Both the
        /// explicit path and the finalizer delete the temporary files.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed)
                return;
            // The stream is a managed object, so it is only touched on the explicit path and never
            // from the finalizer.
            if (disposing)
                EndEnumData();

            // Don't leave file contents in temporary files
            foreach (FormatEtc fmtetc in formats_) {
                // Only FileContents entries can point at files on disk; every other format carries
                // its data inline.
                if (fmtetc.format_ == (ushort) RegisterClipboardFormatW.FileContents) {
                    // Entries cached by CollectFilesImpl are marked local and hold the user's own
                    // files, so they are skipped. Only non-local entries, whose data names a file
                    // written for this object, are deleted.
                    if (!fmtetc.local_) {
                        // data is a filename
                        if (fmtetc.data_ != null) {
                            // The filename was stored as UTF-16 bytes, so it is decoded over the
                            // whole array.
                            var filename = System.Text.Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Count());
                            try {
                                System.IO.File.Delete(filename);
                            } catch (Exception ex) {
                                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "ProxyDataObjectForMac.Dispose caught exception trying to delete file {0}: {1}", filename, ex);
                            }
                        }
                    }
                }
            }
            // Set even if some deletions failed, because failures are only logged.
            disposed = true;
        }

        ~ProxyDataObjectForMac() {
            // Runs if Dispose was never called, so temporary files are still removed when the
            // object is collected.
            Dispose(false);
        }

        /// <summary>
        /// Runs the read synchronously on the main thread, so the value is ready on return. If no
        /// general pasteboard is available it returns 0.
        /// </summary>
        public static nint GetChangeCount() {
            nint retVal = 0;
            // InvokeOnMainThread blocks until the lambda has run, which makes the captured retVal
            // safe to read afterwards.
            AppKit.NSApplication.SharedApplication.InvokeOnMainThread(() => {
                retVal = AppKit.NSPasteboard.GeneralPasteboard?.ChangeCount ?? 0;
            });
            return retVal;
        }

        /// <summary>
        /// Must run on the main thread (see CacheClipboard). Per-item formats are cached first;
        /// file references gathered along the way then produce one combined FILEGROUPDESCRIPTORW
        /// and one HDROP entry.
        /// </summary>
        private void CacheClipboardImpl() {
            // Get items on clipboard
            var items = AppKit.NSPasteboard.GeneralPasteboard.PasteboardItems;
            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "ProxyDataObjectForMac.CacheClipboardImpl {0} items", items.Count());

            // Get the proxy format array for the whole clipboard, noting which are duplicates of previous formats, and which are redundant ie. defined as higher-priority format on another item
            var mapProxyToUTI = new Dictionary<uint, string>();
            var fileDescriptors = new List<FileDescriptor>();
            // A single item is cached with index -1. With several items each gets its own index
            // starting at 0; for example, three items use 0, 1 and 2.
            int nIndex = (items.Count() > 1) ? 0 : -1;
            // Running count of files found so far across all items. CollectFilesImpl uses it as
            // the FileContents index, so index n always matches the nth entry of fileDescriptors.
            int nFileCount = 0;
            int nItem = 0;
            foreach (AppKit.NSPasteboardItem item in items) {
                // Format set for this item's whole type list, used below to drop lower-priority
                // types.
                var dwFormats = MapFormats(item.Types, mapProxyToUTI);
                // Reset for each item, so the duplicate check only covers formats already taken
                // from this same item.
                uint dwItemFormats = 0;
                var nType = 0;
                foreach (var type in item.Types) {
                    Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "ProxyDataObjectForMac.CacheClipboardImpl item {0} type {1} name {2}", nItem, nType++, type);
                    var format = (ushort) FormatFromName(type);
                    // FormatFromName gives 0 for unknown types, and those are skipped. A type is
                    // also skipped if its format was already taken from this item or is redundant
                    // with a preferred type.
                    if (format > 0 && !IsDuplicateFormat(format, dwItemFormats) && !IsRedundantFormat(format, dwFormats, mapProxyToUTI)) {
                        // For file URLs this returns null after appending descriptors, so no
                        // per-item entry is cached; the file formats are built after the loop.
                        var data = DataFromObject(format, type, item, fileDescriptors, ref nFileCount);
                        if (data != null) {
                            // size_ is the exact payload length, including the trailing zero
                            // terminator bytes that DataFromObject appends.
                            var formatetc = new FormatEtc(format, FormatName((uint) format), nIndex, true, Tymed.TYMED_HGLOBAL, 1) {
                                size_ = (uint) data.Count()
                            };
                            DelayRenderData(formatetc);
                            CacheData(formatetc, data);
                            RecordFormat(ref dwItemFormats, format);
                            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CacheClipboardImpl: got data for fmt={0}, name={1}", (uint) format, type);
                        }
                    }
                }
                ++nItem;
                ++nIndex;
            }
            // If we encounter any file references, add FILEGROUPDESCRIPTOR and HDROP formats
            if (nFileCount > 0) {
                // Create the FILEGROUPDESCRIPTOR
                var FilesData = new byte[4 + fileDescriptors.Count() * FileDescriptor.SizeBytes()];
                // FILEGROUPDESCRIPTORW layout: a 4-byte count followed by the fixed-size
                // descriptors. For example, two files take 4 + 2 * FileDescriptor.SizeBytes()
                // bytes.
                var nOffset = 0;
                BitConverter.GetBytes(fileDescriptors.Count()).CopyTo(FilesData, nOffset);
                nOffset += 4;
                var nPathLength = 0;
                foreach (var fd in fileDescriptors) {
                    // Adds up the UTF-16 size of every name plus a 2-byte terminator each, which
                    // sizes the HDROP list. For names "a" and "bc" this gives (2+2)+(4+2)=10.
                    nPathLength += Encoding.Unicode.GetBytes(fd.cFileName).Length + 2;
                    fd.GetBytes().CopyTo(FilesData, nOffset);
                    nOffset += (int) FileDescriptor.SizeBytes();
                }
                // The combined file entries use index -1, which is also the index
                // DelayRenderDataObjectImpl uses when it looks up the FILEGROUPDESCRIPTORW.
                var FilesFormatEtc = new FormatEtc((ushort) RegisterClipboardFormatW.FileGroupDescriptorW, "FileGroupDescriptorW", -1,
                    true, Tymed.TYMED_HGLOBAL, 1) {
                    size_ = (uint) FilesData.Count()
                };
                DelayRenderData(FilesFormatEtc);
                CacheData(FilesFormatEtc, FilesData);
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CacheClipboardImpl: cached a FILEGROUPDESCRIPTOR fmt={0}, name={1}", FilesFormatEtc.format_, FilesFormatEtc.name_);
                // Create the HDROP
                var DropFilesObj = new DropFiles {
                    pFiles = DropFiles.SizeBytes(),
                    pt_x = 0, pt_y = 0,
                    fNC = 0,
                    fWide = 1
                };
                // HDROP is a DROPFILES header followed by a double-null-terminated list of wide
                // strings. The final +2 is the list terminator; with the example above this is
                // header + 12 bytes.
                var HDropData = new byte[DropFiles.SizeBytes() + nPathLength + 2];
                nOffset = 0;
                // pFiles equals the header size, so the name list starts right after the header.
                // fWide=1 marks the names as UTF-16.
                DropFilesObj.GetBytes().CopyTo(HDropData, nOffset);
                nOffset += (int) DropFiles.SizeBytes();
                foreach (var fd in fileDescriptors) {
                    var bytes = Encoding.Unicode.GetBytes(fd.cFileName);
                    bytes.CopyTo(HDropData, nOffset);
                    nOffset += bytes.Length;
                    // Ends each name with a UTF-16 null character.
                    HDropData[nOffset++] = 0;
                    HDropData[nOffset++] = 0;
                }
                // An empty string after the last name ends the list.
                HDropData[nOffset++] = 0;
                HDropData[nOffset++] = 0;
                // The HDROP names are the relative descriptor names built by CollectFilesImpl, not
                // absolute paths.
                FilesFormatEtc = new FormatEtc((ushort) RegisterClipboardFormatW.HDrop, "", -1, true, Tymed.TYMED_HGLOBAL, 1) {size_ = (uint)HDropData.Count()};
                DelayRenderData(FilesFormatEtc);
                CacheData(FilesFormatEtc, HDropData);
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CacheClipboardImpl: cached an HDROP fmt={0}", FilesFormatEtc.format_);
            }
        }

        // Access to NSPasteboard must be done from main thread hence this complexity
        public async Task<int> CacheClipboard() {
            // The result is bridged back from the main thread. Success sets 0, and an exception
            // from CacheClipboardImpl is rethrown by the await.
            var tcs = new TaskCompletionSource<int>();
            AppKit.NSApplication.SharedApplication.BeginInvokeOnMainThread(() => {
                try {
                    CacheClipboardImpl();
                    tcs.TrySetResult(0);
                } catch (Exception ex) {
                    tcs.TrySetException(ex);
                }
            });
            // ConfigureAwait(false) lets the continuation run on any thread, so a caller waiting
            // on the main thread does not block its own completion.
            await tcs.Task.ConfigureAwait(false);
            return tcs.Task.Result;
        }

        /// <summary>
        /// Order matters: file URLs, HTML and RTF are tested before the general text type, because
        /// HTML and RTF types conform to public.text and would otherwise map to Unicode text.
        /// </summary>
        public override uint FormatFromName(string format) {
            if (MobileCoreServices.UTType.ConformsTo(format, (string) MobileCoreServices.UTType.FileURL))
                return (ushort) RegisterClipboardFormatW.FileGroupDescriptorW;
            if (MobileCoreServices.UTType.ConformsTo(format, (string) MobileCoreServices.UTType.HTML))
                return (ushort) RegisterClipboardFormatW.HTMLFormat;
            if (MobileCoreServices.UTType.ConformsTo(format, (string) MobileCoreServices.UTType.RTF))
                return (ushort) RegisterClipboardFormatW.RichTextFormat;
            // This one pasteboard type is matched by exact name and mapped to 8-bit text.
            if (format == "com.apple.traditional-mac-plain-text")
                return (ushort) ClipboardFormats.CF_TEXT;
            if (MobileCoreServices.UTType.ConformsTo(format, (string) MobileCoreServices.UTType.Text))
                return (ushort) ClipboardFormats.CF_UNICODETEXT;
            // Unmatched types get CF_INVALID; the caller treats a zero format as unusable.
            return (ushort) ClipboardFormats.CF_INVALID;
        }

        /// <summary>
        /// Returns the pasteboard type name for a proxy format, and in remap a canonical format id.
        /// It returns false when the format is unknown, and an empty name means the format has no
        /// pasteboard type of its own.
        /// </summary>
        public bool NameFromFormat(uint format, FormatEtc fmtetc, out string name, out uint remap) {
            var result = true;
            name = "";
            remap = format;
            switch (format) {
                case (ushort) RegisterClipboardFormatW.HTMLFormat:
                    name = (string) MobileCoreServices.UTType.HTML;
                    break;
                case (ushort) RegisterClipboardFormatW.RichTextFormat:
                    name = (string) MobileCoreServices.UTType.RTF;
                    break;
                // CF_TEXT and CF_UNICODETEXT both go out as UTF-8 plain text on the pasteboard.
                case (ushort) ClipboardFormats.CF_TEXT:
                    name = (string) MobileCoreServices.UTType.UTF8PlainText;
                    break;
                case (ushort) ClipboardFormats.CF_UNICODETEXT:
                    name = (string) MobileCoreServices.UTType.UTF8PlainText;
                    break;
                case (ushort) ClipboardFormats.CF_BITMAP:
                    name = (string) MobileCoreServices.UTType.TIFF;
                    break;
                case (ushort) ClipboardFormats.CF_DIB:
                    name = (string) MobileCoreServices.UTType.TIFF;
                    break;
                default:
                    // Ids above 0xC000 are treated as registered formats and matched by their
                    // registered name rather than their number, with remap giving this side's id
                    // for that name.
                    if (format > 0xC000 && fmtetc.name_ != "") {
                        if (fmtetc.name_ == "Csv") {
                            name = (string) MobileCoreServices.UTType.CommaSeparatedText;
                            remap = (ushort) RegisterClipboardFormatW.Csv;
                        }
                        else
                        if (fmtetc.name_ == "HTML Format") {
                            name = (string) MobileCoreServices.UTType.HTML;
                            remap = (ushort) RegisterClipboardFormatW.HTMLFormat;
                        }
                        else
                        if (fmtetc.name_ == "Rich Text Format") {
                            name = (string) MobileCoreServices.UTType.RTF;
                            remap = (ushort) RegisterClipboardFormatW.RichTextFormat;
                        }
                        else
                        if (fmtetc.name_ == "AsyncFlag") {
                            // These names remap to known ids but have no pasteboard type, so
                            // DelayRenderDataObjectImpl leaves them out of the advertised type
                            // list.
                            name = "";
                            remap = (ushort) RegisterClipboardFormatW.AsyncDataObject; // Application-specific
                        }
                        else
                        if (fmtetc.name_ == "FileContents") {
                            name = (string) MobileCoreServices.UTType.Content;
                            remap = (ushort) RegisterClipboardFormatW.FileContents;
                        }
                        else
                        if (fmtetc.name_ == "FileGroupDescriptorW") {
                            name = "";
                            remap = (ushort) RegisterClipboardFormatW.FileGroupDescriptorW;
                        }
                        else
                        if (fmtetc.name_ == "FileDrop") {
                            name = "";
                            remap = (ushort) RegisterClipboardFormatW.HDrop;
                        }
                        else
                        if (fmtetc.name_ == "Preferred DropEffect") {
                            name = "";
                            remap = (ushort) RegisterClipboardFormatW.PreferredDropEffect;
                        }
                        else
                        if (fmtetc.name_ == "Performed DropEffect") {
                            name = "";
                            remap = (ushort) RegisterClipboardFormatW.PerformedDropEffect;
                        }
                        else
                            result = false;
                    }
                    else
                        result = false;
                    break;
            }
            return result;
        }

        public override byte[] DataFromObject(uint format, object obj) {
            // Not this implementation
            return null;
        }
        /// <summary>
        /// Builds the Windows-side bytes for one pasteboard type. The index ref parameter advances
        /// once per file found under a file URL.
        /// </summary>
        public byte[] DataFromObject(uint format, string name, NSPasteboardItem item, List<FileDescriptor> fileDescriptors, ref int index) {
            if (item == null)
                return null;

            byte[] data = null;
            string str = null;
            switch (format) {
                // Text is converted to CR-LF. The array is one byte longer than the encoded text,
                // and that last byte stays 0 as the terminator.
                case (ushort) ClipboardFormats.CF_TEXT: {
                    str = item.GetStringForType(name);
                    if (str != null) {
                        str = FormatWindowsLineEndings(str);
                        var bytes = System.Text.Encoding.ASCII.GetBytes(str);
                        data = new byte[bytes.Length + 1];
                        bytes.CopyTo(data, 0);
                    }
                    return data;
                }
                case (ushort) RegisterClipboardFormatW.RichTextFormat: {
                    str = item.GetStringForType(name);
                    if (str != null) {
                        str = FormatWindowsLineEndings(str);
                        var bytes = System.Text.Encoding.ASCII.GetBytes(str);
                        data = new byte[bytes.Length + 1];
                        bytes.CopyTo(data, 0);
                    }
                    return data;
                }
                case (ushort) RegisterClipboardFormatW.HTMLFormat: {
                    str = item.GetStringForType(name);
                    if (str != null) {
                        str = FormatWindowsLineEndings(str);
                        var bytes = System.Text.Encoding.UTF8.GetBytes(str);
                        data = new byte[bytes.Length + 1];
                        bytes.CopyTo(data, 0);
                    }
                    return data;
                }
                // For the UTF-8 plain text type the bytes are decoded as UTF-8, and for any other
                // type that conforms to text as UTF-16. Either way the result is re-encoded as
                // UTF-16.
                case (ushort) ClipboardFormats.CF_UNICODETEXT: {
                    var nsdata = item.GetDataForType(name);
                    if (nsdata != null)
                    {
                        if (name == (string) MobileCoreServices.UTType.UTF8PlainText)
                            str = System.Text.Encoding.UTF8.GetString(nsdata.ToArray());
                        else
                            str = System.Text.Encoding.Unicode.GetString(nsdata.ToArray());
                    }
                    if (str != null) {
                        str = FormatWindowsLineEndings(str);
                        var bytes = System.Text.Encoding.Unicode.GetBytes(str);
                        // Two extra zero bytes form the UTF-16 terminator. For example, "a\nb"
                        // becomes "a\r\nb": 8 bytes plus 2, so 10 bytes.
                        data = new byte[bytes.Length + 2];
                        bytes.CopyTo(data, 0);
                    }
                    return data;
                }
                case (ushort) ClipboardFormats.CF_BITMAP: {
                    return null;
                }
                case (ushort) ClipboardFormats.CF_DIB: {
                    return null;
                }
                // Reads the file URL string and collects descriptors for it, recursing into
                // folders. Returning null keeps this item from caching the format directly.
                case (ushort) RegisterClipboardFormatW.FileGroupDescriptorW: {
                    str = item.GetStringForType((string) MobileCoreServices.UTType.FileURL);
                    if (str != null)
                        CollectFiles(str, fileDescriptors, ref index);
                    return null; // Caller does not propagate this format
                }
            }

            // Any format without a case above yields a zero-terminated "<name> not supported" text
            // instead of null, so the caller still caches an entry for it.
            str = string.Format("{0} not supported", name);
            var data1 = System.Text.Encoding.ASCII.GetBytes(str);
            data = new byte[data1.Length + 1];
            data1.CopyTo(data, 0);
            return data;
        }

        /// <summary>
        /// Returns the local path for a file URL, and null for anything that does not parse or is
        /// not a file URL.
        /// </summary>
        public static string ResolveFileReference(string fileReference) {
            var url = NSUrl.FromString(fileReference);
            if (url != null && url.IsFileUrl)
                return url.Path;
            return null;
        }

        // Collect file information for HDrop format
        private int CollectFiles(string Name, List<FileDescriptor> FileDescriptors, ref int Index) {
            // If resolution fails, the original string is used as a path, and CollectFilesImpl
            // logs and returns the error when it is not one.
            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CollectFiles: input filename={0}", Name);

            // For the time being, assume Name was obtained as FileUrl
            if (Name.StartsWith("file://", StringComparison.CurrentCultureIgnoreCase)) {
                var TrueFilename = ResolveFileReference(Name);
                if (!string.IsNullOrEmpty(TrueFilename)) {
                    Name = TrueFilename;
                }
            }
            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CollectFiles: resolved filename={0}", Name);
            var DirPath = "";
            // The descriptor path starts empty, so a dropped top-level entry is named relative to
            // its own parent.
            return CollectFilesImpl(Name, DirPath, FileDescriptors, ref Index);
        }

        /// <summary>
        /// Walks a file or folder depth-first. Each file adds one descriptor and one FileContents
        /// entry. Returns 0 or the HResult of the exception caught at this level.
        /// </summary>
        private int CollectFilesImpl(string Name, string PathAccumulator, List<FileDescriptor> FileDescriptors, ref int Index) {
            var hr = 0;
            try {
                var Attributes = System.IO.File.GetAttributes(Name);
                var FileInfo = new System.IO.FileInfo(Name);
                if ((Attributes & System.IO.FileAttributes.Directory) != 0) {
                    Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CollectFilesImpl: {0} is a folder", Name);
                    // Descriptor names use backslash separators. Dropping folder Docs that holds
                    // a.txt gives accumulator "Docs", and the file is named "Docs\a.txt".
                    if (PathAccumulator.Length > 0)
                        PathAccumulator += "\\";
                    PathAccumulator += new System.IO.DirectoryInfo(Name).Name;
                    // The child results are not checked, and each child catches its own
                    // exceptions, so one unreadable entry does not stop its siblings.
                    var entries = System.IO.Directory.EnumerateFileSystemEntries(Name);
                    foreach (var entry in entries)
                        CollectFilesImpl(entry, PathAccumulator, FileDescriptors, ref Index);
                }
                else {
                    Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "CollectFilesImpl: {0} is a file, {1} bytes, index={2}", Name, FileInfo.Length, Index);
                    // The 64-bit length is split into 32-bit halves for the descriptor. For
                    // example, 5 GiB (0x140000000) gives high 1 and low 0x40000000.
                    var sizeLow = (uint) (FileInfo.Length & 0xFFFFFFFF);
                    // When the low 32 bits are zero, which includes an empty file, -1 is recorded,
                    // so the FileContents size_ becomes 0xFFFFFFFF.
                    var recordedSize = (sizeLow != 0) ? unchecked((int) sizeLow) : -1;
                    var fdname = PathAccumulator;
                    if (fdname.Length > 0)
                        fdname += "\\";
                    fdname += FileInfo.Name;
                    // A folder adds no descriptor of its own; its name only appears as a prefix in
                    // the names of the files under it.
                    var FileDescriptor = new FileDescriptor {
                        dwFlags = (uint) (FileDescriptorFlags.FD_ATTRIBUTES | FileDescriptorFlags.FD_WRITESTIME | FileDescriptorFlags.FD_FILESIZE | FileDescriptorFlags.FD_CREATETIME | FileDescriptorFlags.FD_ACCESSTIME),
                        dwFileAttributes = (uint) FileInfo.Attributes,
                        nFileSizeLow = (uint) ((FileInfo.Length & 0xFFFFFFFF)),
                        nFileSizeHigh = (uint) (((ulong) FileInfo.Length & 0xFFFFFFFF00000000) >> 32),
                        ftCreationTime = FileInfo.CreationTimeUtc.ToFileTimeUtc(),
                        ftLastAccessTime = FileInfo.LastAccessTimeUtc.ToFileTimeUtc(),
                        ftLastWriteTime = FileInfo.LastWriteTimeUtc.ToFileTimeUtc(),
                        cFileName = fdname
                    };
                    // The Add and the Index++ below happen together, which keeps each FileContents
                    // index equal to this descriptor's position.
                    FileDescriptors.Add(FileDescriptor);
                    // Marked local because the data refers to the user's file in place; Dispose
                    // will not delete it.
                    var fmtetc = new FormatEtc((ushort) RegisterClipboardFormatW.FileContents, "FileContents", Index, true, Tymed.TYMED_HGLOBAL, 1) {
                        size_ = unchecked((uint) recordedSize)
                    };
                    DelayRenderData(fmtetc);
                    // Only the full local path is cached, as UTF-16. The contents are read later
                    // through BeginEnumData and EnumNextData.
                    CacheData(fmtetc, Encoding.Unicode.GetBytes(Name));
                    Index++;
                }
            }
            catch (Exception ex) {
                Log.WriteError(Debug.Log.Levels.CLIPBOARD, "CollectFiles: caught exception");
                Log.WriteException(Debug.Log.Levels.CLIPBOARD, ex);
                // Passed back to CollectFiles, whose caller in DataFromObject discards it.
                hr = ex.HResult;
            }
            return hr;
        }

        /// <summary>
        /// Returns null instead of throwing when the file cannot be opened for writing; the failure
        /// is only logged.
        /// </summary>
        protected override System.IO.Stream GetWriteStreamForFile(string filename) {
            System.IO.Stream stream = null;
            try {
                stream = System.IO.File.OpenWrite(filename);
            }
            catch (Exception ex) {
                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "GetWriteStreamForFile: OpenWrite({0}) threw exception {1}", filename, ex);
            }
            return stream;
        }

        /// <summary>
        /// Names of the standard formats. The registered names here match the strings
        /// NameFromFormat and RegisterFormat compare against.
        /// </summary>
        public override String FormatName(uint format) {
            switch ((ClipboardFormats) format) {
                case ClipboardFormats.CF_TEXT:
                    return "Text";
                case ClipboardFormats.CF_OEMTEXT:
                    return "OEMText";
                case ClipboardFormats.CF_UNICODETEXT:
                    return "UnicodeText";
                case ClipboardFormats.CF_BITMAP:
                    return "Bitmap";
                case ClipboardFormats.CF_DIB:
                    return "DeviceIndependentBitmap";
                case ClipboardFormats.CF_CSV:
                    return "Csv";
                case ClipboardFormats.CF_RTF:
                    return "Rich Text Format";
                case ClipboardFormats.CF_HTML:
                    return "HTML Format";
                case ClipboardFormats.CF_HDROP:
                    return "FileDrop";
                case ClipboardFormats.CF_FILEGROUPDESCRIPTORW:
                    return "FileGroupDescriptorW";
                case ClipboardFormats.CF_FILECONTENTS:
                    return "FileContents";
                case ClipboardFormats.CF_PREFERREDDROPEFFECT:
                    return "Preferred DropEffect";
                case ClipboardFormats.CF_PERFORMEDDROPEFFECT:
                    return "Performed DropEffect";
                default:
                    return "Invalid Format";
            }
        }

        /// <summary>
        /// Turns cached bytes into a value: strings for the text formats, a list of names for
        /// HDROP, null for bitmaps or missing data, and a MemoryStream over the bytes otherwise.
        /// </summary>
        public override object FormatValue(FormatEtc fmtetc) {
            if (fmtetc.data_ == null)
                return null;
            switch ((ClipboardFormats) fmtetc.format_) {
                case ClipboardFormats.CF_TEXT:
                    return Encoding.ASCII.GetString(fmtetc.data_);
                case ClipboardFormats.CF_OEMTEXT:
                    return Encoding.ASCII.GetString(fmtetc.data_);
                case ClipboardFormats.CF_UNICODETEXT:
                    return Encoding.Unicode.GetString(fmtetc.data_);
                case ClipboardFormats.CF_BITMAP:
                    return null;
                case ClipboardFormats.CF_DIB:
                    return null;
                case ClipboardFormats.CF_HDROP:
                    return DropFiles.GetDropFiles(fmtetc.data_).names;
                default:
                    return new System.IO.MemoryStream(fmtetc.data_);
            }
        }

        /// <summary>
        /// Order matters: "\r\n" and "\n\r" collapse first, so each pair becomes one LF before lone
        /// CRs are converted. "a\r\nb\rc" becomes "a\nb\nc". NUL characters, such as the
        /// terminators, are removed.
        /// </summary>
        private string FormatMacLineEndings(string str) {
            // Regardless of what the host wants, always format data on Mac to LF
            return str.Replace("\r\n", "\n").Replace("\n\r", "\n").Replace("\r", "\n").Replace("\0", "");
        }

        /// <summary>
        /// Normalising to LF first stops an existing "\r\n" from turning into "\r\r\n". "a\rb\n"
        /// becomes "a\r\nb\r\n".
        /// </summary>
        private string FormatWindowsLineEndings(string str) {
            // Regardless of what the host wants, always format data going to Windows to CR-LF
            return FormatMacLineEndings(str).Replace("\n", "\r\n");
        }

        /// <summary>
        /// Writes one cached format onto a pasteboard item under typeName. For
        /// FILEGROUPDESCRIPTORW, index picks the descriptor: the file is rendered under the temp
        /// folder and, at most once per top-level entry, a file URL is set.
        /// </summary>
        public void SetDataForType(NSPasteboardItem item, FormatEtc fmtetc, int index, string typeName) {
            var str = "";
            bool result = false;
            // With no cached data nothing is written, and only the debug log line runs.
            if (fmtetc.data_ != null) {
                switch (fmtetc.format_) {
                    case (ushort) ClipboardFormats.CF_BITMAP:
                        break;
                    case (ushort) ClipboardFormats.CF_DIB:
                        break;
                    case (ushort) RegisterClipboardFormatW.HTMLFormat:
                        str = Encoding.UTF8.GetString(fmtetc.data_);
                        str = FormatMacLineEndings(str);
                        result = item.SetStringForType(str, typeName);
                        break;
                    case (ushort) RegisterClipboardFormatW.RichTextFormat:
                        str = Encoding.ASCII.GetString(fmtetc.data_);
                        str = FormatMacLineEndings(str);
                        result = item.SetStringForType(str, typeName);
                        break;
                    case (ushort) ClipboardFormats.CF_TEXT:  // UTF-8 on Mac, ANSI code page on Windows
                        str = Encoding.UTF8.GetString(fmtetc.data_);
                        str = FormatMacLineEndings(str);
                        result = item.SetStringForType(str, typeName);
                        break;
                    case (ushort) ClipboardFormats.CF_OEMTEXT:  // UTF-8 on Mac, ANSI code page on Windows
                        str = Encoding.UTF8.GetString(fmtetc.data_);
                        str = FormatMacLineEndings(str);
                        result = item.SetStringForType(str, typeName);
                        break;
                    case (ushort) ClipboardFormats.CF_UNICODETEXT:
                        str = Encoding.Unicode.GetString(fmtetc.data_);
                        str = FormatMacLineEndings(str);
                        result = item.SetStringForType(str, typeName);
                        break;
                    // The index selects one file from the descriptor block cached for this format.
                    case (ushort) RegisterClipboardFormatW.FileGroupDescriptorW: {
                        var nOffset = 0;
                        // The block starts with a 4-byte file count, followed by descriptors of
                        // FileDescriptor.SizeBytes() each.
                        var nFiles = BitConverter.ToUInt32(fmtetc.data_, nOffset);
                        nOffset += 4;
                        // Indices at or beyond the count write nothing.
                        if (index < nFiles) {
                            var data = new byte[FileDescriptor.SizeBytes()];
                            // The descriptor for index i starts at byte 4 + i *
                            // FileDescriptor.SizeBytes().
                            Array.Copy(fmtetc.data_, nOffset + index * FileDescriptor.SizeBytes(), data, 0, FileDescriptor.SizeBytes());

                            var fd = FileDescriptor.FromData(data);
                            // Descriptor names use backslashes, so they are converted to path
                            // segments under the temp folder.
                            var filename = fd.cFileName.Replace('\\', '/');
                            var appFolder = System.IO.Path.GetTempPath();
                            var parts = filename.Split('/');
                            // All segments but the last are folders. "Docs\sub\a.txt" gives the
                            // folder <temp>/Docs/sub and the file a.txt.
                            var nParts = parts.Count() - 1;
                            var sPath = appFolder;
                            for (var i = 0; i < nParts; ++i)
                                sPath = System.IO.Path.Combine(sPath, parts[i]);
                            // Both the file and its top-level entry must resolve strictly below
                            // the temp folder. A name whose ".." segments or rooted form lead
                            // elsewhere is logged and ignored.
                            if (!IsInsideFolder(appFolder, System.IO.Path.Combine(sPath, parts[nParts])) ||
                                !IsInsideFolder(appFolder, System.IO.Path.Combine(appFolder, parts[0]))) {
                                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "SetDataForType: {0} does not resolve to a location under {1}", filename, appFolder);
                                return;
                            }
                            try {
                                // Creates every missing folder on the way, so files from nested
                                // descriptors can be written in any order.
                                System.IO.Directory.CreateDirectory(sPath);
                                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "SetDataForType: CreateDirectory({0})", sPath);
                            }
                            catch (Exception ex) {
                                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "SetDataForType: CreateDirectory({0}) threw exception {1}", sPath, ex);
                                return;
                            }
                            // sPath changes from the folder to the full file path here; the
                            // rendering, attribute updates and error paths below all use the file
                            // path.
                            sPath = System.IO.Path.Combine(sPath, parts[nParts]);
                            // If the data has not been rendered prior, render via a data set now
                            // Render to the path we will assign to the pasteboard: only real files can be rendered to in this way
                            // By doing so now, we avoid the rendering step for clients who don't actvate the URL that gets placed into the object
                            var fmtcontents = new FormatEtc((ushort) RegisterClipboardFormatW.FileContents,
                                "FileContents",
                                index, false, Tymed.TYMED_HGLOBAL, 1) {
                                data_ = Encoding.Unicode.GetBytes(sPath) // disposition - will be filename to write file data into
                            };
                            // Renderer is run on a pool thread and this thread blocks on .Result,
                            // so the file is complete before its timestamps are set.
                            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "SetDataForType: about to render to {0} via dataset", sPath);

                            // For some reason, we have deadlock issues if we await DataTable.RenderData - so delegate instead
                            var rc = Task.Run(async () => {
                                return await Renderer(fmtcontents);
                            }).Result;
                            Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "SetDataForType: resuming from rendering to {0} via dataset, result {1}", sPath, rc);
                            // Failures are kept for the error enumeration, and an alert is queued
                            // for the file.
                            if (rc != 0) {
                                Errors.Add(new Tuple<string, int>(filename, rc));
                                // We must pop an alert if appropriate
                                Alerts.AddFileAlert(filename, rc);
                            }
                            // Can't show an alert here as we are within a UI frame
                            if (index == nFiles - 1 && Alerts.nAlerts_ > 0) {
                                // Alerts are only shown after the last descriptor.
                                // BeginInvokeOnMainThread queues the modal for after the current
                                // main-thread frame rather than running it here.
                                Alerts.BeginInvokeOnMainThread(() => { Alerts.RunModal(); });
                            }
                            // A failed render stops here, so no attributes are set and no URL is
                            // published for it.
                            if (rc != 0)
                                return; // Can't carry on if the rendering failed

                            // Set file attributes to match original
                            try {
                                // The descriptor times are FILETIME values, converted back to
                                // DateTime. A failure is logged, and the file stays usable.
                                System.IO.File.SetCreationTimeUtc(sPath, DateTime.FromFileTimeUtc(fd.ftCreationTime));
                                System.IO.File.SetLastWriteTimeUtc(sPath, DateTime.FromFileTimeUtc(fd.ftLastWriteTime));
                                System.IO.File.SetLastAccessTimeUtc(sPath, DateTime.FromFileTimeUtc(fd.ftLastAccessTime));
                                System.IO.File.SetAttributes(sPath, (System.IO.FileAttributes)fd.dwFileAttributes);
                            } catch (Exception ex) {
                                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "SetDataForType: caught exception trying to set file attributes for {0} : {1}", sPath, ex);
                            }

                            // Add top level folder drops as browsing directories
                            var topLevel = System.IO.Path.Combine(appFolder, parts[0]);
                            // Only the first file under each top-level entry sets a URL, and it
                            // points at that entry. With Docs\a.txt and Docs\b.txt, only index 0
                            // writes a URL, to <temp>/Docs. A single top-level file points at
                            // itself.
                            if (!TopLevels.Contains(topLevel)) {
                                // The URL string is what the pasteboard item receives under
                                // typeName.
                                str = NSUrl.CreateFileUrl(new [] { topLevel }).AbsoluteUrl.AbsoluteString;
                                if (str != null) {
                                    result = item.SetStringForType(str, typeName);
                                    TopLevels.Add(topLevel);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            Log.WriteDebug("ProxyDataObjectForMac::SetDataForType format {0} - {1} returned {2} for {3}", fmtetc.format_, typeName, result, str);
        }

        /// <summary>
        /// True only when path resolves to something strictly inside baseFolder.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path) {
            var fullBase = System.IO.Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                fullBase += System.IO.Path.DirectorySeparatorChar;
            var fullPath = System.IO.Path.GetFullPath(path);
            // A trailing separator is added to the base before the prefix test, so "/tmpx/a" does
            // not pass for base "/tmp". Requiring a longer path rejects the folder itself.
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        // Manage top level paths - don't want to paste repeatedly to same folder alias
        private List<string> TopLevels {
            // Created lazily and kept for this object's lifetime, so top-level entries are
            // remembered across SetDataForType calls.
            get {
                if (topLevels_ == null) {
                    topLevels_ = new List<string>();
                }
                return topLevels_;
            }
        }

        // Manage errors
        private List<Tuple<string, int>> Errors {
            // Created lazily; collects every rendering failure for the error enumeration.
            get {
                if (errors_ == null) {
                    errors_ = new List<Tuple<string, int>>();
                }
                return errors_;
            }
        }
        private ClipboardAlerts Alerts {
            // A single alerts object collects the failures across files and shows them together
            // after the last file.
            get {
                if (clipboardAlerts_ == null) {
                    clipboardAlerts_ = new ClipboardAlerts();
                }
                return clipboardAlerts_;
            }
        }
        /// <summary>
        /// Call before EnumNextError to start from the first recorded error.
        /// </summary>
        public override int BeginEnumErrors() {
            nNextError_ = 0;
            return 0;
        }
        /// <summary>
        /// Returns 0 with one record (message = filename, hresult = code) per call, then 1 with a
        /// null record once the list is exhausted.
        /// </summary>
        public override int EnumNextError(out Record record) {
            record = null;
            if (nNextError_ < Errors.Count()) {
                var error = Errors[nNextError_++];
                record = new Record();
                record.AddField(ProxyDataObject.GetFieldIndex(ProxyDataObject.ClipboardErrorSchema, "message"), error.Item1);
                record.AddField(ProxyDataObject.GetFieldIndex(ProxyDataObject.ClipboardErrorSchema, "hresult"), error.Item2);
                return 0;
            }
            // 1 means the enumeration is finished, not that it failed.
            return 1; // done
        }
        /// <summary>
        /// Resets the cursor, so a later enumeration starts from the beginning again.
        /// </summary>
        public override int EndEnumErrors() {
            nNextError_ = 0;
            return 0;
        }

        /// <summary>
        /// Maps registered format names to this side's ids. Any other name, including "Csv", yields
        /// 0xFFFFFFFF.
        /// </summary>
        public override uint RegisterFormat(string formatName) {
            if (formatName == "HTML Format")
                return (ushort) RegisterClipboardFormatW.HTMLFormat;
            if (formatName == "Rich Text Format")
                return (ushort) RegisterClipboardFormatW.RichTextFormat;
            if (formatName == "FileGroupDescriptorW")
                return (ushort) RegisterClipboardFormatW.FileGroupDescriptorW;
            if (formatName == "FileContents")
                return (ushort) RegisterClipboardFormatW.FileContents;
            if (formatName == "Preferred DropEffect")
                return (ushort) RegisterClipboardFormatW.PreferredDropEffect;
            if (formatName == "Performed DropEffect")
                return (ushort) RegisterClipboardFormatW.PerformedDropEffect;
            return 0xFFFFFFFF;
        }

        /// <summary>
        /// The one open FileContents stream, shared by BeginEnumData, EnumNextData and EndEnumData.
        /// </summary>
        private System.IO.FileStream fileStream_ = null;
        /// <summary>
        /// Only FileContents is supported; any other format throws NotSupportedException. The
        /// cached data must be a UTF-16 file path.
        /// </summary>
        public override int BeginEnumData(FormatEtc fmtetc) {
            if (fmtetc.format_ == (ushort) RegisterClipboardFormatW.FileContents) {
                // Only one stream may be open at a time, so a second Begin fails until EndEnumData
                // is called.
                if (fileStream_ != null) // Better to be restrictive
                    return HRESULT.E_FAIL; // client must call EndEnumData first

                // Data should be a filename - return the size of its contents
                var Data = RetrieveData(fmtetc);
                // With no cached data for this FormatEtc, the method falls through to E_FAIL.
                if (Data != null) {
                    try {
                        var FileName = Encoding.Unicode.GetString(Data);
                        var FileInfo = new System.IO.FileInfo(FileName);
                        if (!FileInfo.Exists)
                            return unchecked((int) 0x80070002); // File not found
                        if (FileInfo.Length > 0xFFFFFFFF) // Too unwieldy for casting to hmem
                            return unchecked((int) 0x8007000E); // Required memory not available
                        // The real length replaces the recorded size_, so the caller knows how
                        // many bytes to request.
                        fmtetc.size_ = (uint) FileInfo.Length;
                        fileStream_ = System.IO.File.OpenRead(FileName);
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "BeginEnumData: caught exception {0}", ex);
                        return ex.HResult;
                    }
                }
                // Reached only when no data is cached for the entry.
                return HRESULT.E_FAIL;
            }
            else 
                throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null if BeginEnumData has not opened a stream.
        /// </summary>
        public override byte[] EnumNextData(int n) {
            if (fileStream_ == null)
                return null;
            byte[] Data = null;
            try {
                // The buffer is always n bytes. If fewer remain, the tail stays zero, so the
                // caller relies on the size_ from BeginEnumData to know where the data ends.
                Data = new byte[n];
                fileStream_.Read(Data, 0, n);
            }
            catch (Exception ex) {
                Log.WriteError(Debug.Log.Levels.CLIPBOARD,  "EnumNextData: caught exception {0}", ex);
            }
            return Data;
        }

        /// <summary>
        /// Also called from Dispose. When no stream is open it does nothing and still returns 0.
        /// </summary>
        public override int EndEnumData() {
            fileStream_?.Dispose();
            fileStream_ = null;
            return 0;
        }

        /// <summary>
        /// async void: the caller cannot await it, and it runs synchronously up to the first
        /// Task.Delay. Each item is published with a data provider rather than data.
        /// </summary>
        public async void DelayRenderDataObjectImpl() {
            Log.WriteDebug("ProxyDataObjectForMac::DelayRenderDataObjectImpl");
            // NSPasteboard wants multiple items each of which can support multiple types
            var items = new List<INSPasteboardWriting>();
            var types = new List<string>();
            // Create a provider for logical data
            // For file contents, we need to put a file on the pasteboard and then provide its url.
            if (GetCacheEntry(new FormatEtc((ushort) RegisterClipboardFormatW.FileGroupDescriptorW, "", -1, true, Tymed.TYMED_HGLOBAL, 1)) != null) {
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: Found a FILEGROUPDESCRIPTOR");
                // In the file case the items only advertise the file URL type.
                types.Add((string) MobileCoreServices.UTType.FileURL);
                // Create an item for each file content
                foreach (FormatEtc fmt in formats_) {
                    // One pasteboard item per cached FileContents entry, whatever index it
                    // carries.
                    if (fmt.format_ == (ushort) RegisterClipboardFormatW.FileContents) {
                        var item = new NSPasteboardItem();
                        // The provider receives this object, "FileContents" and the entry's index.
                        item.SetDataProviderForTypes(new ProxyDataProvider(this, "FileContents", fmt.index_), types.ToArray());
                        items.Add(item);
                        Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: setting a provider for FILECONTENTS index {0}", fmt.index_);
                    }
                }
            }
            else {
                // In the non-file case a single item advertises every format that has a pasteboard
                // name.
                foreach (FormatEtc fmt in formats_) {
                    // Formats with an empty name (drop effects, AsyncFlag, HDROP,
                    // FILEGROUPDESCRIPTORW) or no mapping are left out.
                    if (NameFromFormat(fmt.format_, fmt, out var name, out var remap) && name.Length > 0) {
                        types.Add(name);
                    }
                }
                // Create an item
                var item = new NSPasteboardItem();
                // Index -1 matches the index the non-file formats were cached with by
                // CacheClipboardImpl for a single item.
                item.SetDataProviderForTypes(new ProxyDataProvider(this, "", -1), types.ToArray());
                items.Add(item);
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: setting a provider for {0}", types);
            }
            // Strangeness reported of clipboard sometimes being non null but returning a 0 handle
            // Attempt to work around this
            var tries = 0;
            // Retries at most three times, 250 ms apart, so it waits up to 750 ms before giving
            // up.
            var board = AppKit.NSPasteboard.GeneralPasteboard;
            while (board == null && tries++ < 3) {
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: failed to access general pasteboard, re-trying after wait");
                await Task.Delay(250);
                board = AppKit.NSPasteboard.GeneralPasteboard;
            }
            // When it gives up, the pasteboard is left untouched.
            if (board == null) {
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: failed to access general pasteboard, bailing");
                return;
            }
            try {
                // Existing contents are cleared first, so only these items are on the pasteboard.
                board.ClearContents();
                board.WriteObjects(items.ToArray());
            } catch (Exception ex) {
                Log.WriteInfo(Debug.Log.Levels.CLIPBOARD, "DelayRenderDataObject: caught exception writing to pasteboard");
                Log.WriteException(Debug.Log.Levels.CLIPBOARD, ex);
            }
        }
        /// <summary>
        /// Returns the pasteboard change count read after the write; a caller can compare it with a
        /// later GetChangeCount to see whether the pasteboard has changed since.
        /// </summary>
        public nint DelayRenderDataObject() {
            Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl about to invoke");
            // Blocks until DelayRenderDataObjectImpl reaches its first await or finishes. When the
            // pasteboard is found at once, the write has already happened before GetChangeCount
            // runs; when a retry is needed, the count can be read before the write.
            AppKit.NSApplication.SharedApplication.InvokeOnMainThread(() => {
                DelayRenderDataObjectImpl();
            });
            Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl returned from invoke");
            return GetChangeCount();
        }

        private InstanceLogger instanceLogger;
        /// <summary>
        /// Lazily created logger tied to this instance; the Log calls throughout the class resolve
        /// to it.
        /// </summary>
        public override InstanceLogger Log {
            get {
                if (instanceLogger == null) {
                    instanceLogger = new InstanceLogger(Proxy.Debug.Log.Logger, this);
                }
                return instanceLogger;
            }
        }
    }
}
