// Stand-in for TÜBİTAK's ESYA API (algorithms, timestamp client settings, validation policy), written
// from its callers in 001_EsignApi.
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace tr.gov.tubitak.uekae.esya.api.crypto.alg
{
    public record DigestAlg(string oid)
    {
        public static readonly DigestAlg SHA256 = new(NistObjectIdentifiers.IdSha256.Id);

        public static DigestAlg fromOID(string oid) => new(oid);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.exceptions
{
    public class CryptoException(string message, Exception inner = null) : Exception(message, inner);
}

namespace tr.gov.tubitak.uekae.esya.api.infra.tsclient
{
    /// <summary>The timestamp server's address and account, and the digest algorithm of its requests.</summary>
    public class TSSettings(string url, int userId, string password, DigestAlg digestAlg)
    {
        private static readonly HttpClient client = new();

        /// <summary>Asks the server for an RFC 3161 timestamp over the data; a refused or failed request throws.</summary>
        internal TimeStampToken getTimeStamp(byte[] data)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(digestAlg.oid, DigestUtilities.CalculateDigest(digestAlg.oid, data), new BigInteger(64, new SecureRandom()));
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(request.GetEncoded()) };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userId}:{password}")));
            using var reply = client.Send(message).EnsureSuccessStatusCode();
            var response = new TimeStampResponse(reply.Content.ReadAsStream());
            response.Validate(request);
            return response.TimeStampToken ?? throw new TspException(response.GetStatusString());
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.policy
{
    public class ValidationPolicy(XDocument document)
    {
        public XDocument Document => document;
    }

    public static class PolicyReader
    {
        public static ValidationPolicy readValidationPolicy(Stream stream) => new(XDocument.Load(stream));
    }
}
