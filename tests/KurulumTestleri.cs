using System.IO;
using System.Threading;
using Xunit;

namespace GalnoVo.Kopru.Testler
{
    public class KurulumTestleri
    {
        /// <summary>A first start without --kurma installs; the installed copy listens on 21891.</summary>
        static void Kur(Kopru k)
        {
            k.Baslat("");
            Kopru.Bekle(21891);
        }

        [Fact]
        public void IlkBaslangicKurar()
        {
            using (var k = new Kopru())
            {
                Kur(k);
                Assert.True(File.Exists(Path.Combine(k.Klasor, "LanroVan.exe")));
                Assert.Contains("<value name=\"LanroVan\"", File.ReadAllText(k.RunDosyasi));
                Assert.Contains(Path.Combine(k.Klasor, "LanroVan.exe"), File.ReadAllText(k.RunDosyasi));
                Sertifikalar.Calistir("pgrep", "-f " + Path.Combine(k.Klasor, "LanroVan.exe"));
            }
        }

        [Fact]
        public void KaldirRunDegeriniVeKlasoruSiler()
        {
            using (var k = new Kopru())
            {
                Kur(k);
                k.Durdur();
                var p = k.Baslat("--kaldir");
                Assert.True(p.WaitForExit(30000));
                Assert.DoesNotContain("LanroVan", File.ReadAllText(k.RunDosyasi));
                for (int i = 0; i < 100 && Directory.Exists(k.Klasor); i++) Thread.Sleep(100);
                Assert.False(Directory.Exists(k.Klasor));
            }
        }
    }
}
