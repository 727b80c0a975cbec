/*
 * Drives the signing API end to end through an in-memory test server. The card is played by a
 * temporary folder of PEM certificates and PIN-encrypted keys, named in SMARTCARD_DIR. xUnit
 * builds a fresh instance per test, so each test gets its own folder and server from the
 * constructor. Signed outputs are parsed back with BouncyCastle to check the attached content, the
 * signer count and every signature. The Zamane test starts the ZamaneTsa process and points
 * ZAMANE_URL at it, and failures are checked through the ResponseCodes values in ErrorCode.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EsignApi;
using EsignApi.Dto;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

// SMARTCARD_DIR and ZAMANE_URL are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EsignApiTests : IDisposable
{
    /// <summary>
    /// Every key written by AddCertificate is encrypted with this PIN, and Request sends it by
    /// default. ReportsErrors replaces it to make the key unlock fail.
    /// </summary>
    const string Pin = "1234";
    readonly string reader;
    readonly X509Certificate2 cert;
    /// <summary>
    /// ReportsErrors changes SMARTCARD_DIR after this server is up and expects the next request to
    /// see the new value.
    /// </summary>
    readonly WebApplicationFactory<Program> factory = new();
    readonly HttpClient client;

    // A card folder with one reader and one certificate, made as the README's openssl command makes it.
    public EsignApiTests()
    {
        // Each test instance gets its own temp folder, so a certificate added in one test never
        // appears in another.
        var cardDir = Directory.CreateTempSubdirectory().FullName;
        reader = Directory.CreateDirectory(Path.Combine(cardDir, "okuyucu1")).FullName;
        // SERIALNUMBER carries the eleven-digit value that ListsCardCertificates expects back as
        // TcKimlikNo.
        cert = AddCertificate("imza", "CN=Ayse Yilmaz, SERIALNUMBER=12345678901, C=TR");
        Environment.SetEnvironmentVariable("SMARTCARD_DIR", cardDir);
        client = factory.CreateClient();
    }

    X509Certificate2 AddCertificate(string name, string subject)
    {
        // Writes NAME.crt and NAME.key side by side in the reader folder, the pairing the card
        // folder uses to find a certificate's key. The key is encrypted PKCS#8 under AES-256-CBC,
        // with a SHA-256 PBKDF2 run for 2048 iterations.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity starts a day back so the certificate is valid at once, whatever the clock's
        // zone.
        var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(Path.Combine(reader, name + ".crt"), created.ExportCertificatePem());
        File.WriteAllText(Path.Combine(reader, name + ".key"), rsa.ExportEncryptedPkcs8PrivateKeyPem(Pin,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
        return created;
    }

    public void Dispose() => factory.Dispose();

    /// <summary>
    /// CertId is the certificate's subject, the same string the listing returns as Id. Each file
    /// gets a fresh Guid so outputs can be matched by Id.
    /// </summary>
    SignRequestDto Request(params string[] texts) => new()
    {
        CertId = cert.Subject,
        Pin = Pin,
        SignFiles = texts.Select(t => new SignerFileDto { Id = Guid.NewGuid(), Content = Encoding.UTF8.GetBytes(t) }).ToList()
    };

    async Task<SignResponseDto> Sign(SignRequestDto request)
    {
        // The body is read whatever the HTTP status, since failures come back as ErrorCode in the
        // body.
        var response = await client.PostAsJsonAsync("api/Esign/Sign", request);
        return await response.Content.ReadFromJsonAsync<SignResponseDto>();
    }

    // The CMS carries the content, and every signer's certificate with a valid signature.
    List<SignerInformation> AssertSigned(byte[] cms, byte[] content, int signers)
    {
        // SignedContent is null for a detached signature, so Write would throw there. This
        // therefore also proves the content is attached.
        var signed = new CmsSignedData(cms);
        var stored = new MemoryStream();
        signed.SignedContent.Write(stored);
        Assert.Equal(content, stored.ToArray());
        var signerInfos = signed.GetSignerInfos().GetSigners().ToList();
        Assert.Equal(signers, signerInfos.Count);
        // Each signature is verified against the certificate found by its SignerID; Single fails
        // if the CMS carries none or more than one match.
        Assert.All(signerInfos, s => Assert.True(s.Verify(signed.GetCertificates().EnumerateMatches(s.SignerID).Single())));
        return signerInfos;
    }

    [Fact]
    public async Task ListsCardCertificates()
    {
        // On a machine east of UTC, so dates given in local time would be off by three hours.
        var timeZone = Environment.GetEnvironmentVariable("TZ");
        // TZ is honoured only after TimeZoneInfo's cache is cleared. The finally block restores it
        // and clears again so later tests see the original zone.
        Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var response = await client.GetFromJsonAsync<CertificateResponse>("api/Esign/GetCardTerminals");
            var info = Assert.Single(response.Certificates);
            Assert.Equal(cert.Subject, info.Id);
            Assert.Equal("12345678901", info.TcKimlikNo);
            // DateTimeOffset equality compares instants, and a string with no offset parses as
            // local time. So a date written in UTC without a marker would differ by Istanbul's
            // three hours.
            Assert.Equal(new DateTimeOffset(cert.NotBefore), DateTimeOffset.Parse(info.StartDate));
            Assert.Equal(new DateTimeOffset(cert.NotAfter), DateTimeOffset.Parse(info.ExpiredDate));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task SignsEachFileThenAddsParallelSignature()
    {
        var request = Request("birinci belge", "ikinci belge");
        var response = await Sign(request);
        Assert.Null(response.ErrorCode);
        // Outputs are matched to inputs by index, so the response must keep the request order.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(request.SignFiles[i].Id, response.SignFiles[i].Id);
            AssertSigned(response.SignFiles[i].Content, request.SignFiles[i].Content, 1);
        }

        // The parallel signer is another certificate, which the CMS must now carry too.
        var again = Request("birinci belge");
        // A second key pair in the same reader acts as the parallel signer.
        again.CertId = AddCertificate("ikinci", "CN=Mehmet Kaya, SERIALNUMBER=10987654321, C=TR").Subject;
        // Cades takes the first output, whose content is the same text, and the result must hold
        // two signers, each with its own certificate.
        again.SignFiles[0].Cades = response.SignFiles[0].Content;
        AssertSigned((await Sign(again)).SignFiles[0].Content, again.SignFiles[0].Content, 2);
    }

    [Fact]
    public async Task ReturnsVersion()
    {
        var response = await client.GetFromJsonAsync<VersionDto>("api/Esign/Version");
        Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), response.Version);
    }

    [Fact]
    public void AddsCertificateToStoreOnce()
    {
        // Loading from RawData gives a copy without the private key.
        using var publicCert = X509CertificateLoader.LoadCertificate(cert.RawData);
        var manager = new CertificaServiceManager(NullLogger<CertificaServiceManager>.Instance);
        // Adding the same certificate twice must still leave exactly one entry with its thumbprint
        // in CurrentUser\My.
        manager.AddCertToWindowsStoreIfNotExists(publicCert, StoreName.My, StoreLocation.CurrentUser);
        manager.AddCertToWindowsStoreIfNotExists(publicCert, StoreName.My, StoreLocation.CurrentUser);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, publicCert.Thumbprint, false));
        store.Remove(publicCert);
    }

    [Fact]
    public async Task ReportsErrors()
    {
        var unknownCert = Request("belge");
        unknownCert.CertId = "CN=Baska Biri";
        // An unknown subject fails at lookup and gives CertNotFoundError.
        Assert.Equal(ResponseCodes.CertNotFoundError, (await Sign(unknownCert)).ErrorCode);

        var wrongPin = Request("belge");
        wrongPin.Pin = "9999";
        // A wrong PIN finds the certificate but fails when the key is decrypted, which the API
        // reports as CertSignError.
        Assert.Equal(ResponseCodes.CertSignError, (await Sign(wrongPin)).ErrorCode);

        // An empty folder means no readers, which the listing reports as GetCardTerminalsError
        // rather than as an empty list.
        Environment.SetEnvironmentVariable("SMARTCARD_DIR", Directory.CreateTempSubdirectory().FullName);
        var noReader = await client.GetFromJsonAsync<CertificateResponse>("api/Esign/GetCardTerminals");
        Assert.Equal(ResponseCodes.GetCardTerminalsError, noReader.ErrorCode);
    }

    [Fact]
    public async Task ZamaneSignatureCarriesTimestampOverItsSignature()
    {
        var url = $"http://127.0.0.1:{UpdaterTests.FreePort()}/";
        // User 42 and password "gizli" are given to the TSA on its command line and sent again in
        // the request, so its Basic header matches.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZamaneTsa.dll"), url, "42", "gizli"]) { RedirectStandardOutput = true };
        using var tsa = Process.Start(start);
        try
        {
            // The TSA prints its first line only after its listener has started, so reading it
            // keeps requests from arriving too early.
            tsa.StandardOutput.ReadLine(); // listening
            Environment.SetEnvironmentVariable("ZAMANE_URL", url);
            var request = Request("birinci belge", "ikinci belge");
            request.IsZamane = true;
            request.ZamaneUser = 42;
            request.ZamanePassword = "gizli";
            var response = await Sign(request);
            for (int i = 0; i < 2; i++)
            {
                var signer = Assert.Single(AssertSigned(response.SignFiles[i].Content, request.SignFiles[i].Content, 1));
                var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
                // The token's message imprint must equal SHA-256 of this signer's signature value,
                // which shows the timestamp covers the signature rather than the content.
                Assert.Equal(SHA256.HashData(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
            }

            // A wrong password gets a 401 from the TSA, the timestamp client throws on it, and the
            // API reports CertSignError.
            request.ZamanePassword = "yanlis";
            Assert.Equal(ResponseCodes.CertSignError, (await Sign(request)).ErrorCode);
        }
        finally
        {
            // Killing the process in finally keeps the TSA from outliving a failed test.
            tsa.Kill();
        }
    }
}
