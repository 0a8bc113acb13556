/*
 * Drives the terminal form against a test database to check how queued commands reach the device.
 * Each test registers a component, queues rows in FK_COMANDOS_DISP, opens a Tela on that component
 * and waits for its polling to finish. Results are read back three ways: the executed flags from
 * Banco.Executados, one S or N per row in queue order; the device calls echoed in tela.Saida; and
 * the messages collected in tela.Status. Banco.Pessoas runs before every test that sends enroll
 * data.
 */
using ALBETRA;
using System.Windows.Forms;
using Xunit;

namespace WeldeVex.Tests
{
    public class ComandosTests
    {
        [Fact]
        public void PollEnviaCadaComandoAoTerminalEDeixaPendenteOQueFalta()
        {
            // Eight commands go to component 104, and the expected "SSSSSSNN" means the first six
            // succeed and the last two stay pending.
            Banco.Pessoas();
            Banco.Componente(104, "127.0.0.1");
            Banco.Comando(104, "FK_SetDeviceTime", "0");
            Banco.Comando(104, "FK_DeleteAllUser", "0");
            Banco.Comando(104, "FK_EmptyEnrollData", "0");
            Banco.Comando(104, "FK_PutEnrollData", "41");
            Banco.Comando(104, "FK_SetEnrollPhoto", "41");
            Banco.Comando(104, "FK_DeleteUserData", "41");
            Banco.Comando(104, "FK_PutEnrollData", "42");
            Banco.Comando(104, "FK_SetEnrollPhoto", "43");

            using (var tela = new Tela(104))
            {
                // Two completed batches are awaited, so the failed rows have been through a later
                // poll and still stay pending.
                Assert.True(Tela.Esperar(() => tela.Lotes == 2, 40));

                Assert.Equal("SSSSSSNN", Banco.Executados(104));
                string saida = tela.Saida;
                Assert.Contains("EmptyEnrollData(104)", saida);
                // After the enroll data is emptied, an ADMIN user with enroll 1 is also written to
                // the terminal.
                Assert.Contains("SetUserName(104, 1, \"ADMIN\")", saida);
                Assert.Contains("SetEnrollData(104, 1, 10, 1, 2018)", saida);
                // The name is matched exactly as sent, trailing space included.
                Assert.Contains("SetUserName(104, 41, \"Joao Araujo da \")", saida);
                Assert.Contains("SetEnrollPhotoCS(104, 41, 1000 bytes)", saida);
                // A single FK_DeleteUserData for 41 becomes one DeleteEnrollData call for each
                // listed type.
                foreach (string tipo in new[] { "12", "13", "50", "20" })
                {
                    Assert.Contains("DeleteEnrollData(104, 41, " + tipo + ")", saida);
                }
                // Enroll 42 fails before its name is sent, and its status line names both the
                // device call and the queued command.
                Assert.DoesNotContain("SetUserName(104, 42", saida);
                Assert.Contains(tela.Status, s => s.StartsWith("Err PutEnrollData FK_PutEnrollData [42]"));
                // The photo row for 43 fails with a message that carries no queued command name.
                Assert.Contains(tela.Status, s => s.StartsWith("Err SetEnrollPhoto [43]"));
            }
        }

        [Fact]
        public void NomeAceitoNaSetimaTentativaMarcaExecutado()
        {
            Banco.Pessoas();
            Banco.Componente(109, "127.0.0.1");
            Banco.Comando(109, "FK_PutEnrollData", "41");

            using (var tela = new Tela(109))
            {
                // Setting Ocupado to 6 makes the name go through only on the seventh attempt,
                // reported as Try[6] because tries count from zero.
                tela.Form.axFP_CLOCK.Ocupado = 6;
                Assert.True(Tela.Esperar(() => tela.Lotes == 2, 20));

                Assert.Contains("Enviar Dados Try[6]", tela.Status);
                Assert.Equal("S", Banco.Executados(109));
            }
        }

