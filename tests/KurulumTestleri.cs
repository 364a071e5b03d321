using System.Diagnostics;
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

        static void Tikla(string pencere) { Sertifikalar.Calistir("xdotool", "mousemove --window " + pencere + " 20 10 click 1"); }

        /// <summary>
        /// "Kaldır" from the tray menu, with trayer as the tray host: the Run value goes at once, the
        /// folder only after the closing message is dismissed and the bridge exits.
        /// </summary>
        [Fact]
        public void TepsidenKaldirKlasoruKapanistaSiler()
        {
            using (var k = new Kopru())
            using (var tepsi = Process.Start(new ProcessStartInfo("trayer") { UseShellExecute = false }))
            {
                try
                {
                    string panel = Kopru.Pencere("^panel$");
                    Kur(k);
                    Tikla(Kopru.Pencere("^OK$"));
                    // The icon is the first in the panel; its menu opens above it, "Kaldır" third.
                    Sertifikalar.Calistir("xdotool", "mousemove --window " + panel + " 13 13 click 3 sleep 1 mousemove_relative -- 60 -36 click 1");
                    Tikla(Kopru.Pencere("^Yes$"));
                    string tamam = Kopru.Pencere("^OK$");
                    Thread.Sleep(4000);
                    Assert.DoesNotContain("LanroVan", File.ReadAllText(k.RunDosyasi));
                    Assert.True(Directory.Exists(k.Klasor));
                    Tikla(tamam);
                    for (int i = 0; i < 100 && Directory.Exists(k.Klasor); i++) Thread.Sleep(100);
                    Assert.False(Directory.Exists(k.Klasor));
                }
                finally { if (!tepsi.HasExited) tepsi.Kill(); }
            }
        }
    }
}
