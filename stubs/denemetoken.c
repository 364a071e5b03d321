/* Stand-in for an e-signature token and its PKCS#11 driver: there is no token device here.
 * It speaks exactly the ABI that src/Pkcs11.cs binds (every CK_ULONG 32 bits, CK_ATTRIBUTE and
 * CK_MECHANISM packed with no padding, flags at offset 96 of CK_TOKEN_INFO, cdecl) and has only
 * the 14 functions that Pkcs11.cs binds. One slot holds one token with one certificate and its
 * private key; the signing is handed to OpenSSL's libcrypto. Settings (environment variables):
 *   DENEME_TOKEN_SERTIFIKA  PEM file of the certificate
 *   DENEME_TOKEN_ANAHTAR    PEM file of its private key (RSA or EC)
 *   DENEME_TOKEN_ETIKET     token label
 *   DENEME_TOKEN_PIN        the user PIN
 *   DENEME_TOKEN_PINPAD=1   a pin-pad reader (CKF_PROTECTED_AUTH; login with no PIN accepted)
 *   DENEME_TOKEN_SHA256_YOK=1  refuse CKM_SHA256_RSA_PKCS with CKR_MECHANISM_INVALID */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pem.h>
#include <openssl/evp.h>
#include <openssl/x509.h>
#include <openssl/ecdsa.h>

typedef uint32_t UL;
#pragma pack(push, 1)
typedef struct { UL tur; void *deger; UL uzunluk; } Oznitelik;
typedef struct { UL tur; void *param; UL uzunluk; } Mekanizma;
#pragma pack(pop)

enum {
    CKR_OK = 0, CKR_GENERAL_ERROR = 5, CKR_FUNCTION_FAILED = 6,
    CKR_ATTRIBUTE_TYPE_INVALID = 0x12, CKR_KEY_HANDLE_INVALID = 0x60, CKR_MECHANISM_INVALID = 0x70,
    CKR_OBJECT_HANDLE_INVALID = 0x82, CKR_OPERATION_NOT_INITIALIZED = 0x91, CKR_PIN_INCORRECT = 0xA0,
    CKR_SESSION_HANDLE_INVALID = 0xB3, CKR_SLOT_ID_INVALID = 3, CKR_USER_ALREADY_LOGGED_IN = 0x100,
    CKR_USER_NOT_LOGGED_IN = 0x101, CKR_BUFFER_TOO_SMALL = 0x150, CKR_NOT_INITIALIZED = 0x190,
    CKR_ALREADY_INITIALIZED = 0x191
};
enum { CKA_CLASS = 0, CKA_VALUE = 0x11, CKA_KEY_TYPE = 0x100, CKA_ID = 0x102 };
enum { CKM_RSA_PKCS = 1, CKM_SHA256_RSA_PKCS = 0x40, CKM_ECDSA = 0x1041 };
enum { CKK_RSA = 0, CKK_EC = 3, OTURUM_EN = 16 };

typedef struct { UL tur; unsigned char *deger; UL uzunluk; } Ozellik;
typedef struct { Ozellik o[3]; int n; int gizli; } Nesne;  /* handle = index + 1 */

static int basladi, girildi, pinpad, sha256yok;
static EVP_PKEY *anahtar;
static unsigned char *sertDer, kimlik[20];
static UL sinif[2] = { 1 /*CKO_CERTIFICATE*/, 3 /*CKO_PRIVATE_KEY*/ }, anahtarTuru;
static Nesne nesneler[2];
static struct { int acik, bulunan[2], nBulunan, aranan; UL mekanizma; } oturumlar[OTURUM_EN];

static const char *ayar(const char *ad) { const char *d = getenv(ad); return d ? d : ""; }

static void ekle(Nesne *n, UL tur, void *deger, UL uzunluk)
{
    n->o[n->n].tur = tur; n->o[n->n].deger = deger; n->o[n->n].uzunluk = uzunluk; n->n++;
}

UL C_Initialize(void *a)
{
    (void)a;
    if (basladi) return CKR_ALREADY_INITIALIZED;
    FILE *f = fopen(ayar("DENEME_TOKEN_SERTIFIKA"), "r");
    X509 *x = f ? PEM_read_X509(f, NULL, NULL, NULL) : NULL;
    if (f) fclose(f);
    f = fopen(ayar("DENEME_TOKEN_ANAHTAR"), "r");
    anahtar = f ? PEM_read_PrivateKey(f, NULL, NULL, NULL) : NULL;
    if (f) fclose(f);
    if (!x || !anahtar) { X509_free(x); EVP_PKEY_free(anahtar); anahtar = NULL; return CKR_GENERAL_ERROR; }
    sertDer = NULL;
    int n = i2d_X509(x, &sertDer);
    unsigned int kn = sizeof kimlik;
    X509_pubkey_digest(x, EVP_sha1(), kimlik, &kn);  /* certificate and key share this CKA_ID */
    X509_free(x);
    anahtarTuru = EVP_PKEY_get_base_id(anahtar) == EVP_PKEY_EC ? CKK_EC : CKK_RSA;
    memset(nesneler, 0, sizeof nesneler);
    ekle(&nesneler[0], CKA_CLASS, &sinif[0], 4); ekle(&nesneler[0], CKA_VALUE, sertDer, (UL)n);
    ekle(&nesneler[0], CKA_ID, kimlik, sizeof kimlik);
    ekle(&nesneler[1], CKA_CLASS, &sinif[1], 4); ekle(&nesneler[1], CKA_KEY_TYPE, &anahtarTuru, 4);
    ekle(&nesneler[1], CKA_ID, kimlik, sizeof kimlik);
    nesneler[1].gizli = 1;  /* a private key is seen only after login */
    pinpad = strcmp(ayar("DENEME_TOKEN_PINPAD"), "1") == 0;
    sha256yok = strcmp(ayar("DENEME_TOKEN_SHA256_YOK"), "1") == 0;
    girildi = 0;
    memset(oturumlar, 0, sizeof oturumlar);
    basladi = 1;
    return CKR_OK;
}