        [Fact]
        public void TerminalSemPingParaOLote()
        {
            Banco.Pessoas();
            // An empty IP makes the ping fail, which aborts the batch: the group box shows SEM
            // PING, the row stays N and no user data is sent.
            Banco.Componente(105, "");
            Banco.Comando(105, "FK_PutEnrollData", "41");

            using (var tela = new Tela(105))
            {
                Assert.True(Tela.Esperar(() => tela.Lotes == 2, 20));

                Assert.Equal("Componente [ SEM PING ]", Tela.Campo<GroupBox>(tela.Form, "groupBox1").Text);
                Assert.Contains("Exception [SEM PING!]", tela.Status);
                Assert.Equal("N", Banco.Executados(105));
                Assert.DoesNotContain("SetUserName", tela.Saida);
            }
        }

        [Fact]
        public void FecharNoMeioDoLoteGuardaOProgresso()
        {
            Banco.Pessoas();
            Banco.Componente(108, "127.0.0.1");
            // Twelve rows fit within one batch, so it is closing the form, not the batch size,
            // that stops the work.
            for (int i = 0; i < 12; i++)
            {
                Banco.Comando(108, "FK_PutEnrollData", "41");
            }

            using (var tela = new Tela(108))
            {
                int enviados = 0;
                // The form is closed the third time the status reads Try[0], as the third row
                // starts sending; the && means only that exact text is counted.
                Tela.Campo<Label>(tela.Form, "LbLStatus").TextChanged += (s, e) =>
                {
                    if (((Label)s).Text == "Enviar Dados Try[0]" && ++enviados == 3)
                    {
                        tela.Form.Close();
                    }
                };
                Assert.True(Tela.Esperar(() => tela.Form.IsDisposed, 30));

                // The third row still completes and is saved as S before the close takes effect,
                // which leaves nine rows pending.
                Assert.Equal("SSSNNNNNNNNN", Banco.Executados(108));
                Assert.Contains("Exception [FORM CLOSING!]", tela.Status);
            }
        }

        [Fact]
        public void ReEnviarFaciaisEnfileiraEOsPollsEnviam()
        {
            Banco.Pessoas();
            Banco.Componente(106, "127.0.0.1");

            // The form for 106 is opened first so that its polls can deliver what the dialog
            // queues.
            using (var tela = new Tela(106))
            using (var dialogo = new ReEnviarFacesForm())
            {
                // A non-numeric enroll number is rejected inside the dialog: the label shows an
                // error and the dialog stays open.
                Tela.Campo<TextBox>(dialogo, "tbEnroll").Text = "quarenta";
                Tela.Invocar(dialogo, "btnReEnviarEnroll_Click");
                Assert.StartsWith("Erro: ", Tela.Campo<Label>(dialogo, "LbLStatus").Text);
                Assert.Equal(DialogResult.None, dialogo.DialogResult);

                // With cbApagarTodos checked, the bulk resend queues FK_DeleteAllUser as the
                // earliest row for 106 and closes the dialog with OK.
                Tela.Campo<CheckBox>(dialogo, "cbApagarTodos").Checked = true;
                Tela.Invocar(dialogo, "btnReEnviarTodos_Click");
                Assert.Equal(DialogResult.OK, dialogo.DialogResult);

                Assert.Contains("FK_DeleteAllUser", (string)Banco.Consultar("select first 1 COMANDO from FK_COMANDOS_DISP where SEQCOMPONENTE = 106 order by SEQUENCIA")[0][0]);
                // Waits until no row is pending. Person 43 gets a name but no photo call.
                Assert.True(Tela.Esperar(() => !Banco.Executados(106).Contains("N"), 40));
                Assert.Contains("EmptyEnrollData(106)", tela.Saida);
                Assert.Contains("SetUserName(106, 41, \"Joao Araujo da \")", tela.Saida);
                Assert.Contains("SetUserName(106, 43, \"Maria Sem Foto \")", tela.Saida);
                Assert.Contains("SetEnrollPhotoCS(106, 41, 1000 bytes)", tela.Saida);
            }
        }
    }
}
