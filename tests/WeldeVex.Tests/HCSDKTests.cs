/*
 * Exercises HCSDKCadastroClass on device 0 with card and face data. Whatever is written can be
 * read back and deleted once; after that, reading or deleting it again fails. Face uploads are
 * checked through the SET_FACE lines the class writes to the console. The test therefore redirects
 * Console.Out, then restores it and deletes its temp files in finally.
 */
using System;
using System.IO;
using WeldeVex.Bibliotecas;
using Xunit;

namespace WeldeVex.Tests
{
    public class HCSDKTests
    {
        [Fact]
        public void CartaoGravadoVoltaNaLeituraEApagadoNao()
        {
            var hc = new HCSDKCadastroClass();
            uint nErro;

            Assert.True(hc.EnviarDado(0, "9001", "Fulano"));
            Assert.True(hc.ObterDado(0, "9001", IntPtr.Zero));
            Assert.True(hc.DeletarDado(0, "9001", IntPtr.Zero, out nErro));
            // nErro is 0 after a successful delete and nonzero once the card is already gone.
            Assert.Equal(0u, nErro);

            Assert.False(hc.ObterDado(0, "9001", IntPtr.Zero));
            Assert.False(hc.DeletarDado(0, "9001", IntPtr.Zero, out nErro));
            Assert.NotEqual(0u, nErro);

            // Accented letters become plain letters, as the exact expected string shows.
            Assert.Equal("Acao Joao", hc.LimparAcentos("Ação João"));
        }

        [Fact]
        public void FotoAte200KBVaiComImagemMaiorOuAusenteVaiSemImagemERecusada()
        {
            var hc = new HCSDKCadastroClass();
            string limite = Path.GetTempFileName();
            string grande = Path.GetTempFileName();
            // 204800 bytes is the largest photo accepted, and one byte more is refused.
            File.WriteAllBytes(limite, new byte[204800]);
            File.WriteAllBytes(grande, new byte[204801]);
            var saida = new StringWriter();
            var console = Console.Out;
            Console.SetOut(saida);
            try
            {
                Assert.True(hc.EnviarFace(0, "9002", limite));
                Assert.Contains("SET_FACE 9002 204800 bytes", saida.ToString());
                Assert.True(hc.DeletarFace(0, "9002"));
                Assert.False(hc.DeletarFace(0, "9002"));

                // Oversized and missing files are both refused, yet a SET_FACE call still goes out
                // with 0 bytes.
                Assert.False(hc.EnviarFace(0, "9003", grande));
                Assert.False(hc.EnviarFace(0, "9004", limite + ".inexistente"));
                Assert.Contains("SET_FACE 9003 0 bytes", saida.ToString());
                Assert.Contains("SET_FACE 9004 0 bytes", saida.ToString());

                // A photo that another program holds open for reading is still read.
                using (new FileStream(limite, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Assert.True(hc.EnviarFace(0, "9005", limite));
                }
                Assert.Contains("SET_FACE 9005 204800 bytes", saida.ToString());
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(limite);
                File.Delete(grande);
            }
        }
    }
}
