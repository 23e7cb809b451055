/*
 * Stand-in for the DIGI scale's native library pos_ad_dll.dll and for the scale and label printer
 * it drives, so that DigiTartiVeYazici runs on machines without the device.
 *
 * The device is the text file digi_cihaz.txt in the working directory, read at each call: the
 * gross weight on the pan in kg (e.g. 1.25), then, optionally, the printer's status word in hex
 * (default F0, ready). Without the file no scale is connected and the calls answer 0xF1.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

#define HAZIR 0xF0
#define BAGLANTI_YOK 0xF1

static double sifir_noktasi;
static double dara;
static double onceki_brut = NAN;

static int cihaz_oku(double *brut, unsigned int *durum)
{
    FILE *f = fopen("digi_cihaz.txt", "r");
    if (!f)
        return 0;
    *brut = 0;
    *durum = HAZIR;
    fscanf(f, "%lf %x", brut, durum);
    fclose(f);
    return 1;
}

/* Writes a 7-character field: a sign (' ' or '-') and the value with three decimals. */
static void alan_yaz(unsigned char *alan, double deger)
{
    char metin[32];
    snprintf(metin, sizeof metin, "%c%06.3f", deger < 0 ? '-' : ' ', fabs(deger));
    memcpy(alan, metin, 7);
}

int read_standard(unsigned char *kayit)
{
    double brut;
    unsigned int durum;
    if (!cihaz_oku(&brut, &durum))
        return BAGLANTI_YOK;
    memset(kayit, 0, 49);
    kayit[0] = brut == onceki_brut;
    onceki_brut = brut;
    alan_yaz(kayit + 1, brut - sifir_noktasi - dara);
    alan_yaz(kayit + 9, dara);
    return HAZIR;
}

int send_zero(void)
{
    double brut;
    unsigned int durum;
    if (!cihaz_oku(&brut, &durum))
        return BAGLANTI_YOK;
    sifir_noktasi = brut;
    return HAZIR;
}

int send_tare(const char *deger)
{
    dara = strtod(deger, NULL);
    return HAZIR;
}

int PrintBitmap(const char *dosya_yolu)
{
    double brut;
    unsigned int durum;
    if (!cihaz_oku(&brut, &durum))
        return BAGLANTI_YOK;
    if (durum != HAZIR)
        return durum;
    char imza[2] = {0};
    FILE *f = fopen(dosya_yolu, "rb");
    if (!f)
        return 0;
    size_t okunan = fread(imza, 1, 2, f);
    fclose(f);
    if (okunan != 2 || memcmp(imza, "BM", 2) != 0)
        return 0;
    fprintf(stderr, "Etiket basıldı: %s\n", dosya_yolu);
    return HAZIR;
}
