/*
 * Reads a scale and drives a label printer through a native library, checking that both library
 * files are present before use. Baslat starts a background thread that polls the scale, parses
 * weight and tare from each frame, tracks stability, keeps the last weight for Tare and raises
 * DegerAl after every poll. Durdur clears the loop flag and joins that thread, after which Baslat
 * may run again. Yazdir prints a bitmap and turns the returned status into messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PelteLin
{
    public class DigiTartiVeYazici
    {
        public const string DLL_NAME = "pos_ad_dll.dll";

        /// <summary>
        /// Raised on the polling thread, not the caller's, once per read whether it succeeded or
        /// failed; a slow handler delays the next read.
        /// </summary>
        public event EventHandler<DigiTartiDegerAlEventArgs> DegerAl;

        /// <summary>
        /// Pause after each read; with the default 100 the loop runs at most about ten times a
        /// second, plus the time the native read takes.
        /// </summary>
        public int DegerOkumaZamanAraligiMS { get; set; } = 100;

        Thread _tartiDegerOkuDonguThread;
        bool _tartiDegerOkuDonguBasladi;
        bool _stabilMi;
        /// <summary>
        /// Weight from the latest read, set to 0 after a failed one; Tare sends this value to the
        /// scale.
        /// </summary>
        double _sonOkunanDeger;

        public DigiTartiVeYazici()
        {
            // Relative paths resolve against the current working directory, not the executable's
            // folder.
            DllVarMi = File.Exists(DLL_NAME) && File.Exists("pos_ad_dll_stdcall.dll");    
        }

        public bool DllVarMi { get; private set; }

        [DllImport(DLL_NAME, EntryPoint = "read_standard", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int ReadStandard(byte[] sbweight);

        [DllImport(DLL_NAME, EntryPoint = "PrintBitmap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int PrintBitmap(string filePath);

        [DllImport(DLL_NAME, EntryPoint = "ClosePrinterEx", CharSet = CharSet.Ansi)]
        static extern int ClosePrinterEx();

        [DllImport(DLL_NAME, EntryPoint = "send_zero", CharSet = CharSet.Ansi)]
        static extern int SendZero();

        [DllImport(DLL_NAME, EntryPoint = "send_tare", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int SendTare(string tare);

        public void Baslat()
        {
            if(!DllVarMi) 
                throw new InvalidOperationException("DIGI sistem DLL dosyaları bulunamadı");
            // Prevents a second worker thread; Durdur clears the flag, so restarting afterwards is
            // allowed.
            if(_tartiDegerOkuDonguBasladi) 
                throw new InvalidOperationException("Tartı veri okuma işlemi zaten başlamış durumda");
            _stabilMi = false;
            _tartiDegerOkuDonguBasladi = true;
            _tartiDegerOkuDonguThread = new Thread(TartiDegerOkuDongu);
            _tartiDegerOkuDonguThread.Start();
        }

        void TartiDegerOkuDongu()
        {
            while(_tartiDegerOkuDonguBasladi)
            {
                var args = new DigiTartiDegerAlEventArgs();
                // The native call fills this 49-byte buffer, and the same array reaches handlers
                // as Data.
                args.Data = new byte[49];
                var result = ReadStandard(args.Data);
                // Any return other than 0xF0 counts as a failed read: the code goes into ErrorCode
                // while Deger and Tare stay 0.
                if(result != 0xF0)
                {
                    args.Error = true;
                    args.ErrorCode = result;
                    _sonOkunanDeger = 0;
                }
                else
                {
                    // Data[1-7] deger, Data[9-15] tare
                    var degerStr = Encoding.Default.GetString(args.Data, 1, 7);
                    var tareStr = Encoding.Default.GetString(args.Data, 9, 7);

                    // Decodes all 49 bytes and escapes NULs, tabs and line breaks so the frame
                    // prints on one line.
                    args.DataText = Encoding.Default.GetString(args.Data)
                                        .Replace("\0", "\\0")
                                        .Replace("\t", "\\t")
                                        .Replace("\r", "\\r")
                                        .Replace("\n", "\\n");

                    // A fixed en-US culture keeps '.' as the decimal separator under a Turkish
                    // locale, where the current culture would misread "1.250". A field that is not
                    // a number marks the reading as an error and reads as 0.
                    args.Error = !double.TryParse(degerStr, new System.Globalization.CultureInfo("en-US"), out var deger)
                                 | !double.TryParse(tareStr, new System.Globalization.CultureInfo("en-US"), out var tare);
                    // The non-short-circuit | above makes both parses run, so Tare is filled even
                    // when the weight field fails.
                    args.Deger = deger;
                    args.Tare = tare;

                    // Byte 0 equal to 1 marks a stable reading; together these branches leave
                    // _stabilMi equal to that flag after each successful read, while a failed read
                    // keeps the previous value.
                    var stable = args.Data[0] == 1;
                    if(stable && !_stabilMi)
                    {
                        _stabilMi = true;
                    }
                    else if(!stable)
                    {
                        _stabilMi = false;
                    }

                    args.IsStable = _stabilMi;
                    _sonOkunanDeger = args.Deger;
                }

                DegerAl?.Invoke(this, args);
                
                Thread.Sleep(DegerOkumaZamanAraligiMS);
            }
        }

        public void Durdur()
        {
            if(!_tartiDegerOkuDonguBasladi)
                return;
            _tartiDegerOkuDonguBasladi = false;
            // Blocks until the loop sees the cleared flag, which can take up to one native read
            // plus DegerOkumaZamanAraligiMS.
            _tartiDegerOkuDonguThread.Join();
            _tartiDegerOkuDonguThread = null;
        }


        public void Sifirla()
        {
            // Unlike Baslat and Yazdir, this and Tare do nothing instead of throwing when the
            // library files are absent.
            if(DllVarMi)
            {
                SendZero();
            }
        }

        public void Tare()
        {
            if(DllVarMi)
            {
                // A last weight of 1.25 is sent as "1.250"; after a failed read it is "0.000".
                SendTare(_sonOkunanDeger.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public DigiYaziciYazdirSonuc Yazdir(string dosyaYolu)
        {
            if(!DllVarMi) 
                throw new InvalidOperationException("DIGI sistem DLL dosyaları bulunamadı");

            var printerStatus = PrintBitmap(dosyaYolu);

            var res = new DigiYaziciYazdirSonuc();
            res.ErrorCode = printerStatus;

            if(printerStatus != 0xF0)
            {
                res.Error = true;

                // Status 0xF1 adds the connection message, and since its bits 8-23 are zero no
                // other message follows.
                if(printerStatus == 0xF1)
                    res.Errors.Add("Bağlantı yapılamadı");

                // Bits 16-23 and 8-15 carry printer faults: for 0x00210100 the upper byte 0x21
                // adds the voltage and no-paper messages and the lower byte 0x01 sets
                // PeelSensorError.
                var ustBayt = (byte)((printerStatus >> 16) & 0xFF);
                var altBayt = (byte)((printerStatus >> 8) & 0xFF);

                if((ustBayt & 0x20) != 0)
                    res.Errors.Add("Voltaj hatası");
                if((ustBayt & 0x10) != 0)
                    res.Errors.Add("Otomatik kesici hatası");
                if((ustBayt & 0x8) != 0)
                    res.Errors.Add("Kafa sıcaklık hatası");
                if((ustBayt & 0x2) != 0)
                    res.Errors.Add("Manivela pozisyon hatası");
                if((ustBayt & 0x1) != 0)
                    res.Errors.Add("Kağıt yok");

                if((altBayt & 0x20) != 0)
                    res.Errors.Add("Çekme sensör hatası");
                if((altBayt & 0x10) != 0)
                    res.Errors.Add("Kapak açık");
                if((altBayt & 0x1) != 0)
                {
                    res.PeelSensorError = true;
                    res.Errors.Add("Önceki etiketin alınması bekleniyor");
                }
            }

            return res;
        }

        public void Dispose()
        {
            Durdur();
        }

    }

    /// <summary>
    /// Built fresh for each read; on a failed read Data is filled but DataText stays null and the
    /// values stay 0.
    /// </summary>
    public class DigiTartiDegerAlEventArgs : EventArgs
    {
        public bool Error { get; set; }
        public int ErrorCode { get; set; }

        public byte[] Data { get; set; }
        public string DataText { get; set; }

        public bool IsStable { get; set; }
        public double Deger { get; set; }
        public double Tare { get; set; }
    }

    /// <summary>
    /// Errors is created in the constructor, so after a successful print it is empty rather than
    /// null.
    /// </summary>
    public class DigiYaziciYazdirSonuc
    {
        public bool Error { get; set; }
        public int ErrorCode { get; set; }

        public List<string> Errors { get; set; }
        
        public bool PeelSensorError { get; set; }
        
        public DigiYaziciYazdirSonuc()
        {
            Errors = new List<string>();            
        }
    }
}
