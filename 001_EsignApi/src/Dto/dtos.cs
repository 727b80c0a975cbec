/*
 * Data shapes exchanged by the signing service. Certificate listings and signing results each
 * carry an error code and message that are filled only on failure. Sign requests carry files, the
 * chosen certificate id, the PIN and optional timestamp credentials.
 */
using tr.gov.tubitak.uekae.esya.api.asn.x509;

namespace EsignApi.Dto
{

    public class CertificateInfo
    {
        /// <summary>
        /// Holds the certificate's subject DN, which GetSign matches against the requested
        /// certificate id.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }
        public string SubjectDN { get; set; }
        public string IssuerDN { get; set; }
        public string StartDate { get; set; }
        public string ExpiredDate { get; set; }
        /// <summary>
        /// Low 64 bits of the serial, or 1 when the serial is shorter than eight bytes.
        /// </summary>
        public long SerialNumber { get; set; }
        /// <summary>
        /// Set only by GetCardTerminals, and null when the subject has no SERIALNUMBER part.
        /// </summary>
        public string TcKimlikNo { get; set; }
        /// <summary>
        /// Parsed card certificate, set only when building the list inside GetSign.
        /// </summary>
        public ECertificate Cert { get; set; }

    }
    public class CertificateResponse
    {
        public List<CertificateInfo> Certificates { get; set; }
        public string ErrorCode { get; set; }
        public string Error { get; set; }
    }
    public class SignRequestDto
    {
        public List<SignerFileDto> SignFiles { get; set; }
        public string CertId { get; set; }
        public string Pin { get; set; }
        public int ZamaneUser { get; set; }
        public string ZamanePassword { get; set; }
        public bool IsZamane { get; set; }
    }
    public class SignerFileDto
    {
        public Guid Id { get; set; }
        public byte[] Content { get; set; }
        public byte[] Cades { get; set; }
    }
    public class SignResponse
    {
        /// <summary>
        /// DER-encoded CMS signed data, present only when signing succeeded.
        /// </summary>
        public byte[] Content { get; set; }
        public string ErrorCode { get; set; }
        public string Error { get; set; }
    }
    public class SignResponseDto
    {
        public List<SignFileDto> SignFiles { get; set; }
        public string ErrorCode { get; set; }
        public string Error { get; set; }
    }
    public class SignFileDto
    {
        public Guid Id { get; set; }
        public byte[] Content { get; set; }
    }
    public class VersionDto
    {
        public string Version { get; set; }
    }
}
