// Stand-in : lanceur en ligne de commande des périphériques simulés.
//   mono Devices.exe imprimante|afficheur|eltron|tpe <port>
// Ouvre le bout "appareil" du port (ex. lien créé par socat) et écrit sur la sortie ce qui arrive.
using System;
using System.Threading;

namespace Stubs.Devices
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage : Devices imprimante|afficheur|eltron|tpe <port>");
                return 2;
            }
            Appareil a;
            switch (args[0])
            {
                case "imprimante": a = new ImprimanteEscPos(args[1]); break;
                case "afficheur": a = new AfficheurClient(args[1]); break;
                case "eltron": a = new EtiquetteEltron(args[1]); break;
                case "tpe": a = new TpeConcert(args[1]); break;
                default: Console.Error.WriteLine("appareil inconnu : " + args[0]); return 2;
            }
            using (a)
            {
                a.Demarre();
                int vus = 0;
                while (true)
                {
                    Thread.Sleep(500);
                    byte[] r = a.Recu;
                    for (; vus < r.Length; vus++)
                        Console.Write(r[vus] >= 0x20 && r[vus] < 0x7F ? ((char)r[vus]).ToString() : string.Format("<{0:X2}>", r[vus]));
                    Console.Out.Flush();
                }
            }
        }
    }
}
