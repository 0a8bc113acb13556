using ALBETRA;
using ALBETRA.Funcoes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeVex.Tests
{
    /// <summary>
    /// The setup's database, reached with the same registry settings the program reads.
    /// </summary>
    static class Banco
    {
        static string Conexao()
        {
            // OpenSubKey returns null when the key is missing, so the next lines throw unless the
            // program's settings exist for the current user.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CAD Solucoes\CAD Server\Configuracoes");
            return new FbConnectionStringBuilder()
            {
                Database = rk.GetValue("Database").ToString(),
                DataSource = "127.0.0.1",
                Port = Convert.ToInt32(rk.GetValue("PortaFB").ToString()),
                UserID = "sysdba",
                Password = Criptografia.Decripta(rk.GetValue("Password").ToString()),
                Charset = "WIN1252",
                Pooling = false
            }.ConnectionString;
        }

        /// <summary>
        /// Serves queries and writes alike. A write opens a reader with no rows and gives an empty
        /// list, while "returning" makes an insert give one row. With pooling off, each call opens
        /// and closes its own connection.
        /// </summary>
        public static List<object[]> Consultar(string sql, params object[] valores)
        {
            using (var fbCon = new FbConnection(Conexao()))
            {
                fbCon.Open();
                var cmd = new FbCommand(sql, fbCon);
                for (int i = 0; i < valores.Length; i++)
                {
                    // Parameters are named by position: the first value is @p0, the second @p1,
                    // and so on.
                    cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                }
                var linhas = new List<object[]>();
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var linha = new object[dr.FieldCount];
                        dr.GetValues(linha);
                        linhas.Add(linha);
                    }
                }
                return linhas;
            }
        }

        /// <summary>
        /// A device with one component of the same number, terminal id and an empty queue.
        /// </summary>
        public static void Componente(int seq, string ip)
        {
            // The same seq is the device number, the component number and the terminal id, since
            // @p0 appears three times in the next statement.
            Consultar("update or insert into DISPOSITIVOS (SEQUENCIA, DESCRICAO) values (@p0, @p1) matching (SEQUENCIA)", seq, "Leitor " + seq);
            Consultar("update or insert into DISPOSITIVOS_COMPONENTES (SEQUENCIA, SEQDISPOSITIVO, TERMINALID, COMPONENTE_IP, COMPONENTE_PORTA, TIPO)" +
                      " values (@p0, @p0, @p0, @p1, 5005, 1) matching (SEQUENCIA)", seq, ip);
            // Emptying the component's queue leaves only the test's own commands for Executados to
            // read.
            Consultar("delete from FK_COMANDOS_DISP where SEQCOMPONENTE = @p0", seq);
        }

        /// <summary>
        /// Enroll 41 is a person with a profile face photo of 1000 bytes; enroll 43 has no photo.
        /// </summary>
        public static void Pessoas()
        {
            Consultar("update or insert into PESSOAS (SEQUENCIA, NOME) values (41, @p0) matching (SEQUENCIA)", "João Araújo da Conceição");
            Consultar("update or insert into PESSOAS (SEQUENCIA, NOME) values (43, @p0) matching (SEQUENCIA)", "Maria Sem Foto");
            // Deleting before inserting keeps a rerun from adding a second access row per person.
            Consultar("delete from PESSOAS_FORMASACESSO where SEQPESSOA in (41, 43)");
            Consultar("insert into PESSOAS_FORMASACESSO (SEQPESSOA, FK_ENROLLNUMBER) values (41, 41)");
            Consultar("insert into PESSOAS_FORMASACESSO (SEQPESSOA, FK_ENROLLNUMBER) values (43, 43)");
            // The photo is a 1000-byte array left at zero, marked as a profile photo with a face.
            Consultar("update or insert into PESSOAS_FOTOS (SEQUENCIA, SEQ_PESSOA, FOTO, DEPERFIL, TEM_ROSTO) values (41, 41, @p0, 'S', 'S') matching (SEQUENCIA)", new byte[1000]);
        }

        /// <summary>
        /// Queues a command written idade seconds ago and returns its SEQUENCIA.
        /// </summary>
        public static int Comando(int seqComponente, string comando, string enroll, int idade = 60)
        {
            // The JSON is built by concatenation, so comando and enroll must not contain quotes.
            // For example, Comando(7, "X", "41") stores {"comando":"X","enrollnumber":"41"} dated
            // 60 seconds ago. [0][0] is the SEQUENCIA that "returning" gives back.
            return Convert.ToInt32(Consultar(
                "insert into FK_COMANDOS_DISP (SEQCOMPONENTE, COMANDO, DHINCLUSAO) values (@p0, @p1, @p2) returning SEQUENCIA",
                seqComponente, "{\"comando\":\"" + comando + "\",\"enrollnumber\":\"" + enroll + "\"}", DateTime.Now.AddSeconds(-idade))[0][0]);
        }

        /// <summary>
        /// EXECUTADO of each row, in SEQUENCIA order.
        /// </summary>
        public static string Executados(int seqComponente)
        {
            string s = "";
            foreach (var linha in Consultar("select EXECUTADO from FK_COMANDOS_DISP where SEQCOMPONENTE = @p0 order by SEQUENCIA", seqComponente))
            {
                // A null EXECUTADO adds nothing, so rows 'S', null, 'N' give "SN".
                s += linha[0];
            }
            return s;
        }
    }

    /// <summary>
    /// The main form for one component, shown on the test's thread, with what the terminal
    /// stand-in writes and every status the form shows.
    /// </summary>
    class Tela : IDisposable
    {
        public CADFKv2Form Form;
        /// <summary>
        /// Every text the status label takes, in order, including repeats.
        /// </summary>
        public List<string> Status = new List<string>();
        /// <summary>
        /// Counts LblFim texts that start with "Duração", one per finished batch.
        /// </summary>
        public int Lotes;
        readonly StringWriter saida = new StringWriter();
        /// <summary>
        /// Kept so Dispose can restore the console that was active before the redirect.
        /// </summary>
        readonly TextWriter console = Console.Out;

        public Tela(int seqComponente)
        {
            // Redirected before the form is built, so output from its constructor is captured too.
            Console.SetOut(saida);
            Form = new CADFKv2Form(new[] { "-seqcomponente", seqComponente.ToString() }, "teste");
            Campo<Label>(Form, "LbLStatus").TextChanged += (s, e) => Status.Add(((Label)s).Text);
            // Handlers go on before Show, so texts set while loading are recorded as well.
            Campo<Label>(Form, "LblFim").TextChanged += (s, e) => Lotes += ((Label)s).Text.StartsWith("Duração") ? 1 : 0;
            // Show, not ShowDialog, keeps control with the test, which then drives the form
            // through Esperar.
            Form.Show();
        }

        public string Saida
        {
            get { return saida.ToString(); }
        }

        public static T Campo<T>(object o, string nome)
        {
            // Reads a private instance field; an unknown name makes GetField return null and this
            // line throw.
            return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Invocar(object o, string nome)
        {
            // Calls a private handler with sender null, as a click on that control would.
            o.GetType().GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Pumps the form's messages and timers until the condition holds or the time runs out.
        /// </summary>
        public static bool Esperar(Func<bool> condicao, int segundos)
        {
            DateTime fim = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                if (DateTime.Now > fim)
                {
                    return false;
                }
                // Timer ticks and painting run here on the test thread. The condition is checked
                // before the deadline, so a wait of 5 seconds lasts at most about 5 seconds plus
                // one 20 ms pause.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // A test may already have closed the form; the console is restored either way.
            if (!Form.IsDisposed)
            {
                Form.Close();
                Form.Dispose();
            }
            Console.SetOut(console);
        }
    }
}
