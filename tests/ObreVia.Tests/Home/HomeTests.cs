/*
 * Tests the rules behind the help window, reviews, install counting and update checking,
 * downloading and announcing. A static constructor points the XDG config, data and cache folders
 * at new temp folders before any test runs, so preferences and Installation.Shared never touch the
 * user's files. Each test instance also gets a fresh temp folder, which Dispose deletes. Window
 * tests run on the headless Avalonia dispatcher through Run. Network tests use fake transports or
 * a loopback HttpListener started by Serve.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless;
using ObreVia.Foundation;
using ObreVia.Home;
using Xunit;

namespace ObreVia.Tests.Home;

/// <summary>The rules under the help, review, install-count and update jobs.</summary>
public sealed class HomeTests : IDisposable
{
    // Preferences and the installation record go to folders of their own, not the user's.
    static HomeTests()
    {
        // Runs once before the first test. Each variable gets its own folder, and these folders
        // are not deleted.
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME" })
            Environment.SetEnvironmentVariable(name, Directory.CreateTempSubdirectory("obrevia-home-").FullName);
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets an empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-home-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Starts the assembly's headless session on first use and runs the test on its UI thread. When
    /// the test is async, T is itself a Task, which is why one caller awaits twice.
    /// </summary>
    private static Task<T> Run<T>(Func<T> test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HomeTests).Assembly).Dispatch(test, CancellationToken.None);

    // ----- Help

    [Fact]
    public async Task HelpSearchNeedsEveryWordWhateverTheirCaseAndAccents()
    {
        var (all, both, accents, oneMissing) = await Run(() =>
        {
            var help = new HelpWindow();
            help.Show();
            // RunJobs drains the dispatcher queue, so the topic list has been updated before it is
            // read.
            string[] Shown(string words) { help.SearchFor(words); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); return [.. help.ShownTopics.Select(topic => topic.Key)]; }
            var result = (Shown("").Length, Shown("ROTATE thumbnails"), Shown("rötàte"), Shown("rotate zebra"));
            help.Close();
            return result;
        });
        // An empty search shows all 17 topics. "ROTATE thumbnails" keeps only the topic holding
        // both words in any case. The accented "rötàte" still matches rotate, and one unknown word
        // ("zebra") empties the list.
        Assert.Equal(17, all);
        Assert.Equal(["Pages"], both);
        Assert.Contains("Pages", accents);
        Assert.Empty(oneMissing);
    }

    [Fact]
    public void EveryHelpTextIsThere()
    {
        // Gathers every resource key that help uses: a title and word list per topic, plus the
        // keys in each block kind. For shortcuts, the key is the second item of each pair.
        var keys = HelpTopic.All.SelectMany(topic => new[] { $"Help_{topic.Key}_Title", $"Help_{topic.Key}_Words" }
            .Concat(topic.Blocks.SelectMany(block => block switch
            {
                HelpTopic.Paragraph p => [p.Key],
                HelpTopic.Points p => p.Keys,
                HelpTopic.Steps s => s.Keys,
                HelpTopic.Shortcuts s => s.Items.Select(item => item.Item2),
                HelpTopic.Link l => [l.Key],
                _ => [],
            })));
        // A text equal to its own key is treated as missing.
        Assert.All(keys, key => Assert.NotEqual(key, HelpTopic.Text(key)));
    }

    // ----- Review

    [Theory]
    [InlineData(0, "Al", 20, "rating")]
    [InlineData(6, "Al", 20, "rating")]
    [InlineData(5, " A ", 20, "name")]
    [InlineData(5, "61", 20, "name")]
    [InlineData(5, "Al", 19, "text")]
    [InlineData(5, "Al", 801, "text")]
    [InlineData(1, "Al", 20, null)]
    [InlineData(5, "60", 800, null)]
    public void AReviewNeedsStarsANameAndAText(int rating, string name, int textLength, string? problem)
    {
        // A number stands for a name of that many letters; the text is padded with spaces that do not count.
        if (int.TryParse(name, out int letters)) name = new string('n', letters);
        // Problem gives null for a valid draft, otherwise the field at fault. The rows set rating
        // at 1–5 and a name of 2–60 letters after trimming, so " A " fails. They set text at
        // 20–800 characters without the added spaces and line break, so 19 and 801 fail.
        Assert.Equal(problem, new ReviewDraft(rating, name, "  " + new string('t', textLength) + "\r\n").Problem());
    }

    /// <summary>
    /// 200 and 201 mean sent, and 409 means already sent. A 400 names the bad field when its body
    /// is JSON and gives an empty field otherwise. A 503, or no answer at all, means try later.
    /// </summary>
    [Theory]
    [InlineData(201, "", "Sent")]
    [InlineData(200, "", "Sent")]
    [InlineData(409, "", "AlreadySent")]
    [InlineData(400, "{\"field\":\"name\"}", "Invalid name")]
    [InlineData(400, "not json", "Invalid ")]
    [InlineData(503, "", "TryLater")]
    [InlineData(0, "", "TryLater")] // no answer at all
    public async Task EachAnswerOfTheReviewServiceIsUnderstood(int status, string body, string expected)
    {
        string? sent = null;
        // The delegate stands in for the HTTP send. It records the body before choosing an answer,
        // so the body is checked even when the send fails.
        var client = new ReviewClient(async (request, cancel) =>
        {
            sent = await request.Content!.ReadAsStringAsync(cancel);
            // A status of 0 makes the send throw, as if no server answered.
            if (status == 0) throw new HttpRequestException("refused");
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
        });
        // The arguments after the draft are id, version, OS name and language.
        var result = await client.SendAsync(new ReviewDraft(4, "  Ada  Lovelace ", "Reads and signs my PDFs well."),
            "id", "1.0.0", "Debian GNU/Linux 12 and a very long name after it", "en");

        Assert.Equal(expected, result switch
        {
            ReviewResult.Invalid(var field) => "Invalid " + field,
            _ => result.GetType().Name,
        });
        // The name is trimmed and its double space collapsed to one, and the OS name is cut to its
        // first 40 characters.
        Assert.Contains("\"name\":\"Ada Lovelace\"", sent);
        Assert.Contains("\"os\":\"Debian GNU/Linux 12 and a very long name\"", sent);
    }

    [Fact]
    public async Task TheReviewWindowKeepsTheDraftWhenSendingFailsAndIsDoneOnceSent()
    {
        // Every send through this client gets the given status and no body.
        ReviewClient Answering(HttpStatusCode status) =>
            new((_, _) => Task.FromResult(new HttpResponseMessage(status)));
        var draft = new ReviewDraft(5, "Ada", "Reads and signs my PDFs well.");

        var (failed, kept, sent) = await await Run(async () =>
        {
            // The first window's send fails with 503, so it shows the try-later text. The second
            // window starts with the same draft, so the draft outlives the first window.
            var window = new ReviewWindow();
            window.Show();
            window.SetRating(draft.Rating);
            window.Type(draft.Name, draft.Text);
            await window.SendAsync(Answering(HttpStatusCode.ServiceUnavailable));
            string? failed = window.Message;
            window.Close();

            var again = new ReviewWindow();
            again.Show();
            var kept = again.Draft;
            await again.SendAsync(Answering(HttpStatusCode.Created));
            string? sent = again.Message;
            again.Close();
            return (failed, kept, sent);
        });

        Assert.Equal(ObreVia.Resources.Strings.Review_TryLater, failed);
        Assert.Equal(draft, kept);
        Assert.Equal(ObreVia.Resources.Strings.Review_Thanks, sent);
        // After the 201, the shared installation record notes the review as sent, so the review
        // window is no longer offered.
        Assert.True(Installation.Shared.ReviewSent);
        Assert.False(ReviewWindow.CanReview);
    }

    // ----- Install count

    private sealed class Counter(int status) : IInstallCountTransport
    {
        /// <summary>
        /// The test changes Status between calls to model a service that first refuses and then
        /// accepts.
        /// </summary>
        public int Status = status;
        public readonly List<string> Bodies = [];

        public Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
        {
            Bodies.Add(json);
            return Task.FromResult(Status);
        }
    }

    [Fact]
    public async Task TheInstallationIsCountedOnceAndNotWhileCountingIsOff()
    {
        // Both files live in this test's own folder, so the counted state starts empty.
        var preferences = Preferences.Load(Path.Combine(_folder, "preferences.json"));
        var installation = Installation.Load(Path.Combine(_folder, "installation.json"));
        var counter = new Counter(503);

        preferences.CountInstallation = false;
        // With counting off, nothing is posted.
        Assert.False(await AppInstallCount.CountAsync(preferences, installation, counter, default));
        Assert.Empty(counter.Bodies);

        preferences.CountInstallation = true;
        Assert.False(await AppInstallCount.CountAsync(preferences, installation, counter, default)); // not taken: tried again
        counter.Status = 201;
        Assert.True(await AppInstallCount.CountAsync(preferences, installation, counter, default));
        // Fresh loads from the same files post nothing, so being counted was written to disk. Only
        // the 503 and 201 calls reach the counter, which makes two bodies, and the accepted one
        // carries the installation id.
        Assert.False(await AppInstallCount.CountAsync(Preferences.Load(Path.Combine(_folder, "preferences.json")),
            Installation.Load(Path.Combine(_folder, "installation.json")), counter, default));

        Assert.Equal(2, counter.Bodies.Count);
        Assert.Contains($"\"install\":\"{installation.Id}\"", counter.Bodies[1]);
    }

    // ----- Updates

    private static string Manifest(string packages, params string[] releases) =>
        "{\"releases\":[" + string.Join(',', releases.Select(version =>
            $"{{\"version\":\"{version.Split('@')[0]}\",\"notes\":\"/new\",\"download\":\"/get\",\"packages\":[{packages}]"
            + (version.Contains('@') ? $",\"minimumKernel\":\"{version.Split('@')[1]}\"" : "") + "}")) + "]}";

    /// <summary>
    /// Paths are relative, and the length is 3 bytes. These signatures are well-formed base64,
    /// unlike the "%%" in a failing manifest below.
    /// </summary>
    private const string Deb = "{\"format\":\"deb\",\"file\":\"/u/a.deb\",\"length\":3,\"signature\":\"AQI=\"}";
    private const string Snap = "{\"format\":\"snap\",\"file\":\"/u/a.snap\",\"length\":3,\"signature\":\"AQI=\"}";

    [Fact]
    public void TheManifestOffersTheNewestReleaseThisSystemCanRun()
    {
        var origin = new Uri("http://127.0.0.1:9/");
        // The releases are 1.1, 1.3 needing kernel 9.0, 1.2.1 and 0.9, listed out of order. With
        // version 1.0 running on kernel 6.1, 1.3 is left out and 1.2.1 is the newest offer.
        var manifest = Manifest(Snap + "," + Deb, "1.1", "1.3@9.0", "1.2.1", "0.9");
        var check = UpdateManifest.Read(manifest, new Version(1, 0), new Version(6, 1), origin);

        Assert.Equal(UpdateStatus.Available, check.Status);
        Assert.Equal(manifest, check.Manifest);
        var update = check.Update!;
        // Version is filled out to four parts, while DisplayVersion keeps the text as written.
        Assert.Equal((new Version(1, 2, 1, 0), "1.2.1"), (update.Version, update.DisplayVersion));
        // Notes and package files are resolved against the origin.
        Assert.Equal("http://127.0.0.1:9/new", update.Notes.AbsoluteUri);
        Assert.Equal("http://127.0.0.1:9/u/a.deb", update.PackageFor(PackageFormat.Deb)!.File.AbsoluteUri);
        Assert.Null(update.PackageFor(PackageFormat.Arch));
        // The kernel is not known: no minimum leaves a release out.
        Assert.Equal("1.3", UpdateManifest.Read(manifest, new Version(1, 0), new Version(0, 0), origin).Update!.DisplayVersion);
    }

    /// <summary>
    /// 1.2 equals 1.2.0.0. 1.10 beats 1.9.9 because each part compares as a number, not as text.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0.0", UpdateStatus.UpToDate)]
    [InlineData("1.2.0.1", "1.2", UpdateStatus.Available)]
    [InlineData("1.10", "1.9.9", UpdateStatus.Available)]
    [InlineData("1.2", "1.10", UpdateStatus.UpToDate)]
    public void VersionsCompareWithTheirMissingPartsAsZero(string offered, string running, UpdateStatus status) =>
        Assert.Equal(status, UpdateManifest.Read(Manifest(Deb, offered), Version.Parse(running), new Version(6, 1), null).Status);

    /// <summary>
    /// These fail in turn: text that is not JSON, a release missing fields, a version that is not a
    /// number, and a signature that is not base64.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"releases\":[{\"version\":\"2.0\"}]}")]
    [InlineData("{\"releases\":[{\"version\":\"two\",\"notes\":\"/n\",\"download\":\"/d\",\"packages\":[]}]}")]
    [InlineData("{\"releases\":[{\"version\":\"2.0\",\"notes\":\"/n\",\"download\":\"/d\",\"packages\":[{\"format\":\"deb\",\"file\":\"/a\",\"length\":1,\"signature\":\"%%\"}]}]}")]
    public void AManifestNotOfTheFormFails(string manifest) =>
        Assert.Equal(UpdateStatus.Failed, UpdateManifest.Read(manifest, new Version(1, 0), new Version(6, 1), null).Status);

    [Fact]
    public async Task TheCheckerTellsAnUpdateFromAServerFault()
    {
        // Only the pdf-linux manifest path answers 200. The "other" platform gets a 404, which the
        // checker reports as Failed rather than as no update.
        using var server = Serve(out var origin, path => path.EndsWith("/pdf-linux/manifest.json")
            ? (200, Encoding.UTF8.GetBytes(Manifest(Deb, "9.0"))) : (404, []));
        // .Result blocks, so each check runs through Task.Run to keep the blocking wait off the
        // test's own thread.
        UpdateCheck Check(string platform) => new UpdateChecker(new HttpClient(), UpdateManifest.ServerAddress(platform, origin),
            UpdateManifest.Address(platform, origin), origin).CheckAsync(new Version(1, 0), new Version(6, 1), default).Result;

        Assert.Equal(UpdateStatus.Available, await Task.Run(() => Check("pdf-linux").Status));
        Assert.Equal(UpdateStatus.Failed, await Task.Run(() => Check("other").Status));
    }

    [Fact]
    public async Task ADownloadIsKeptOnlyWithTheReleaseSignature()
    {
        // Both keys are P-256, but the downloader is given only the release key's public half.
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] data = Encoding.UTF8.GetBytes("package bytes");
        byte[] key = release.ExportSubjectPublicKeyInfo();
        using var server = Serve(out var origin, _ => (200, data));
        UpdatePackage Signed(ECDsa by) => new(PackageFormat.Deb, new Uri(origin, "/u/obrevia_2.0_amd64.deb"), data.Length,
            by.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        string folder = Path.Combine(_folder, "update");
        // A package signed by the other key is refused before anything is kept: the target folder
        // is never created.
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(new HttpClient(), key).DownloadAsync(Signed(other), folder));
        Assert.False(Directory.Exists(folder));
        // A declared length one byte longer than the served body is also refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(new HttpClient(), key)
            .DownloadAsync(Signed(release) with { Length = data.Length + 1 }, folder));

        // The file is named after the last segment of the package URL.
        string path = await new UpdateDownloader(new HttpClient(), key).DownloadAsync(Signed(release), folder);
        Assert.Equal(Path.Combine(folder, "obrevia_2.0_amd64.deb"), path);
        Assert.Equal(data, File.ReadAllBytes(path));
        // The release key is not the built-in key, so the same signature fails with no key or with
        // UpdateSignature.PublicKey.
        Assert.False(UpdateSignature.Verify(data, Signed(release), null));
        Assert.False(UpdateSignature.Verify(data, Signed(release), UpdateSignature.PublicKey));
    }

    [Theory]
    [InlineData(false, null, null, false, 0, true)]        // a new ordinary update
    [InlineData(false, "1.1-0", "1.1-0", true, 0, false)]  // told once, even at the next start
    [InlineData(true, null, "1.0-0", false, 1, true)]      // a new important one
    [InlineData(true, null, "1.1-0", false, 1, false)]     // told an hour ago
    [InlineData(true, null, "1.1-0", true, 1, true)]       // at the first check of a start
    [InlineData(true, null, "1.1-0", false, 25, true)]     // a day later
    [InlineData(true, null, "1.1-0", false, -1, true)]     // the clock set back
    public void AnUpdateIsToldOnceAndAnImportantOneDaily(bool critical, string? announced, string? alertKey,
        bool firstCheck, int hoursSinceAlert, bool expected)
    {
        // hoursSinceAlert is subtracted, so -1 puts the last alert an hour in the future, as after
        // a clock set back.
        var now = DateTimeOffset.UtcNow;
        (string, DateTimeOffset)? alert = alertKey is null ? null : (alertKey, now.AddHours(-hoursSinceAlert));
        // An ordinary update is announced once per key. An important one is announced again at the
        // first check of a start, after 24 hours, or when the last alert was for another key or
        // lies in the future.
        Assert.Equal(expected, UpdateAnnouncement.ShouldAnnounce("1.1-0", critical, announced, alert, firstCheck, now));
    }

    /// <summary>A server on 127.0.0.1 answering each path with a status and body.</summary>
    private static HttpListener Serve(out Uri origin, Func<string, (int Status, byte[] Body)> answer)
    {
        // Binding to port 0 makes the system pick a free port. It is read and released so
        // HttpListener can register that port as its prefix.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        origin = new Uri($"http://127.0.0.1:{port}/");
        var listener = new HttpListener { Prefixes = { origin.AbsoluteUri } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // Each request is answered from its path alone, with the given status and
                    // body.
                    var (status, body) = answer(context.Request.Url!.AbsolutePath);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception) when (!listener.IsListening) { }
            }
        });
        // The caller disposes the listener, which stops it and ends the serving loop.
        return listener;
    }
}
