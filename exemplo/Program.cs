using System;
using WeldeVex.Bibliotecas;

namespace HCSDKExemplo
{
    /// <summary>
    /// Example caller of HCSDKCadastroClass: writes a card with a name, reads it, sends the face
    /// photo given on the command line, deletes face and card, and reads the card again.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            const int nUsuario = 0;
            const string sEnroll = "1234";
            string sFoto = args.Length > 0 ? args[0] : "";
            var hc = new HCSDKCadastroClass();
            uint nErro;

            Console.WriteLine("EnviarDado: " + hc.EnviarDado(nUsuario, sEnroll, hc.LimparAcentos("José da Conceição")));
            Console.WriteLine("ObterDado: " + hc.ObterDado(nUsuario, sEnroll, IntPtr.Zero));
            Console.WriteLine("EnviarFace: " + hc.EnviarFace(nUsuario, sEnroll, sFoto));
            Console.WriteLine("DeletarFace: " + hc.DeletarFace(nUsuario, sEnroll));
            Console.WriteLine("DeletarDado: " + hc.DeletarDado(nUsuario, sEnroll, IntPtr.Zero, out nErro) + " (erro " + nErro + ")");
            Console.WriteLine("ObterDado: " + hc.ObterDado(nUsuario, sEnroll, IntPtr.Zero));
            Console.WriteLine("LimparAcentos: " + hc.LimparAcentos("Ação"));
        }
    }
}
