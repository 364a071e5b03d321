/*
 * Adds a zero-size PAdES signature field to an unsigned PDF by appending an incremental update
 * after the original bytes. Imzala reads the file as Latin-1 so string indices equal byte offsets,
 * then locates the last trailer, the catalog and the first page through the text helpers. It
 * collects rewritten and new objects keyed by number and appends them with an xref section and a
 * trailer linked back through /Prev. Finally it patches /ByteRange in place, passes every byte
 * outside the /Contents hex to the cms callback, and writes the result into the reserved zeros.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalnoVo.Kopru
{
    /// <summary>
    /// İmzasız PDF'e PAdES imza alanı ekler: artımlı güncelleme (özgün baytlara dokunulmaz;
    /// kullanıcının doldurduğu form aynen korunur), Root/Pages zinciri otomatik çözülür,
    /// yeni nesneler ve xref bölümü dosyanın sonuna eklenir (sıkıştırılmamış nesne tablosu
    /// bekleniyor; iText/PdfSharp kullanılmaz).
    /// </summary>
    public static class PdfImza
    {
        /// <summary>
        /// Counts hex digits reserved in /Contents, so the encoded CMS may be at most 20000 bytes.
        /// </summary>
        private const int YER = 40000;  // CMS imzanın hex zarfı (2×); uzun sertifika zinciri sığsın diye geniş.

        /// <summary>
        /// ISO-8859-1 maps each byte to one char and back, so offsets match and original bytes
        /// survive the round trip.
        /// </summary>
        private static readonly Encoding L = Encoding.GetEncoding(28591);

        public static byte[] Imzala(byte[] pdf, string ad, string neden, CmsUretici cms)
        {
            string k = L.GetString(pdf);
            if (!k.StartsWith("%PDF-")) throw new KopruHatasi("Gelen dosya PDF değil");
            // Cross-reference streams and object streams hide objects from the plain-text searches
            // used here, so such files are refused.
            if (Regex.IsMatch(k, @"/Type\s*/XRef\b") || k.Contains("/ObjStm"))
                throw new KopruHatasi("Bu PDF sıkıştırılmış nesne tablosu kullanıyor; köprü bu türü imzalayamaz. Paftayı indirip e-imza programınızla imzalayın ve yükleyin.");
            int sx = k.LastIndexOf("startxref", StringComparison.Ordinal);
            var sxm = sx < 0 ? Match.Empty : Regex.Match(k.Substring(sx), @"startxref\s+(\d+)");
            if (!sxm.Success) throw new KopruHatasi("PDF'in sonu (startxref) okunamadı");
            // The previous xref offset; it is written later as /Prev.
            long kayma = long.Parse(sxm.Groups[1].Value, CultureInfo.InvariantCulture);
            int tr = k.LastIndexOf("trailer", StringComparison.Ordinal);
            if (tr < 0) throw new KopruHatasi("PDF trailer bölümü yok");
            string sozluk = Sozluk(k, k.IndexOf("<<", tr, StringComparison.Ordinal));
            // /Size is the next free object number. With Size 12, the signature becomes object 12,
            // the widget 13 and the new Size 14.
            int boyut = int.Parse(Regex.Match(sozluk, @"/Size\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
            var rootm = Regex.Match(sozluk, @"/Root\s+(\d+)\s+(\d+)\s+R");
            if (!rootm.Success) throw new KopruHatasi("PDF katalog nesnesi (/Root) yok");
            int root = int.Parse(rootm.Groups[1].Value);
            var infom = Regex.Match(sozluk, @"/Info\s+\d+\s+\d+\s+R");
            // /Info and /ID are copied verbatim into the new trailer.
            var idm = Regex.Match(sozluk, @"/ID\s*\[[^\]]*\]");
            string katal = NesneSozlugu(k, root);
            if (katal.Contains("/AcroForm"))
                throw new KopruHatasi("Bu PDF'te zaten form ya da imza alanı var; köprü yalnız imzasız paftayı imzalar.");
            var pagesm = Regex.Match(katal, @"/Pages\s+(\d+)\s+\d+\s+R");
            if (!pagesm.Success) throw new KopruHatasi("PDF sayfa ağacı bulunamadı");
            int sayfa = IlkSayfa(k, int.Parse(pagesm.Groups[1].Value), 0);
            string sayfaS = NesneSozlugu(k, sayfa);
            int sigNo = boyut, widgetNo = boyut + 1, yeniBoyut = boyut + 2;
            // Sorted so objects are written in ascending number order, which lets consecutive
            // numbers share one xref subsection.
            var degistirilen = new SortedDictionary<int, string>();
            // Sayfanın Annots dizisine widget eklenir.
            var annotsDizi = Regex.Match(sayfaS, @"/Annots\s*\[");
            var annotsRef = Regex.Match(sayfaS, @"/Annots\s+(\d+)\s+\d+\s+R");
            // Handles three cases. An inline array gets the widget reference right after '['; an
            // indirect array object is rewritten as a whole; otherwise the page gains a new
            // /Annots key.
            if (annotsDizi.Success)
                sayfaS = sayfaS.Insert(annotsDizi.Index + annotsDizi.Length, widgetNo + " 0 R ");
            else if (annotsRef.Success)
            {
                int an = int.Parse(annotsRef.Groups[1].Value);
                string annotsGovde = NesneGovdesi(k, an).Trim();
                if (!annotsGovde.StartsWith("[")) throw new KopruHatasi("PDF'in /Annots dizisi okunamadı");
                degistirilen[an] = "[" + widgetNo + " 0 R " + annotsGovde.Substring(1);
            }
            else sayfaS = SonaEkle(sayfaS, "/Annots [" + widgetNo + " 0 R]");
            degistirilen[sayfa] = sayfaS;
            degistirilen[root] = SonaEkle(katal, "/AcroForm << /Fields [" + widgetNo + " 0 R] /SigFlags 3 >>");
            string zaman = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var os = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            string isaret = os < TimeSpan.Zero ? "-" : "+";
            // Formats the zone offset the PDF date way: UTC+3 gives +03'00' and -5:30 gives
            // -05'30', with Math.Abs removing the negative sign from both parts.
            string saatDilimi = isaret + Math.Abs(os.Hours).ToString("00") + "'" + Math.Abs(os.Minutes).ToString("00") + "'";
            // /ByteRange is a fixed-width placeholder and /Contents holds YER zeros. Later
            // patching therefore changes no offset already recorded in the xref.
            degistirilen[sigNo] = "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /ETSI.CAdES.detached " +
                "/ByteRange [0 0000000000 0000000000 0000000000] /Contents <" + new string('0', YER) +
                "> /M (D:" + zaman + saatDilimi + ") /Name " + PdfMetin(ad) + " /Reason " + PdfMetin(neden) + " >>";
            // /V links the widget to the signature dictionary, and /P links it to the page using
            // the page's own generation.
            degistirilen[widgetNo] = "<< /Type /Annot /Subtype /Widget /FT /Sig /Rect [0 0 0 0] " +
                "/F 132 /T (GalnoVoImza" + sigNo + ") /V " + sigNo + " 0 R /P " + sayfa + " " + Kusak(k, sayfa) + " R >>";

            var sb = new StringBuilder();
            // Keeps the first appended object on its own line.
            if (!k.EndsWith("\n")) sb.Append('\n');
            var kaydirmalar = new Dictionary<int, long>();
            var kusaklar = new Dictionary<int, int>();
            foreach (var nesne in degistirilen) // artan sırayla → tabloda yan yana parçalar.
            {
                // Gives the absolute byte offset: the original length plus everything appended so
                // far. Latin-1 counts one byte per char.
                kaydirmalar[nesne.Key] = pdf.Length + L.GetByteCount(sb.ToString());
                // A rewritten object keeps its generation, since the references to it name that
                // generation; new objects get 0.
                kusaklar[nesne.Key] = nesne.Key < boyut ? Kusak(k, nesne.Key) : 0;
                sb.Append(nesne.Key).Append(' ').Append(kusaklar[nesne.Key]).Append(" obj\n").Append(nesne.Value).Append("\nendobj\n");
            }
            long xrefBas = pdf.Length + L.GetByteCount(sb.ToString());
            sb.Append("xref\n");
            // Yalnız yeni nesneleri olan parçalar (her biri kendi tablo başlığıyla):
            var kimlikler = new List<int>(kaydirmalar.Keys);
            kimlikler.Sort();
            // Groups runs of consecutive numbers into subsections, so keys 3, 4, 12 and 13 give
            // headers '3 2' and '12 2'. Each entry is 20 bytes: a ten-digit offset, a five-digit
            // generation, 'n' and CR LF.
            for (int a = 0; a < kimlikler.Count;)
            {
                int b = a;
                while (b + 1 < kimlikler.Count && kimlikler[b + 1] == kimlikler[b] + 1) b++;
                sb.Append(kimlikler[a]).Append(' ').Append(b - a + 1).Append('\n');
                for (int x = a; x <= b; x++)
                    sb.Append(kaydirmalar[kimlikler[x]].ToString("0000000000")).Append(' ').Append(kusaklar[kimlikler[x]].ToString("00000")).Append(" n\r\n");
                a = b + 1;
            }
            sb.Append("trailer\n<< /Size ").Append(yeniBoyut).Append(" /Root ").Append(root).Append(' ')
              .Append(rootm.Groups[2].Value).Append(" R /Prev ").Append(kayma);
            if (infom.Success) sb.Append(' ').Append(infom.Value);
            if (idm.Success) sb.Append(' ').Append(idm.Value);
            sb.Append(" >>\nstartxref\n").Append(xrefBas).Append("\n%%EOF\n");

            byte[] son = Birlestir(pdf, L.GetBytes(sb.ToString()));
            // Searching only the appended text skips any '/Contents <' inside the original file.
            // a2 becomes the absolute offset of '<'.
            string sonM = L.GetString(son, pdf.Length, son.Length - pdf.Length);
            int iCont = sonM.IndexOf("/Contents <", StringComparison.Ordinal);
            int a2 = pdf.Length + iCont + "/Contents ".Length;            // '<' konumu
            // Steps past the hex run and both angle brackets.
            long b1 = a2 + YER + 2;                                        // '>' sonrası
            long b2 = son.Length - b1;
            string br = "/ByteRange [0 " + a2 + " " + b1 + " " + b2 + "]";
            // Pads the real values with spaces before ']' to the placeholder's 47 characters so no
            // byte moves. With a2 = 1500, b1 is 1500 + 40000 + 2 = 41502.
            br = br.Substring(0, br.Length - 1).PadRight("/ByteRange [0 0000000000 0000000000 0000000000]".Length - 1) + "]";
            int iBr = sonM.IndexOf("/ByteRange [0 0000000000 0000000000 0000000000]", StringComparison.Ordinal);
            var brBytes = L.GetBytes(br);
            Buffer.BlockCopy(brBytes, 0, son, pdf.Length + iBr, brBytes.Length);

            // The signed bytes are everything before '<' and after '>', which are exactly the two
            // ranges named in /ByteRange.
            byte[] imzaVerisi = new byte[a2 + (int)b2];
            Buffer.BlockCopy(son, 0, imzaVerisi, 0, a2);
            Buffer.BlockCopy(son, (int)b1, imzaVerisi, a2, (int)b2);
            var cmsVeri = cms(imzaVerisi);
            string hex = BitConverter.ToString(cmsVeri).Replace("-", "");
            // A shorter hex leaves the remaining zeros inside the brackets as padding.
            if (hex.Length > YER) throw new KopruHatasi("İmza verisi ayrılan yere sığmadı");
            var hexB = L.GetBytes(hex);
            Buffer.BlockCopy(hexB, 0, son, a2 + 1, hexB.Length);
            return son;
        }

        private static byte[] Birlestir(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        // Mevcut sözlüğün kapanışından hemen önce yeni bir anahtar/değer çifti ekler (>> öncesi).
        private static string SonaEkle(string sozluk, string ek)
        {
            int kapanis = sozluk.LastIndexOf(">>", StringComparison.Ordinal);
            // Inserts before the last '>>', which for a string taken from Sozluk is the outer
            // close.
            return sozluk.Substring(0, kapanis) + " " + ek + " " + sozluk.Substring(kapanis);
        }

        // Onaltılı UTF-16 metin (alan adı ve nedeni Türkçedir); () ile yazılan metinde
        // Türkçe karakterler bozulur.
        private static string PdfMetin(string m)
        {
            // Produces a hex string of UTF-16BE text with a FEFF byte-order mark: 'Ş' gives
            // <FEFF015E>, and null gives <FEFF>.
            var sb = new StringBuilder("<FEFF");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(m ?? ""))
                sb.Append(b.ToString("X2"));
            return sb.Append('>').ToString();
        }

        // Sayfa ağacında ilk çocukları izleyerek ilk Page nesnesini bulur.
        private static int IlkSayfa(string s, int no, int derinlik)
        {
            if (derinlik > 32) throw new KopruHatasi("PDF sayfa ağacı çok derin");
            string sozluk = NesneSozlugu(s, no);
            // The \b keeps /Type /Pages from matching, so tree nodes fall through to their first
            // /Kids entry. Nesting deeper than 32 aborts.
            if (Regex.IsMatch(sozluk, @"/Type\s*/Page\b")) return no;
            var kids = Regex.Match(sozluk, @"/Kids\s*\[\s*(\d+)\s+\d+\s+R");
            if (!kids.Success) throw new KopruHatasi("PDF'te sayfa bulunamadı");
            return IlkSayfa(s, int.Parse(kids.Groups[1].Value), derinlik + 1);
        }

        // Bir nesnenin "obj" ile "endobj" arasındaki gövdesi.
        private static string NesneGovdesi(string s, int no)
        {
            // The lookbehind stops object 2 from matching '12 0 obj'. The last match is used
            // because later revisions appear further down the file.
            var eslesme = Regex.Matches(s, @"(?<![0-9])" + no + @"\s+\d+\s+obj\b");
            if (eslesme.Count == 0) throw new KopruHatasi("PDF nesnesi bulunamadı: " + no);
            int basi = eslesme[eslesme.Count - 1].Index + eslesme[eslesme.Count - 1].Length;
            int son = s.IndexOf("endobj", basi, StringComparison.Ordinal);
            return s.Substring(basi, son - basi);
        }

        // Bir nesnenin son tanımındaki kuşak (generation) numarası; dosyada yoksa 0.
        private static int Kusak(string s, int no)
        {
            // Uses the same search as NesneGovdesi but returns the captured generation of the last
            // definition.
            var eslesme = Regex.Matches(s, @"(?<![0-9])" + no + @"\s+(\d+)\s+obj\b");
            return eslesme.Count == 0 ? 0 : int.Parse(eslesme[eslesme.Count - 1].Groups[1].Value);
        }

        // Bir nesnenin sözlüğü: "obj"den sonraki ilk << ... >> (iç içe sözlükleri de sayar).
        private static string NesneSozlugu(string s, int no)
        {
            var eslesme = Regex.Matches(s, @"(?<![0-9])" + no + @"\s+\d+\s+obj\b");
            if (eslesme.Count == 0) throw new KopruHatasi("PDF nesnesi bulunamadı: " + no);
            // Takes the first '<<' after the last 'N G obj' header.
            int bas = s.IndexOf("<<", eslesme[eslesme.Count - 1].Index, StringComparison.Ordinal);
            return Sozluk(s, bas);
        }

        // << dan başlayan bir sözlüğü sonuna kadar (dizeleri ( ) ve onaltılıları <> saymadan)
        // alır; iç içe sözlükleri saymaya devam eder.
        private static string Sozluk(string s, int bas)
        {
            if (bas < 0) throw new KopruHatasi("PDF sözlüğü bulunamadı");
            int derinlik = 0, i = bas;
            // Tracks the depth of << and >> and returns the text from bas through the matching >>.
            // Literal strings are skipped with nesting and backslash escapes, and single-< hex
            // strings up to the next >, so brackets inside them are not counted.
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '(')
                {
                    int p = 1; i++;
                    while (i < s.Length && p > 0)
                    {
                        if (s[i] == '\\') { i++; }
                        else if (s[i] == '(') p++;
                        else if (s[i] == ')') p--;
                        i++;
                    }
                    continue;
                }
                if (c == '<' && i + 1 < s.Length && s[i + 1] == '<') { derinlik++; i += 2; continue; }
                if (c == '>' && i + 1 < s.Length && s[i + 1] == '>')
                {
                    derinlik--; i += 2;
                    if (derinlik == 0) return s.Substring(bas, i - bas);
                    continue;
                }
                if (c == '<')
                {
                    int kapanis = s.IndexOf('>', i);
                    i = kapanis < 0 ? s.Length : kapanis + 1;
                    continue;
                }
                i++;
            }
            throw new KopruHatasi("PDF sözlüğü kapanmıyor");
        }
    }
}
