/*
 * Unit tests that call the bridge's PDF, DER and CMS code directly, without starting a process.
 * PDF inputs come from Pdf.Yap. They are read back through a one-char-per-byte encoding, so string
 * indexes equal byte offsets into the incremental update. The signer callback returns a fixed
 * value, so the PDF tests check structure only: widget placement, xref entries, trailer fields and
 * object generations. The DER tests compare BitConverter hex strings, and the CMS test creates
 * throwaway certificates with openssl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GalnoVo.Kopru.Testler
{
    public class KuralTestleri
    {
        /// <summary>
        /// This encoding maps each byte to exactly one char and back, so k.Substring(pdf.Length)
        /// below is exactly the appended update.
        /// </summary>
        static readonly Encoding L = Encoding.GetEncoding(28591);

        /// <summary>
        /// The callback ignores its argument and always returns the same two bytes, so the output
        /// depends only on the PDF, the name and the reason.
        /// </summary>
        static byte[] Imzala(byte[] pdf) { return PdfImza.Imzala(pdf, "Ayşe", "neden", v => new byte[] { 0x30, 0 }); }

        [Fact]
        public void PdfImzaUygunsuzPdfiReddeder()
        {
            Assert.Contains("PDF değil", Assert.Throws<KopruHatasi>(() => Imzala(L.GetBytes("merhaba"))).Message);
            // One extra object whose /Type is /XRef is enough for this refusal, even though the
            // file still ends in a classic table.
            Assert.Contains("sıkıştırılmış", Assert.Throws<KopruHatasi>(() => Imzala(Pdf.Yap("", "", "<< /Type /XRef /Size 5 >>"))).Message);
            Assert.Contains("form", Assert.Throws<KopruHatasi>(() => Imzala(Pdf.Yap("", " /AcroForm << /Fields [] >>"))).Message);
        }

        /// <summary>
        /// The widget goes into an inline /Annots array, into an indirect one, or into a new one;
        /// the appended xref points at every new object, and the trailer carries /Size and /Prev.
        /// </summary>
        [Theory]
        [InlineData(" /Annots [4 0 R]", "<< /Type /Annot /Subtype /Text /Rect [0 0 1 1] >>", "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [6 0 R 4 0 R] >>", 5, "1 3 5 6")]
        [InlineData(" /Annots 4 0 R", "[5 0 R]|<< /Type /Annot /Subtype /Text /Rect [0 0 1 1] >>", "4 0 obj\n[7 0 R 5 0 R]\nendobj", 6, "1 3 4 6 7")]
        [InlineData("", null, "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200]  /Annots [5 0 R] >>", 4, "1 3 4 5")]
        public void PdfImzaWidgetVeXref(string sayfaEk, string ekler, string beklenen, int boyut, string nesneler)
        {
            // In the second case ekler splits on '|' into objects 4 (the indirect /Annots array)
            // and 5 (a text annotation). With boyut 6, the signature dictionary is 6 and the
            // widget is 7.
            byte[] pdf = Pdf.Yap(sayfaEk, "", ekler == null ? new string[0] : ekler.Split('|'));
            string k = L.GetString(Imzala(pdf));
            Assert.StartsWith(L.GetString(pdf), k);
            string ek = k.Substring(pdf.Length);
            Assert.Contains(beklenen, ek);
            // boyut is the old /Size, which is three base objects plus the extras plus one for
            // object 0. In the first case that is 3+1+1 = 5, so the signature is 5 and the widget
            // is 6.
            Assert.Contains("1 0 obj\n<< /Type /Catalog /Pages 2 0 R  /AcroForm << /Fields [" + (boyut + 1) + " 0 R] /SigFlags 3 >> >>", ek);
            Assert.Contains(boyut + " 0 obj\n<< /Type /Sig ", ek);
            Assert.Contains((boyut + 1) + " 0 obj\n<< /Type /Annot /Subtype /Widget /FT /Sig /Rect [0 0 0 0] /F 132 /T (GalnoVoImza" + boyut + ") /V " + boyut + " 0 R /P 3 0 R >>", ek);

            // The new trailer's /Prev must equal the original startxref, and /Size grows by the
            // two added objects.
            string eskiX = Regex.Match(L.GetString(pdf), @"startxref\n(\d+)").Groups[1].Value;
            var tr = Regex.Match(ek, @"trailer\n<< /Size (\d+) /Root 1 0 R /Prev (\d+) >>\nstartxref\n(\d+)\n%%EOF\n$");
            Assert.True(tr.Success, ek.Substring(ek.Length - 120));
            Assert.Equal(boyut + 2, int.Parse(tr.Groups[1].Value));
            Assert.Equal(eskiX, tr.Groups[2].Value);
            int x = int.Parse(tr.Groups[3].Value);
            Assert.Equal("xref\n", k.Substring(x, 5));
            var yazilan = new List<int>();
            // The text between "xref" and "trailer" is read as subsection headers "first count",
            // each followed by count entries. Each entry must point at "N 0 obj"; the first case
            // collects 1 3 5 6.
            var satirlar = k.Substring(x + 5, k.LastIndexOf("trailer") - x - 5).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < satirlar.Length;)
            {
                var b = satirlar[i++].Split(' ').Select(int.Parse).ToArray();
                for (int j = 0; j < b[1]; j++, i++)
                {
                    Assert.Matches(@"^\d{10} 00000 n$", satirlar[i]);
                    Assert.StartsWith((b[0] + j) + " 0 obj\n", k.Substring(int.Parse(satirlar[i].Substring(0, 10))));
                    yazilan.Add(b[0] + j);
                }
            }
            Assert.Equal(nesneler, string.Join(" ", yazilan));
        }

        /// <summary>A catalog of generation 1 and a page of generation 2 keep their generations, as the trailer, /Kids and the widget's /P name them.</summary>
        [Fact]
        public void PdfImzaNesneKusaginiKorur()
        {
            // The catalog becomes generation 1 and the page generation 2 through their headers,
            // references and xref entries. The counter i walks the three in-use entries in order,
            // so objects 1, 2 and 3 get 00001, 00000 and 00002.
            string p = L.GetString(Pdf.Yap()).Replace("\n1 0 obj", "\n1 1 obj").Replace("\n3 0 obj", "\n3 2 obj")
                .Replace("/Root 1 0 R", "/Root 1 1 R").Replace("[3 0 R]", "[3 2 R]");
            int i = 0;
            p = Regex.Replace(p, " 00000 n\r\n", m => " " + new[] { "00001", "00000", "00002" }[i++] + " n\r\n");
            string ek = L.GetString(Imzala(L.GetBytes(p))).Substring(p.Length);
            Assert.Contains("1 1 obj\n<< /Type /Catalog /Pages 2 0 R  /AcroForm", ek);
            Assert.Contains("3 2 obj\n<< /Type /Page ", ek);
            Assert.Contains(" /P 3 2 R >>", ek);
            Assert.Contains("/Root 1 1 R /Prev", ek);
            // Objects 1 and 3 keep their generations. The "3 3" subsection covers the page plus
            // the new objects 4 and 5 at generation 0.
            Assert.Matches(@"xref\n1 1\n\d{10} 00001 n\r\n3 3\n\d{10} 00002 n\r\n\d{10} 00000 n\r\n\d{10} 00000 n\r\ntrailer", ek);
        }

        [Fact]
        public void DerUzunluklari()
        {
            // Lengths up to 127 take one byte. Above that, a leading 0x8N byte counts the length
            // bytes that follow, e.g. 300 = 0x012C is encoded as 82 01 2C.
            foreach (var (n, bas) in new[] { (127, "04-7F"), (128, "04-81-80"), (300, "04-82-01-2C"), (70000, "04-83-01-11-70") })
            {
                byte[] d = Der.Octet(new byte[n]);
                // bas.Length/3+1 is the number of bytes written in bas; "04-82-01-2C" has 11
                // chars, giving 4 bytes. The total length is the content plus those header bytes.
                Assert.Equal(bas, BitConverter.ToString(d, 0, bas.Length / 3 + 1));
                Assert.Equal(n + bas.Length / 3 + 1, d.Length);
            }
        }

        [Theory]
        [InlineData("80", "02-02-00-80")]
        [InlineData("00-00-01", "02-01-01")]
        [InlineData("00-00-80", "02-02-00-80")]
        [InlineData("00", "02-01-00")]
        public void DerTamsayiIsaretBayti(string girdi, string beklenen)
        {
            // Leading zero bytes are dropped, and one zero is kept or added when the top bit would
            // otherwise read negative. So 00 00 80 becomes 00 80, and a lone 00 stays.
            Assert.Equal(beklenen, BitConverter.ToString(Der.Tamsayi(girdi.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray())));
        }

        [Fact]
        public void DerSetSiraliBaytSirasinaDizer()
        {
            var l = new List<byte[]> { new byte[] { 0x31, 1 }, new byte[] { 0x30, 2, 1 }, new byte[] { 0x30, 2 } };
            // Elements are ordered by their encoded bytes, with a shorter prefix first: 30 02,
            // then 30 02 01, then 31 01. They are wrapped in tag 31 with length 7.
            Assert.Equal("31-07-30-02-30-02-01-31-01", BitConverter.ToString(Der.SetSirali(l)));
        }

        [Fact]
        public void CmsEcDerHamImzayiSarar()
        {
            var ham = new byte[64];
            ham[0] = 0x80; ham[31] = 1; ham[63] = 5;
            string r = "80-" + string.Join("-", Enumerable.Repeat("00", 30)) + "-01";
            // The 64 raw bytes split into two 32-byte halves, each written as an INTEGER. The
            // first half starts with 80, so it gains a 00 (02 21, 33 bytes). The second half loses
            // its leading zeros (02 01 05). Together they give a sequence length of 35+3 = 0x26.
            Assert.Equal("30-26-02-21-00-" + r + "-02-01-05", BitConverter.ToString(Cms.EcDer(ham)));
        }

        [Theory]
        [InlineData("-addext 1.3.6.1.5.5.7.1.3=DER:30:0a:30:08:06:06:04:00:8e:46:01:01", true)]
        [InlineData("-addext 1.3.6.1.5.5.7.1.3=DER:30:0a:30:08:06:06:04:00:8e:46:01:04", false)]
        [InlineData("", false)]
        public void CmsNitelikliQcComplianceArar(string uzanti, bool nitelikli)
        {
            string d = Path.Combine(Path.GetTempPath(), "qc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            try
            {
                // Each case runs in its own temp folder, which is deleted in finally. The
                // extension argument is appended to a self-signed request, and an empty one gives
                // a certificate without it.
                Sertifikalar.Calistir("openssl", "req -x509 -nodes -newkey ec -pkeyopt ec_paramgen_curve:P-256 -keyout k.pem -out c.pem -subj /CN=Q " + uzanti, d);
                Assert.Equal(nitelikli, Cms.Nitelikli(new X509Certificate2(Path.Combine(d, "c.pem"))));
            }
            finally { Directory.Delete(d, true); }
        }
    }
}
