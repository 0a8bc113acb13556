/*
 * Starts the main terminal form, and also Program.Main, to check the start-up screen, the clock
 * sync cycle, a failed start and the debug delay. Program.gAmbiente is static, so tests that
 * change it set it back to an empty string in finally for the tests that follow.
 */
using ALBETRA;
using ALBETRA.Contextos;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace WeldeVex.Tests
{
    public class InicioTests
    {
        [Fact]
        public void InicioMostraOComponenteMinimizaESincronizaORelogio()
        {
            Banco.Componente(101, "127.0.0.1");
            using (var tela = new Tela(101))
            {
                // The title and labels reflect component 101 as registered, with port 5005. The
                // form then minimizes itself and sends a first clock sync.
                Assert.Equal("WeldeVex FKv2 [101] - teste", tela.Form.Text);
                Assert.Equal("101", Tela.Campo<Label>(tela.Form, "LblTerminalID").Text);
                Assert.Equal("Leitor 101", Tela.Campo<Label>(tela.Form, "LblDispositivo").Text);
                Assert.Equal("127.0.0.1", Tela.Campo<Label>(tela.Form, "LblIP").Text);
                Assert.Equal("5005", Tela.Campo<Label>(tela.Form, "LblPorta").Text);

                Assert.True(Tela.Esperar(() => tela.Form.WindowState == FormWindowState.Minimized, 3));
                Assert.True(Tela.Esperar(() => tela.Status.Contains("Sem comandos para executar no momento!"), 10));
                Assert.Contains("SetDeviceTime(101)", tela.Saida);
            }
        }

        [Fact]
        public void RelogioVoltaASerAcertadoDepoisDaDesconexaoPorOciosidade()
        {
            Banco.Componente(103, "127.0.0.1");
            using (var tela = new Tela(103))
            {
                // Counts the SetDeviceTime calls for 103 in the echoed output.
                Func<int> acertos = () => Regex.Matches(tela.Saida, @"SetDeviceTime\(103\)").Count;
                // Two timer ticks in a row sync the clock only once. After the idle disconnect
                // tick, the next timer tick syncs again, which makes the count 2.
                Tela.Invocar(tela.Form, "timer_Tick");
                Tela.Invocar(tela.Form, "timer_Tick");
                Assert.Equal(1, acertos());

                Tela.Invocar(tela.Form, "tDesconecta_Tick");
                Tela.Invocar(tela.Form, "timer_Tick");
                Assert.Equal(2, acertos());
            }
        }

        [Fact]
        public void ComponenteDesconhecidoNoAmbienteFechaOProgramaEm10s()
        {
            string status = null;
            var relogio = Stopwatch.StartNew();
            // The timer ticks while Main's message loop runs, reading the first open form's status
            // each second. After 20 s it closes the form so the test cannot hang.
            var espia = new Timer() { Interval = 1000 };
            espia.Tick += (s, e) =>
            {
                status = Tela.Campo<Label>(Application.OpenForms[0], "LbLStatus").Text;
                if (relogio.Elapsed.TotalSeconds > 20)
                {
                    Application.OpenForms[0].Close();
                }
            };
            espia.Start();
            try
            {
                // Component 999 is unknown in the local environment, so the form shows the error
                // and Main returns on its own after about 10 s.
                Program.Main(new[] { "-seqcomponente", "999", "-ambiente", "local" });

                Assert.Equal("local", Program.gAmbiente);
                Assert.Equal("Erro ao obter componente!", status);
                Assert.InRange(relogio.Elapsed.TotalSeconds, 9.5, 15);
            }
            finally
            {
                espia.Dispose();
                Program.gAmbiente = "";
            }
        }

        [Fact]
        public void AmbienteInexistenteNaoConecta()
        {
            // An unknown environment name leaves no connection, and ObterComponente ends in a
            // NullReferenceException.
            Program.gAmbiente = "inexistente";
            try
            {
                Assert.Throws<NullReferenceException>(() => FBContexto.ObterComponente(101));
            }
            finally
            {
                Program.gAmbiente = "";
            }
        }

        [Fact]
        public void DebugarAtrasaCadaPassoEm1s()
        {
            using (var form = new CADFKv2Form(new string[0], ""))
            {
                // With cbDebug checked, DelaySeDebug() pauses about 1 s and DelaySeDebug(true) a
                // much shorter time, between 50 and 500 ms.
                Tela.Campo<CheckBox>(form, "cbDebug").Checked = true;
                var relogio = Stopwatch.StartNew();
                form.DelaySeDebug();
                Assert.InRange(relogio.ElapsedMilliseconds, 1000, 1500);

                relogio.Restart();
                form.DelaySeDebug(true);
                Assert.InRange(relogio.ElapsedMilliseconds, 50, 500);
            }
        }
    }
}
