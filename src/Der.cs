/*
 * Builds a CMS SignedData envelope in one of two ways: through the platform's SignedCms when the
 * key is in the certificate store, or by hand from DER pieces. On the hand-built path,
 * Oznitelikler yields the sorted attribute SET that is signed elsewhere. EcDer converts a raw
 * ECDSA value when needed, and SignedDataKur wraps the certificate, the chain from Zincir, the
 * attributes and the signature value. All structures are composed from Der's tag-length-value
 * helpers, which concatenate children that are already encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace GalnoVo.Kopru
{
    // Küçük DER kodlayıcı: CMS/CAdES zarfının parçalarını (SignedAttributes, ESSCertIDv2,
    // SignedData) kurmak için.
    public static class Der
    {
        /// <summary>
        /// Writes the tag, then the summed child length. Below 128 it uses the short form;
        /// otherwise it writes 0x81, 0x82 or 0x83 followed by one to three big-endian bytes, so 300
        /// content bytes give 82 01 2C. Each child must already be a complete encoding and is
        /// copied in order.
        /// </summary>
        public static byte[] Tlv(byte etiket, params byte[][] icler)
        {
            int boy = 0;
            foreach (var x in icler) boy += x.Length;
            var ms = new MemoryStream();
            ms.WriteByte(etiket);
            if (boy < 128) ms.WriteByte((byte)boy);
            else if (boy < 256) { ms.WriteByte(0x81); ms.WriteByte((byte)boy); }
            else if (boy < 65536) { ms.WriteByte(0x82); ms.WriteByte((byte)(boy >> 8)); ms.WriteByte((byte)boy); }
            else { ms.WriteByte(0x83); ms.WriteByte((byte)(boy >> 16)); ms.WriteByte((byte)(boy >> 8)); ms.WriteByte((byte)boy); }
            foreach (var x in icler) ms.Write(x, 0, x.Length);
            return ms.ToArray();
        }
        public static byte[] Seq(params byte[][] l)
        {
            return Tlv(0x30, l);
        }
        public static byte[] Set(params byte[][] l)
        {
            return Tlv(0x31, l);
        }
        public static byte[] Octet(byte[] b)
        {
            return Tlv(0x04, b);
        }
        public static byte[] Null()
        {
            return new byte[] { 5, 0 };
        }
        /// <summary>
        /// Drops leading zeros while the next byte stays below 0x80, then prepends a zero if the
        /// first byte has its top bit set, keeping the value positive. For example, 00 00 85 trims
        /// to 00 85 and encodes as 02 02 00 85, and a lone 85 gives the same result. An empty array
        /// fails at k[0].
        /// </summary>
        public static byte[] Tamsayi(byte[] buyukSonlu)
        {
            int bas = 0;
            while (bas < buyukSonlu.Length - 1 && buyukSonlu[bas] == 0 && buyukSonlu[bas + 1] < 0x80) bas++;
            var k = new byte[buyukSonlu.Length - bas];
            Buffer.BlockCopy(buyukSonlu, bas, k, 0, k.Length);
            if (k[0] >= 0x80) { var p = new byte[k.Length + 1]; Buffer.BlockCopy(k, 0, p, 1, k.Length); k = p; }
            return Tlv(2, k);
        }
        /// <summary>
        /// Correct only for 0 through 127, since a single byte is written; callers pass version 1.
        /// </summary>
        public static byte[] Kucuk(int n)
        {
            return Tlv(2, new byte[] { (byte)n });
        }
        /// <summary>
        /// EncodeOID returns the full OBJECT IDENTIFIER encoding with tag and length, so it can go
        /// straight into Seq or Set.
        /// </summary>
        public static byte[] Oid(string oid)
        {
            return CryptoConfig.EncodeOID(oid);
        }
        /// <summary>
        /// Sorts the caller's list in place by unsigned byte comparison, with a prefix placed
        /// before the longer encoding, because DER needs SET OF members in ascending encoded order.
        /// </summary>
        public static byte[] SetSirali(List<byte[]> l) // DER: kümede öğeler artan bayt sırasında
        {
            l.Sort((a, b) => {
                for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return a.Length.CompareTo(b.Length);
            });
            return Set(l.ToArray());
        }
    }

    public static class Cms
    {
        /// <summary>
        /// token imzaladığı için CMS'i biz kurarız: SignedData { version, digestAlgorithms {SHA256},
        /// encapContentInfo {data}, certificates {zincir}, signerInfos { içerik özniteliği,
        /// ileti özetleri, ESSCertIDv2 özniteliği; SHA256, RSA veya ECDSA }}.
        /// </summary>
        public const string SHA256 = "2.16.840.1.101.3.4.2.1";
        private const string DATA = "1.2.840.113549.1.7.1",
            SIGNED_DATA = "1.2.840.113549.1.7.2", CONTENT_TYPE = "1.2.840.113549.1.9.3",
            MESSAGE_DIGEST = "1.2.840.113549.1.9.4", SIGNING_CERT_V2 = "1.2.840.113549.1.9.16.2.47",
            RSA = "1.2.840.113549.1.1.1", ECDSA_SHA256 = "1.2.840.10045.4.3.2";

        /// <summary>
        /// Builds one ESSCertIDv2 holding only the SHA-256 hash of the whole certificate. The hash
        /// algorithm field is omitted because SHA-256 is its default.
        /// </summary>
        public static byte[] ImzaSertifikasiV2(X509Certificate2 c) // ESSCertIDv2 { certHash(SHA-256) }
        {
            byte[] b; using (var s = System.Security.Cryptography.SHA256.Create()) b = s.ComputeHash(c.RawData);
            return Der.Seq(Der.Seq(Der.Seq(Der.Octet(b))));
        }

        // Sertifika deposundaki anahtarla ayrık CAdES imzası (tüm zincir ve ESSCertIDv2 ile).
        public static byte[] DepoIleImzala(X509Certificate2 c, byte[] veri)
        {
            var cmsImza = new SignedCms(new ContentInfo(veri), true);
            var imzaci = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, c);
            imzaci.DigestAlgorithm = new Oid(SHA256);
            imzaci.IncludeOption = X509IncludeOption.WholeChain;
            imzaci.SignedAttributes.Add(new AsnEncodedData(new Oid(SIGNING_CERT_V2), ImzaSertifikasiV2(c)));
            try
            {
                // Passing false for silent lets the key provider show its PIN prompt. A cancel
                // there becomes the separate 'iptal' code instead of a general failure.
                cmsImza.ComputeSignature(imzaci, false);
            }
            catch (CryptographicException ex)
            {
                // ERROR_CANCELLED ya da SCARD_W_CANCELLED_BY_USER
                if (ex.HResult == -2147023673 || ex.HResult == -2146434962)
                    throw new KopruHatasi("iptal", "İmza iptal edildi");
                throw new KopruHatasi("İmza atılamadı: " + ex.Message);
            }
            return cmsImza.Encode();
        }

        // İmzalanacak öznitelik kümesi (sıralı DER SET); SignedDataKur'da etiketi 0xA0 yapılır.
        public static byte[] Oznitelikler(X509Certificate2 c, byte[] veri)
        {
            // messageDigest must be the hash of exactly the bytes the finished signature is meant
            // to cover.
            byte[] b; using (var s = System.Security.Cryptography.SHA256.Create()) b = s.ComputeHash(veri);
            var l = new List<byte[]> {
                Der.Seq(Der.Oid(CONTENT_TYPE), Der.Set(Der.Oid(DATA))),
                Der.Seq(Der.Oid(MESSAGE_DIGEST), Der.Set(Der.Octet(b))),
                Der.Seq(Der.Oid(SIGNING_CERT_V2), Der.Set(ImzaSertifikasiV2(c))) };
            // These bytes, tagged 0x31, are what the external signer signs. SignedDataKur reuses
            // them byte for byte under tag 0xA0, so they must not be rebuilt in between.
            return Der.SetSirali(l);
        }

        public static byte[] SignedDataKur(X509Certificate2 c, IList<X509Certificate2> zincir, byte[] oznitelikSet,
            byte[] imzaDegeri, bool ec)
        {
            var dalg = Der.Seq(Der.Oid(SHA256), Der.Null());
            // GetSerialNumber returns the least significant byte first; reversing gives the
            // big-endian order that Tamsayi expects.
            var seri = c.GetSerialNumber(); Array.Reverse(seri);
            var sid = Der.Seq(c.IssuerName.RawData, Der.Tamsayi(seri)); // issuer ZATEN DER Name
            // ECDSA-with-SHA256 takes no parameters, while RSA is followed by NULL. With ec set,
            // imzaDegeri must already be the DER form from EcDer.
            var imzAlg = ec ? Der.Seq(Der.Oid(ECDSA_SHA256))
                            : Der.Seq(Der.Oid(RSA), Der.Null());
            var oz = (byte[])oznitelikSet.Clone(); oz[0] = 0xA0;
            var signerInfo = Der.Seq(Der.Kucuk(1), sid, dalg, oz, imzAlg, Der.Octet(imzaDegeri));
            var zincirD = new List<byte[]>(); foreach (var z in zincir) zincirD.Add(z.RawData);
            // Builds SignedData version 1 with one digest algorithm, content type data without
            // content (detached), the chain inside implicit [0] and a single SignerInfo. The outer
            // ContentInfo then wraps it in explicit [0].
            var sd = Der.Seq(Der.Kucuk(1), Der.Set(dalg), Der.Seq(Der.Oid(DATA)), Der.Tlv(0xA0, zincirD.ToArray()), Der.Set(signerInfo));
            return Der.Seq(Der.Oid(SIGNED_DATA), Der.Tlv(0xA0, sd));
        }

        public static List<X509Certificate2> Zincir(X509Certificate2 c)
        {
            var l = new List<X509Certificate2>();
            using (var ch = new X509Chain())
            {
                // Revocation is skipped, AllFlags ignores validation errors, and the Build result
                // is not examined. Whatever elements get assembled are therefore returned, leaf
                // first.
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                ch.Build(c);
                foreach (X509ChainElement e in ch.ChainElements) l.Add(e.Certificate);
            }
            if (l.Count == 0) l.Add(c);
            return l;
        }

        // PKCS#11'in ham r||s ECDSA imzasını DER ECDSA-Sig-Value dizilimine çevirir.
        public static byte[] EcDer(byte[] ham)
        {
            // Equal halves become r and s, so 64 bytes give two 32-byte values. Tamsayi then trims
            // each one and adds a sign byte where needed.
            int h = ham.Length / 2;
            var r = new byte[h]; var s = new byte[h];
            Buffer.BlockCopy(ham, 0, r, 0, h); Buffer.BlockCopy(ham, h, s, 0, h);
            return Der.Seq(Der.Tamsayi(r), Der.Tamsayi(s));
        }

        /// <summary>
        /// Sertifikanın QCStatements uzantısında QcCompliance (0.4.0.1862.1.1) beyanı var mı?
        /// </summary>
        public static bool Nitelikli(X509Certificate2 c)
        {
            // Finds the QCStatements extension and searches the dash-separated hex of its raw
            // value for the fixed byte run; a match anywhere counts. If the extension is absent,
            // the result is false.
            foreach (var e in c.Extensions)
                if (e.Oid.Value == "1.3.6.1.5.5.7.1.3")
                    return BitConverter.ToString(e.RawData).Contains("04-00-8E-46-01-01");
            return false;
        }
    }

    public class TokenSertifikasi
    {
        public string Modul;
        public uint Yuva;
        public string Etiket;
        public X509Certificate2 Sertifika;
        public byte[] Kimlik;
        public bool PinPad;
        public uint Bayrak;
    }
}
