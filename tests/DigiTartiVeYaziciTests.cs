/*
 * Tests for DigiTartiVeYazici that set the device's state by writing text to digi_cihaz.txt in the
 * working directory, then check the readings, zeroing, tare and print results the class reports.
 * The weight tests first zero and tare with "0" loaded, then collect readings through Oku. Oku
 * subscribes to DegerAl, runs Baslat until a reading matches, and always unsubscribes afterwards.
 * The last test runs from an empty directory so the DLL files are not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PelteLin.Tests
{
    // The tests share the working directory, its digi_cihaz.txt and the stand-in's zero and tare,
    // so they stay in one class, which xunit runs one test at a time.
    public class DigiTartiVeYaziciTests
    {
        // Writes the stand-in device's state; null unplugs the scale.
        static void Cihaz(string durum)
        {
            // File.Delete does not throw when the file is already missing, so unplugging twice is
            // harmless.
            if (durum == null)
                File.Delete("digi_cihaz.txt");
            else
                File.WriteAllText("digi_cihaz.txt", durum);
        }

        // Clears the zero point and the tare, then puts the weight on the pan.
        static void SifirlanmisCihaz(string agirlik)
        {
            // Zeroing and taring with "0" on the pan leave both the zero point and the tare at
            // zero. Writing the weight first would make Tare take it as the tare.
            Cihaz("0");
            var terazi = new DigiTartiVeYazici();
            terazi.Sifirla();
            terazi.Tare();
            Cihaz(agirlik);
        }

        // Reads from Baslat until a reading meets the condition, then Durdur; returns the readings.
        static List<DigiTartiDegerAlEventArgs> Oku(DigiTartiVeYazici terazi, Predicate<DigiTartiDegerAlEventArgs> kosul)
        {
            var okunanlar = new List<DigiTartiDegerAlEventArgs>();
            // Events can keep arriving until Durdur runs, so once the flag is set, later readings
            // are dropped rather than appended.
            var bulundu = new ManualResetEventSlim();
            EventHandler<DigiTartiDegerAlEventArgs> dinleyici = (s, e) =>
            {
                if (bulundu.IsSet)
                    return;
                okunanlar.Add(e);
                if (kosul(e))
                    bulundu.Set();
            };
            // A 5 ms interval lets even the wait for a stable reading finish well inside the 5000
            // ms timeout.
            terazi.DegerOkumaZamanAraligiMS = 5;
            terazi.DegerAl += dinleyici;
            terazi.Baslat();
            // Wait returns false on timeout, and Durdur and unsubscribing still run before the
            // assert fails.
            var oldu = bulundu.Wait(5000);
            terazi.Durdur();
            terazi.DegerAl -= dinleyici;
            Assert.True(oldu);
            return okunanlar;
        }

        [Fact]
        public void OkumalarAgirlikDaraStabiliteVeHataKodunuVerir()
        {
            SifirlanmisCihaz("1.25");
            var terazi = new DigiTartiVeYazici();

            // The condition ends on the first stable reading, so the last collected reading is
            // that one.
            var stabil = Oku(terazi, e => e.IsStable)[^1];
            Assert.False(stabil.Error);
            Assert.Equal(1.25, stabil.Deger);
            Assert.Equal(0, stabil.Tare);
            // For 1.25, DataText holds the weight zero-padded to two integer digits with three
            // decimals.
            Assert.Contains(" 01.250", stabil.DataText);

            Cihaz("2.5");
            var okunanlar = Oku(terazi, e => e.IsStable);
            // Just after the weight changes, the first reading already shows 2.5 but is not yet
            // stable.
            Assert.False(okunanlar[0].IsStable);
            Assert.Equal(2.5, okunanlar[0].Deger);

            // Past the field's range the weight reads "    inf", which is not a number.
            Cihaz("inf");
            // A condition that is always true stops at the first reading.
            var sayiDegil = Oku(terazi, e => true)[0];
            Assert.True(sayiDegil.Error);
            Assert.Equal(0, sayiDegil.Deger);

            Cihaz(null);
            var hata = Oku(terazi, e => true)[0];
            Assert.True(hata.Error);
            Assert.Equal(0xF1, hata.ErrorCode);
        }

        [Fact]
        public void SifirlaSonrakiOkumalariSifirYapar()
        {
            SifirlanmisCihaz("1.25");
            var terazi = new DigiTartiVeYazici();

            // Zeroing with 1.25 on the pan makes that weight the new zero, so the next reading is
            // 0.
            terazi.Sifirla();

            Assert.Equal(0, Oku(terazi, e => true)[0].Deger);
        }

        [Fact]
        public void TareSonAgirligiDaraYapar()
        {
            SifirlanmisCihaz("1.25");
            var terazi = new DigiTartiVeYazici();
            // Tare uses the last weight read, so one reading must come first.
            Oku(terazi, e => true);

            terazi.Tare();

            var okunan = Oku(terazi, e => true)[0];
            Assert.Equal(1.25, okunan.Tare);
            Assert.Equal(0, okunan.Deger);
        }

        [Fact]
        public void YazdirDurumuMesajlaraCevirir()
        {
            var etiket = Path.GetTempFileName();
            // The file holds only the two-byte "BM" bitmap signature followed by two zero bytes.
            File.WriteAllBytes(etiket, new byte[] { (byte)'B', (byte)'M', 0, 0 });
            var terazi = new DigiTartiVeYazici();

            Cihaz("0");
            var basildi = terazi.Yazdir(etiket);
            Assert.False(basildi.Error);
            Assert.Empty(basildi.Errors);

            // Paper out in bits 16-23; cover open and the peel sensor in bits 8-15.
            Cihaz("0 011100");
            var arizali = terazi.Yazdir(etiket);
            Assert.True(arizali.Error);
            // 0x011100 sets 0x01 in bits 16-23 and 0x11 in bits 8-15. Errors lists the messages in
            // the asserted order.
            Assert.Equal(0x011100, arizali.ErrorCode);
            Assert.Equal(new[] { "Kağıt yok", "Kapak açık", "Önceki etiketin alınması bekleniyor" }, arizali.Errors);
            Assert.True(arizali.PeelSensorError);

            Cihaz(null);
            Assert.Equal(new[] { "Bağlantı yapılamadı" }, terazi.Yazdir(etiket).Errors);
            File.Delete(etiket);
        }

        [Fact]
        public void DllYokkenBaslatVeYazdirReddederSifirlaVeTareBirSeyYapmaz()
        {
            var eskiKlasor = Directory.GetCurrentDirectory();
            var bosKlasor = Directory.CreateTempSubdirectory().FullName;
            // The DLLs and digi_cihaz.txt are looked up by relative path, so an empty current
            // directory hides them.
            Directory.SetCurrentDirectory(bosKlasor);
            try
            {
                var terazi = new DigiTartiVeYazici();

                Assert.False(terazi.DllVarMi);
                var baslat = Assert.Throws<InvalidOperationException>(() => terazi.Baslat());
                Assert.Equal("DIGI sistem DLL dosyaları bulunamadı", baslat.Message);
                var yazdir = Assert.Throws<InvalidOperationException>(() => terazi.Yazdir("etiket.bmp"));
                Assert.Equal("DIGI sistem DLL dosyaları bulunamadı", yazdir.Message);
                // Unlike Baslat and Yazdir, these return without throwing.
                terazi.Sifirla();
                terazi.Tare();
            }
            finally
            {
                // Restoring the directory in finally keeps later tests pointed at the real files
                // even when an assert fails.
                Directory.SetCurrentDirectory(eskiKlasor);
                Directory.Delete(bosKlasor);
            }
        }
    }
}
