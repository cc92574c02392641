/*
 * Tests the app's side of signing, with real dependencies where possible. A local HTTP Responder
 * answers RFC 3161 requests, so the timestamp client meets a good reply, a web page and a closed
 * port. A SoftHSM token, filled by command-line tools through Run, holds a key and a small chain
 * built by Authority; it is used to check PIN retry and which certificates get embedded. The rest
 * check signature-pad art, how change states map to status levels, and the certificate dialog
 * under Avalonia's headless session.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Sign;
using Xunit;

namespace ObreVia.Tests.Sign;

/// <summary>The app's side of signing: the timestamp client, PKCS#11 tokens, the pad's art and the states shown.</summary>
public sealed class SignTests
{
    private static byte[] OnePage()
    {
        using var document = new PdfDocument();
        document.InsertBlankPage(0, new PdfSize(612, 792));
        return document.Data();
    }

    private static SignatureInfo Check(byte[] pdf)
    {
        using var document = new PdfDocument(pdf);
        return Assert.Single(SignatureCheck.Signatures(document, ""));
    }

    private static SignatureRequest Request(X509Certificate2 certificate) =>
        new() { Page = 0, Certificate = certificate, SignerName = "Ana Test" };

    [Fact]
    public void TimestampsAreAskedOverHttpAndAFailedAskSignsWithoutOne()
    {
        using X509Certificate2 signer = PdfSigner.MakeSelfSignedCertificate("Ana Test", "", "", "", 1);
        using var server = new Responder();

        // The callback hands the encoded request to Timestamps.Answer with the responder's URL;
        // problem stays null when a token came back.
        byte[] stamped = PdfSigner.Sign(OnePage(), "", Request(signer), query => Timestamps.Answer(query, server.Url), out string? problem);
        Assert.Null(problem);
        SignatureInfo info = Check(stamped);
        Assert.True(info.TimestampMatches);
        Assert.Equal(SignatureInfo.IntegrityState.Intact, info.Integrity);

        server.Html = true;   // a web page instead of a timestamp reply
        PdfSigner.Sign(OnePage(), "", Request(signer), query => Timestamps.Answer(query, server.Url), out problem);
        Assert.Equal(Strings.Timestamp_NoAnswer, problem);

        // No listener is left on FreePort's port, so the connection is refused. Sign still returns
        // a signed file, only without a timestamp.
        byte[] plain = PdfSigner.Sign(OnePage(), "", Request(signer), query => Timestamps.Answer(query, "http://127.0.0.1:" + FreePort() + "/"), out problem);
        Assert.Equal(Strings.Timestamp_Unreachable, problem);
        Assert.Null(Check(plain).Timestamp);
    }

    [Fact]
    public void ASoftHsmTokenSignsAfterAWrongPinAndEmbedsOnlyItsOwnChain()
    {
        string folder = Directory.CreateTempSubdirectory("obrevia-softhsm-").FullName;
        try
        {
            // Root → intermediate → leaf (CA:FALSE, its key on the token), and another intermediate
            // of the same root that the leaf's chain never reaches.
            using RSA rootKey = RSA.Create(2048), middleKey = RSA.Create(2048), otherKey = RSA.Create(2048), leafKey = RSA.Create(2048);
            X509Certificate2 root = Authority("CN=Test Root", rootKey, null);
            X509Certificate2 middle = Authority("CN=Test Intermediate", middleKey, root);
            X509Certificate2 other = Authority("CN=Other Intermediate", otherKey, root);
            var leafRequest = new CertificateRequest("CN=Token Signer", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            leafRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
            // Create needs the issuer's private key, hence CopyWithPrivateKey. The leaf's one-day
            // window lies inside the intermediate's two-day window around s_now, and its serial is
            // the single byte 9.
            X509Certificate2 leaf = leafRequest.Create(middle.CopyWithPrivateKey(middleKey), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [9]);

            File.WriteAllText(Path.Combine(folder, "softhsm2.conf"), $"directories.tokendir = {folder}\nobjectstore.backend = file\nlog.level = ERROR\n");
            // The module reads its setting with getenv, which Environment.SetEnvironmentVariable does not reach.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"));
            setenv("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"), 1);
            const string module = "/usr/lib/x86_64-linux-gnu/softhsm/libsofthsm2.so";
            // The same module path goes to the app's variable and to pkcs11-tool, so the app and
            // the tools work on one token.
            Environment.SetEnvironmentVariable("OBREVIA_PKCS11_MODULE", module);
            Run("softhsm2-util", "--init-token", "--free", "--label", "Test Token", "--pin", "1234", "--so-pin", "4321");
            // Writes the DER bytes to a file named from id and type. It then logs in with the user
            // PIN and stores them on the token under that id.
            void Write(byte[] der, string type, string id)
            {
                string file = Path.Combine(folder, id + type);
                File.WriteAllBytes(file, der);
                Run("pkcs11-tool", "--module", module, "--login", "--pin", "1234", "--write-object", file, "--type", type, "--id", id);
            }
            // The key and the leaf share id 01, which pairs them as one identity; each other
            // certificate has its own id.
            Write(leafKey.ExportPkcs8PrivateKey(), "privkey", "01");
            Write(leaf.RawData, "cert", "01");
            Write(middle.RawData, "cert", "02");
            Write(other.RawData, "cert", "03");
            Write(root.RawData, "cert", "04");

            var asked = new List<string?>();
            // The first ask returns a wrong PIN and later asks return the right one. Each problem
            // text passed in is kept so the retry can be checked.
            Pkcs11Tokens.AskPin = (_, problem) =>
            {
                asked.Add(problem);
                return asked.Count == 1 ? "0000" : "1234";
            };
            SigningIdentity identity = Assert.Single(Pkcs11Tokens.Identities());
            Assert.Equal(SigningIdentity.Source.SmartCard, identity.Origin);
            // The chain holds only the leaf's intermediate: neither the self-signed root nor the
            // other intermediate is included.
            Assert.Equal(["CN=Test Intermediate"], identity.Chain().Select(c => c.Subject));

            byte[] signed = PdfSigner.Sign(OnePage(), "", Request(identity.Certificate) with { PrivateKey = identity.Key, Chain = identity.Chain() });
            // The first ask carried no problem, the second carried the wrong-PIN text, and no
            // third ask followed.
            Assert.Equal([null, Strings.Linux_PinWrong], asked);
            SignatureInfo info = Check(signed);
            Assert.Equal(SignatureInfo.IntegrityState.Intact, info.Integrity);
            Assert.Equal(leaf.RawData, info.SignerCertificate!.RawData);
            Assert.DoesNotContain(info.Certificates, c => c.Subject == "CN=Other Intermediate");
        }
        finally
        {
            Pkcs11Tokens.Release();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void PadStrokesBecomeArtAtTheOrigin()
    {
        // Worked through: the stroke spans x 10 to 50 and y 10 to 40, so 40 by 30. Grown by width
        // 2 on each side it is 44 by 34, and its first point moves to 10 − 10 + 2 = 2.
        List<PdfPoint>[] strokes = [[new(10, 10), new(30, 40), new(50, 30)], [new(70, 70)]];
        VectorArt art = SignatureArt.FromStrokes(strokes, 2);
        // The lone point is no stroke; the box is the stroke's, grown by the line width.
        Assert.Equal(new PdfSize(44, 34), art.Size);
        VectorPath path = Assert.Single(art.Paths);
        Assert.Equal((2, 2), (path.Elements[0].P1.X, path.Elements[0].P1.Y));
        Assert.False(path.Filled);
    }

    [Fact]
    public void ChangesBeyondMarkupOrUnratedNeverShowAsValid()
    {
        var trusted = new SignatureTrust(true, "", false);
        SignatureInfo Signed(SignatureInfo.ChangeState changes) => new()
        {
            Index = 0, SignerName = "Ana", Integrity = SignatureInfo.IntegrityState.Intact, ChangesAfterSigning = changes,
        };
        // Changes of another kind, or changes that could not be rated, give Caution with the
        // changed-document title even for an intact signature. Validation data added afterwards
        // keeps the status Valid.
        foreach (var changes in new[] { SignatureInfo.ChangeState.Other, SignatureInfo.ChangeState.Unknown })
        {
            SignatureStatus status = SignatureStatus.Of(Signed(changes), trusted);
            Assert.Equal(SignatureStatus.Level.Caution, status.Severity);
            Assert.Equal(string.Format(Strings.Status_ChangedTitle, "Ana"), status.Title);
        }
        Assert.Equal(SignatureStatus.Level.Valid, SignatureStatus.Of(Signed(SignatureInfo.ChangeState.ValidationAdded), trusted).Severity);
    }

    /// <summary>
    /// The body runs on the headless session's UI thread, where windows can be created and shown.
    /// </summary>
    [Fact]
    public Task ChoosingACertificateFillsInItsDepartmentUntilTheUserTypesOne() =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SignTests).Assembly).Dispatch(() =>
    {
        string folder = Directory.CreateTempSubdirectory("obrevia-sign-window-").FullName;
        // Both certificate stores point into the temporary folder, so the user's real certificates
        // are neither read nor changed.
        OwnCertificate.FileForTests = Path.Combine(folder, "own.dat");
        ImportedCertificates.FolderForTests = Path.Combine(folder, "imported");
        try
        {
            // Your own (department Legal) is listed first, an imported one (QA) after it.
            OwnCertificate.Create("Ana Test", "", "", "Legal");
            using (X509Certificate2 imported = PdfSigner.MakeSelfSignedCertificate("Ben Test", "", "", "QA", 1))
                File.WriteAllBytes(Path.Combine(folder, "qa.p12"), imported.Export(X509ContentType.Pfx, "pw"));
            ImportedCertificates.Import(Path.Combine(folder, "qa.p12"), "pw");

            var owner = new Window();
            owner.Show();
            var shown = new List<string?>();
            // Ask returns only once the dialog closes. So the steps are posted first, at
            // Background priority, and they run while the dialog is showing.
            Dispatcher.UIThread.Post(() =>
            {
                Window dialog = owner.OwnedWindows.Single();
                var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
                var department = dialog.GetLogicalDescendants().OfType<TextBox>().Single(box => box.PlaceholderText == Strings.CertificateSign_DepartmentHint);
                // The list can fill after the dialog opens, so the steps wait until both
                // certificates are in it.
                ObreVia.Tests.MarkupAndEditing.MarkupTests.Until(() => list.ItemCount == 2);
                // Running pending UI jobs after the selection lets the dialog update the
                // department box before its text is recorded.
                void Choose(int index)
                {
                    list.SelectedIndex = index;
                    Dispatcher.UIThread.RunJobs();
                    shown.Add(department.Text);
                }
                Choose(0);
                Choose(1);
                // After the user types a department, choosing another certificate must keep it:
                // the third recorded value is Ops, not Legal.
                department.Text = "Ops";
                Dispatcher.UIThread.RunJobs();
                Choose(0);
                // Clicking the default button closes the dialog, and Ask then returns the job with
                // the first certificate and the typed department.
                dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }, DispatcherPriority.Background);
            CertificateSignJob? job = CertificateSignWindow.Ask(owner);
            owner.Close();

            Assert.Equal(["Legal", "QA", "Ops"], shown);
            Assert.Equal(("Ana Test", "Ops"), (job?.Identity.Name, job?.Department));
        }
        finally
        {
            OwnCertificate.FileForTests = null;
            ImportedCertificates.FolderForTests = null;
            Pkcs11Tokens.Release(); // the listing loaded the token modules; the SoftHSM test loads its own
            Directory.Delete(folder, recursive: true);
        }
    }, CancellationToken.None);

    /// <summary>A CA certificate, self-signed without <paramref name="issuer"/> (which must hold its key).</summary>
    private static X509Certificate2 Authority(string name, RSA key, X509Certificate2? issuer)
    {
        // A critical basic-constraints extension marks a CA with no path length limit, and key
        // usage allows certificate signing only. The subject key identifier is taken from the
        // public key.
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // One moment for every authority, so that no issued certificate outlives its issuer by the seconds between them.
        DateTimeOffset from = s_now.AddDays(-2), until = s_now.AddDays(2);
        return issuer is null
            ? request.CreateSelfSigned(from, until)
            : request.Create(issuer, from, until, RandomNumberGenerator.GetBytes(8));
    }

    /// <summary>
    /// Set once, when the class is first used, so every authority in a run shares the same window.
    /// </summary>
    private static readonly DateTimeOffset s_now = DateTimeOffset.UtcNow;

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static void Run(string program, params string[] arguments)
    {
        // Both streams are redirected so nothing reaches the test log. If the exit code is not 0,
        // the error text becomes the failure message.
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program}: {error}");
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port. The listener stops at once, so
        // nothing listens there afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An RFC 3161 server on 127.0.0.1 for these tests, signing with a throwaway TSA certificate.</summary>
    private sealed class Responder : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly X509Certificate2 _tsa;

        public Responder()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A critical extended key usage for timestamping, which RFC 3161 requires of a TSA
            // certificate.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
            _tsa = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // The port was found free a moment earlier. Serve runs in the background until Dispose
            // stops the listener.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public bool Html { get; set; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes the pending wait throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // The request body is the DER timestamp query. In Html mode the reply is a web
                // page, whatever was asked.
                byte[] answer = Html ? "<html></html>"u8.ToArray() : Reply(body.ToArray());
                context.Response.ContentType = Html ? "text/html" : "application/timestamp-reply";
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        }

        private byte[] Reply(byte[] query)
        {
            Rfc3161TimestampRequest.TryDecode(query, out Rfc3161TimestampRequest? request, out _);
            // The token info copies the request's hash algorithm, message hash and nonce. The
            // serial is the single byte 1 and the time is now.
            var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4.1"), request!.HashAlgorithmId, request.GetMessageHash(),
                new byte[] { 1 }, DateTimeOffset.UtcNow, nonce: request.GetNonce());
            var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
            // Only the TSA certificate goes into the token, and the attribute from
            // PdfSigner.SigningCertificateV2 binds the signature to it.
            var signer = new CmsSigner(_tsa) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), PdfSigner.SigningCertificateV2(_tsa)));
            token.ComputeSignature(signer);
            var writer = new AsnWriter(AsnEncodingRules.DER);
            // The reply is a SEQUENCE holding the status info and then the encoded token. The
            // status info is itself a SEQUENCE with status 0, which RFC 3161 defines as granted.
            using (writer.PushSequence())
            {
                using (writer.PushSequence()) writer.WriteInteger(0);
                writer.WriteEncodedValue(token.Encode());
            }
            return writer.Encode();
        }

        public void Dispose()
        {
            // The listener stops first, which ends Serve, before the certificate it signs with is
            // disposed.
            _listener.Stop();
            _tsa.Dispose();
        }
    }
}