UL C_Finalize(void *a)
{
    (void)a;
    if (!basladi) return CKR_NOT_INITIALIZED;
    EVP_PKEY_free(anahtar); anahtar = NULL;
    OPENSSL_free(sertDer); sertDer = NULL;
    basladi = 0;
    return CKR_OK;
}

UL C_GetSlotList(uint8_t varMi, UL *liste, UL *n)
{
    (void)varMi;
    if (!basladi) return CKR_NOT_INITIALIZED;
    if (liste) { if (*n < 1) { *n = 1; return CKR_BUFFER_TOO_SMALL; } liste[0] = 0; }
    *n = 1;
    return CKR_OK;
}

UL C_GetTokenInfo(UL yuva, unsigned char *bilgi)
{
    if (!basladi) return CKR_NOT_INITIALIZED;
    if (yuva != 0) return CKR_SLOT_ID_INVALID;
    /* label[32] manufacturerID[32] model[16] serialNumber[16] flags ulMaxSessionCount ... */
    memset(bilgi, 0, 160);
    memset(bilgi, ' ', 96);
    const char *etiket = ayar("DENEME_TOKEN_ETIKET"), *alanlar[] = { "GalnoVo deneme", "Deneme token", "0001" };
    memcpy(bilgi, etiket, strlen(etiket) < 32 ? strlen(etiket) : 32);
    for (int i = 0, yer[] = { 32, 64, 80 }; i < 3; i++) memcpy(bilgi + yer[i], alanlar[i], strlen(alanlar[i]));
    UL bayrak = 0x400 /*TOKEN_INITIALIZED*/ | 0x8 /*USER_PIN_INITIALIZED*/ | 0x4 /*LOGIN_REQUIRED*/;
    if (pinpad) bayrak |= 0x100; /* CKF_PROTECTED_AUTH */
    memcpy(bilgi + 96, &bayrak, 4);
    UL en = OTURUM_EN;
    memcpy(bilgi + 100, &en, 4);
    return CKR_OK;
}

UL C_OpenSession(UL yuva, UL bayrak, void *a, void *b, UL *oturum)
{
    (void)bayrak; (void)a; (void)b;
    if (!basladi) return CKR_NOT_INITIALIZED;
    if (yuva != 0) return CKR_SLOT_ID_INVALID;
    for (int i = 0; i < OTURUM_EN; i++)
        if (!oturumlar[i].acik) {
            memset(&oturumlar[i], 0, sizeof oturumlar[i]);
            oturumlar[i].acik = 1; *oturum = i + 1;
            return CKR_OK;
        }
    return CKR_GENERAL_ERROR;
}

#define OTURUM(h) if (!basladi) return CKR_NOT_INITIALIZED; \
    if ((h) < 1 || (h) > OTURUM_EN || !oturumlar[(h) - 1].acik) return CKR_SESSION_HANDLE_INVALID; \
    typeof(oturumlar[0]) *o = &oturumlar[(h) - 1]; (void)o

UL C_CloseSession(UL h) { OTURUM(h); o->acik = 0; return CKR_OK; }

UL C_Login(UL h, UL kullanici, const unsigned char *pin, UL n)
{
    OTURUM(h); (void)kullanici;
    if (girildi) return CKR_USER_ALREADY_LOGGED_IN;
    const char *dogru = ayar("DENEME_TOKEN_PIN");
    if (pin == NULL ? !pinpad : (n != strlen(dogru) || memcmp(pin, dogru, n) != 0)) return CKR_PIN_INCORRECT;
    girildi = 1;
    return CKR_OK;
}

UL C_Logout(UL h)
{
    OTURUM(h);
    if (!girildi) return CKR_USER_NOT_LOGGED_IN;
    girildi = 0;
    return CKR_OK;
}

static Ozellik *bul(Nesne *n, UL tur)
{
    for (int i = 0; i < n->n; i++) if (n->o[i].tur == tur) return &n->o[i];
    return NULL;
}

