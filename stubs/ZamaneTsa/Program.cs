// Stand-in for the Zamane timestamp server: answers RFC 3161 requests over HTTP, for the account given
// on the command line (HTTP Basic authentication), with a self-signed TSA certificate made at start.
// Usage: ZamaneTsa http://127.0.0.1:PORT/ USER PASSWORD
using System.Net;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

var (prefix, user, password) = (args[0], args[1], args[2]);
var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));

var keyGenerator = new RsaKeyPairGenerator();
keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
var keys = keyGenerator.GenerateKeyPair();
var name = new X509Name("CN=Zamane TSA");
var certGenerator = new X509V3CertificateGenerator();
certGenerator.SetSerialNumber(BigInteger.One);
certGenerator.SetIssuerDN(name);
certGenerator.SetSubjectDN(name);
certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
certGenerator.SetPublicKey(keys.Public);
certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
var cert = certGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

var tokenGenerator = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "2.5.29.32.0");
tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Zamane zaman damgası sunucusu dinliyor: {prefix}");
for (long serial = 1; ; serial++)
{
    var context = listener.GetContext();
    try
    {
        if (context.Request.Headers["Authorization"] != expectedAuthorization)
        {
            context.Response.StatusCode = 401;
        }
        else
        {
            var response = responseGenerator.Generate(new TimeStampRequest(context.Request.InputStream), BigInteger.ValueOf(serial), DateTime.UtcNow);
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.OutputStream.Write(response.GetEncoded());
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"İstek işlenemedi: {ex.Message}");
        context.Response.StatusCode = 400;
    }
    context.Response.Close();
}
