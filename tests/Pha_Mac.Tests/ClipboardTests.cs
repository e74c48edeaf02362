/*
 * Checks ProxyDataObjectForMac, which carries clipboard data between the Mac general pasteboard
 * and Windows clipboard formats. CacheClipboard reads the pasteboard into cached Windows-format
 * entries, which RetrieveData and the FileContents enumeration then serve. CacheData followed by
 * DelayRenderDataObject goes the other way: it writes cached remote data back as pasteboard items,
 * renders files into a temp folder, and reports failures through the error enumeration and an
 * alert. Other tests cover the mapping between format names and pasteboard types, line-end
 * conversion, and the byte layouts of FileDescriptor and DropFiles.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AppKit;
using MacPlatform;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;
using Xunit;

namespace Pha_Mac.Tests
{
    public class ClipboardTests
    {
        /// <summary>
        /// The two file-transfer format ids as plain uint values, for use in FormatEtc and
        /// FileGroupOf.
        /// </summary>
        const uint FileGroup = (uint)RegisterClipboardFormatW.FileGroupDescriptorW, Contents = (uint)RegisterClipboardFormatW.FileContents;

        /// <summary>
        /// Builds a request for one format. index stays -1 unless a FileContents entry needs the
        /// index of its file.
        /// </summary>
        static FormatEtc F(uint format, int index = -1, bool local = true) => new FormatEtc(format, "", index, local, Tymed.TYMED_HGLOBAL, 1);

        // Items separated by '|', each "type=value;type=value".
        static void Put(string items) => Driver.OnMain(() =>
        {
            // Clears the pasteboard first so items from an earlier test don't remain. The whole
            // fill runs on the main thread through Driver.OnMain.
            NSPasteboard.GeneralPasteboard.ClearContents();
            NSPasteboard.GeneralPasteboard.WriteObjects(items.Split('|').Select(spec =>
            {
                var item = new NSPasteboardItem();
                // Each pair splits at its first '=' only, so a value may itself contain '='.
                // SetStringForType takes the value before the type.
                foreach (var pair in spec.Split(';').Select(p => p.Split('=', 2)))
                    item.SetStringForType(pair[1], pair[0]);
                return (INSPasteboardWriting)item;
            }).ToArray());
        });

        /// <summary>
        /// Format 13 is read as UTF-16 and every other format as UTF-8. Trailing NULs are cut so
        /// that terminated data compares equal to plain strings.
        /// </summary>
        static string Text(byte[] data, uint format) => (format == 13 ? Encoding.Unicode : Encoding.UTF8).GetString(data).TrimEnd('\0');

        static byte[] FileGroupOf(params string[] names)
        {
            // The data holds a count in the first 4 bytes, then one FileDescriptor record per name
            // at 4 + i * size. With the 592-byte record checked below, two names take 4 + 2 * 592
            // = 1188 bytes.
            var data = new byte[4 + names.Length * FileDescriptor.SizeBytes()];
            BitConverter.GetBytes(names.Length).CopyTo(data, 0);
            for (int i = 0; i < names.Length; i++)
                new FileDescriptor { cFileName = names[i] }.GetBytes().CopyTo(data, 4 + i * (int)FileDescriptor.SizeBytes());
            return data;
        }

        [Fact]
        public void CacheClipboardConvertsThePasteboardToWindowsFormats()
        {
            using var app = AppFixture.Launch();
            string dir = Path.Combine(app.Home, "folder");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "beta!");
            // Plain text, HTML, RTF and a file URL pointing to a folder all go into a single
            // pasteboard item.
            Put("public.utf8-plain-text=one\ntwo;public.html=<b>hi</b>;public.rtf={\\rtf1 x};public.file-url=" + new Uri(dir).AbsoluteUri);
            var pdo = new ProxyDataObjectForMac();
            Assert.Equal(0, pdo.CacheClipboard().Result);

            // The LF in the pasteboard text comes back as CRLF.
            Assert.Equal("one\r\ntwo", Text(pdo.RetrieveData(F(13)), 13));
            Assert.Equal("<b>hi</b>", Text(pdo.RetrieveData(F(pdo.RegisterFormat("HTML Format"))), 0));
            Assert.Equal("{\\rtf1 x}", Text(pdo.RetrieveData(F(pdo.RegisterFormat("Rich Text Format"))), 0));
            var group = pdo.RetrieveData(F(FileGroup));
            // Reads the count, then decodes each 592-byte record from offset 4 + i * 592. The
            // folder's files are listed as folder\a.txt and folder\b.txt, with backslashes and
            // relative to the folder's parent.
            var names = Enumerable.Range(0, BitConverter.ToInt32(group, 0)).Select(i => FileDescriptor.FromData(group.Skip(4 + i * 592).Take(592).ToArray()).cFileName).ToArray();
            Assert.Equal(new[] { "folder\\a.txt", "folder\\b.txt" }, names.OrderBy(n => n));
            // The CF_HDROP entry must list the same names in the same order.
            Assert.Equal(names, (string[])pdo.FormatValue((FormatEtc)pdo.GetCacheEntry(F((uint)ClipboardFormats.CF_HDROP))));
            for (int i = 0; i < 2; i++)
            {
                var fmt = F(Contents, i);
                Assert.Equal(0, pdo.BeginEnumData(fmt));
                // Each file's contents come out of the FileContents enumeration in one
                // EnumNextData call of fmt.size_ bytes. They must match the file on disk, found by
                // turning the backslashes back into '/'.
                Assert.Equal(File.ReadAllText(Path.Combine(app.Home, names[i].Replace('\\', '/'))), Encoding.ASCII.GetString(pdo.EnumNextData((int)fmt.size_)));
                Assert.Equal(0, pdo.EndEnumData());
            }
        }

        [Fact]
        public void DelayRenderPutsCachedTextOnThePasteboard()
        {
            using var app = AppFixture.Launch();
            var pdo = new ProxyDataObjectForMac();
            // Cached UTF-16 text with CRLF and a trailing NUL must land on the pasteboard as one
            // item with LF and no NUL.
            pdo.CacheData(F(13), Encoding.Unicode.GetBytes("r1\r\nr2\0"));
            pdo.DelayRenderDataObject();
            Assert.Equal("r1\nr2", Driver.OnMain(() => NSPasteboard.GeneralPasteboard.PasteboardItems.Single().GetStringForType("public.utf8-plain-text")));
        }

        [Fact]
        public void DelayRenderRendersFilesAndReportsTheOnesThatFail()
        {
            using var app = AppFixture.Launch();
            // A unique top folder under the temp path keeps renders from other runs apart and lets
            // the finally block delete it.
            string top = "clip_" + Guid.NewGuid().ToString("N"), root = Path.Combine(Path.GetTempPath(), top);
            var pdo = new ProxyDataObjectForMac();
            // The group names two files under the top folder, and only x.txt gets cached contents.
            pdo.CacheData(F(FileGroup), FileGroupOf(top + "\\x.txt", top + "\\y.txt"));
            pdo.CacheData(F(Contents, 0), Encoding.ASCII.GetBytes("remote x"));
            pdo.DelayRenderData(F(Contents, 1)); // offered, but its data never came
            pdo.DelayRenderDataObject();
            try
            {
                var urls = Driver.OnMain(() => NSPasteboard.GeneralPasteboard.PasteboardItems.Select(i => i.GetStringForType("public.file-url")).ToArray());
                // The first pasteboard item carries the file URL of the top folder, and the second
                // item carries no file URL.
                Assert.Equal(new[] { Foundation.NSUrl.CreateFileUrl(new[] { root }).AbsoluteString, null }, urls);
                Assert.Equal("remote x", File.ReadAllText(Path.Combine(root, "x.txt")));
                // The failure of y.txt is listed with a '/' path and the hresult 0x80040064. The
                // following call returns 1 because no further error remains.
                Assert.Equal(0, pdo.BeginEnumErrors());
                Assert.Equal(0, pdo.EnumNextError(out var error));
                Assert.Equal(top + "/y.txt", error[ProxyDataObject.GetFieldIndex(ProxyDataObject.ClipboardErrorSchema, "message")]);
                Assert.Equal(unchecked((int)0x80040064), error[ProxyDataObject.GetFieldIndex(ProxyDataObject.ClipboardErrorSchema, "hresult")]);
                Assert.Equal(1, pdo.EnumNextError(out _));
                // An alert naming the file and the error code also appears, and OK dismisses it.
                Driver.WaitFor(() => Driver.Windows.Any(w => Driver.Render(w).Contains(top + "/y.txt (error 0x80040064)")));
                Driver.Click("OK");
                // Disposing the object must delete the rendered x.txt.
                pdo.Dispose();
                Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Theory]
        [InlineData("public.html", RegisterClipboardFormatW.HTMLFormat)]
        [InlineData("public.rtf", RegisterClipboardFormatW.RichTextFormat)]
        [InlineData("public.file-url", RegisterClipboardFormatW.FileGroupDescriptorW)]
        [InlineData("public.utf8-plain-text", (RegisterClipboardFormatW)ClipboardFormats.CF_UNICODETEXT)]
        [InlineData("com.apple.traditional-mac-plain-text", (RegisterClipboardFormatW)ClipboardFormats.CF_TEXT)]
        [InlineData("public.tiff", (RegisterClipboardFormatW)ClipboardFormats.CF_INVALID)]
        public void PasteboardTypesMapToFormatsByConformance(string uti, RegisterClipboardFormatW format)
        {
            // Pasteboard types map by conformance. UTF-8 plain text maps to CF_UNICODETEXT,
            // traditional Mac text to CF_TEXT, and a file URL to FileGroupDescriptorW. A type with
            // no mapping, such as public.tiff, maps to CF_INVALID.
            Assert.Equal((uint)format, new ProxyDataObjectForMac().FormatFromName(uti));
        }

        [Theory]
        [InlineData("HTML Format", "public.html")]
        [InlineData("Rich Text Format", "public.rtf")]
        [InlineData("FileContents", "public.content")]
        [InlineData("FileGroupDescriptorW", "")]
        [InlineData("Performed DropEffect", "")]
        [InlineData("Custom Format", null)]
        public void RemoteFormatsMapByTheirRegisteredName(string name, string uti)
        {
            var pdo = new ProxyDataObjectForMac();
            uint id = pdo.RegisterFormat(name);
            // A known name maps to a UTI (empty for the group descriptor and the drop effect) and
            // remaps the remote id 0xC0A5 to the local id. An unknown name returns false, gives an
            // empty type, keeps the remote id, and its local id's name reads "Invalid Format".
            Assert.Equal(uti != null, pdo.NameFromFormat(0xC0A5, new FormatEtc(0xC0A5, name, -1, false, Tymed.TYMED_HGLOBAL, 1), out var type, out var remap));
            Assert.Equal(uti ?? "", type);
            Assert.Equal(uti == null ? 0xC0A5 : id, remap);
            Assert.Equal(uti == null ? "Invalid Format" : name, pdo.FormatName(id));
        }

        [Theory]
        [InlineData("a\nb\rc\r\nd\n\re", "a\r\nb\r\nc\r\nd\r\ne", "a\nb\nc\nd\ne")]
        [InlineData("tab\there\0", "tab\there", "tab\there")]
        public void LineEndsAreCrLfForWindowsAndLfForTheMac(string text, string windows, string mac)
        {
            using var app = AppFixture.Unlaunched();
            var pdo = new ProxyDataObjectForMac();
            var item = new NSPasteboardItem();
            item.SetStringForType(text, "public.utf8-plain-text");
            int index = 0;
            // For Windows, every \n, \r and \r\n becomes CRLF, and \n\r counts as one break, so
            // "d\n\re" gives "d\r\ne". Tabs pass through unchanged.
            Assert.Equal(windows, Text(pdo.DataFromObject(13, "public.utf8-plain-text", item, null, ref index), 13));
            var onMac = new NSPasteboardItem();
            // The UTF-16 bytes of the same text go into a fresh item. It must read back with LF
            // line ends and without the trailing NUL.
            pdo.SetDataForType(onMac, new FormatEtc(13, "", -1, false, Tymed.TYMED_HGLOBAL, 1) { data_ = Encoding.Unicode.GetBytes(text) }, -1, "public.utf8-plain-text");
            Assert.Equal(mac, onMac.GetStringForType("public.utf8-plain-text"));
        }

        [Theory]
        [InlineData("public.utf8-plain-text=first;public.text=second", "13@-1=first")] // duplicate within an item
        [InlineData("public.utf8-plain-text=a|public.html=<b>;public.utf8-plain-text=b", "13@0=a 49153@1=<b>")] // item 1's fallback text is redundant
        [InlineData("public.html=<b>;public.utf8-plain-text=b|public.utf8-plain-text=a", "49153@0=<b> 13@0=b 13@1=a")]
        public void DuplicateAndRedundantFormatsAreLeftOut(string items, string cached)
        {
            using var app = AppFixture.Launch();
            Put(items);
            var pdo = new ProxyDataObjectForMac();
            pdo.CacheClipboard().Wait();
            // Each entry reads format@index=text, in cache order. A one-item pasteboard gives
            // index -1, and several items give each entry its item's index. In the first case
            // public.text is left out as a second plain text in the same item.
            Assert.Equal(cached, string.Join(" ", pdo.formats_.Select(f => f.format_ + "@" + f.index_ + "=" + Text(f.data_, f.format_))));
        }

        [Fact]
        public void FileDescriptorAndDropFilesKeepTheWindowsLayouts()
        {
            var fd = new FileDescriptor { dwFlags = 0x64, dwFileAttributes = 0x20, ftCreationTime = 1, ftLastAccessTime = 2, ftLastWriteTime = 3, nFileSizeHigh = 4, nFileSizeLow = 5, cFileName = "d\\f.txt" };
            var bytes = fd.GetBytes();
            // The record is 592 bytes: fields at 0, 36, 40, 48, 56, 64 and 68, then the UTF-16
            // name from 72 in 260 characters of 2 bytes each (72 + 520 = 592).
            Assert.Equal(592, bytes.Length);
            Assert.Equal(new long[] { 0x64, 0x20, 1, 2, 3, 4, 5 }, new long[] { BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 36), BitConverter.ToInt64(bytes, 40),
                BitConverter.ToInt64(bytes, 48), BitConverter.ToInt64(bytes, 56), BitConverter.ToUInt32(bytes, 64), BitConverter.ToUInt32(bytes, 68) });
            Assert.Equal("d\\f.txt\0", Encoding.Unicode.GetString(bytes, 72, 16));
            Assert.Equal("d\\f.txt", FileDescriptor.FromData(bytes).cFileName);
            // A 300-character name is cut to 259 characters, leaving room for the terminating NUL.
            Assert.Equal(new string('n', 259), FileDescriptor.FromData(new FileDescriptor { cFileName = new string('n', 300) }.GetBytes()).cFileName);

            var header = new DropFiles { pFiles = DropFiles.SizeBytes(), fWide = 1 }.GetBytes();
            // The DropFiles header is 20 bytes. Its first 4 bytes hold the little-endian offset of
            // the names, and fWide sits at offset 16. The names follow as NUL-terminated strings
            // closed by an extra NUL, in UTF-16 when fWide is 1 and single-byte when it is 0.
            Assert.Equal(new byte[] { 20, 0, 0, 0 }, header.Take(4));
            Assert.Equal(1, BitConverter.ToInt32(header, 16));
            Assert.Equal(new[] { "a", "b\\c" }, DropFiles.GetDropFiles(header.Concat(Encoding.Unicode.GetBytes("a\0b\\c\0\0")).ToArray()).names);
            var ansi = new DropFiles { pFiles = 20 }.GetBytes().Concat(Encoding.ASCII.GetBytes("x.txt\0\0")).ToArray();
            Assert.Equal(new[] { "x.txt" }, DropFiles.GetDropFiles(ansi).names);
        }

        [Theory]
        [InlineData("..\\escaped.txt")]
        public void FilesOutsideTheTempFolderAreNotRendered(string name)
        {
            using var app = AppFixture.Unlaunched();
            var pdo = new ProxyDataObjectForMac();
            int calls = 0;
            // The renderer only counts calls. This shows that a name climbing out of the temp
            // folder with ..\ is turned away before any render: there is no call and no file URL
            // on the item.
            pdo.Renderer = fmt => Task.FromResult(++calls);
            var item = new NSPasteboardItem();
            pdo.SetDataForType(item, new FormatEtc(FileGroup, "", -1, true, Tymed.TYMED_HGLOBAL, 1) { data_ = FileGroupOf(name) }, 0, "public.file-url");
            Assert.Equal(0, calls);
            Assert.Null(item.GetStringForType("public.file-url"));
            Assert.Equal(1, pdo.EnumNextError(out _));
        }

        [Theory]
        [InlineData("missing", unchecked((int)0x80004005))]
        [InlineData("deleted", unchecked((int)0x80070002))]
        [InlineData("already open", unchecked((int)0x80004005))]
        public void FileContentsEnumerationFailsCleanly(string state, int hr)
        {
            using var app = AppFixture.Unlaunched();
            var pdo = new ProxyDataObjectForMac();
            string file = Path.Combine(app.Home, "f.txt");
            File.WriteAllText(file, "x");
            // The cached FileContents data is the UTF-16 path of a file in the home folder.
            pdo.CacheData(F(Contents, 0), Encoding.Unicode.GetBytes(file));
            if (state == "deleted")
                File.Delete(file);
            if (state == "already open")
                Assert.Equal(0, pdo.BeginEnumData(F(Contents, 0)));
            // BeginEnumData fails with 0x80004005 for an index that has no entry or while an
            // enumeration is already open, and with 0x80070002 once the file is deleted. After
            // EndEnumData, EnumNextData gives null.
            Assert.Equal(hr, pdo.BeginEnumData(F(Contents, state == "missing" ? 1 : 0)));
            pdo.EndEnumData();
            Assert.Null(pdo.EnumNextData(1));
        }
    }
}
