/*
 * Loads a PKCS#11 driver DLL at run time and calls it through delegates bound to its exports, to
 * list token certificates and sign with the matching private key. The constructor resolves every
 * needed entry point and initialises the library; Dispose finalises and unloads it, so one
 * instance owns one loaded driver. Sertifikalar opens a session per slot with a token and records
 * each certificate's slot, label, flags and CKA_ID. Imzala opens a new session on that slot, logs
 * in, finds the key by that CKA_ID and signs through Imza.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace GalnoVo.Kopru
{
    /* ---------------- PKCS#11 ---------------- */
    public sealed class Pkcs11 : IDisposable
    {
        private const uint CKR_OK = 0x00000000, CKR_ALREADY_INIT = 0x191,
            CKR_USER_ALREADY_LOGGED_IN = 0x100, CKR_PIN_INCORRECT = 0xA0, CKR_PIN_LOCKED = 0xA4,
            CKR_MECHANISM_INVALID = 0x70, CKR_FUNCTION_CANCELED = 0x50, CKR_PIN_LEN_RANGE = 0xA2;
        private const uint CKA_CLASS = 0x0, CKA_VALUE = 0x11, CKA_ID = 0x102, CKA_KEY_TYPE = 0x100;
        private const uint CKO_CERTIFICATE = 1, CKO_PRIVATE_KEY = 3, CKK_EC = 3;
        /// <summary>
        /// SHA-256 with RSA PKCS#1 v1.5 hashed on the token, plain RSA PKCS#1 v1.5 over
        /// caller-built data, and raw ECDSA over a given hash.
        /// </summary>
        private const uint CKM_RSA_PKCS = 0x1, CKM_SHA256_RSA_PKCS = 0x40, CKM_ECDSA = 0x1041;
        // token bayrakları
        public const uint CKF_PROTECTED_AUTH = 0x100, CKF_PIN_COUNT_LOW = 0x10000,
            CKF_PIN_FINAL_TRY = 0x20000, CKF_PIN_LOCKED = 0x40000;

        /* Yaygın suruculer */
        public static readonly string[] BILINEN = new string[] {
            "akisp11.dll",
            "eTPKCS11.dll",
            "aetpkss1.dll",
            "gclib.dll",
            "IDPrimePKCS1164.dll",
            "acospkcs11.dll",
            "eps2003csp11.dll",
            "opensc-pkcs11.dll"
        };

        /// <summary>
        /// Each delegate mirrors a PKCS#11 entry point with the cdecl convention; CK_ULONG values
        /// and handles are declared as uint, matching their 32-bit size on Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Ptr(IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_SlotList(byte varMi, [Out] uint[] l, ref uint n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_TokenInfo(uint yuva, IntPtr bilgi);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Open(uint yuva, uint bayrak, IntPtr a, IntPtr b, out uint oturum);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_U(uint oturum);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Login(uint oturum, uint tur, byte[] pin, uint n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_FindInit(uint oturum, IntPtr sablon, uint n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Find(uint oturum, [Out] uint[] l, uint en, out uint n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Attr(uint oturum, uint nesne, IntPtr sablon, uint n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_SignInit(uint oturum, IntPtr mek, uint anahtar);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint F_Sign(uint oturum, byte[] veri, uint n, byte[] imza, ref uint imzaN);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string ad);
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr m, string ad);
        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr m);

        private readonly IntPtr m;
        public readonly string Yol;
        private F_Ptr cInit; private F_Ptr cFinal; private F_SlotList cSlots; private F_TokenInfo cTokenInfo;
        private F_Open cOpen; private F_U cClose; private F_U cLogout; private F_U cFindFinal;
        private F_Login cLogin; private F_FindInit cFindInit; private F_Find cFind; private F_Attr cAttr;
        private F_SignInit cSignInit; private F_Sign cSign;

        /// <summary>
        /// Collects each known file name that exists in the system folder, then every line of the
        /// optional list file that is non-blank after trimming, does not start with #, names an
        /// existing file and is not already listed. Errors while reading the list file are
        /// swallowed, so the system-folder results still return.
        /// </summary>
        public static List<string> Moduller(string ekDosya)
        {
            List<string> l = new List<string>();
            string sistem = Environment.GetFolderPath(Environment.SpecialFolder.System);
            foreach (string a in BILINEN)
            {
                string yol = Path.Combine(sistem, a);
                if (File.Exists(yol)) l.Add(yol);
            }
            try
            {
                if (ekDosya != null && File.Exists(ekDosya))
                    foreach (string s in File.ReadAllLines(ekDosya))
                    {
                        string k = s.Trim();
                        if (k.Length > 0 && !k.StartsWith("#") && File.Exists(k) && !l.Contains(k)) l.Add(k);
                    }
            }
            catch { }
            return l;
        }

        /// <summary>
        /// A missing export throws with the function name and driver path.
        /// </summary>
        private T Al<T>(string ad) where T : class
        {
            IntPtr p = GetProcAddress(m, ad);
            if (p == IntPtr.Zero) throw new KopruHatasi("Sürücüde " + ad + " yok: " + Yol);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// All fourteen functions are resolved before C_Initialize runs with a null argument, so a
        /// driver lacking any of them is rejected without being initialised; an already initialised
        /// library is accepted.
        /// </summary>
        public Pkcs11(string yol)
        {
            Yol = yol;
            m = LoadLibrary(yol);
            if (m == IntPtr.Zero) throw new KopruHatasi("Sürücü yüklenemedi: " + yol);
            try
            {
                cInit = Al<F_Ptr>("C_Initialize"); cFinal = Al<F_Ptr>("C_Finalize");
                cSlots = Al<F_SlotList>("C_GetSlotList"); cTokenInfo = Al<F_TokenInfo>("C_GetTokenInfo");
                cOpen = Al<F_Open>("C_OpenSession"); cClose = Al<F_U>("C_CloseSession");
                cLogin = Al<F_Login>("C_Login"); cLogout = Al<F_U>("C_Logout");
                cFindInit = Al<F_FindInit>("C_FindObjectsInit"); cFind = Al<F_Find>("C_FindObjects");
                cFindFinal = Al<F_U>("C_FindObjectsFinal"); cAttr = Al<F_Attr>("C_GetAttributeValue");
                cSignInit = Al<F_SignInit>("C_SignInit"); cSign = Al<F_Sign>("C_Sign");
                uint r = cInit(IntPtr.Zero);
                if (r != CKR_OK && r != CKR_ALREADY_INIT)
                    throw new KopruHatasi("Sürücü başlatılamadı (0x" + r.ToString("X") + ")");
            }
            // A constructor that throws is never disposed, so the library is freed here.
            catch { FreeLibrary(m); throw; }
        }

        public void Dispose()
        {
            try { cFinal(IntPtr.Zero); } catch { }
            FreeLibrary(m);
        }

        /// <summary>
        /// Wrong and out-of-range PINs share the code "pin", a locked PIN gives "pin_kilit" and a
        /// cancelled operation "iptal"; any other non-zero code throws with ne and the code in hex.
        /// </summary>
        private static void Denetle(uint r, string ne)
        {
            if (r == CKR_OK) return;
            if (r == CKR_PIN_INCORRECT) throw new KopruHatasi("pin", "PIN yanlış");
            if (r == CKR_PIN_LOCKED) throw new KopruHatasi("pin_kilit", "PIN kilitlendi; e-imza sağlayıcınızdan PUK ile açın");
            if (r == CKR_PIN_LEN_RANGE) throw new KopruHatasi("pin", "PIN uzunluğu geçersiz");
            if (r == CKR_FUNCTION_CANCELED) throw new KopruHatasi("iptal", "İmza iptal edildi");
            throw new KopruHatasi(ne + " başarısız (PKCS#11 0x" + r.ToString("X") + ")");
        }

        /// <summary>
        /// One attribute entry as written here: 4-byte type, value pointer, 4-byte length, packed
        /// without padding, so 12 bytes in a 32-bit process and 16 in a 64-bit one.
        /// </summary>
        private static int AttrBoy { get { return 4 + IntPtr.Size + 4; } }
        private static byte[] U32(uint v) { return BitConverter.GetBytes(v); }

        /* [tur sırası] ile nesne ara: hangi nesneler (handle'lar) dönerse onlar */
        private List<uint> Bul(uint oturum, uint[] turler, byte[][] degerler)
        {
            List<uint> sonuc = new List<uint>();
            using (Sablon s = new Sablon(turler, degerler))
            {
                Denetle(cFindInit(oturum, s.P, (uint)s.N), "Nesne arama");
                uint[] buf = new uint[32]; uint n;
                // Reads in batches of 32 until a batch comes back short: 70 matches take calls
                // returning 32, 32 and 6, while exactly 32 needs one more call returning 0.
                do
                {
                    Denetle(cFind(oturum, buf, 32, out n), "Nesne arama");
                    for (int i = 0; i < n; i++) sonuc.Add(buf[i]);
                } while (n == 32);
                cFindFinal(oturum);
            }
            return sonuc;
        }

        /* belirli bir öznitelik (bayt dizisi); tk sorgu modu */
        private byte[] Oznitelik(uint oturum, uint nesne, uint tur)
        {
            // Two-call read: the first call, with a null value pointer, only fills in the length;
            // then a buffer of that size is attached and the call repeated.
            using (Sablon s = new Sablon(new uint[] { tur }, null))
            {
                if (cAttr(oturum, nesne, s.P, 1) != CKR_OK) return null;
                uint n = s.Uzunluk(0);
                // An empty value, or the all-ones length that PKCS#11 uses for unavailable
                // information, yields null, as does any failed call.
                if (n == 0 || n == uint.MaxValue) return null;
                IntPtr p = s.Ayir(0, n);
                s.Yaz(0, tur, p, n);
                if (cAttr(oturum, nesne, s.P, 1) != CKR_OK) return null;
                byte[] r = new byte[(int)n];
                Marshal.Copy(p, r, 0, (int)n);
                return r;
            }
        }

        /// <summary>
        /// Owns the unmanaged attribute array and every value buffer placed in it; Dispose frees
        /// them all, so pointers taken from it are valid only inside its using block.
        /// </summary>
        private sealed class Sablon : IDisposable
        {
            public IntPtr P; public int N;
            private readonly List<IntPtr> ayrilan = new List<IntPtr>();
            public Sablon(uint[] turler, byte[][] degerler)
            {
                N = turler.Length; P = Marshal.AllocHGlobal(AttrBoy * N);
                for (int i = 0; i < N; i++)
                {
                    IntPtr d = IntPtr.Zero; int n = 0;
                    // A null list or entry leaves a null pointer with length 0; a zero-length
                    // value still gets a 1-byte buffer so the allocation is never empty.
                    if (degerler != null && degerler[i] != null)
                    {
                        n = degerler[i].Length;
                        d = Marshal.AllocHGlobal(Math.Max(1, n));
                        Marshal.Copy(degerler[i], 0, d, n);
                        ayrilan.Add(d);
                    }
                    Yaz(i, turler[i], d, (uint)n);
                }
            }
            /// <summary>
            /// Entry i starts at P + AttrBoy * i, so in a 64-bit process entry 2 starts at byte 32,
            /// with its pointer at 36 and its length at 44.
            /// </summary>
            public void Yaz(int i, uint tur, IntPtr deger, uint n)
            {
                IntPtr p = P + AttrBoy * i;
                Marshal.WriteInt32(p, (int)tur); Marshal.WriteIntPtr(p + 4, deger);
                Marshal.WriteInt32(p + 4 + IntPtr.Size, (int)n);
            }
            public uint Uzunluk(int i) { return (uint)Marshal.ReadInt32(P + AttrBoy * i + 4 + IntPtr.Size); }
            public IntPtr Ayir(int i, uint n)
            {
                IntPtr p = Marshal.AllocHGlobal((int)Math.Max(1u, n));
                ayrilan.Add(p); return p;
            }
            public void Dispose()
            {
                foreach (IntPtr p in ayrilan) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(P);
            }
        }

        /// <summary>
        /// Returns an empty list when the slot count cannot be read or is 0; slots whose session
        /// fails to open and certificates whose value is missing or does not parse are skipped.
        /// </summary>
        public List<TokenSertifikasi> Sertifikalar()
        {
            List<TokenSertifikasi> r = new List<TokenSertifikasi>();
            uint n = 0;
            // Argument 1 asks only for slots with a token present; the first call gets the count,
            // the second fills the array.
            if (cSlots(1, null, ref n) != CKR_OK || n == 0) return r;
            uint[] yuvalar = new uint[n];
            Denetle(cSlots(1, yuvalar, ref n), "Yuva listesi");
            for (int yi = 0; yi < n; yi++)
            {
                string etiket = ""; uint bayrak = 0;
                // The label is the first 32 space-padded bytes, trimmed of spaces and NULs; the
                // flags word is read at byte 96 of the standard token info layout.
                IntPtr bilgi = Marshal.AllocHGlobal(1024);
                try
                {
                    if (cTokenInfo(yuvalar[yi], bilgi) == CKR_OK)
                    {
                        byte[] lbl = new byte[32]; Marshal.Copy(bilgi, lbl, 0, 32);
                        etiket = Encoding.UTF8.GetString(lbl).Trim(' ', '\0');
                        bayrak = (uint)Marshal.ReadInt32(bilgi + 64 + 32);
                    }
                }
                finally { Marshal.FreeHGlobal(bilgi); }

                uint oturum;
                if (cOpen(yuvalar[yi], 4 /*CKF_SERIAL_SESSION*/, IntPtr.Zero, IntPtr.Zero, out oturum) != CKR_OK) continue;
                try
                {
                    List<uint> cks = Bul(oturum, new uint[] { CKA_CLASS }, new byte[][] { U32(CKO_CERTIFICATE) });
                    foreach (uint c in cks)
                    {
                        byte[] der = Oznitelik(oturum, c, CKA_VALUE);
                        if (der == null) continue;
                        X509Certificate2 x;
                        try { x = new X509Certificate2(der); } catch { continue; }
                        // Kimlik stays null when the certificate has no readable CKA_ID; Imzala
                        // then falls back to the first private key.
                        r.Add(new TokenSertifikasi
                        {
                            Modul = Yol, Yuva = yuvalar[yi], Etiket = etiket, Sertifika = x,
                            Kimlik = Oznitelik(oturum, c, CKA_ID),
                            PinPad = (bayrak & CKF_PROTECTED_AUTH) != 0, Bayrak = bayrak
                        });
                    }
                }
                finally { cClose(oturum); }
            }
            return r;
        }

        /* Özel anahtarla imzala. ec = true ise ham (r||s) imza Cms.EcDer ile sarılır */
        public byte[] Imzala(TokenSertifikasi t, string pin, byte[] veri, out bool ec)
        {
            uint oturum;
            Denetle(cOpen(t.Yuva, 4, IntPtr.Zero, IntPtr.Zero, out oturum), "Oturum");
            try
            {
                // A null PIN goes down as a null pointer with length 0; the encoded bytes are
                // zeroed right after the login, whatever its result.
                byte[] p = pin == null ? null : Encoding.UTF8.GetBytes(pin);
                try
                {
                    uint r = cLogin(oturum, 1 /*CKU_USER*/, p, (uint)(p == null ? 0 : p.Length));
                    if (r != CKR_USER_ALREADY_LOGGED_IN) Denetle(r, "PIN girişi");
                }
                finally { if (p != null) Array.Clear(p, 0, p.Length); }

                /* özel anahtar: sertifikanın kimliği (CKA_ID) önce, değilse ilk özel anahtar */
                var anahtarlar = t.Kimlik != null
                    ? Bul(oturum, new uint[] { CKA_CLASS, CKA_ID },
                          new byte[][] { U32(CKO_PRIVATE_KEY), t.Kimlik })
                    : new List<uint>();
                // Falls back to the first private key the driver lists when the CKA_ID search
                // finds none or there is no CKA_ID.
                if (anahtarlar.Count == 0)
                    anahtarlar = Bul(oturum, new uint[] { CKA_CLASS }, new byte[][] { U32(CKO_PRIVATE_KEY) });
                if (anahtarlar.Count == 0) throw new KopruHatasi("Tokenda bu sertifikanın anahtarı bulunamadı");

                // A missing key type counts as not EC, so such keys take the RSA path.
                byte[] ktAt = Oznitelik(oturum, anahtarlar[0], CKA_KEY_TYPE);
                ec = ktAt != null && BitConverter.ToUInt32(ktAt, 0) == CKK_EC;

                byte[] hash;
                // Both the ECDSA path and the RSA fallback sign this hash rather than the data
                // itself.
                using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(veri);

                if (ec)
                    return Cms.EcDer(Imza(oturum, anahtarlar[0], CKM_ECDSA, hash));

                // Only the "mekanizma" code from Imza leads to the fallback; any other error
                // propagates.
                try { return Imza(oturum, anahtarlar[0], CKM_SHA256_RSA_PKCS, veri); }
                catch (KopruHatasi e)
                {
                    if (e.Kod != "mekanizma") throw;
                    /* bazı sürücülerde SHA256-RSA-PKCS yok; PKCS#1 1.5 özeti elle */
                    byte[] onek = { 0x30,0x31,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x01,0x05,0x00,0x04,0x20 };
                    // The 19-byte onek prefix followed by the 32-byte hash gives a 51-byte block
                    // for plain RSA signing.
                    byte[] di = new byte[onek.Length + hash.Length];
                    Buffer.BlockCopy(onek, 0, di, 0, onek.Length);
                    Buffer.BlockCopy(hash, 0, di, onek.Length, hash.Length);
                    return Imza(oturum, anahtarlar[0], CKM_RSA_PKCS, di);
                }
            }
            finally { try { cLogout(oturum); } catch { } cClose(oturum); }
        }

        /// <summary>
        /// The mechanism is passed with a null parameter and zero length; unsupported mechanism or
        /// parameter codes become the "mekanizma" error Imzala catches.
        /// </summary>
        private byte[] Imza(uint oturum, uint anahtar, uint mekanizma, byte[] veri)
        {
            IntPtr mek = Marshal.AllocHGlobal(4 + IntPtr.Size + 4);
            try
            {
                Marshal.WriteInt32(mek, (int)mekanizma);
                Marshal.WriteIntPtr(mek + 4, IntPtr.Zero); Marshal.WriteInt32(mek + 4 + IntPtr.Size, 0);
                uint r = cSignInit(oturum, mek, anahtar);
                if (r == CKR_MECHANISM_INVALID || r == 0x71 /*CKR_MECHANISM_PARAM_INVALID*/)
                    throw new KopruHatasi("mekanizma", "Mekanizma desteklenmiyor");
                Denetle(r, "İmza başlatma");
                uint n = 0;
                // The first C_Sign, with a null buffer, only reports the size; if the second call
                // reports fewer bytes than reserved, the result is trimmed to that count.
                Denetle(cSign(oturum, veri, (uint)veri.Length, null, ref n), "İmza");
                byte[] imza = new byte[n];
                Denetle(cSign(oturum, veri, (uint)veri.Length, imza, ref n), "İmza");
                if (n != imza.Length) { byte[] k = new byte[n]; Buffer.BlockCopy(imza, 0, k, 0, (int)n); imza = k; }
                return imza;
            }
            finally { Marshal.FreeHGlobal(mek); }
        }
    }
}
