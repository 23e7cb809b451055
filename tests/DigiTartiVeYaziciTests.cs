using System;
using System.IO;
using Xunit;

namespace PelteLin.Tests
{
    public class DigiTartiVeYaziciTests
    {
        [Fact]
        public void DllYokkenBaslatVeYazdirReddederSifirlaVeTareBirSeyYapmaz()
        {
            var eskiKlasor = Directory.GetCurrentDirectory();
            var bosKlasor = Directory.CreateTempSubdirectory().FullName;
            Directory.SetCurrentDirectory(bosKlasor);
            try
            {
                var terazi = new DigiTartiVeYazici();

                Assert.False(terazi.DllVarMi);
                var baslat = Assert.Throws<InvalidOperationException>(() => terazi.Baslat());
                Assert.Equal("DIGI sistem DLL dosyaları bulunamadı", baslat.Message);
                var yazdir = Assert.Throws<InvalidOperationException>(() => terazi.Yazdir("etiket.bmp"));
                Assert.Equal("DIGI sistem DLL dosyaları bulunamadı", yazdir.Message);
                terazi.Sifirla();
                terazi.Tare();
            }
            finally
            {
                Directory.SetCurrentDirectory(eskiKlasor);
                Directory.Delete(bosKlasor);
            }
        }
    }
}