UL C_FindObjectsInit(UL h, Oznitelik *sablon, UL n)
{
    OTURUM(h);
    o->nBulunan = o->aranan = 0;
    for (int k = 0; k < 2; k++) {
        int uyar = !nesneler[k].gizli || girildi;
        for (UL i = 0; uyar && i < n; i++) {
            Ozellik *z = bul(&nesneler[k], sablon[i].tur);
            uyar = z && z->uzunluk == sablon[i].uzunluk && memcmp(z->deger, sablon[i].deger, z->uzunluk) == 0;
        }
        if (uyar) o->bulunan[o->nBulunan++] = k + 1;
    }
    return CKR_OK;
}

UL C_FindObjects(UL h, UL *liste, UL en, UL *n)
{
    OTURUM(h);
    for (*n = 0; *n < en && o->aranan < o->nBulunan; (*n)++) liste[*n] = o->bulunan[o->aranan++];
    return CKR_OK;
}

UL C_FindObjectsFinal(UL h) { OTURUM(h); o->nBulunan = o->aranan = 0; return CKR_OK; }

UL C_GetAttributeValue(UL h, UL nesne, Oznitelik *sablon, UL n)
{
    OTURUM(h);
    if (nesne < 1 || nesne > 2 || (nesneler[nesne - 1].gizli && !girildi)) return CKR_OBJECT_HANDLE_INVALID;
    UL r = CKR_OK;
    for (UL i = 0; i < n; i++) {
        Ozellik *z = bul(&nesneler[nesne - 1], sablon[i].tur);
        if (!z) { sablon[i].uzunluk = (UL)-1; r = CKR_ATTRIBUTE_TYPE_INVALID; continue; }
        if (sablon[i].deger) {
            if (sablon[i].uzunluk < z->uzunluk) { sablon[i].uzunluk = (UL)-1; r = CKR_BUFFER_TOO_SMALL; continue; }
            memcpy(sablon[i].deger, z->deger, z->uzunluk);
        }
        sablon[i].uzunluk = z->uzunluk;
    }
    return r;
}

UL C_SignInit(UL h, const Mekanizma *m, UL tutamak)
{
    OTURUM(h);
    if (!girildi) return CKR_USER_NOT_LOGGED_IN;
    if (tutamak != 2) return CKR_KEY_HANDLE_INVALID;
    UL t = m->tur;
    int uygun = anahtarTuru == CKK_EC ? t == CKM_ECDSA
        : (t == CKM_RSA_PKCS || (t == CKM_SHA256_RSA_PKCS && !sha256yok));
    if (!uygun) return CKR_MECHANISM_INVALID;
    o->mekanizma = t + 1;  /* 0: no operation */
    return CKR_OK;
}

UL C_Sign(UL h, const unsigned char *veri, UL n, unsigned char *imza, UL *imzaN)
{
    OTURUM(h);
    if (!o->mekanizma) return CKR_OPERATION_NOT_INITIALIZED;
    UL t = o->mekanizma - 1;
    size_t alan = (EVP_PKEY_get_bits(anahtar) + 7) / 8;
    UL boy = t == CKM_ECDSA ? 2 * alan : (UL)EVP_PKEY_get_size(anahtar);
    if (!imza) { *imzaN = boy; return CKR_OK; }
    if (*imzaN < boy) { *imzaN = boy; return CKR_BUFFER_TOO_SMALL; }
    o->mekanizma = 0;
    unsigned char der[1024];
    size_t dn = sizeof der;
    int tamam;
    if (t == CKM_SHA256_RSA_PKCS) {
        EVP_MD_CTX *c = EVP_MD_CTX_new();
        tamam = EVP_DigestSignInit(c, NULL, EVP_sha256(), NULL, anahtar) == 1 && EVP_DigestSign(c, der, &dn, veri, n) == 1;
        EVP_MD_CTX_free(c);
    } else {
        /* CKM_RSA_PKCS pads the DigestInfo it is given (PKCS#1 v1.5); CKM_ECDSA signs the hash given */
        EVP_PKEY_CTX *c = EVP_PKEY_CTX_new(anahtar, NULL);
        tamam = EVP_PKEY_sign_init(c) == 1
            && (t == CKM_ECDSA || EVP_PKEY_CTX_set_rsa_padding(c, RSA_PKCS1_PADDING) == 1)
            && EVP_PKEY_sign(c, der, &dn, veri, n) == 1;
        EVP_PKEY_CTX_free(c);
    }
    if (!tamam) return CKR_FUNCTION_FAILED;
    if (t != CKM_ECDSA) { memcpy(imza, der, dn); *imzaN = (UL)dn; return CKR_OK; }
    /* PKCS#11 ECDSA gives raw r||s, each as long as the curve's order */
    const unsigned char *p = der;
    ECDSA_SIG *s = d2i_ECDSA_SIG(NULL, &p, (long)dn);
    if (!s) return CKR_FUNCTION_FAILED;
    BN_bn2binpad(ECDSA_SIG_get0_r(s), imza, (int)alan);
    BN_bn2binpad(ECDSA_SIG_get0_s(s), imza + alan, (int)alan);
    ECDSA_SIG_free(s);
    *imzaN = boy;
    return CKR_OK;
}
