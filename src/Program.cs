/*
 * Runs a per-user tray program that signs PDFs for allowed web pages, using a certificate from the
 * Windows store or from a PKCS#11 token, through a small HTTP server bound to the loopback
 * address. Main either installs a copy into the local application-data folder and starts it, or,
 * when running from there or told not to install, takes a per-port mutex, starts the listener on a
 * background thread and runs the tray message loop. Isle parses each connection, checks Host and
 * Origin, and sends POST /imzala to Imzala under a single lock. Imzala picks a certificate through
 * dialogs run on the UI thread via Arayuzde, then signs. Yanit turns the result, or a KopruHatasi,
 * into a JSON response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalnoVo.Kopru
{
    static class Program
    {
        /// <summary>
        /// Version string reported by GET /durum and shown in the tray tooltip and menu.
        /// </summary>
        public const string SURUM = "1.0.0";

        /// <summary>
        /// Loopback port for the listener, also part of the mutex name and of the accepted Host
        /// values; --port replaces it before any of these are used.
        /// </summary>
        static int PORT = 21891;
        /// <summary>
        /// Entries 0 to 2 are fixed; --deneme-koken appends loopback test origins after them, and
        /// Imzala recognizes those by index 3 or higher. Matching is exact string comparison, so a
        /// trailing slash or another scheme does not match.
        /// </summary>
        static readonly List<string> izinli = new List<string>
        {
            "https://onay.galnovo.example",
            "https://galnovo.example",
            "https://www.galnovo.example"
        };

        /// <summary>
        /// Per-user install folder holding the copied executable, the log file and pkcs11.txt;
        /// Kaldir deletes it whole.
        /// </summary>
        static readonly string KLASOR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoVo", "ImzaKoprusu");
        /// <summary>
        /// Main compares its own full path to this, ignoring case, to choose between installing and
        /// serving.
        /// </summary>
        static readonly string EXE = Path.Combine(KLASOR, "LanroVan.exe");
        /// <summary>
        /// Per-user Run key and value name for starting at logon; RUN_AD is also the process name
        /// Kur terminates before overwriting the executable.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RUN_AD = "LanroVan";

        // Tek işlemde; imza kartı paylaşılan bir kaynaktır.
        static readonly object kilit = new object();

        /// <summary>
        /// Thumbprint from --deneme-sertifika, upper-cased for an ordinal match against
        /// X509Certificate2.Thumbprint; when set, requests from test origins skip the dialogs.
        /// </summary>
        static string denemeSertifika;
        /// <summary>
        /// Control whose only use is to let worker threads run dialog code on the main thread
        /// through ui.Invoke.
        /// </summary>
        static Control ui;

        [STAThread]
        static void Main(string[] args)
        {
            // Becomes true with --kurma or with a test origin, skipping installation; arguments
            // are handled in order, so --kaldir exits as soon as it is reached.
            bool kurmadan = false;
            foreach (string a in args)
            {
                if (a.StartsWith("--deneme-koken=") && a.Substring(15).StartsWith("http://127.0.0.1:"))
                {
                    izinli.Add(a.Substring(15)); kurmadan = true;
                }
                else if (a.StartsWith("--deneme-sertifika=")) denemeSertifika = a.Substring(19).ToUpperInvariant();
                else if (a.StartsWith("--port=")) PORT = int.Parse(a.Substring(7));
                else if (a == "--kurma") kurmadan = true;
                else if (a == "--kaldir") { Kaldir(true); return; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // From any location other than EXE the program installs itself and exits; the copy
            // started by Kur then takes the serving path below.
            if (!kurmadan && !string.Equals(Path.GetFullPath(Application.ExecutablePath), EXE, StringComparison.OrdinalIgnoreCase))
            {
                Kur(); return; // kur; kurulan kopya çalışır
            }
            bool ilk;
            // Because the port is in the mutex name, one instance per port can run; a second start
            // on the same port returns at once.
            using (var m = new Mutex(true, "Local\\LanroVan" + PORT, out ilk))
            {
                if (!ilk) return; // zaten çalışıyor
                // The control is created on this thread because Invoke runs delegates on the
                // thread owning its handle, which is the thread that later runs Application.Run.
                ui = new Control();
                ui.CreateControl();
                _ = ui.Handle; // UI iş parçacığının kapısı STA'da kurulsun
                var dinleyici = new TcpListener(IPAddress.Loopback, PORT);
                // Start throws SocketException when the port cannot be bound; the program then
                // reports it and exits before any tray icon exists.
                try { dinleyici.Start(); }
                catch (SocketException)
                {
                    MessageBox.Show("GalnoVo İmza Köprüsü başlatılamadı: " + PORT + " kapısı başka bir program tarafından kullanılıyor.",
                        "GalnoVo İmza Köprüsü", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // A background thread does not keep the process alive once the message loop ends.
                var t = new Thread(() => Dinle(dinleyici)) { IsBackground = true };
                t.Start();
                var simge = new NotifyIcon { Icon = SystemIcons.Shield, Text = "GalnoVo İmza Köprüsü " + SURUM, Visible = true };
                var menu = new ContextMenuStrip();
                menu.Items.Add("GalnoVo İmza Köprüsü " + SURUM + " · çalışıyor").Enabled = false;
                // Both this item and a double-click on the icon rebuild the candidate list through
                // Adaylar each time.
                menu.Items.Add("Takılı e-imzaları göster", null, delegate { Pencereler.Liste(Adaylar()); });
                menu.Items.Add("Kaldır", null, delegate
                {
                    if (MessageBox.Show("GalnoVo İmza Köprüsü kaldırılsın mı? Onay ekranında imzalı PDF yükleme yolu kullanılmaya devam eder.",
                        "GalnoVo İmza Köprüsü", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Hiding the icon first removes it from the tray; Kaldir(false) shows its
                        // own confirmation before queueing the folder deletion.
                        simge.Visible = false; Kaldir(false); Application.Exit();
                    }
                });
                menu.Items.Add("Kapat", null, delegate { simge.Visible = false; Application.Exit(); });
                simge.ContextMenuStrip = menu;
                simge.DoubleClick += delegate { Pencereler.Liste(Adaylar()); };
                // Without a form, Run pumps messages until Application.Exit; stopping the listener
                // afterwards makes AcceptTcpClient throw, which ends the Dinle loop.
                Application.Run();
                simge.Visible = false;
                dinleyici.Stop();
            }
        }

        // ---- kurulum ----------------------------------------------------------

        static void Kur()
        {
            try
            {
                // Other processes with the same name are terminated and given up to three seconds
                // each to exit, so File.Copy can overwrite the installed executable; failures are
                // ignored.
                foreach (var p in Process.GetProcessesByName(RUN_AD))
                    if (p.Id != Process.GetCurrentProcess().Id)
                        try { p.Kill(); p.WaitForExit(3000); } catch { }
                Directory.CreateDirectory(KLASOR);
                File.Copy(Application.ExecutablePath, EXE, true);
                // The path is quoted so that a path containing spaces still starts at logon.
                using (var k = Registry.CurrentUser.CreateSubKey(RUN))
                    k.SetValue(RUN_AD, '"' + EXE + '"');
                // The started copy's path equals EXE, so it goes straight to serving.
                Process.Start(EXE);
                MessageBox.Show("GalnoVo İmza Köprüsü kuruldu ve çalışıyor.\r\n\r\n" +
                    "Artık GalnoVo onay ekranındaki \"E-imzayla imzala\" düğmesi takılı e-imzanızla imzalar; PIN'inizi yalnız e-imza penceresine girersiniz.\r\n\r\n" +
                    "Bilgisayar açılınca kendiliğinden başlar (saatin yanındaki kalkan simgesi). Kaldırmak için simgeye sağ tıklayıp \"Kaldır\"ı seçin.",
                    "GalnoVo İmza Köprüsü", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show("Kurulum tamamlanamadı: " + e.Message, "GalnoVo İmza Köprüsü",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// sessiz is true for --kaldir, which uninstalls without any message box.
        /// </summary>
        static void Kaldir(bool sessiz)
        {
            try
            {
                // DeleteValue with false does not throw when the value is absent, and a missing
                // key is skipped, so uninstalling twice causes no error.
                using (var k = Registry.CurrentUser.OpenSubKey(RUN, true))
                    if (k != null) k.DeleteValue(RUN_AD, false);
            }
            catch { }
            // The message comes before the delayed delete, so the two seconds start only when the
            // program is about to exit and its files are no longer in use.
            if (!sessiz)
                MessageBox.Show("GalnoVo İmza Köprüsü kaldırıldı.", "GalnoVo İmza Köprüsü",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            // A hidden cmd process waits two seconds, then recursively deletes KLASOR with the
            // executable, log and pkcs11.txt; failure to start it is ignored.
            try
            {
                // ikili kapalıyken klasörü sil (kendi dosyamız kilitli; birkaç saniye sonra)
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + KLASOR + "\"")
                { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
            }
            catch { }
        }

        // ---- günlük ------------------------------------------------------------

        static void Gunluk(string s)
        {
            try
            {
                // The folder is recreated in case it was removed; entries use the sortable "s"
                // timestamp, and any I/O error is swallowed so logging never affects the caller.
                Directory.CreateDirectory(KLASOR);
                File.AppendAllText(Path.Combine(KLASOR, "gunluk.txt"), DateTime.Now.ToString("s") + " " + s + "\r\n");
            }
            catch { }
        }

        // ---- adaylar -----------------------------------------------------------

        static List<Aday> Adaylar()
        {
            // Store certificates are collected before token certificates, and gorulen keys on
            // thumbprint, so a certificate present in both is kept once as a store entry without
            // Token.
            var liste = new List<Aday>();
            var gorulen = new HashSet<string>();
            var simdi = DateTime.Now;
            var magaza = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // If opening or enumerating the store throws, the store part is skipped and token
                // certificates are still collected.
                magaza.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 c in magaza.Certificates)
                    if (c.HasPrivateKey && c.NotBefore <= simdi && c.NotAfter >= simdi && ImzaIcin(c)
                        && gorulen.Add(c.Thumbprint))
                        liste.Add(new Aday { Sertifika = c, Nitelikli = Cms.Nitelikli(c) });
            }
            catch { }
            finally { magaza.Close(); }
            // Token certificates are not checked for HasPrivateKey; a module that throws is logged
            // and skipped so the other modules still contribute.
            foreach (string modul in Pkcs11.Moduller(Path.Combine(KLASOR, "pkcs11.txt")))
            {
                try
                {
                    using (var p = new Pkcs11(modul))
                        foreach (TokenSertifikasi t in p.Sertifikalar())
                        {
                            X509Certificate2 c = t.Sertifika;
                            if (c.NotBefore <= simdi && c.NotAfter >= simdi && ImzaIcin(c) && gorulen.Add(c.Thumbprint))
                                liste.Add(new Aday { Sertifika = c, Token = t, Nitelikli = Cms.Nitelikli(c) });
                        }
                }
                catch (Exception e) { Gunluk("sürücü okunamadı " + modul + ": " + e.Message); }
            }
            // Qualified certificates come first, then later expiry first: with a qualified a and
            // an unqualified b, false.CompareTo(true) is -1, so a sorts before b.
            liste.Sort((a, b) =>
            {
                int d = b.Nitelikli.CompareTo(a.Nitelikli);
                return d != 0 ? d : b.Sertifika.NotAfter.CompareTo(a.Sertifika.NotAfter);
            });
            return liste;
        }

        /// <summary>
        /// The first key-usage extension decides and must include NonRepudiation or
        /// DigitalSignature; a certificate with no key-usage extension is accepted.
        /// </summary>
        static bool ImzaIcin(X509Certificate2 c)
        {
            foreach (X509Extension e in c.Extensions)
                if (e is X509KeyUsageExtension ku)
                    return (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            return true;
        }

        // ---- imza --------------------------------------------------------------

        static T Arayuzde<T>(Func<T> f)
        {
            // Mono's Control.Invoke wraps what the delegate throws in a TargetInvocationException,
            // where the .NET Framework rethrows it as it is; the callers answer KopruHatasi by its Kod.
            try { return (T)ui.Invoke(f); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException is KopruHatasi) { throw e.InnerException; }
        }

        /// <summary>
        /// Returns the JSON fields of a successful signature or throws KopruHatasi; it runs on a
        /// thread-pool thread while Isle holds kilit.
        /// </summary>
        static Dictionary<string, object> Imzala(string koken, byte[] pdf, string belge)
        {
            Aday aday;
            // Entries from index 3 on were added by --deneme-koken, so only those test origins
            // skip the dialog and pick the certificate by thumbprint, and only one issued by
            // "GalnoVo Deneme".
            if (denemeSertifika != null && izinli.IndexOf(koken) >= 3)
            {
                // The candidate list is rebuilt here; if no entry matches both thumbprint and
                // issuer text, the request fails with Kod "hata".
                aday = Adaylar().Find(a => a.Sertifika.Thumbprint == denemeSertifika && a.Veren.Contains("GalnoVo Deneme"));
                if (aday == null) throw new KopruHatasi("Deneme sertifikası bulunamadı");
            }
            else
            {
                // The dialog runs on the UI thread and receives Adaylar itself rather than a list,
                // so it can rebuild candidates; a null result means cancellation.
                aday = Arayuzde(() => Pencereler.Onay(koken, belge, pdf.Length / 1024, Adaylar));
            }
            // Kod "iptal" makes Isle answer 409 instead of 422.
            if (aday == null) throw new KopruHatasi("iptal", "İmza iptal edildi");
            string neden = "GalnoVo onayı: " + belge;
            byte[] imzali;
            // Store certificates sign in one call; PdfImza.Imzala passes the value to sign to the
            // callback, and the whole call runs on the UI thread.
            if (aday.Token == null)
                imzali = Arayuzde(() => PdfImza.Imzala(pdf, aday.Ad, neden, v => Cms.DepoIleImzala(aday.Sertifika, v)));
            else
            {
                string uyari = null;
                // Only a KopruHatasi with Kod "pin" is retried: after failures at d = 0 and 1 the
                // warning is shown and the loop repeats, and the failure at d = 2 is rethrown,
                // giving at most three attempts.
                for (int d = 0; ; d++)
                {
                    string pin = null;
                    // On pin-pad readers pin stays null and no PIN dialog is shown.
                    if (!aday.Token.PinPad)
                    {
                        // pin-pad olmayan okuyucularda PIN'i köprünün kendi ekranı sorar
                        if (denemeSertifika != null && izinli.IndexOf(koken) >= 3)
                            pin = Environment.GetEnvironmentVariable("GALNOVO_DENEME_PIN");
                        else pin = Arayuzde(() => Pencereler.Pin(aday, uyari));
                        // A null PIN, from a cancelled dialog or an unset GALNOVO_DENEME_PIN, ends
                        // the request as "iptal".
                        if (pin == null) throw new KopruHatasi("iptal", "İmza iptal edildi");
                    }
                    try
                    {
                        // Each attempt opens and disposes its own Pkcs11 instance. The callback
                        // builds the signed-attribute set, signs those bytes on the token, and
                        // assembles SignedData from the certificate, its chain, the attributes and
                        // the signature, passing ec through from the token call.
                        using (var p = new Pkcs11(aday.Token.Modul))
                            imzali = PdfImza.Imzala(pdf, aday.Ad, neden, v =>
                            {
                                byte[] oznitelikSet = Cms.Oznitelikler(aday.Sertifika, v);
                                bool ec;
                                byte[] sig = p.Imzala(aday.Token, pin, oznitelikSet, out ec);
                                return Cms.SignedDataKur(aday.Sertifika, Cms.Zincir(aday.Sertifika), oznitelikSet, sig, ec);
                            });
                        break;
                    }
                    catch (KopruHatasi e)
                    {
                        if (e.Kod != "pin" || d >= 2) throw;
                        uyari = "PIN yanlış. Yeniden deneyin; birkaç yanlış denemede PIN kilitlenir.";
                    }
                    finally
                    {
                        // Clearing the local drops this attempt's PIN reference before the next
                        // prompt or the exit from the loop.
                        pin = null;
                    }
                }
            }
            // Only the origin's host is logged, with document name, signer and Kaynak.
            Gunluk("imza " + new Uri(koken).Host + " · " + belge + " · " + aday.Ad + " · " + aday.Kaynak);
            // kaynak tells the page whether the Windows store or a PKCS#11 token was used.
            return new Dictionary<string, object>
            {
                { "pdf", Convert.ToBase64String(imzali) },
                { "imzalayan", aday.Ad },
                { "kaynak", aday.Token == null ? "windows" : "pkcs11" },
                { "nitelikli", aday.Nitelikli }
            };
        }

        // ---- http --------------------------------------------------------------

        static void Dinle(TcpListener dinleyici)
        {
            // Each connection is handled on the thread pool, so a long signing dialog does not
            // block other requests such as /durum; Kapat runs even when Isle throws.
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once the listener is stopped, which ends the loop.
                try { c = dinleyici.AcceptTcpClient(); } catch { break; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Isle(c); } catch { }
                    finally { Kapat(c); }
                });
            }
        }

        // Önce yazımı kapatıp (FIN) ardından kısa bir zaman aşımıyla kalan gövdeyi okuyarak kapatıyoruz;
        // karşı taraf kapatmazsa zaman aşımından döner ve tarayıcı yanıtı zaten almıştır.
        static void Kapat(TcpClient c)
        {
            try
            {
                // Draining stops when the peer closes, when nothing arrives for 1.5 seconds, or
                // after 41 MiB, one MiB above the largest body Isle accepts.
                c.Client.Shutdown(SocketShutdown.Send);
                c.ReceiveTimeout = 1500;
                NetworkStream ag = c.GetStream();
                byte[] t = new byte[64 * 1024];
                long toplam = 0;
                while (toplam < 41L * 1024 * 1024)
                {
                    int d = ag.Read(t, 0, t.Length);
                    if (d <= 0) break;
                    toplam += d;
                }
            }
            catch { }
            finally { c.Close(); }
        }

        /// <summary>
        /// Handles one request per connection, since every response says Connection: close.
        /// </summary>
        static void Isle(TcpClient c)
        {
            // Thirty-second timeouts bound stalled socket reads and writes.
            c.ReceiveTimeout = 30000;
            c.SendTimeout = 30000;
            NetworkStream ag = c.GetStream();
            var ms = new MemoryStream();
            // http başlığını CRLF CRLF bulana kadar oku
            int bayt;
            int son = 0;
            while ((bayt = ag.ReadByte()) >= 0)
            {
                ms.WriteByte((byte)bayt);
                // son holds the last four bytes read; masking with int.MaxValue clears bit 31 so
                // the shifted value stays non-negative, which cannot hide the target because
                // 0x0D0A0D0A has bit 31 clear. After the bytes 0D 0A 0D 0A, son equals it and the
                // header is complete.
                son = ((son << 8) | bayt) & int.MaxValue;
                if (son == 0x0D0A0D0A) break;
                // Headers over 16 KiB, or a connection closed before the blank line, end the
                // request with no response.
                if (ms.Length > 16 * 1024) return;
            }
            if (bayt < 0) return;
            string[] satirlar = Encoding.ASCII.GetString(ms.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The path is compared literally, so a query string leaves /durum or /imzala unmatched
            // and they get 404.
            string[] ilk = satirlar[0].Split(' ');
            if (ilk.Length < 2) return;
            string yontem = ilk[0];
            string yol = ilk[1];
            var basliklar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < satirlar.Length; i++)
            {
                // Splitting at the first colon keeps values like Host's port intact; a repeated
                // header keeps its last value.
                int k = satirlar[i].IndexOf(':');
                if (k > 0) basliklar[satirlar[i].Substring(0, k).Trim()] = satirlar[i].Substring(k + 1).Trim();
            }
            string koken;
            basliklar.TryGetValue("Origin", out koken);
            string host;
            basliklar.TryGetValue("Host", out host);
            // A missing Host is null and also gets 403.
            if (host != "127.0.0.1:" + PORT && host != "localhost:" + PORT)
            { Yanit(ag, 403, null, false, Hata("Geçersiz adres")); return; }
            // Requests without Origin may use OPTIONS and /durum, but an Origin outside izinli is
            // refused before routing, and /imzala requires an allowed one.
            bool izin = koken != null && izinli.Contains(koken);
            if (koken != null && !izin) { Yanit(ag, 403, null, false, Hata("Bu site köprüyü kullanamaz")); return; }
            if (yontem == "OPTIONS") { Yanit(ag, 204, koken, true, null); return; }
            if (yontem == "GET" && yol == "/durum")
            { Yanit(ag, 200, koken, false, new Dictionary<string, object> { { "ad", "GalnoVo İmza Köprüsü" }, { "surum", SURUM } }); return; }
            if (!(yontem == "POST" && yol == "/imzala")) { Yanit(ag, 404, koken, false, Hata("Bulunamadı")); return; }
            if (!izin) { Yanit(ag, 403, null, false, Hata("Köken gerekli")); return; }
            string cs;
            long uzun;
            // A missing, unparsable, zero or over-40 MiB Content-Length gets 413; this limit also
            // bounds the byte[uzun] allocation.
            if (!basliklar.TryGetValue("Content-Length", out cs) || !long.TryParse(cs, out uzun) || uzun <= 0 || uzun > 40L * 1024 * 1024)
            { Yanit(ag, 413, koken, false, Hata("Dosya çok büyük")); return; }
            var govdeBaytlari = new byte[uzun];
            int okunan = 0;
            while (okunan < uzun)
            {
                // The cast fits in int because uzun is at most 40 MiB; a connection closed
                // mid-body ends without a response.
                int n = ag.Read(govdeBaytlari, okunan, (int)(uzun - okunan));
                if (n <= 0) return;
                okunan += n;
            }
            // TryEnter does not wait: while another request holds kilit, this one gets 409 with
            // Kod "mesgul". The body is read before this point, so the lock covers only parsing
            // and signing.
            if (!Monitor.TryEnter(kilit)) { Yanit(ag, 409, koken, false, Hata("mesgul", "Başka bir imza işlemi sürüyor")); return; }
            try
            {
                // A base64 PDF near 40 MiB would exceed the serializer's default length limit.
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var girdi = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(govdeBaytlari));
                object pb, b;
                girdi.TryGetValue("pdf", out pb);
                girdi.TryGetValue("belge", out b);
                byte[] pdf;
                // A missing or non-string pdf field, or invalid base64, gives 400; the return
                // still runs the finally that releases kilit.
                try { pdf = Convert.FromBase64String((string)pb); }
                catch { Yanit(ag, 400, koken, false, Hata("PDF okunamadı")); return; }
                // belge defaults to "Pafta" and is cut to 120 characters, so a 200-character name
                // keeps its first 120.
                string belge = Convert.ToString(b ?? "Pafta");
                if (belge.Length > 120) belge = belge.Substring(0, 120);
                // A KopruHatasi with Kod "iptal" becomes 409, any other KopruHatasi 422 with its
                // Kod, and other exceptions are logged and returned as 500.
                Yanit(ag, 200, koken, false, Imzala(koken, pdf, belge));
            }
            catch (KopruHatasi e) { Yanit(ag, e.Kod == "iptal" ? 409 : 422, koken, false, Hata(e.Kod, e.Message)); }
            catch (Exception e) { Gunluk("hata: " + e); Yanit(ag, 500, koken, false, Hata("Beklenmeyen hata: " + e.Message)); }
            finally { Monitor.Exit(kilit); }
        }

        /// <summary>
        /// Error bodies are JSON objects with kod and hata; the one-argument form uses kod "hata".
        /// </summary>
        static Dictionary<string, object> Hata(string m) { return Hata("hata", m); }
        static Dictionary<string, object> Hata(string kod, string m) { return new Dictionary<string, object> { { "kod", kod }, { "hata", m } }; }

        /// <summary>
        /// Writes a complete HTTP/1.1 response; a null body sends Content-Length 0, as the 204
        /// preflight answer does.
        /// </summary>
        static void Yanit(Stream ag, int durum, string koken, bool onUcus, Dictionary<string, object> govde)
        {
            byte[] govdeBaytlari = govde == null ? new byte[0]
                : Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(govde));
            var baslik = new StringBuilder();
            // The reason phrase is No Content for 204, OK for 200 and Hata for every other status.
            baslik.Append("HTTP/1.1 ").Append(durum).Append(durum == 204 ? " No Content" : durum == 200 ? " OK" : " Hata").Append("\r\n");
            baslik.Append("Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n");
            // CORS headers are added only for an allowed origin, so responses sent with koken null
            // carry none; onUcus adds the method, header and private-network grants, cached for
            // 600 seconds.
            if (koken != null && izinli.Contains(koken))
            {
                baslik.Append("Access-Control-Allow-Origin: ").Append(koken).Append("\r\nVary: Origin\r\n");
                // Private Network Access (Chrome): GalnoVo'ın (public) sayfası yerel köprüye ön uçuş attığında
                // köprünün açıkça izin vermesi gerekir.
                if (onUcus) baslik.Append("Access-Control-Allow-Methods: GET, POST\r\nAccess-Control-Allow-Headers: content-type\r\n" +
                    "Access-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 600\r\n");
            }
            // Content-Length counts the body's UTF-8 bytes, not its characters.
            baslik.Append("Content-Length: ").Append(govdeBaytlari.Length).Append("\r\n\r\n");
            byte[] b = Encoding.ASCII.GetBytes(baslik.ToString());
            ag.Write(b, 0, b.Length);
            ag.Write(govdeBaytlari, 0, govdeBaytlari.Length);
            ag.Flush();
        }
    }

    /// <summary>
    /// Carries the Kod placed in the JSON error: "hata" by default, "iptal" for cancellation, and
    /// codes such as "pin" that Imzala's retry loop checks.
    /// </summary>
    public class KopruHatasi : Exception
    {
        public string Kod;
        public KopruHatasi(string mesaj) : base(mesaj) { Kod = "hata"; }
        public KopruHatasi(string kod, string mesaj) : base(mesaj) { Kod = kod; }
    }
}
