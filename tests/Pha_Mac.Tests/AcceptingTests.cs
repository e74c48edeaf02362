/*
 * Launches the program in a fresh home folder and drives it through the console to check the ways
 * settings arrive: command-line switches, proxyremotehost: URL events and MDM defaults. It also
 * checks whether the settings land in the root or in a per-gateway context. Helpers poll the
 * rendered windows, the program's log, Driver.Running or Settings.Instance until a condition holds
 * or the time runs out. LoopbackWeb objects give the URLs of settings documents and update files.
 * The last few tests call CommandLine and the AppDelegate parsers directly, without launching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Claunia.PropertyList;
using MacPlatform;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility;
using Xunit;

namespace Pha_Mac.Tests
{
    /// <summary>The ways in of settings: command line, proxyremotehost: URLs, MDM defaults.</summary>
    public class AcceptingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test gets its own home
        /// folder. Dispose removes that folder together with everything the program wrote there.
        /// </summary>
        readonly string home = AppFixture.NewHome();

        public void Dispose() => Directory.Delete(home, true);

        /// <summary>
        /// Renders every window Driver lists and joins them with newlines, so one search can match
        /// text in any window, in the same form the console prints.
        /// </summary>
        static string Shown() => string.Join("\n", Driver.Windows.Select(Driver.Render));

        static void WaitShown(string text, int ms = 10000) => Driver.WaitFor(() => Shown().Contains(text), ms);

        static void WaitQuit(int ms = 10000)
        {
            // Polls every 50 ms and returns as soon as Driver.Running is false. The assertion
            // fails once ms milliseconds have passed with the program still running.
            for (var sw = Stopwatch.StartNew(); Driver.Running; Thread.Sleep(50))
                Assert.True(sw.ElapsedMilliseconds < ms, "the program did not quit");
        }

        /// <summary>
        /// Waits for the root settings, not a per-gateway context, to carry the given station name.
        /// </summary>
        static void WaitRoot(string station) => Driver.WaitFor(() => Settings.Instance.StationName == station, 10000);

        /// <summary>
        /// Gives null when the gateway URL has no context, so tests can tell a missing context from
        /// one with an empty name.
        /// </summary>
        static string Context(string wc) => SettingsContextManager.Instance.GetContext(wc)?.StationName;

        [Theory]
        [InlineData("-file")]
        [InlineData("-hodsettings")]
        [InlineData("-hod")]
        public void SettingsFromFileBlobOrWebServerLoadIntoRoot(string way)
        {
            using var web = new LoopbackWeb();
            string file = Path.Combine(home, "settings.json");
            // The file carries // comment lines, so the -file case also checks that they are
            // dropped before parsing. -hodsettings takes the JSON as base64, and -hod takes a URL.
            File.WriteAllText(file, "// host settings\n{\n  // the name\n  \"StationName\": \"Doc\"\n}\n");
            string value = way == "-file" ? file : way == "-hod" ? web.Doc("s.json", "Doc")
                : Convert.ToBase64String(Encoding.UTF8.GetBytes("{ \"StationName\": \"Doc\" }"));
            // The preferences file is read only after the app's using block ends. With -context
            // persist, the loaded name must appear in hostagent.settings.json under the home's
            // Library/Preferences.
            using (var app = AppFixture.Launch(home, way, value, "-context", "persist"))
                WaitRoot("Doc");
            Assert.Contains("\"Doc\"", File.ReadAllText(Path.Combine(home, "Library/Preferences/com.brisarix/hostagent.settings.json")));
        }

        [Theory]
        [InlineData("btnButton1")]
        [InlineData("btnButton2")]
        [InlineData("close")]
        public void UntrustedHttpsCertificateAsksFirst(string answer)
        {
            // The HTTPS loopback server's certificate is untrusted, so loading asks first.
            // btnButton1 accepts and the settings load. btnButton2, or closing the AskUserAsync
            // window, refuses: the log records it and the root name stays empty.
            using var web = new LoopbackWeb(https: true);
            using var app = AppFixture.Launch(new[] { "-hod", web.Doc("s.json", "Secure"), "-context", "persist" });
            WaitShown("127.0.0.1, presented untrusted certificate. Do you want to continue and connect?");
            if (answer == "close")
                Driver.Close(Driver.Windows.First(w => w is AskUserAsync));
            else
                Driver.Click(answer);
            if (answer == "btnButton1")
                WaitRoot("Secure");
            else
            {
                Driver.WaitFor(() => app.LogText.Contains("User didn't accept"));
                Assert.Equal("", Settings.Instance.StationName);
            }
        }

        [Theory]
        [InlineData("persist", null, true)]
        [InlineData("ondemand", null, false)]
        [InlineData("neither", null, false)]
        [InlineData("ask", "btnSavePermanently", true)]
        [InlineData("ask", "btnJustForNow", false)]
        [InlineData("ask", "btnCancel", null)]
        public void ContextDecidesWhereSettingsGo(string context, string click, bool? root)
        {
            using var web = new LoopbackWeb();
            // A new GUID per run gives a gateway URL that no earlier context can match.
            string wc = web.Url("wc/" + Guid.NewGuid());
            using var app = AppFixture.Launch(new[] { "-hod", web.Doc("s.json", "Doc"), "-wc", wc, "-context", context });
            if (click != null)
            {
                // With ask, the program shows a GatewayContext field holding the gateway URL
                // before the test answers.
                WaitShown("GatewayContext text \"" + wc + "\"");
                Driver.Click(click);
            }
            if (root == null)
                Driver.WaitFor(() => app.LogText.Contains("User chose to cancel"));
            else
                Driver.WaitFor(() => (root == true ? Settings.Instance.StationName : Context(wc)) == "Doc");
            // One assertion covers both directions. When the root took the settings there must be
            // no context; otherwise, including after a cancel, the root name must still be empty.
            Assert.Equal(root == true ? null : "", root == true ? Context(wc) : Settings.Instance.StationName);
        }

        [Theory]
        [InlineData("99.0", true)]
        [InlineData("1.0.0", false)]
        [InlineData("not.a.version", false)]
        public void OnlyANewerVersionOffersTheUpgrade(string ver, bool asks)
        {
            using var web = new LoopbackWeb();
            // The prompt names 1.0.0 as the running version, so only 99.0 is newer; an equal or
            // unparsable -ver shows no prompt. Declining with btnButton2 still lets the settings
            // load into the root.
            using var app = AppFixture.Launch(new[] { "-ver", ver, "-wcapps", web.Url("HostUpdate.dmg"), "-hod", web.Doc("s.json", "Doc"), "-context", "persist" });
            if (asks)
            {
                WaitShown("You are running Host version: 1.0.0. There is a newer version of Host available: " + ver);
                Driver.Click("btnButton2");
            }
            WaitRoot("Doc");
        }

        [Theory]
        [InlineData("install")]
        [InlineData("cancel")]
        [InlineData("bad url")]
        public void UpgradeDownloadsOpensAndQuits(string how)
        {
            // A 30 ms delay in the cancel case keeps the download going long enough to click
            // Cancel. Port 1 on the loopback address serves as a connection that is refused.
            using var web = new LoopbackWeb { SlowMs = how == "cancel" ? 30 : 0 };
            web.Files["Host%231.dmg"] = new byte[300000];
            // The served name has '#' escaped as %23. The install case expects all 300000 bytes
            // saved as Host#1.dmg under Documents/Downloads before the program quits.
            string update = Path.Combine(home, "Documents", "Downloads", "Host#1.dmg");
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            using var app = AppFixture.Launch(home, "-ver", "99.0", "-wcapps", how == "bad url" ? "http://127.0.0.1:1/HostUpdate.dmg" : web.Url("Host%231.dmg"));
            WaitShown("newer version");
            Driver.Click("btnButton1");
            if (how == "install")
            {
                WaitQuit();
                Assert.Equal(300000, new FileInfo(update).Length);
                return;
            }
            if (how == "cancel")
            {
                WaitShown("txtUpdate text \"Downloading: ");
                Driver.Click("btnCancel");
            }
            // After a cancel or a failed download, the Cancel button is retitled Close. Clicking
            // it must remove the AppUpdate window while the program keeps running.
            WaitShown(how == "cancel" ? "txtUpdate text \"Cancelled.\"" : "txtUpdate text \"Download failed: Connection refused");
            WaitShown("btnCancel button \"Close\"");
            Driver.Click("btnCancel");
            Assert.DoesNotContain("AppUpdate", Shown());
            Assert.True(Driver.Running);
        }

        [Theory]
        [InlineData("hod={0}&context=persist", "Url", false)]
        [InlineData("hod={0}&context=persist", "Url", true)]
        [InlineData("", "missing activation URI", false)]
        [InlineData("wc=x&context=persist", "missing hod=url or hodsettings=blob", false)]
        [InlineData("file={1}&context=persist", "Load the host settings from the file", false)]
        public void UrlEventLoadsSettingsOrAlerts(string query, string expect, bool atLaunch)
        {
            using var web = new LoopbackWeb();
            string file = Path.Combine(home, "s.json");
            File.WriteAllText(file, "{ \"StationName\": \"File\" }");
            // {0} becomes the escaped URL of a settings document and {1} the escaped path of a
            // local file naming the station File.
            string url = "proxyremotehost://?" + string.Format(query, Uri.EscapeDataString(web.Doc("s.json", "Url")), Uri.EscapeDataString(file));
            // At launch the URL arrives through the MACOS_OPEN_URL variable, which is cleared
            // right after so later launches don't see it; the log then shows the URL being held
            // until services run. Otherwise the URL event is sent to the running program.
            Environment.SetEnvironmentVariable("MACOS_OPEN_URL", atLaunch ? url : null);
            using var app = AppFixture.Launch();
            Environment.SetEnvironmentVariable("MACOS_OPEN_URL", null);
            if (!atLaunch)
                Driver.Url(url);
            else
                Assert.Contains("ProcessURL: AppController Services not running, caching state.", app.LogText);
            if (expect == "Url")
                WaitRoot("Url");
            else
            {
                // A query without an activation URI or a settings source shows an alert. A file=
                // query asks for confirmation: the file's name must not be loaded before OK is
                // clicked, and only then does the root take it.
                WaitShown(expect);
                Assert.NotEqual("File", Settings.Instance.StationName);
                Driver.Click("OK");
                if (query.StartsWith("file"))
                    WaitRoot("File");
            }
        }

        [Fact]
        public void RegisterUrlRegistersAndQuits()
        {
            // The arguments go in through Prepare, and StartApp gets none. With -registerURL the
            // program registers the scheme and quits, and the registration file must begin with
            // the scheme name followed by a tab.
            using var app = AppFixture.Unlaunched();
            app.Prepare(new[] { "-registerURL" });
            Driver.StartApp(new string[0]);
            WaitQuit();
            Assert.StartsWith("proxyremotehost\t", File.ReadAllText(Path.Combine(app.Home, "Library/Preferences/LaunchServices.registrations.txt")));
        }

        [Fact]
        public void BadCommandLineShowsTheHelpAndQuitsOnTheConsolesOk()
        {
            // Runs the program as its own dotnet process, so its standard input and output are the
            // console itself. The bare word stray after the -wc pair makes the command line
            // invalid.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var arg in new[] { typeof(AppController).Assembly.Location, "-wc", "http://x", "stray" })
                psi.ArgumentList.Add(arg);
            psi.Environment["HOME"] = home;
            using var shown = new ManualResetEventSlim();
            using var p = new Process { StartInfo = psi };
            // The help is recognised by the -registerURL switch it mentions. "click OK" is a
            // console command that presses the alert's OK button, after which the process must
            // exit within 10 seconds.
            p.OutputDataReceived += (s, e) => { if (e.Data?.Contains("-registerURL") == true) shown.Set(); };
            p.Start();
            try
            {
                p.BeginOutputReadLine();
                Assert.True(shown.Wait(20000), "the help was not shown");
                p.StandardInput.WriteLine("click OK");
                Assert.True(p.WaitForExit(10000), "the program did not quit");
            }
            finally
            {
                // Kills a process that did not quit, so it does not outlive the test.
                if (!p.HasExited)
                    p.Kill();
            }
        }

        [Fact]
        public void QuitsWhenTheOpenerEnds()
        {
            // The program is told to watch a sleep process, and killing that process must make the
            // program quit.
            using var opener = Process.Start("sleep", "30");
            using var app = AppFixture.Launch(new[] { "-from_instance", opener.Id.ToString() });
            opener.Kill();
            WaitQuit();
        }

        [Fact]
        public void AnOpenerThatHasAlreadyEndedIsNotWaitedFor()
        {
            // true exits at once, so its id names no running process. The program must log that it
            // found nothing and keep running.
            using var opener = Process.Start("true");
            opener.WaitForExit();
            using var app = AppFixture.Launch(new[] { "-from_instance", opener.Id.ToString() });
            Driver.WaitFor(() => app.LogText.Contains("looking for parent process " + opener.Id + ", found nothing"), 10000);
            Assert.True(Driver.Running);
        }

        [Theory]
        [InlineData("ok", null, "Ext")]
        [InlineData("ok", "slow", "Int")]
        [InlineData("bad", "ok", "Int")]
        [InlineData("ok", "bad", "Ext")]
        [InlineData("bad", "bad", "")]
        public void MdmDefaultsAtStartLoadRootPreferringInternal(string ext, string intl, string expect)
        {
            using var web = new LoopbackWeb();
            using var slow = new LoopbackWeb { SlowMs = 300 };
            string bad = "http://127.0.0.1:1/s.json";
            var defaults = new NSDictionary();
            defaults.Add(AppDelegate.MDM_EXTERNAL_URL_KEY, ext == "ok" ? web.Doc("e.json", "Ext") : bad);
            if (intl != null)
                defaults.Add(AppDelegate.MDM_INTERNAL_URL_KEY, intl == "ok" ? web.Doc("i.json", "Int") : intl == "slow" ? slow.Doc("i.json", "Int") : bad);
            Directory.CreateDirectory(Path.Combine(home, "Library/Preferences"));
            PropertyListParser.SaveAsXml(defaults, new FileInfo(Path.Combine(home, "Library/Preferences/com.brisarix.hostagent.plist")));
            using var app = AppFixture.Launch(home);
            Driver.WaitFor(() => app.LogText.Contains("ReadAndAcceptMDMConfig " + (expect == "" ? "failed" : "successfully")), 10000);
            Assert.Equal(expect, Settings.Instance.StationName);
        }

        [Theory]
        [InlineData("persist", false)]
        [InlineData("ondemand", true)]
        public void MdmChangeReloadsAndThenRefusesOtherRootStates(string context, bool accepted)
        {
            using var web = new LoopbackWeb();
            using var app = AppFixture.Launch();
            // Writes the MDM external URL into the running program's defaults, which makes it load
            // that document into the root.
            Driver.Defaults(AppDelegate.MDM_EXTERNAL_URL_KEY, web.Doc("m.json", "Mdm"));
            Driver.WaitFor(() => app.LogText.Contains("successfully accepted MDM state"));
            Assert.Equal("Mdm", Settings.Instance.StationName);
            string wc = web.Url("wc/" + Guid.NewGuid());
            Driver.Url("proxyremotehost://?context=" + context + "&wc=" + Uri.EscapeDataString(wc) + "&hod=" + Uri.EscapeDataString(web.Doc("u.json", "Url")));
            // Once MDM has set the root, a persist URL is refused with a log line, while ondemand
            // still fills the gateway's context. Either way the root keeps "Mdm".
            Driver.WaitFor(() => accepted ? Context(wc) == "Url" : app.LogText.Contains("Cannot accept Root context state when MDM is set"));
            Assert.Equal("Mdm", Settings.Instance.StationName);
        }

        [Theory]
        [InlineData("-file /x -debug", "file", "/x")]
        [InlineData("-file /x -debug", "debug", "")]
        [InlineData("-hod u", "file", null)]
        [InlineData("-hod u stray", null, null)]
        public void CommandLineReadsPairsAndBareSwitches(string line, string key, string value)
        {
            // "-file /x -debug" reads file as /x and the bare -debug as an empty string. A key
            // that was not given reads as null. A bare value that follows a complete pair, like
            // stray, throws an ArgumentException or a subclass of it.
            var args = ("prog " + line).Split(' ');
            if (key == null)
                Assert.ThrowsAny<ArgumentException>(() => new CommandLine(args));
            else
                Assert.Equal(value, new CommandLine(args)[key]);
        }

        [Fact]
        public void LoadJsonDropsCommentLinesAndIndentation()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "// a comment\n{\n    \"Url\": \"http://x\", // kept\n  // dropped\n}");
            AppDelegate.LoadJson(file, out string json);
            File.Delete(file);
            Assert.Equal("{\"Url\": \"http://x\", // kept}", json);
        }

        [Theory]
        [InlineData("HOD=a%2Fb&wc=x+y", "hod", "a/b")]
        [InlineData("&debug&=z", "debug", "1")]
        public void QueryBecomesLowerCaseKeysAndUnescapedValues(string query, string key, string value)
        {
            // Keys are lower-cased and values unescaped, so HOD=a%2Fb reads as hod with the value
            // a/b. A key without '=', like debug, reads as "1".
            Assert.Equal(value, AppDelegate.ConvertQueryToDictionary(query)[key]);
        }
    }
}
