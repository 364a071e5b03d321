/*
 * Tests the bridge at the HTTP level. One shared fixture starts two bridges in test mode on free
 * ports. One bridge has a leaf certificate loaded into its HOME's store, and the other is given a
 * thumbprint that no certificate has. Each test sends raw requests through Kopru.Istek or
 * Kopru.Imzala and checks the status, headers or JSON fields. The fixture is built once per class,
 * so all tests reuse the same running processes; Dispose stops both bridges before the certificate
 * folder is deleted.
 */
using System;
using System.Text;
using Xunit;

namespace GalnoVo.Kopru.Testler
{
    /// <summary>Two bridges in test mode: one knows the store certificate, one asks for an unknown thumbprint.</summary>
    public sealed class DepoKoprusu : IDisposable
    {
        public readonly Sertifikalar S = new Sertifikalar();
        public readonly Kopru K = new Kopru(), Bilinmeyen = new Kopru();

        public DepoKoprusu()
        {
            // The leaf is issued by the fixture's own CA. Depoya fills HOME's CA and My stores
            // before Calistir starts the bridge.
            var y = S.Yaprak("Ayşe Deneme");
            S.Depoya(K.Ev, y.Crt, y.Key);
            K.Calistir(y.ParmakIzi);
            // No leaf issued here has this thumbprint, so signing through this bridge answers 422.
            Bilinmeyen.Calistir("00112233445566778899AABBCCDDEEFF00112233");
        }

        public void Dispose() { K.Dispose(); Bilinmeyen.Dispose(); S.Dispose(); }
    }

    public class HttpTestleri : IClassFixture<DepoKoprusu>
    {
        readonly DepoKoprusu d;
        public HttpTestleri(DepoKoprusu d) { this.d = d; }

        [Fact]
        public void DurumAdVeSurumuVerir()
        {
            var y = Kopru.Istek(d.K.Kapi, "GET /durum", "");
            Assert.Equal(200, y.Durum);
            Assert.Equal("GalnoVo İmza Köprüsü", y.Json["ad"]);
            Assert.Equal("1.0.0", y.Json["surum"]);
        }

        [Theory]
        [InlineData("GET /durum", "", null, "kotu.example:{0}", 403, null)]
        [InlineData("GET /durum", "Origin: https://kotu.example\r\n", null, null, 403, null)]
        [InlineData("OPTIONS /imzala", "Origin: https://galnovo.example\r\n", null, "localhost:{0}", 204, "Access-Control-Allow-Origin: https://galnovo.example\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST\r\nAccess-Control-Allow-Headers: content-type\r\nAccess-Control-Allow-Private-Network: true")]
        [InlineData("GET /yok", "", null, null, 404, null)]
        [InlineData("POST /imzala", "", "{}", null, 403, null)]
        [InlineData("POST /imzala", "Origin: https://galnovo.example\r\n", null, null, 413, null)]
        [InlineData("POST /imzala", "Origin: https://galnovo.example\r\n", "{\"pdf\":\"%%%\"}", null, 400, null)]
        public void IstekKurallari(string satir, string basliklar, string govde, string host, int durum, string beklenenBaslik)
        {
            var y = Kopru.Istek(d.K.Kapi, satir, basliklar, govde, host == null ? null : string.Format(host, d.K.Kapi));
            Assert.Equal(durum, y.Durum);
            if (beklenenBaslik != null) Assert.Contains(beklenenBaslik, y.Basliklar);
        }

        [Fact]
        public void DepodakiSertifikaylaImzalar()
        {
            var y = d.K.Imzala(Pdf.Yap());
            Assert.Equal(200, y.Durum);
            Assert.Equal("windows", y.Json["kaynak"]);
            Assert.Equal("Ayşe Deneme", y.Json["imzalayan"]);
            // Dogrula throws if the ByteRange or the CMS does not verify, and that exception fails
            // the test.
            d.S.Dogrula(Convert.FromBase64String((string)y.Json["pdf"]));
        }

        [Fact]
        public void BilinmeyenParmakIziReddedilir()
        {
            var y = d.Bilinmeyen.Imzala(Pdf.Yap());
            Assert.Equal(422, y.Durum);
            Assert.Equal("Deneme sertifikası bulunamadı", y.Json["hata"]);
        }

        [Fact]
        public void PdfOlmayanGovdeReddedilir()
        {
            var y = d.K.Imzala(Encoding.ASCII.GetBytes("merhaba"));
            Assert.Equal(422, y.Durum);
            Assert.Equal("Gelen dosya PDF değil", y.Json["hata"]);
        }
    }
}
