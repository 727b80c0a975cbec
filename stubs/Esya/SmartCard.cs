// Stand-in for TÜBİTAK's ESYA smart card API. The card is a device, so it is played by a folder:
// every sub folder of SMARTCARD_DIR is a reader with its card in it, and a card holds certificates
// as NAME.crt (PEM) with the private key beside it as NAME.key (encrypted PKCS#8 PEM, password = PIN).
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;

namespace tr.gov.tubitak.uekae.esya.api.common.util.bag
{
    public class Pair<A, B>(A obj1, B obj2)
    {
        public A getmObj1() => obj1;
        public B getmObj2() => obj2;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.crypto
{
    /// <summary>The private key that the card unlocked with the PIN.</summary>
    public class BaseSigner(AsymmetricKeyParameter key)
    {
        internal AsymmetricKeyParameter Key => key;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11
{
    public enum CardType { FOLDER }

    public interface IBaseSmartCard
    {
        void openSession(long slot);
        List<byte[]> getSignatureCertificates();
        void logout();
        void closeSession();
    }

    public static class SmartOp
    {
        /// <summary>The reader folders under SMARTCARD_DIR; none when it is not set or missing.</summary>
        public static string[] getCardTerminals()
        {
            var dir = Environment.GetEnvironmentVariable("SMARTCARD_DIR");
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).Order().ToArray() : [];
        }

        public static Pair<long, CardType> getSlotAndCardType(string terminal) =>
            new(Array.IndexOf(getCardTerminals(), terminal), CardType.FOLDER);

        internal static byte[] readCertificate(string file) => X509Certificate2.CreateFromPem(File.ReadAllText(file)).RawData;
    }

    public class P11SmartCard : IBaseSmartCard
    {
        private string cardFolder;

        public P11SmartCard(CardType cardType) { }

        public void openSession(long slot) => cardFolder = SmartOp.getCardTerminals()[slot];

        public List<byte[]> getSignatureCertificates() =>
            Directory.GetFiles(cardFolder, "*.crt").Order().Select(SmartOp.readCertificate).ToList();

        // The PIN is only ever given to SmartCardManager, so the session holds no login.
        public void logout() { }

        public void closeSession() => cardFolder = null;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature.example.util
{
    public class SmartCardManager
    {
        private static readonly SmartCardManager instance = new();

        public static SmartCardManager getInstance() => instance;

        /// <summary>Unlocks, with the PIN, the key beside the certificate on the card; a wrong PIN throws.</summary>
        public BaseSigner getSigner(string pin, ECertificate cert)
        {
            var certFile = SmartOp.getCardTerminals().SelectMany(t => Directory.GetFiles(t, "*.crt"))
                .First(f => SmartOp.readCertificate(f).SequenceEqual(cert.Cert.GetEncoded()));
            using var keyFile = File.OpenText(Path.ChangeExtension(certFile, ".key"));
            var encryptedKey = new PemReader(keyFile).ReadPemObject().Content;
            return new BaseSigner(PrivateKeyFactory.DecryptKey(pin.ToCharArray(), encryptedKey));
        }

        // The unlocked key lives only in the returned signer, so there is no login to end.
        public void logout() { }
    }
}
