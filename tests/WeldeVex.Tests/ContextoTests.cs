/*
 * Calls FBContexto directly against the test database to pin down the queue rules and the resend
 * helpers. A row created with a final 0 counts as queued just now, and rows created without it
 * count as old enough to deliver. ObterComandoComponente is the read side for every check. It
 * returns pending rows in queue order, at most 15 of them and none below the last executed row.
 * The Fila helper turns those rows into strings of the form command plus enroll number.
 */
using ALBETRA.Contextos;
using ALBETRA.Modelos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WeldeVex.Tests
{
    public class ContextoTests
    {
        [Fact]
        public void FilaEsperaQuatroSegundosEEntregaAte15EmOrdem()
        {
            Banco.Componente(151, "127.0.0.1");
            // This row is still inside the four-second wait, so it is left out of both the list
            // and the count, even though 17 rows exist.
            Banco.Comando(151, "FK_PutEnrollData", "41", 0);
            var antigos = Enumerable.Range(0, 16).Select(i => Banco.Comando(151, "FK_PutEnrollData", "41")).ToList();

            var lista = FBContexto.ObterComandoComponente(151);

            // Only the first 15 of the older rows come back, in the order they were queued.
            Assert.Equal(antigos.Take(15), lista.Select(c => c.Sequencia));
            Assert.Equal(16, FBContexto.ObterCOUNTComandoComponente(151));
        }

        [Fact]
        public void FilaIgnoraOQueFicouAbaixoDoUltimoExecutado()
        {
            Banco.Componente(152, "127.0.0.1");
            Banco.Comando(152, "FK_PutEnrollData", "41");
            int executado = Banco.Comando(152, "FK_PutEnrollData", "41");
            int depois = Banco.Comando(152, "FK_PutEnrollData", "41");
            // Marking the middle row executed also hides the earlier pending row, because only
            // rows after the last executed one are read.
            Banco.Consultar("update FK_COMANDOS_DISP set EXECUTADO = 'S', DHEXECUCAO = CURRENT_TIMESTAMP where SEQUENCIA = @p0", executado);

            Assert.Equal(new[] { depois }, FBContexto.ObterComandoComponente(152).Select(c => c.Sequencia));
        }

        [Fact]
        public void ProcessadosMarcaExecutadosEOsDeMaisDe6TentativasEAdiantaOsSeguintes()
        {
            Banco.Componente(153, "127.0.0.1");
            var lista = new List<ComandoComponente>()
            {
                new ComandoComponente() { Sequencia = Banco.Comando(153, "FK_PutEnrollData", "41"), Executado = true },
                new ComandoComponente() { Sequencia = Banco.Comando(153, "FK_PutEnrollData", "41"), Trys = 7 },
                new ComandoComponente() { Sequencia = Banco.Comando(153, "FK_PutEnrollData", "41"), Trys = 6 }
            };
            int futuro = Banco.Comando(153, "FK_PutEnrollData", "41", 0);

            // The executed row and the row with 7 tries are saved as S. Six tries is not over the
            // limit, so that row stays N.
            Assert.True(FBContexto.ComandosProcessados(153, ref lista));

            Assert.Equal("SSNN", Banco.Executados(153));
            // The row closed for too many tries holds 1 in TRYS, not the 7 kept in the list.
            Assert.Equal(1, Convert.ToInt32(Banco.Consultar("select TRYS from FK_COMANDOS_DISP where SEQUENCIA = @p0", lista[1].Sequencia)[0][0]));
            // The row queued just now was moved 10 s back, so it is delivered at once.
            Assert.Equal(new[] { lista[2].Sequencia, futuro }, FBContexto.ObterComandoComponente(153).Select(c => c.Sequencia));
        }

        [Fact]
        public void MaxEnrollsLeAConfiguracao()
        {
            // With no row in CONFIGURACOES the result is -1. A row with a null limit gives 2999,
            // and a set value is returned as it is.
            Banco.Consultar("delete from CONFIGURACOES");
            Assert.Equal(-1, FBContexto.ObterMaxEnrolls());

            Banco.Consultar("insert into CONFIGURACOES (FK_MAXENROLLNUMBER) values (null)");
            Assert.Equal(2999, FBContexto.ObterMaxEnrolls());

            Banco.Consultar("update CONFIGURACOES set FK_MAXENROLLNUMBER = 500");
            Assert.Equal(500, FBContexto.ObterMaxEnrolls());
        }

        [Fact]
        public void UpdateComandoComponenteReescreveOJson()
        {
            Banco.Componente(154, "127.0.0.1");
            int seq = Banco.Comando(154, "FK_PutEnrollData", "41");

            // The stored Comando column is replaced with the serialized ComandoJson, so reading
            // the queue back yields the new command and enroll number.
            FBContexto.UpdateComandoComponente(seq, new ComandoJson() { Comando = "FK_DeleteUserData", EnrollNumber = "43" });

            var c = JsonConvert.DeserializeObject<ComandoJson>(FBContexto.ObterComandoComponente(154)[0].Comando);
            Assert.Equal("FK_DeleteUserData", c.Comando);
            Assert.Equal("43", c.EnrollNumber);
        }

        /// <summary>
        /// Maps each delivered row to its command name and enroll number, for example
        /// "FK_PutEnrollData 41".
        /// </summary>
        static List<string> Fila(int seqComponente)
        {
            return FBContexto.ObterComandoComponente(seqComponente).Select(c =>
            {
                var json = JsonConvert.DeserializeObject<ComandoJson>(c.Comando);
                return json.Comando + " " + json.EnrollNumber;
            }).ToList();
        }

        [Fact]
        public void ReenviarTodosApagaPrimeiroSePedidoEEnviaFotoSoDeQuemTem()
        {
            Banco.Pessoas();
            Banco.Componente(155, "127.0.0.1");
            // With true, the FK_DeleteAllUser row with enroll 0 comes first. Person 41 then gets
            // data and photo rows, while 43 gets a data row only.
            FBContexto.ReenviarTodosEnrolls(155, true);
            // Moving inclusion times back lets the queue's wait release the rows that were just
            // created.
            Banco.Consultar("update FK_COMANDOS_DISP set DHINCLUSAO = DHINCLUSAO - 1 where SEQCOMPONENTE = 155");

            var fila = Fila(155);
            Assert.Equal("FK_DeleteAllUser 0", fila[0]);
            Assert.Equal(new[] { "FK_PutEnrollData 41", "FK_SetEnrollPhoto 41", "FK_PutEnrollData 43" },
                         fila.Where(s => s.EndsWith(" 41") || s.EndsWith(" 43")));

            // Registering the component again has to leave its queue empty, or the
            // FK_DeleteAllUser row from the first call would still show.
            Banco.Componente(155, "127.0.0.1");
            FBContexto.ReenviarTodosEnrolls(155, false);
            Banco.Consultar("update FK_COMANDOS_DISP set DHINCLUSAO = DHINCLUSAO - 1 where SEQCOMPONENTE = 155");
            Assert.DoesNotContain("FK_DeleteAllUser 0", Fila(155));
        }

        [Fact]
        public void ReenviarUmEnrollVaiParaTodosOsComponentes()
        {
            Banco.Componente(155, "127.0.0.1");
            Banco.Componente(156, "127.0.0.1");

            // A non-numeric enroll number throws FormatException, and nothing is queued for either
            // component.
            Assert.Throws<FormatException>(() => FBContexto.ReenviarEnrollEspecifico(155, "quarenta"));
            // Although the call is made for 155, the pair of rows reaches every component, 156
            // included. Unlike the bulk resend, a photo row is queued for 43 as well.
            FBContexto.ReenviarEnrollEspecifico(155, "43");
            Banco.Consultar("update FK_COMANDOS_DISP set DHINCLUSAO = DHINCLUSAO - 1 where SEQCOMPONENTE in (155, 156)");

            Assert.Equal(new[] { "FK_PutEnrollData 43", "FK_SetEnrollPhoto 43" }, Fila(155));
            Assert.Equal(new[] { "FK_PutEnrollData 43", "FK_SetEnrollPhoto 43" }, Fila(156));
        }
    }
}
