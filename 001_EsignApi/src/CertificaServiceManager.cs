/*
 * Reads signing certificates from PKCS#11 smart cards and produces CMS signatures over
 * caller-supplied bytes. Both public entry points call EnsureSmartCardInitialized, which opens one
 * card session held in mSc and reuses it until CleanupSmartCardSession clears it. GetCardTerminals
 * leaves that session open on success, while GetSign always ends it. Signing keys come from the
 * SmartCardManager singleton, whereas mSc only supplies the certificates. The validation policy is
 * loaded once into a static field shared by every instance.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Com.Objsys.Asn1.Runtime;
using EsignApi.Dto;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.cmssignature.example.util;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.crypto.exceptions;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;

namespace EsignApi;

public class CertificaServiceManager : IDisposable
{
    /// <summary>
    /// Open card session; it is meaningful only while smartCardReady is true, and both are cleared
    /// together in CleanupSmartCardSession.
    /// </summary>
    private IBaseSmartCard mSc;
    private bool smartCardReady = false;
    /// <summary>
    /// Static, so the first getPolicy call on any instance loads it and later calls reuse it.
    /// </summary>
    private static ValidationPolicy validationPolicy;
    private readonly ILogger<CertificaServiceManager> _logger;

    public CertificaServiceManager(ILogger<CertificaServiceManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public CertificateResponse GetCardTerminals()
    {
        var resp = new CertificateResponse
        {
            Certificates = new List<CertificateInfo>()
        };

        try
        {
            _logger.LogInformation("Getting card terminals and certificates");

            EnsureSmartCardInitialized();

            // A failure here, or on any card call, lands in the catch below, which resets the
            // session so the next request reopens the card.
            var certsRaw = mSc.getSignatureCertificates();
            for (int i = 0; i < certsRaw.Count; i++)
            {
                var cert = new X509Certificate2(certsRaw[i]);
                long serial = 0;
                try
                {
                    // GetSerialNumber returns the bytes least significant first, and ToInt64 reads
                    // the first eight, so a 16-byte serial keeps only its low 64 bits. A serial
                    // shorter than eight bytes throws, and the value 1 is stored instead.
                    serial = BitConverter.ToInt64(cert.GetSerialNumber(), 0);
                }
                catch (Exception)
                {
                    serial = 1;
                }

                resp.Certificates.Add(new CertificateInfo
                {
                    Id = cert.Subject,
                    Label = cert.Subject,
                    SubjectDN = cert.Subject,
                    IssuerDN = cert.Issuer,
                    StartDate = cert.NotBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    ExpiredDate = cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    SerialNumber = serial,
                    TcKimlikNo = cert.Subject.Split(',')
                                              .FirstOrDefault(a => a.Trim().StartsWith("SERIALNUMBER="))
                                              ?.Split('=')[1]
                });
            }

        }
        catch (Exception ex)
        {
            CleanupSmartCardSession();
            resp.ErrorCode = ResponseCodes.GetCardTerminalsError;
            resp.Error = ex.Message;
        }

        return resp;
    }

    /// <summary>
    /// Windows sertifika deposuna ekler (eğer yoksa)
    /// </summary>
    public void AddCertToWindowsStoreIfNotExists(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
    {
        using (var store = new X509Store(storeName, storeLocation))
        {
            store.Open(OpenFlags.ReadWrite);

            // validOnly is false, so an expired or untrusted copy already in the store still
            // counts as present and is not added again.
            var existingCerts = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
            if (existingCerts == null || existingCerts.Count == 0)
            {
                store.Add(cert);
            }

            store.Close();
        }
    }

    private void EnsureSmartCardInitialized()
    {
        // Reuses the open session, so repeated calls do not reopen the card until a cleanup has
        // run.
        if (smartCardReady && mSc != null) return;

        CleanupSmartCardSession();

        var terminals = SmartOp.getCardTerminals();
        // No reader attached ends the call here, with mSc already null and smartCardReady false.
        if (terminals == null || terminals.Length == 0) throw new Exception(ResponseCodes.GetCardTerminalsExceptionError);

        // Each terminal overwrites mSc, so with several readers only the session on the last
        // terminal stays open; the one before it is closed first.
        foreach (var t in terminals)
        {
            mSc?.closeSession();
            Pair<long, CardType> slotInfo = SmartOp.getSlotAndCardType(t);
            mSc = new P11SmartCard(slotInfo.getmObj2());
            mSc.openSession(slotInfo.getmObj1());
        }

        smartCardReady = true;
    }

    private void CleanupSmartCardSession()
    {
        // Logout and close are attempted only for a session that is marked ready. Any error they
        // raise is swallowed so that the finally block always resets the state.
        try
        {
            if (mSc != null && smartCardReady)
            {
                mSc.logout();
                mSc.closeSession();
            }
        }
        catch
        {
            // ignored
        }
        finally
        {
            mSc = null;
            smartCardReady = false;
        }
    }
    public void Dispose()
    {

        // Releases the card session when the owner disposes this instance.
        CleanupSmartCardSession();
    }

    public SignResponse GetSign(byte[] contentBytes, byte[] existingSignedBytes, string certId, string pin, bool isZamane, int zamaneUser, string zamanePassword)
    {
        var signResp = new SignResponse();
        try
        {

            EnsureSmartCardInitialized();

            // The certificate list is rebuilt on every call, so a card swapped since
            // GetCardTerminals is read fresh.
            var certs = mSc.getSignatureCertificates();
            var list = new List<CertificateInfo>();
            foreach (var b in certs)
            {
                var cert = new X509Certificate2(b);
                var ecert = new ECertificate(b);
                long serial = 1;
                try
                {
                    serial = BitConverter.ToInt64(cert.GetSerialNumber(), 0);
                }
                catch { }

                list.Add(new CertificateInfo
                {
                    Id = cert.Subject,
                    Label = cert.Subject,
                    SubjectDN = cert.Subject,
                    IssuerDN = cert.Issuer,
                    StartDate = cert.NotBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    ExpiredDate = cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                    SerialNumber = serial,
                    Cert = ecert
                });
            }

            // certId is matched against the subject DN, the same value GetCardTerminals returns as
            // Id. When two certificates share a subject, the first one on the card is used.
            var signingCert = list.FirstOrDefault(a => a.Id == certId);
            if (signingCert == null)
            {
                signResp.ErrorCode = ResponseCodes.CertNotFoundError;
                signResp.Error = ResponseCodes.CertNotFoundExceptionError;
                return signResp;
            }

            // The certificate is not validated before signing, yet the policy is still supplied.
            // Loading it here means a missing policy file fails the request.
            var signParams = new Dictionary<string, object>
            {
                { EParameters.P_VALIDATE_CERTIFICATE_BEFORE_SIGNING, false },
                { EParameters.P_CERT_VALIDATION_POLICY, getPolicy() }
            };

            // With timestamping enabled the signature is built as EST and given timestamp server
            // settings. Otherwise it is a plain BES.
            var type = isZamane ? ESignatureType.TYPE_EST : ESignatureType.TYPE_BES;
            if (isZamane)
                signParams[EParameters.P_TSS_INFO] = new TSSettings(Environment.GetEnvironmentVariable("ZAMANE_URL") ?? "http://zd.e-guven.com/tsa",
                                                                     zamaneUser, zamanePassword, DigestAlg.SHA256);

            var signerCert = signingCert.Cert;
            var signer = SmartCardManager.getInstance().getSigner(pin, signerCert);

            var signedData = new BaseSignedData();
            var signable = new SignableByteArray(contentBytes);
            signedData.addContent(signable);

            var attrList = new List<IAttribute> { new SigningTimeAttr(DateTime.UtcNow) };
            // The SigningTime attribute is attached only to BES signatures; for EST, null is
            // passed in its place.
            signedData.addSigner(type, signerCert, signer, isZamane ? null : attrList, signParams);

            BaseSignedData resultSigned;
            // If earlier signature bytes are given, the new signer is merged into that CMS instead
            // of returning a new one. Its signer info is appended, and its certificate and digest
            // algorithm are added only if absent.
            if (existingSignedBytes != null && existingSignedBytes.Length > 0)
            {
                var existingSigned = new BaseSignedData(existingSignedBytes);
                foreach (var addedSigner in signedData.getSignerList())
                {
                    existingSigned.getSignedData().addSignerInfo(addedSigner.getSignerInfo());
                    CMSSignatureUtil.addCerIfNotExist(existingSigned.getSignedData(), addedSigner.getSignerCertificate());
                    CMSSignatureUtil.addDigestAlgIfNotExist(existingSigned.getSignedData(), addedSigner.getSignerInfo().getDigestAlgorithm());
                }
                // Content is attached only when the existing CMS carries none, which keeps an
                // already embedded copy unchanged.
                if (existingSigned.getContent() == null && signedData.getContent() != null)
                {
                    existingSigned.addContent(new SignableByteArray(signedData.getContent()));
                }
                resultSigned = existingSigned;
            }
            else
            {
                resultSigned = signedData;
            }

            // Ends the card login held by SmartCardManager after signing. The catch below does the
            // same on failure.
            SmartCardManager.getInstance().logout();
            signResp.Content = resultSigned.getEncoded();
        }
        catch (Exception ex)
        {
            signResp.ErrorCode = ResponseCodes.CertSignError;
            signResp.Error = ex.Message;
            SmartCardManager.getInstance().logout();
        }
        finally
        {
            // Runs after success, error and an early return, so every sign request leaves the card closed.
            CleanupSmartCardSession();
        }
        return signResp;
    }

    /// <summary>
    /// Synchronized on a static method locks the type itself, so concurrent first calls cannot both
    /// read the file.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static ValidationPolicy getPolicy()
    {
        if (validationPolicy == null)
        {
            try
            {

                // The policy file is read from the application's base directory. Only a missing
                // file is rewrapped as SystemException, and any other read or parse error
                // propagates as it is.
                var validationPolicyPath = Path.Combine(AppContext.BaseDirectory, "validation_policy_tests_zd.xml");
                using (var policyStream = new FileStream(validationPolicyPath, FileMode.Open))
                    validationPolicy = PolicyReader.readValidationPolicy(policyStream);
            }
            catch (FileNotFoundException ex)
            {
                throw new SystemException(ResponseCodes.LoadValidationPolicyError, ex);
            }
        }

        return validationPolicy;
    }
    /// <summary>
    /// Returns true only when the bytes parse as CMS and contain at least one signer. Any parse
    /// error gives false.
    /// </summary>
    bool checkCMS(byte[] veri)
    {
        try
        {
            BaseSignedData cmsImza = new BaseSignedData(veri);
            return cmsImza.getSignerList() != null && cmsImza.getSignerList().Count > 0;
        }
        catch
        {

            return false;
        }
    }

    /// <summary>
    /// Builds a fresh copy of the first CMS by re-encoding it, then merges in every signer from the
    /// remaining ones. Each signer is merged only after its message digest is checked against the
    /// content. A single mismatch throws, so nothing is returned for a partly altered set.
    /// </summary>
    private BaseSignedData imzaEt(BaseSignedData[] imzali, ISignable icerik)
    {
        BaseSignedData imza = new BaseSignedData(imzali[0].getEncoded());
        for (int i = 1; i < imzali.Length; i++)
        {
            BaseSignedData cmsImza = imzali[i];
            foreach (var imzaci in cmsImza.getSignerList())
            {
                var imzaBilgisi = imzaci.getSignerInfo();
                if (imzaDogru(imzaBilgisi, icerik))
                {
                    imza.getSignedData().addSignerInfo(imzaBilgisi);
                    CMSSignatureUtil.addCerIfNotExist(imza.getSignedData(), imzaci.getSignerCertificate());
                    CMSSignatureUtil.addDigestAlgIfNotExist(imza.getSignedData(), imzaci.getSignerInfo().getDigestAlgorithm());
                }
                else
                {
                    throw new CMSSignatureException(
                        "Daha önceden imzalanmış bilgi üzerinde oynanmış, yeni imzalamaya uygun değil");
                }
            }
        }

        return imza;
    }

    private bool imzaDogru(ESignerInfo imzaBilgisi, ISignable icerik)
    {
        // Only the first messageDigest attribute is read. A signer without one fails at the index
        // below.
        var attributes = imzaBilgisi.getSignedAttribute(MessageDigestAttr.OID);

        EAttribute existingMessageDgst = attributes[0];
        Asn1OctetString messageDigestOctet = new Asn1OctetString();
        try
        {
            Asn1DerDecodeBuffer buffer = new Asn1DerDecodeBuffer(existingMessageDgst.getValue(0));
            messageDigestOctet.Decode(buffer);
        }
        catch (Exception ex)
        {
            throw new CMSSignatureException("Message Digest Attribute decode edilemedi", ex);
        }

        // The digest is recomputed with the signer's own algorithm, so signers using different
        // hashes are each checked correctly.
        DigestAlg alg = DigestAlg.fromOID(imzaBilgisi.getDigestAlgorithm().getAlgorithm().mValue);
        try
        {
            byte[] calculatedMsgDgst = icerik.getMessageDigest(alg);
            // The stored digest must match the recomputed one byte for byte.
            return messageDigestOctet.mValue.SequenceEqual(calculatedMsgDgst);
        }
        catch (CryptoException ex)
        {
            throw new CMSSignatureException("Message digest hesaplanırken hata oluştu", ex);
        }
        catch (IOException ex)
        {
            throw new CMSSignatureException("Icerik okunamadı", ex);
        }
    }

}
