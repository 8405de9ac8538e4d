// Stand-in : serveur de licences sur 127.0.0.1. Il refuse toute demande (403) : aucune licence n'est délivrée.
//   mono LicenceServer.exe <port>
using System;
using System.Net;
using System.Text;

namespace Stubs.LicenceServer
{
    /// <summary>
    /// Logs each request's URL and answers 403; port is args[0], else 3001.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener Ecoute = new HttpListener();
            Ecoute.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "3001") + "/");
            Ecoute.Start();
            while (true)
            {
                HttpListenerContext Ctx = Ecoute.GetContext();
                Console.WriteLine("{0} {1} : refusée", DateTime.Now, Ctx.Request.Url);
                byte[] Corps = Encoding.UTF8.GetBytes("Licence refusée");
                Ctx.Response.StatusCode = 403;
                Ctx.Response.OutputStream.Write(Corps, 0, Corps.Length);
                Ctx.Response.Close();
            }
        }
    }
}
