/*
 * Shared helpers for the bridge tests. Kopru runs the built executable under mono, with HOME set
 * to a per-instance temp folder and PATH and LD_LIBRARY_PATH pointing at the stubs folder. It
 * talks to the bridge with raw HTTP/1.1 over a TcpClient. Sertifikalar drives openssl and certmgr
 * to make a CA, issue leaves, load them into a HOME's Mono stores and verify a signed PDF's CMS.
 * Pdf builds the small one-page PDFs that the signing and rule tests start from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Every bridge the tests start shows windows on one display and some share port 21891.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoVo.Kopru.Testler
{
    /// <summary>Starts the built LanroVan.exe under mono, HOME in a folder of the test's own.</summary>
    public sealed class Kopru : IDisposable
    {
        /// <summary>
        /// The same value is passed to the bridge as --deneme-koken and sent as the Origin header
        /// of every Imzala request.
        /// </summary>
        public const string DENEME_KOKEN = "http://127.0.0.1:9";
        /// <summary>
        /// Found once per run by walking up from the test binaries' folder to the first folder that
        /// contains stubs.
        /// </summary>
        public static readonly string Kok = KokBul(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanroVan.exe");
        /// <summary>
        /// Each instance gets a fresh folder used as HOME. Klasor, RunDosyasi and the certificate
        /// stores all derive from it, so nothing is shared between instances.
        /// </summary>
        public readonly string Ev = Path.Combine(Path.GetTempPath(), "kopru-" + Guid.NewGuid().ToString("N"));
        public string Klasor => Path.Combine(Ev, ".local/share/GalnoVo/ImzaKoprusu");
        public string RunDosyasi => Path.Combine(Ev, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        public int Kapi;
        Process islem;

        /// <summary>
        /// Trims a trailing slash before each step up, so that GetDirectoryName moves to the parent
        /// instead of only dropping the separator.
        /// </summary>
        static string KokBul(string d)
        {
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public Kopru() { Directory.CreateDirectory(Ev); }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port. The port is then released so the
        /// bridge can bind it.
        /// </summary>
        public static int BosKapi()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int k = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return k;
        }

        /// <summary>
        /// The started process is kept in islem, which Durdur kills later.
        /// </summary>
        public Process Baslat(string args, params string[] ortam)
        {
            var si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
            si.EnvironmentVariables["HOME"] = Ev;
            si.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Kok, "stubs");
            si.EnvironmentVariables["PATH"] = Path.Combine(Kok, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Each entry is split at its first '=', so a value may itself contain '='. For
            // example, "DENEME_TOKEN_PIN=1234" sets DENEME_TOKEN_PIN to 1234.
            foreach (string o in ortam) si.EnvironmentVariables[o.Substring(0, o.IndexOf('='))] = o.Substring(o.IndexOf('=') + 1);
            return islem = Process.Start(si);
        }

        /// <summary>Starts the bridge with the test origin and waits until it answers; with no thumbprint its dialogs open.</summary>
        public Kopru Calistir(string parmakIzi, params string[] ortam)
        {
            Kapi = BosKapi();
            // --kurma keeps this start from installing; Kurulum tests call Baslat("") for that.
            Baslat("--kurma --port=" + Kapi + " --deneme-koken=" + DENEME_KOKEN + (parmakIzi == null ? "" : " --deneme-sertifika=" + parmakIzi), ortam);
            Bekle(Kapi);
            return this;
        }

        /// <summary>
        /// Polls GET /durum up to 100 times, 200 ms apart (about 20 s). Refused or dropped
        /// connections count as not ready yet.
        /// </summary>
        public static void Bekle(int kapi)
        {
            for (int i = 0; i < 100; i++)
            {
                try { if (Istek(kapi, "GET /durum", "").Durum == 200) return; } catch (IOException) { } catch (SocketException) { }
                Thread.Sleep(200);
            }
            throw new TimeoutException("köprü " + kapi + " kapısında yanıt vermedi");
        }

        /// <summary>Waits for a visible window whose name matches and gives its id.</summary>
        public static string Pencere(string ad)
        {
            // timeout 30 bounds xdotool's --sync wait, and only the first matching window id is
            // used. The half-second pause comes before the caller clicks into the window.
            string w = Sertifikalar.Calistir("timeout", "30 xdotool search --sync --onlyvisible --name \"" + ad + "\"").Split('\n')[0];
            Thread.Sleep(500);
            return w;
        }

        public class Yanit
        {
            public int Durum; public string Basliklar; public string Govde;
            /// <summary>
            /// Parsed anew on every access. The length limit is raised because signed PDFs come
            /// back as base64 in the body.
            /// </summary>
            public Dictionary<string, object> Json => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Govde);
        }

        /// <summary>Sends "METHOD /path" with a Host header for the port, the given headers and body.</summary>
        public static Yanit Istek(int kapi, string satir, string basliklar, string govde = null, string host = null)
        {
            using (var c = new TcpClient("127.0.0.1", kapi) { ReceiveTimeout = 60000 })
            {
                var s = c.GetStream();
                byte[] g = govde == null ? new byte[0] : Encoding.UTF8.GetBytes(govde);
                // Content-Length is added only when a body is given. The POST case with a null
                // body expects 413.
                string b = satir + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + kapi) + "\r\n" + basliklar
                    + (govde == null ? "" : "Content-Length: " + g.Length + "\r\n") + "\r\n";
                var istek = Encoding.ASCII.GetBytes(b);
                s.Write(istek, 0, istek.Length);
                s.Write(g, 0, g.Length);
                // ReadToEnd returns only when the bridge closes the connection, so each call
                // carries exactly one request.
                string y = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                int son = y.IndexOf("\r\n\r\n");
                // The status is the second space-separated token of the status line. Basliklar
                // keeps the status line and the headers; Govde keeps everything after the blank
                // line.
                return new Yanit { Durum = int.Parse(y.Split(' ')[1]), Basliklar = y.Substring(0, son), Govde = y.Substring(son + 4) };
            }
        }

        public Yanit Imzala(byte[] pdf)
        {
            // The body carries the PDF as base64 under "pdf", plus a fixed "belge" value.
            string js = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "pdf", Convert.ToBase64String(pdf) }, { "belge", "Pafta 7" } });
            return Istek(Kapi, "POST /imzala", "Origin: " + DENEME_KOKEN + "\r\n", js);
        }

        public void Durdur()
        {
            // Errors are ignored, e.g. when the process ends between the HasExited check and Kill.
            try { if (islem != null && !islem.HasExited) islem.Kill(); } catch { }
            // An installed copy, started by the bridge itself, runs from the test's own folder.
            Sertifikalar.Calistir("pkill", "-f " + Ev);
        }

        public void Dispose()
        {
            Durdur();
            // Delete errors are swallowed, so a leftover file does not fail a test that has
            // already run.
            try { Directory.Delete(Ev, true); } catch { }
        }
    }

    /// <summary>Test certificates made with openssl: a "GalnoVo Deneme Kök" CA and the leaves it issues.</summary>
    public sealed class Sertifikalar : IDisposable
    {
        public readonly string Dizin = Path.Combine(Path.GetTempPath(), "sertifika-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Numbers the leaf files y0, y1, … so that leaves from one instance do not overwrite each
        /// other.
        /// </summary>
        int sayac;

        public Sertifikalar()
        {
            Directory.CreateDirectory(Dizin);
            // uz is the extension file passed with -extfile when each leaf is signed.
            File.WriteAllText(Path.Combine(Dizin, "uz"), "keyUsage=critical,digitalSignature,nonRepudiation\n");
            Calistir("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 30 -utf8 -subj \"/CN=GalnoVo Deneme Kök\"", Dizin);
        }

        /// <summary>
        /// Returns stdout and stderr together. A nonzero exit throws with that text, except for
        /// pkill, which exits nonzero when it matches no process.
        /// </summary>
        public static string Calistir(string dosya, string args, string dizin = null)
        {
            var si = new ProcessStartInfo(dosya, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dizin ?? Path.GetTempPath() };
            using (var p = Process.Start(si))
            {
                string c = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && dosya != "pkill") throw new Exception(dosya + " " + args + ": " + c);
                return c;
            }
        }

        /// <summary>Issues a leaf for CN ad, RSA or P-256; gives its PEM files and SHA-1 thumbprint.</summary>
        public (string Crt, string Key, string ParmakIzi) Yaprak(string ad, bool ec = false)
        {
            string n = "y" + sayac++;
            Calistir("openssl", "req -new -nodes -newkey " + (ec ? "ec -pkeyopt ec_paramgen_curve:P-256" : "rsa:2048")
                + " -keyout " + n + ".key -out " + n + ".csr -utf8 -subj \"/CN=" + ad + "\"", Dizin);
            Calistir("openssl", "x509 -req -in " + n + ".csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile uz -out " + n + ".crt", Dizin);
            string iz = Calistir("openssl", "x509 -in " + n + ".crt -noout -fingerprint -sha1", Dizin);
            // Keeps the text after '=' and drops the colons, giving the colonless hex form that
            // --deneme-sertifika is passed.
            return (Path.Combine(Dizin, n + ".crt"), Path.Combine(Dizin, n + ".key"), iz.Substring(iz.IndexOf('=') + 1).Trim().Replace(":", ""));
        }

        /// <summary>Puts the CA into Mono's CurrentUser CA store of that HOME, and the leaf with its key into My.</summary>
        public void Depoya(string ev, string crt = null, string key = null)
        {
            // Setting HOME inside sh -c makes certmgr work on the given home's stores rather than
            // the test process's own. Without crt, only the CA is added.
            Calistir("sh", "-c 'HOME=\"" + ev + "\" certmgr -add -c CA ca.crt'", Dizin);
            if (crt == null) return;
            // Always written as d.pfx, so each call overwrites the previous file.
            Calistir("openssl", "pkcs12 -export -legacy -in " + crt + " -inkey " + key + " -out d.pfx -passout pass:x", Dizin);
            Calistir("sh", "-c 'HOME=\"" + ev + "\" certmgr -add -c My " + crt + " && HOME=\"" + ev + "\" certmgr -importKey -c -p x My d.pfx'", Dizin);
        }

        /// <summary>
        /// Checks that the signed PDF's ByteRange covers all but the /Contents hex and that the CMS
        /// in it verifies against those bytes and the CA.
        /// </summary>
        public void Dogrula(byte[] pdf)
        {
            var L = Encoding.GetEncoding(28591);
            // The ByteRange must start at 0. a is where the /Contents hex string begins, and b is
            // where the second range starts.
            var m = Regex.Match(L.GetString(pdf), @"/ByteRange \[0 (\d+) (\d+) (\d+) *\]");
            Assert.True(m.Success);
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), c = int.Parse(m.Groups[3].Value);
            // The second range must reach the file end, and the gap must be exactly the <…>
            // string. For example, a=1000 and b=9194 leave bytes 1000..9193 for '<', 8192 hex
            // digits and '>'.
            Assert.Equal(pdf.Length, b + c);
            Assert.Equal((byte)'<', pdf[a]);
            Assert.Equal((byte)'>', pdf[b - 1]);
            var veri = new MemoryStream();
            veri.Write(pdf, 0, a);
            veri.Write(pdf, b, c);
            File.WriteAllBytes(Path.Combine(Dizin, "veri"), veri.ToArray());
            // Every hex digit pair between the brackets is decoded into one CMS byte.
            string hex = L.GetString(pdf, a + 1, b - a - 2);
            var cms = new byte[hex.Length / 2];
            for (int i = 0; i < cms.Length; i++) cms[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            File.WriteAllBytes(Path.Combine(Dizin, "cms"), cms);
            // openssl checks the signature over veri and the chain to ca.crt; -purpose any skips
            // its purpose check on the leaf.
            Calistir("openssl", "cms -verify -binary -inform DER -in cms -content veri -CAfile ca.crt -purpose any -out /dev/null", Dizin);
        }

        public void Dispose() { try { Directory.Delete(Dizin, true); } catch { } }
    }

    public static class Pdf
    {
        /// <summary>A one-page PDF with a classic xref table; sayfaEk goes into the page dictionary.</summary>
        public static byte[] Yap(string sayfaEk = "", string katalogEk = "", params string[] ekNesneler)
        {
            // Objects are numbered from 1 in list order: catalog 1, pages 2, page 3, then each
            // ekNesneler entry from 4 on.
            var nesneler = new List<string> {
                "<< /Type /Catalog /Pages 2 0 R" + katalogEk + " >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200]" + sayfaEk + " >>" };
            nesneler.AddRange(ekNesneler);
            var sb = new StringBuilder("%PDF-1.4\n");
            var yerler = new List<int>();
            for (int i = 0; i < nesneler.Count; i++)
            {
                // Offsets are char counts, which equal byte counts because the content is ASCII.
                yerler.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(nesneler[i]).Append("\nendobj\n");
            }
            int x = sb.Length;
            // Entry 0 is the free-list head. Each entry ends in \r\n so it keeps the fixed 20-byte
            // width.
            sb.Append("xref\n0 ").Append(nesneler.Count + 1).Append("\n0000000000 65535 f\r\n");
            foreach (int y in yerler) sb.Append(y.ToString("0000000000")).Append(" 00000 n\r\n");
            // /Size is the object count plus one for object 0. startxref gives the offset of the
            // "xref" keyword.
            sb.Append("trailer\n<< /Size ").Append(nesneler.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(x).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
