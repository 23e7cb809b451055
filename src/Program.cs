/*
 * Console harness that starts polling the scale, prints each frame's escaped text with a tick
 * timestamp, and stops polling after three key presses.
 */
using System;

namespace PelteLin
{
    class Program
    {
        static void Main(string[] args)
        {
            var terazi = new DigiTartiVeYazici();
            terazi.DegerAl += Terazi_DegerAl;
            terazi.Baslat();
            
            Console.ReadKey();
            Console.ReadKey();
            Console.ReadKey();

            terazi.Durdur();
        }

        private static void Terazi_DegerAl(object sender, DigiTartiDegerAlEventArgs e)
        {
            Console.WriteLine("{0}: {1}", DateTime.Now.Ticks, e.DataText);
        }
    }
}
