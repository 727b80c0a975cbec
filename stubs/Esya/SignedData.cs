// Stand-in for TÜBİTAK's ESYA API (CMS signing and its ASN.1 runtime), written from its callers in
// 001_EsignApi. The CMS work is done by BouncyCastle.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.crypto.exceptions;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using ObjectIdentifier = Com.Objsys.Asn1.Runtime.Asn1ObjectIdentifier;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1DerDecodeBuffer(byte[] encoded)
    {
        internal byte[] Encoded => encoded;
    }

    public class Asn1ObjectIdentifier(string value)
    {
        public string mValue = value;
    }

    public class Asn1OctetString
    {
        public byte[] mValue;

        public void Decode(Asn1DerDecodeBuffer buffer) =>
            mValue = Org.BouncyCastle.Asn1.Asn1OctetString.GetInstance(buffer.Encoded).GetOctets();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.asn.x509
{
    public class ECertificate(byte[] encoded)
    {
        internal X509Certificate Cert { get; } = new(encoded);
    }

    public class EAlgorithmIdentifier(AlgorithmIdentifier algorithm)
    {
        public ObjectIdentifier getAlgorithm() => new(algorithm.Algorithm.Id);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.asn.cms
{
    public class ESignedData
    {
        internal CmsSignedData Cms;

        public void addSignerInfo(ESignerInfo signerInfo) =>
            Cms = CmsSignedData.ReplaceSigners(Cms, new SignerInformationStore(Cms.GetSignerInfos().GetSigners().Append(signerInfo.Info).ToList()));
    }

    public class ESignerInfo(SignerInformation info)
    {
        internal SignerInformation Info => info;

        public List<EAttribute> getSignedAttribute(ObjectIdentifier oid) =>
            info.SignedAttributes.GetAll(new DerObjectIdentifier(oid.mValue)).Select(a => new EAttribute((CmsAttribute)a)).ToList();

        public EAlgorithmIdentifier getDigestAlgorithm() => new(info.DigestAlgorithmID);
    }

    public class EAttribute(CmsAttribute attribute)
    {
        public byte[] getValue(int index) => attribute.AttrValues[index].GetEncoded();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature
{
    public interface ISignable
    {
        byte[] getContent();
        byte[] getMessageDigest(DigestAlg alg);
    }

    public class SignableByteArray(byte[] content) : ISignable
    {
        public byte[] getContent() => content;

        public byte[] getMessageDigest(DigestAlg alg)
        {
            try { return DigestUtilities.CalculateDigest(alg.oid, content); }
            catch (SecurityUtilityException ex) { throw new CryptoException(ex.Message, ex); }
        }
    }

    public class CMSSignatureException(string message, Exception inner = null) : Exception(message, inner);
}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature.attribute
{
    public static class EParameters
    {
        public const string P_VALIDATE_CERTIFICATE_BEFORE_SIGNING = nameof(P_VALIDATE_CERTIFICATE_BEFORE_SIGNING);
        public const string P_CERT_VALIDATION_POLICY = nameof(P_CERT_VALIDATION_POLICY);
        public const string P_TSS_INFO = nameof(P_TSS_INFO);
    }

    public interface IAttribute
    {
        CmsAttribute getAttribute();
    }

    public class SigningTimeAttr(DateTime time) : IAttribute
    {
        public CmsAttribute getAttribute() => new(CmsAttributes.SigningTime, new DerSet(new Time(time)));
    }

    public static class MessageDigestAttr
    {
        public static readonly ObjectIdentifier OID = new(CmsAttributes.MessageDigest.Id);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature.signature
{
    using tr.gov.tubitak.uekae.esya.api.cmssignature;

    public enum ESignatureType { TYPE_BES, TYPE_EST }

    public class Signer(SignerInformation info, CmsSignedData cms)
    {
        public ESignerInfo getSignerInfo() => new(info);

        public ECertificate getSignerCertificate() => new(cms.GetCertificates().EnumerateMatches(info.SignerID).First().GetEncoded());
    }

    public class BaseSignedData
    {
        private readonly ESignedData signedData = new();
        private byte[] content;

        public BaseSignedData() { }

        /// <summary>Parses a CMS SignedData; anything else throws.</summary>
        public BaseSignedData(byte[] encoded)
        {
            signedData.Cms = new CmsSignedData(encoded);
            content = (SignedData.GetInstance(signedData.Cms.ContentInfo.Content).EncapContentInfo.Content as Asn1OctetString)?.GetOctets();
        }

        public ESignedData getSignedData() => signedData;

        public byte[] getContent() => content;

        public byte[] getEncoded() => signedData.Cms.GetEncoded();

        public List<Signer> getSignerList() =>
            signedData.Cms.GetSignerInfos().GetSigners().Select(s => new Signer(s, signedData.Cms)).ToList();

        /// <summary>Attaches the content, also to a parsed structure that carried none.</summary>
        public void addContent(ISignable signable)
        {
            content = signable.getContent();
            if (signedData.Cms == null) return;
            var parsed = SignedData.GetInstance(signedData.Cms.ContentInfo.Content);
            var attached = new SignedData(parsed.DigestAlgorithms, new ContentInfo(CmsObjectIdentifiers.Data, new BerOctetString(content)),
                                          parsed.Certificates, parsed.CRLs, parsed.SignerInfos);
            signedData.Cms = new CmsSignedData(new ContentInfo(CmsObjectIdentifiers.SignedData, attached));
        }

        /// <summary>
        /// Signs the content with SHA-256, carrying the certificate and the given signed attributes; an EST
        /// signature also gets a timestamp over its signature value from the P_TSS_INFO server.
        /// </summary>
        public void addSigner(ESignatureType type, ECertificate cert, BaseSigner signer, List<IAttribute> attributes, Dictionary<string, object> parameters)
        {
            // Of the parameters only P_TSS_INFO is read, so P_VALIDATE_CERTIFICATE_BEFORE_SIGNING
            // and P_CERT_VALIDATION_POLICY have no effect in this stub. ESYA, when asked to,
            // checks the signer certificate against the policy before signing.
            var generator = new CmsSignedDataGenerator();
            var signedAttributes = new AttributeTable(new Asn1EncodableVector((attributes ?? []).Select(a => a.getAttribute()).ToArray()));
            generator.AddSigner(signer.Key, cert.Cert, CmsSignedGenerator.DigestSha256, signedAttributes, null);
            generator.AddCertificate(cert.Cert);
            signedData.Cms = generator.Generate(new CmsProcessableByteArray(content), true);
            if (type != ESignatureType.TYPE_EST) return;

            var signerInfo = signedData.Cms.GetSignerInfos().GetSigners().Single();
            var token = ((TSSettings)parameters[EParameters.P_TSS_INFO]).getTimeStamp(signerInfo.GetSignature());
            var unsigned = new AttributeTable(new Asn1EncodableVector())
                .Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, token.ToCmsSignedData().ContentInfo);
            signedData.Cms = CmsSignedData.ReplaceSigners(signedData.Cms,
                new SignerInformationStore(SignerInformation.ReplaceUnsignedAttributes(signerInfo, unsigned)));
        }
    }

    public static class CMSSignatureUtil
    {
        public static void addCerIfNotExist(ESignedData signedData, ECertificate cert)
        {
            var certs = signedData.Cms.GetCertificates().EnumerateMatches(null).ToList();
            if (!certs.Contains(cert.Cert))
                signedData.Cms = CmsSignedData.ReplaceCertificatesAndCrls(signedData.Cms, CollectionUtilities.CreateStore(certs.Append(cert.Cert)), signedData.Cms.GetCrls());
        }

        // ReplaceSigners, behind addSignerInfo, already lists the digest algorithm of every signer.
        public static void addDigestAlgIfNotExist(ESignedData signedData, EAlgorithmIdentifier alg) { }
    }
}
