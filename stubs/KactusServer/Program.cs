// Stand-in for the Kactus application server: serves IAppServerService on 127.0.0.1 at the port given.
using System;
using System.Threading;

namespace KactusServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            ServidorKactus servidor = new ServidorKactus(int.Parse(args[0]));
            servidor.Start();
            Console.WriteLine("net.tcp://127.0.0.1:" + servidor.Puerto + "/KNmMEmGtWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
