/*
 * Builds the signing bridge's Windows Forms dialogs around signing candidates, each pairing a
 * certificate with either a token slot or the Windows certificate store. Onay shows which site
 * wants to sign which document and fills a certificate list through the caller's function, first
 * on Load and again on each "Yeniden ara" click. It returns the chosen candidate or null. Pin asks
 * for a token PIN and picks a warning from the token's flags, and Liste reports the candidates in
 * a message box. Each dialog comes from Yeni, is shown modally and is disposed before its method
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;

namespace GalnoVo.Kopru
{
    /// <summary>
    /// Receives the bytes to be signed and returns the produced bytes.
    /// </summary>
    public delegate byte[] CmsUretici(byte[] imzalanacak);

    /// <summary>
    /// One selectable signing certificate; the list rows, PIN prompt and summary read only its
    /// computed properties.
    /// </summary>
    public class Aday
    {
        public X509Certificate2 Sertifika;
        public TokenSertifikasi Token;  /* null = Windows sertifika deposu */
        public bool Nitelikli;
        public string Kaynak
        {
            get
            {
                // Prefers the token label; an empty label falls back to the file name of the
                // driver module path.
                if (Token != null)
                    return "Token: " + (Token.Etiket.Length > 0 ? Token.Etiket : Path.GetFileName(Token.Modul));
                return "Windows sertifika deposu";
            }
        }
        /// <summary>
        /// Simple name of the subject; Veren below passes true to get the issuer's simple name
        /// instead.
        /// </summary>
        public string Ad { get { return Sertifika.GetNameInfo(X509NameType.SimpleName, false); } }
        public string Veren { get { return Sertifika.GetNameInfo(X509NameType.SimpleName, true); } }
    }

    public static class Pencereler
    {
        private static readonly Font BASLIK = new Font("Segoe UI", 12, FontStyle.Bold);
        private static readonly Font YAZI = new Font("Segoe UI", 9.5f);

        /// <summary>
        /// Shared setup for every dialog here: a fixed, non-resizable client area of the given
        /// width and height, centred and kept above other windows.
        /// </summary>
        private static Form Yeni(string baslik, int g, int y)
        {
            Form f = new Form();
            f.Text = baslik; f.ClientSize = new Size(g, y);
            f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen; f.TopMost = true; f.Font = YAZI;
            f.Icon = SystemIcons.Shield; f.ShowInTaskbar = true;
            f.Shown += delegate { f.Activate(); };   /* tarayıcı penceresinin üstüne gelsin */
            return f;
        }

        /* onay penceresi: aday seçilir; null = vazgeç */
        public static Aday Onay(string koken, string belge, int kb, Func<List<Aday>> adaylariGetir)
        {
            Form f = Yeni("GalnoVo İmza Köprüsü", 600, 430);
            Label b = new Label();
            b.Text = "İmza isteği"; b.Font = BASLIK; b.Location = new Point(16, 14); b.AutoSize = true;
            Label a = new Label();
            // koken must be an absolute URI, because only its host is shown and new Uri throws
            // otherwise; kb is printed exactly as given.
            a.Text = new Uri(koken).Host + " şu belgeyi e-imzanızla imzalamak istiyor:\r\n"
                   + belge + " (" + kb + " KB)";
            a.Location = new Point(16, 46); a.Size = new Size(568, 40);

            ListView l = new ListView();
            l.View = View.Details; l.FullRowSelect = true; l.MultiSelect = false; l.HideSelection = false;
            l.Location = new Point(16, 92); l.Size = new Size(568, 210);
            l.Columns.Add("Sertifika sahibi", 170); l.Columns.Add("Veren", 160);
            l.Columns.Add("Son geçerlilik", 95); l.Columns.Add("Yer", 135);

            // Notice shown instead of rows when nothing is found; it overlaps the list's area (y
            // 150 to 210 inside the list's 92 to 302), which is why it is brought to the front
            // below.
            Label bos = new Label();
            bos.Text = "Takılı e-imza bulunamadı. E-imzanızı takın; sağlayıcınızın sürücüsünün kurulu olduğundan emin olun, sonra \"Yeniden ara\"ya basın.";
            bos.Location = new Point(28, 150); bos.Size = new Size(540, 60);
            bos.ForeColor = Color.FromArgb(0xB2, 0x6A, 0x00); bos.Visible = false;

            Label not = new Label();
            not.Text = "PIN'iniz yalnız e-imza sürücünüzün ya da bu köprünün penceresine girilir; siteye gönderilmez, saklanmaz.";
            not.Location = new Point(16, 310); not.Size = new Size(568, 36); not.ForeColor = Color.DimGray;

            Button yeniden = new Button(); yeniden.Text = "Yeniden ara"; yeniden.Location = new Point(16, 378); yeniden.Size = new Size(120, 34);
            Button iptal = new Button(); iptal.Text = "Vazgeç"; iptal.Location = new Point(352, 378); iptal.Size = new Size(110, 34);
            iptal.DialogResult = DialogResult.Cancel;
            Button imz = new Button(); imz.Text = "İmzala"; imz.Location = new Point(472, 378); imz.Size = new Size(112, 34);
            imz.DialogResult = DialogResult.OK; imz.Font = new Font(YAZI, FontStyle.Bold);

            // Replaced on every refill; the chosen candidate is read back from the selected row's
            // Tag, not from this list.
            List<Aday> adaylar = null;
            // Runs on the UI thread, so a slow search blocks the dialog until it returns.
            // Selecting the first row lets Enter sign with it right away; an empty result shows
            // the notice and disables İmzala, so OK cannot be chosen.
            Action doldur = delegate
            {
                Cursor.Current = Cursors.WaitCursor;
                adaylar = adaylariGetir();
                l.Items.Clear();
                foreach (Aday x in adaylar)
                {
                    ListViewItem i = new ListViewItem(x.Ad + (x.Nitelikli ? "  (nitelikli)" : ""));
                    i.SubItems.Add(x.Veren);
                    i.SubItems.Add(x.Sertifika.NotAfter.ToString("dd.MM.yyyy"));
                    i.SubItems.Add(x.Kaynak);
                    i.Tag = x;
                    l.Items.Add(i);
                }
                if (l.Items.Count > 0) l.Items[0].Selected = true;
                bos.Visible = l.Items.Count == 0;
                imz.Enabled = l.Items.Count > 0;
                Cursor.Current = Cursors.Default;
            };
            yeniden.Click += delegate { doldur(); };
            // Double-click acts like İmzala, but only when a row is selected.
            l.DoubleClick += delegate { if (l.SelectedItems.Count > 0) { f.DialogResult = DialogResult.OK; f.Close(); } };

            f.Controls.AddRange(new Control[] { b, a, bos, l, not, yeniden, iptal, imz });
            bos.BringToFront();
            f.AcceptButton = imz; f.CancelButton = iptal;
            // Filling on Load means the caller's search runs as the dialog opens, not while the
            // controls are being built.
            f.Load += delegate { doldur(); };
            try
            {
                // Cancel, closing the window, or OK with no row selected all yield null.
                if (f.ShowDialog() != DialogResult.OK || l.SelectedItems.Count == 0) return null;
                return (Aday)l.SelectedItems[0].Tag;
            }
            // ShowDialog does not dispose the form; the bold font is the dialog's own too.
            finally { f.Dispose(); imz.Font.Dispose(); }
        }

        /// <summary>
        /// The candidate must have a Token, since its flags are read at once. A non-null hata
        /// replaces the flag-based hint; otherwise the final-try flag wins over the count-low flag,
        /// and with neither set the hint is empty. Returns the typed text, or null when cancelled.
        /// </summary>
        public static string Pin(Aday x, string hata)
        {
            Form f = Yeni("E-imza PIN", 420, 230);
            uint bayrak = x.Token.Bayrak;
            string ipucu = hata != null ? hata
                : ((bayrak & Pkcs11.CKF_PIN_FINAL_TRY) != 0 ? "Son deneme hakkınız: yanlış girilirse PIN kilitlenir."
                : ((bayrak & Pkcs11.CKF_PIN_COUNT_LOW) != 0 ? "Daha önce yanlış PIN girilmiş; dikkatli girin." : ""));

            Label ad = new Label(); ad.Text = x.Ad; ad.Font = BASLIK; ad.Location = new Point(16, 14);
            ad.Size = new Size(388, 26);
            Label k = new Label(); k.Text = x.Kaynak + " için PIN'inizi girin."; k.Location = new Point(16, 46); k.Size = new Size(388, 22);
            TextBox t = new TextBox(); t.UseSystemPasswordChar = true; t.Location = new Point(16, 74); t.Size = new Size(388, 26);
            t.MaxLength = 32;
            Label i = new Label(); i.Text = ipucu; i.Location = new Point(16, 108); i.Size = new Size(388, 40);
            i.ForeColor = Color.FromArgb(0xC4, 0x33, 0x2B);
            Button v = new Button(); v.Text = "Vazgeç"; v.Location = new Point(176, 180); v.Size = new Size(110, 34); v.DialogResult = DialogResult.Cancel;
            Button imz = new Button(); imz.Text = "İmzala"; imz.Location = new Point(294, 180); imz.Size = new Size(110, 34); imz.DialogResult = DialogResult.OK;
            f.Controls.AddRange(new Control[] { ad, k, t, i, v, imz });
            f.AcceptButton = imz; f.CancelButton = v;
            // Focus is set after Shown so typing goes straight into the PIN box.
            f.Shown += delegate { t.Focus(); };
            string s = f.ShowDialog() == DialogResult.OK ? t.Text : null;
            // The box is emptied before disposal so the PIN text does not stay in the control.
            t.Text = "";
            f.Dispose();
            return s;
        }

        /// <summary>
        /// An empty list gives a guidance message and stops; otherwise one bullet per candidate
        /// with name, qualified marker, issuer, expiry date as dd.MM.yyyy and source.
        /// </summary>
        public static void Liste(List<Aday> liste)
        {
            if (liste.Count == 0)
            {
                MessageBox.Show("Takılı e-imza bulunamadı.\r\n\r\nE-imzanızı takın ve sağlayıcınızın (Kamu SM, E-Güven, E-Tuğra, TÜRKTRUST…) sürücüsünün kurulu olduğundan emin olun.",
                    "GalnoVo İmza Köprüsü", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            StringBuilder s = new StringBuilder("Bu bilgisayarda imza atılabilecek sertifikalar:\r\n\r\n");
            foreach (Aday x in liste)
                s.Append("• ").Append(x.Ad).Append(x.Nitelikli ? " (nitelikli)" : "")
                 .Append("\r\n   ").Append(x.Veren).Append(" · ").Append(x.Sertifika.NotAfter.ToString("dd.MM.yyyy"))
                 .Append(" · ").Append(x.Kaynak).Append("\r\n");
            MessageBox.Show(s.ToString(), "GalnoVo İmza Köprüsü", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
