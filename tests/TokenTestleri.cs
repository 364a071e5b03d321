/*
 * Token signing tests. Each one builds a fresh bridge whose install folder's pkcs11.txt names the
 * token library in the stubs folder. The token's certificate and key come from a new leaf, passed
 * through DENEME_TOKEN_* variables, and only the CA goes into HOME's store. Given a thumbprint,
 * the bridge signs without dialogs. The UI test passes none and drives the approval and PIN
 * windows with xdotool. Extra ortam entries change the PIN or the token's behaviour per test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GalnoVo.Kopru.Testler
{
    /// <summary>
    /// The bridge in test mode with the PKCS#11 token stand-in (stubs/libdenemetoken.so) listed in
    /// the install folder's pkcs11.txt; the token's PIN is 1234.
    /// </summary>
    public class TokenTestleri : IClassFixture<Sertifikalar>
    {
        readonly Sertifikalar s;
        public TokenTestleri(Sertifikalar s) { this.s = s; }

        Kopru TokenliKopru(bool ec, bool deneme, params string[] ortam)
        {
            var y = s.Yaprak(ec ? "Elif Token" : "Mehmet Token", ec);
            var k = new Kopru();
            // Written before Calistir, so the list already exists when the bridge starts.
            Directory.CreateDirectory(k.Klasor);
            File.WriteAllText(Path.Combine(k.Klasor, "pkcs11.txt"), Path.Combine(Kopru.Kok, "stubs", "libdenemetoken.so") + "\n");
            s.Depoya(k.Ev);
            var o = new List<string> { "DENEME_TOKEN_SERTIFIKA=" + y.Crt, "DENEME_TOKEN_ANAHTAR=" + y.Key,
                "DENEME_TOKEN_ETIKET=Deneme Kart", "DENEME_TOKEN_PIN=1234" };
            o.AddRange(ortam);
            // With deneme false the thumbprint is null, so the certificate is chosen through the
            // bridge's dialogs.
            return k.Calistir(deneme ? y.ParmakIzi : null, o.ToArray());
        }

        Kopru.Yanit TokenIleImzala(bool ec, params string[] ortam)
        {
            // The bridge is disposed once the reply is read, so every call starts and stops its
            // own process.
            using (var k = TokenliKopru(ec, true, ortam)) return k.Imzala(Pdf.Yap());
        }

        void Imzaladi(Kopru.Yanit y)
        {
            Assert.Equal(200, y.Durum);
            Assert.Equal("pkcs11", y.Json["kaynak"]);
            s.Dogrula(Convert.FromBase64String((string)y.Json["pdf"]));
        }

        [Fact]
        public void RsaTokenImzalar() { Imzaladi(TokenIleImzala(false, "GALNOVO_DENEME_PIN=1234")); }

        [Fact]
        public void EcTokenImzalar() { Imzaladi(TokenIleImzala(true, "GALNOVO_DENEME_PIN=1234")); }

        [Fact]
        public void PinPadliTokenPinsizImzalar() { Imzaladi(TokenIleImzala(false, "DENEME_TOKEN_PINPAD=1")); }

        [Fact]
        public void Sha256RsaYoksaElleOzetleImzalar() { Imzaladi(TokenIleImzala(false, "GALNOVO_DENEME_PIN=1234", "DENEME_TOKEN_SHA256_YOK=1")); }

        [Fact]
        public void YanlisPinUcDenemedenSonraReddedilir()
        {
            var y = TokenIleImzala(false, "GALNOVO_DENEME_PIN=9999");
            Assert.Equal(422, y.Durum);
            // PIN 9999 against the token's 1234 gives 422 with kod "pin".
            Assert.Equal("pin", y.Json["kod"]);
        }

        /// <summary>The approval dialog lists the token; "İmzala" opens the PIN dialog; the PIN signs.</summary>
        [Fact]
        public async Task OnayVePinPencereleriyleImzalar()
        {
            using (var k = TokenliKopru(false, false))
            {
                // Runs on another task because Istek blocks until signing finishes, which here
                // waits for the clicks below.
                var istek = Task.Run(() => k.Imzala(Pdf.Yap()));
                // Button and text box places as Pencereler lays them out.
                Sertifikalar.Calistir("xdotool", "mousemove --window " + Kopru.Pencere("^GalnoVo") + " 528 395 click 1");
                string w = Kopru.Pencere("^E-imza PIN$");
                Sertifikalar.Calistir("xdotool", "mousemove --window " + w + " 100 84 click 1 type --delay 50 1234");
                Sertifikalar.Calistir("xdotool", "mousemove --window " + w + " 349 197 click 1");
                var y = await istek;
                Imzaladi(y);
                Assert.Equal("Mehmet Token", y.Json["imzalayan"]);
            }
        }

        [Fact]
        public void ModulListesiKurallari()
        {
            string surucu = Path.Combine(s.Dizin, "surucu.so"), liste = Path.Combine(s.Dizin, "pkcs11.txt");
            File.WriteAllText(surucu, "");
            // The list holds a blank line, a commented path, a padded path, a missing file and a
            // repeat. Expecting one surucu shows that blank, commented and missing entries are
            // left out and the file appears once.
            File.WriteAllLines(liste, new[] { "", "# " + surucu, "  " + surucu + "  ", Path.Combine(s.Dizin, "yok.so"), surucu });
            Assert.Equal(new[] { surucu }, Pkcs11.Moduller(liste));
            // A missing list file gives an empty result rather than an exception.
            Assert.Empty(Pkcs11.Moduller(Path.Combine(s.Dizin, "olmayan.txt")));
        }
    }
}
