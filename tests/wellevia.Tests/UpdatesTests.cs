/*
 * Tests UpdateService and UpdatesViewModel as they check for updates, download the files, install
 * them and restart. They run against an in-process Server and a fake IUtilsService whose folder is
 * a new temp directory. Server reads the test's fields _postAnswer, _getStatus and _getBody on
 * every request, so a test changes the server's answer between steps by setting them. Commands run
 * through Run, which waits for the event that clears the busy state. Failures show up as the
 * MessageViewModel caught from ModalOpenEvent, and Dispose deletes the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;
using wellevia.ViewModels;
using Xunit;

namespace wellevia.Tests
{
    public class UpdatesTests : IDisposable
    {
        /// <summary>
        /// Every GET returns this body by default, and its SHA-256 is the checksum listed for
        /// brun.exe, so a download matches until _getBody changes.
        /// </summary>
        private const string FileBody = "; de-DE 1.5.0.0";
        private static readonly string ProductXml = "<Product><Version>2.0.0.0</Version><Url>https://vendor.example/</Url><PathExe>exe/</PathExe><PathIni>ini/</PathIni><LSU>1</LSU><LSA>2</LSA><Items>"
            + $"<Item><Name>brun.exe</Name><Size>900 KB</Size><Sha256>{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(FileBody)))}</Sha256></Item>"
            + "<Item><Name>de-DE.ini</Name><Size>20 KB</Size><Version>1.5.0.0</Version><Desc>German</Desc></Item></Items></Product>";

        private readonly EventAggregator _eventAggregator = new();
        private readonly Utils _utils = new();
        private readonly DataService _data;
        /// <summary>
        /// These defaults give a successful check and download; a test overwrites one of them
        /// before the request it should affect.
        /// </summary>
        private string _postAnswer = ProductXml;
        private HttpStatusCode _getStatus = HttpStatusCode.OK;
        private string _getBody = FileBody;

        public UpdatesTests()
        {
            _utils.HttpClient = new HttpClient(new Server(this));
            _data = new DataService(new FakeLog(), _eventAggregator, new ArgsService([]), null);
            // Server answers a POST with OK only at exactly this address and with NotFound at any
            // other.
            _data.Data.Settings.UpdateUrl = "http://localhost:8080/updates";
            // Holds the last modal that is a MessageViewModel; any other modal sets it to null.
            _eventAggregator.Subscribe<ModalOpenEvent>(e => Modal = e.ViewModel as MessageViewModel);
        }

        private MessageViewModel Modal { get; set; }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and the
        /// recursive delete removes it together with the downloads and the log.
        /// </summary>
        public void Dispose() => Directory.Delete(_utils.CurrentFolder, true);

        [Fact]
        public async Task ChecksAndDownloadsSelectedTranslation()
        {
            var vm = NewViewModel();
            await Run(vm.CheckForUpdatesCommand);

            var exe = vm.Items.Single(x => x.Name == "brun.exe");
            var ini = vm.Items.Single(x => x.Name == "de-DE.ini");
            Assert.True(exe.IsSelected);
            Assert.Equal("1.0.0.0", exe.LocalVersion);
            Assert.Equal(new Uri("https://vendor.example/ini/de-DE.ini"), ini.Source);
            Assert.False(ini.IsSelected);
            Assert.Equal("Not installed", ini.LocalVersion);

            exe.IsSelected = false;
            // With nothing selected, the download command must not be able to run.
            Assert.False(vm.DownloadSelectedFilesCommand.CanExecute(null));
            ini.IsSelected = true;
            await Run(vm.DownloadSelectedFilesCommand);

            Assert.Equal("; de-DE 1.5.0.0", File.ReadAllText(Path.Combine(_utils.CurrentFolder, "lang", "de-DE.ini")));
            // The item is looked up again, and its local version now comes from the file just
            // written.
            ini = vm.Items.Single(x => x.Name == "de-DE.ini");
            Assert.Equal("1.5.0.0", ini.LocalVersion);
            Assert.False(ini.IsSelected);
            Assert.Null(_utils.Restarted);
        }

        [Fact]
        public async Task NewExecutableReplacesCurrentFileAndRestartsOnUpdatesTab()
        {
            // A backup from an earlier update with other content; after the install it must hold
            // "old", the replaced executable.
            File.WriteAllText(Path.Combine(_utils.CurrentFolder, "brun.bak"), "backup of an earlier update");
            var vm = NewViewModel();
            await Run(vm.CheckForUpdatesCommand);
            await Run(vm.DownloadSelectedFilesCommand);

            Assert.Equal("; de-DE 1.5.0.0", File.ReadAllText(_utils.CurrentFile));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_utils.CurrentFolder, "brun.bak")));
            // Only an executable update restarts, and it passes "-updates" so the app reopens on
            // the Updates tab.
            Assert.Equal("-updates", _utils.Restarted);
        }

        [Fact]
        public async Task FailedDownloadOpensErrorModal()
        {
            var vm = NewViewModel();
            await Run(vm.CheckForUpdatesCommand);
            // Set after the check, so only the file download gets NotFound.
            _getStatus = HttpStatusCode.NotFound;
            await Run(vm.DownloadSelectedFilesCommand);

            Assert.Equal("Error", Modal.Header);
            Assert.Null(_utils.Restarted);
        }

        [Fact]
        public async Task ExecutableThatDoesNotMatchItsChecksumIsNotInstalled()
        {
            var vm = NewViewModel();
            await Run(vm.CheckForUpdatesCommand);
            // The body's hash no longer matches the listed Sha256, so the current file must stay
            // "old".
            _getBody = "tampered";
            await Run(vm.DownloadSelectedFilesCommand);

            Assert.Equal("old", File.ReadAllText(_utils.CurrentFile));
            Assert.Equal("Error", Modal.Header);
            Assert.Null(_utils.Restarted);
        }

        [Fact]
        public async Task VersionThatDoesNotParseIsLoggedAndEndsTheCheck()
        {
            _postAnswer = ProductXml.Replace("<Version>2.0.0.0</Version>", "<Version>two</Version>");
            var log = new FakeLog();
            // CheckNewVersion is not awaited, so the loop below polls every 50 ms, at most 100
            // times (about 5 s), until an error is logged, then expects exactly one.
            new UpdateService(log, _eventAggregator, _data, _utils, new RsaService(log)).CheckNewVersion(0);

            for (var i = 0; i < 100 && log.Errors == 0; i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(1, log.Errors);
        }

        [Fact]
        public async Task AnswerThatIsNoProductGivesNoItemsAndErrorModal()
        {
            // The POST address matches, so this comes back with OK, yet it is not a Product
            // document.
            _postAnswer = "<html>captive portal</html>";

            Assert.Empty(await NewUpdateService().CheckForUpdates());
            Assert.Equal("Error", Modal.Header);
        }

        [Fact]
        public async Task CanRegisterRefusesWhenEverySeatIsUsed()
        {
            Assert.True(await NewUpdateService().CanRegister(null));
            _postAnswer = ProductXml.Replace("<LSU>1</LSU>", "<LSU>2</LSU>");
            Assert.False(await NewUpdateService().CanRegister(null));
        }

        private UpdateService NewUpdateService()
        {
            // A real Logger writing into the temp folder, so Dispose removes its file too.
            var log = new Logger(Path.Combine(_utils.CurrentFolder, "brun.log"));
            return new UpdateService(log, _eventAggregator, _data, _utils, new RsaService(log));
        }

        private UpdatesViewModel NewViewModel() => new(new Logger(Path.Combine(_utils.CurrentFolder, "brun.log")), _eventAggregator, null, _utils, NewUpdateService());

        /// <summary>
        /// Executes the command and waits until it clears the busy state.
        /// </summary>
        private async Task Run(ICommand command)
        {
            // The subscription is made before Execute, so a command that finishes at once still
            // completes the task. TrySetResult ignores further non-busy events, and WaitAsync
            // fails the test with a TimeoutException after 10 s.
            var done = new TaskCompletionSource();
            var token = _eventAggregator.Subscribe<SetBusyStateEvent>(e => { if (!e.IsBusy) done.TrySetResult(); });
            command.Execute(null);
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            _eventAggregator.Unsubscribe(token);
        }

        /// <summary>
        /// Answers as the update server: the product document to a POST at the set address, a file
        /// body to each GET.
        /// </summary>
        private class Server(UpdatesTests test) : HttpMessageHandler
        {
            /// <summary>
            /// A POST always carries _postAnswer, with a status that depends only on the address;
            /// any other method gets _getStatus and _getBody whatever the URL.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(request.Method == HttpMethod.Post
                    ? new HttpResponseMessage(request.RequestUri.ToString() == test._data.Data.Settings.UpdateUrl ? HttpStatusCode.OK : HttpStatusCode.NotFound) { Content = new StringContent(test._postAnswer) }
                    : new HttpResponseMessage(test._getStatus) { Content = new StringContent(test._getBody) });
        }

        /// <summary>
        /// Each instance creates its own folder and writes "old" as the current executable. Restart
        /// only records its parameter, so tests can assert on it.
        /// </summary>
        private class Utils : IUtilsService
        {
            public Utils()
            {
                Directory.CreateDirectory(CurrentFolder);
                File.WriteAllText(CurrentFile, "old");
            }

            /// <summary>
            /// Computed once per instance, so CurrentFile and the constructor always use the same
            /// folder.
            /// </summary>
            public string CurrentFolder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            public string CurrentFile => Path.Combine(CurrentFolder, "brun.exe");
            public string CurrentVersion => "1.0.0.0";
            public string CurrentProduct => "Wellevia Run";
            public string CurrentProductCode => "brun-net10arm64";
            public string CurrentInstance => null;
            public HttpClient HttpClient { get; set; }
            public string Restarted { get; private set; }
            public void Restart(int timeout, string parameter) => Restarted = parameter;
            public void Execute(string url) { }
        }
    }
}
