/*
 * Reads and updates a Firebird database of devices, their components, per-component command
 * queues, enrolled people and photos. Every public method is static, opens its own unpooled
 * connection through getConexao, runs one transaction (read-committed wait mode for writes, read
 * mode for reads) and closes the connection before returning. getConexao builds the connection
 * string from the Windows registry and also refreshes the shared ctxPortaDS that ObterComponente
 * copies out. ObterComandoComponente hands out pending command rows, ComandosProcessados takes the
 * list back with Executado flags and marks rows done, and AtualizarComandosFuturos then backdates
 * later rows so they clear the four-second wait.
 */
using WeldeVex;
using ALBETRA.Funcoes;
using ALBETRA.Modelos;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ALBETRA.Contextos
{
    /// <summary>
    /// Only the private singleton below is ever instantiated. It carries no state and serves as the
    /// receiver for getConexao, while all work is exposed through static methods.
    /// </summary>
    public class FBContexto
    {
        FBContexto(){}

        static FBContexto getInstancia()
        {
            return instanciaFirebird;
        }
        static readonly FBContexto instanciaFirebird = new FBContexto();

        /// <summary>
        /// Builds a new, unopened FbConnection on each call from registry settings. Callers own it
        /// and must open and dispose it, which every method here does through using.
        /// </summary>
        FbConnection getConexao()
        {
            FbConnection fbCon = null;
            // Each nested key must exist. OpenSubKey returns null for a missing key, and the
            // chained call on it then throws NullReferenceException before any connection is made.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CAD Solucoes", false).OpenSubKey("CAD Server").OpenSubKey("Configuracoes");
            // Refreshed on every connection, even when the environment branch takes its database
            // settings elsewhere. ObterComponente reads it right after its own getConexao call. A
            // missing PortaDS value throws here because GetValue returns null.
            ctxPortaDS = rk.GetValue("PortaDS").ToString();

            // A non-blank Program.gAmbiente picks a named environment key under the WOW6432Node
            // branch of HKEY_LOCAL_MACHINE, with its own server, port, user and password. A blank
            // one uses a server on the local loopback address.
            if (Program.gAmbiente.Trim() != string.Empty)
            {
                RegistryKey rkAmbiente = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\CAD Solucoes\Ambientes", false).OpenSubKey(Program.gAmbiente).OpenSubKey("Configuracoes");
                // User and password are stored encrypted and pass through Criptografia.Decripta,
                // and the port text must parse as an int or FormatException is thrown. With
                // Pooling off, closing really ends the server session, so each public call makes a
                // fresh connect bounded by the 5-second ConnectionTimeout.
                fbCon = new FbConnection(
                    (new FbConnectionStringBuilder() { Database = rkAmbiente.GetValue("FBDatabase").ToString(),
                                                       DataSource = rkAmbiente.GetValue("FBIPServidor").ToString(), 
                                                       Port = Convert.ToInt32(rkAmbiente.GetValue("FBPortaServidor").ToString()),
                                                       UserID = Criptografia.Decripta(rkAmbiente.GetValue("FBUsuario").ToString()), 
                                                       Password = Criptografia.Decripta(rkAmbiente.GetValue("FBSenha").ToString()), 
                                                       Dialect = 3, Pooling = false, 
                                                       ServerType = FbServerType.Default, Charset = "WIN1252", 
                                                       ApplicationName = Application.ProductName, 
                                                       ConnectionTimeout = 5, 
                                                       ClientLibrary = "fbclient.dll", 
                                                       ConnectionLifeTime = 10
                                                    }).ConnectionString);
            }
            else
            {
                // Local branch: a fixed user name, the port from PortaFB and the encrypted
                // Password value, all read from the CurrentUser key opened above.
                fbCon = new FbConnection(
                    (new FbConnectionStringBuilder() { Database = rk.GetValue("Database").ToString(),
                                                       DataSource = "127.0.0.1", 
                                                       Port = Convert.ToInt32(rk.GetValue("PortaFB").ToString()), 
                                                       UserID = "sysdba", 
                                                       Password = Criptografia.Decripta(rk.GetValue("Password").ToString()), 
                                                       Dialect = 3, Pooling = false, 
                                                       ServerType = FbServerType.Default, 
                                                       Charset = "WIN1252", 
                                                       ApplicationName = Application.ProductName, 
                                                       ConnectionTimeout = 5, 
                                                       ClientLibrary = "fbclient.dll", 
                                                       ConnectionLifeTime = 10
                                                    }).ConnectionString);
            }
            return fbCon;
        }

        /// <summary>
        /// Runs stored procedure FK_REENVIATODOS for one component, passing 'S' when bApagarTodos
        /// is true and 'N' otherwise; component 7 with true gives execute procedure
        /// FK_REENVIATODOS(7,'S'). There is no catch, so database errors reach the caller after the
        /// finally block has ended the transaction and closed the connection.
        /// </summary>
        public static void ReenviarTodosEnrolls(int nSeqComponente, bool bApagarTodos)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbtransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted
                };
                var transaction = fbCon.BeginTransaction(fbtransactionOptions);
                try
                {
                    string sReenvios = "execute procedure FK_REENVIATODOS(" + nSeqComponente.ToString() + ",'" + (bApagarTodos ? "S" : "N") + "')";
                    var cmdReenvios = new FbCommand(sReenvios, fbCon, transaction);
                    cmdReenvios.ExecuteNonQuery();
                    transaction.Commit();
                    return;
                }
                finally
                {
                    // Commits whatever is still open and ignores any exception from Commit or
                    // Dispose, so cleanup can never replace an exception already leaving the try
                    // block. The same pattern closes every method below.
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }
        public static void ReenviarEnrollEspecifico(int nSeqComponente, string aEnroll)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbtransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted
                };
                var transaction = fbCon.BeginTransaction(fbtransactionOptions);
                try
                {
                    // Conversion happens before the procedure call. Text such as "12a" throws a
                    // FormatException that reaches the caller, while a null aEnroll becomes 0.
                    int n = Convert.ToInt32(aEnroll);

                    string sReenvios = "execute procedure fk_reenviaenrollespecifico(" + n.ToString() + ", " + (nSeqComponente == -1? -1: -1).ToString() + ")";
                    var cmdReenvios = new FbCommand(sReenvios, fbCon, transaction);
                    cmdReenvios.ExecuteNonQuery();
                    transaction.Commit();
                    return;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }
        /// <summary>
        /// Backdates DHINCLUSAO by ten seconds for every row of the component whose sequence is
        /// above the last executed entry in comdisp, so those rows already pass the four-second age
        /// test in ObterComandoComponente and ObterCOUNTComandoComponente. comdisp is only read.
        /// Any exception is swallowed and the method simply returns.
        /// </summary>
        public static void AtualizarComandosFuturos(int nSeqComponente, ref List<ComandoComponente> comdisp)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbtransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted
                };
                var transaction = fbCon.BeginTransaction(fbtransactionOptions);
                try
                {
                    int nUltimoSequenciaExecutada = -1;
                    // Keeps the last matching position, not the highest Sequencia, so list order
                    // decides. With the ascending lists ObterComandoComponente returns, executed
                    // 10 and 11 plus pending 12 select 11, and every row above 11 is backdated,
                    // executed or not.
                    for (int i = 0; i < comdisp.Count; i++)
                        if (comdisp[i].Executado && comdisp[i].Sequencia > 0)
                            nUltimoSequenciaExecutada = i;

                    // When no entry in the list is executed with a positive sequence, no row is
                    // touched.
                    if (nUltimoSequenciaExecutada > -1)
                    {
                        // aproveita o momento para atualizar os futuros comandos...
                        var cmdFuturos = new FbCommand(
                            " update FK_COMANDOS_DISP FKC" +
                            "  set FKC.DHINCLUSAO = dateadd(second, -10, CURRENT_TIMESTAMP)" +
                            "  where (FKC.SEQCOMPONENTE = " + nSeqComponente.ToString() + ") " +
                            "  and (FKC.SEQUENCIA > " + comdisp[nUltimoSequenciaExecutada].Sequencia.ToString() + ") "
                            , fbCon, transaction);
                        cmdFuturos.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    return;
                }
                catch
                {
                    return;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }
        /// <summary>
        /// Marks as executed every listed command whose Executado flag is set or whose Trys exceeds
        /// six. It then calls AtualizarComandosFuturos, which uses its own connection after this
        /// transaction has committed. Database errors are not caught and reach the caller;
        /// otherwise the result is always true.
        /// </summary>
        public static bool ComandosProcessados(int nSeqComponente, ref List<ComandoComponente> comdisp)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbtransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted
                };
                var transaction = fbCon.BeginTransaction(fbtransactionOptions);
                try
                {
                    string sExecutadosList = "";
                    
                    for (int i=0; i < comdisp.Count; i++)
                    {
                        // Commands tried more than six times are closed out like executed ones,
                        // which removes them from the pending queries once their row is updated.
                        if (comdisp[i].Executado || comdisp[i].Trys > 6)
                        {
                            sExecutadosList = sExecutadosList + comdisp[i].Sequencia.ToString() + ",";
                        }
                    }

                    // The trailing 0 closes the comma list and marks the empty case: sequences 12
                    // and 15 give "12,15,0", and no match gives just "0". In that case the checks
                    // below skip both the update and AtualizarComandosFuturos.
                    sExecutadosList = sExecutadosList.Trim() + "0";


                    if (sExecutadosList.Trim() != "0")
                    {
                        // Only rows still at EXECUTADO 'N' are changed, so a sequence sent twice
                        // keeps the DHEXECUCAO of its first marking. TRYS is set to 1 on each
                        // changed row.
                        var cmdExecutados = new FbCommand(
                            " UPDATE FK_COMANDOS_DISP SET EXECUTADO='S', DHEXECUCAO=CURRENT_TIMESTAMP, TRYS=1 " +
                            " WHERE (SEQCOMPONENTE="+ nSeqComponente.ToString() + ") AND (EXECUTADO='N') " +
                            " AND (SEQUENCIA in (" + sExecutadosList + "))"
                        , fbCon, transaction);
                        cmdExecutados.ExecuteNonQuery();
                        transaction.Commit();
                    }

                    if (sExecutadosList.Trim() != "0")
                        AtualizarComandosFuturos(nSeqComponente, ref comdisp);

                    return true;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }
        /// <summary>
        /// Returns FK_MAXENROLLNUMBER from the first CONFIGURACOES row, 2999 when that column is
        /// null, and -1 when the table is empty or any error occurs.
        /// </summary>
        public static int ObterMaxEnrolls()
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbtransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                };
                var transaction = fbCon.BeginTransaction(fbtransactionOptions);
                try
                {
                    var cmdEnrolls = new FbCommand(
                        " select first (1) coalesce(CFG.FK_MAXENROLLNUMBER, 2999) from CONFIGURACOES CFG"
                    , fbCon, transaction);
                    var dr = cmdEnrolls.ExecuteReader();

                    int nRetorno = -1;
                    while (dr.Read()) { nRetorno = Convert.ToInt32(dr[0]); }
                    dr.Close();

                    transaction.Commit();

                    return nRetorno;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return -1;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }
        /// <summary>
        /// Replaces the COMANDO text of the row matched by SEQUENCIA alone, across all components,
        /// with AComando serialized by Newtonsoft defaults, so a null LastEnrollDel is written as
        /// null. A sequence matching no row changes nothing, and errors are swallowed, so the
        /// caller cannot tell whether anything was written.
        /// </summary>
        public static void UpdateComandoComponente(int ASeqComando, ComandoJson AComando)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbTransactionOptions = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted
                };

                var transaction = fbCon.BeginTransaction(fbTransactionOptions);
                try
                {
                    var cmdComp = new FbCommand(
                        " update FK_COMANDOS_DISP FKC set FKC.COMANDO = @COMANDO where FKC.SEQUENCIA = " + ASeqComando.ToString() + " "
                        , fbCon, transaction);
                    cmdComp.Parameters.AddWithValue("@COMANDO", JsonConvert.SerializeObject(AComando));
                    cmdComp.ExecuteNonQuery();
                    transaction.Commit();
                    return;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

        /// <summary>
        /// Returns up to 15 pending commands of component id in ascending SEQUENCIA order, each
        /// with Executado false and Trys from the row (0 when null). An empty list means nothing is
        /// pending and null means the query failed, so callers must handle both.
        /// </summary>
        public static List<ComandoComponente> ObterComandoComponente(int id)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbTI = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                };
                var transaction = fbCon.BeginTransaction(fbTI);
                try
                {
                    // A row qualifies when it is not marked executed or has no execution time, was
                    // included at least 4 seconds ago, and its sequence is not below the
                    // component's highest executed one. With no executed row the subquery falls
                    // back to the row's own sequence, so that test always holds. With a highest
                    // executed sequence of 40, row 38 stays out even if still 'N', while 40 stays
                    // in as long as its DHEXECUCAO is null.
                    var cmd = new FbCommand(
                        " SELECT FIRST(15) FKC.SEQUENCIA, FKC.COMANDO, coalesce(FKC.TRYS,0) " +
                        " FROM FK_COMANDOS_DISP FKC " +
                        " WHERE (FKC.SEQCOMPONENTE=" + id.ToString() + ") " +
                        "  AND ((coalesce(FKC.EXECUTADO,'N') = 'N') OR (FKC.DHEXECUCAO IS NULL)) " + 
                        "  AND (datediff(second, FKC.DHINCLUSAO, current_timestamp) >= 4) "+  // comando aguarda 4 segundos ate ser enviado
                        "  AND (FKC.SEQUENCIA >= (select coalesce(max(FKC2.SEQUENCIA), FKC.SEQUENCIA) " +
                        "                           from FK_COMANDOS_DISP FKC2 " +
                        "                          where (FKC2.EXECUTADO = 'S') and " +
                        "                                (FKC2.SEQCOMPONENTE = FKC.SEQCOMPONENTE))) " +
                        " ORDER BY 1 ASC "
                    , fbCon, transaction);

                    var dr = cmd.ExecuteReader();

                    List<ComandoComponente> retorno = new List<ComandoComponente>();
                    while (dr.Read())
                    {
                            retorno.Add(new ComandoComponente() {
                                Sequencia = Convert.ToInt32(dr[0]),
                                Comando = dr[1].ToString(),
                                Executado = false,
                                Trys = Convert.ToInt32(dr[2])
                            });
                    }
                    dr.Close();
                    transaction.Commit();

                    return retorno;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return null;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

        /// <summary>
        /// Counts the rows that ObterComandoComponente would select, without its 15-row cap.
        /// Returns 0 when none qualify or on any error.
        /// </summary>
        public static int ObterCOUNTComandoComponente(int id)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbTI = new FbTransactionOptions(){TransactionBehavior = FbTransactionBehavior.Read};
                var transaction = fbCon.BeginTransaction(fbTI);
                try
                {
                    var cmd = new FbCommand(
                        " SELECT count(*) " +
                        " FROM FK_COMANDOS_DISP FKC " +
                        " WHERE (FKC.SEQCOMPONENTE=" + id.ToString() + ") " +
                        "  AND ((coalesce(FKC.EXECUTADO,'N') = 'N') OR (FKC.DHEXECUCAO IS NULL)) " +
                        "  AND (datediff(second, FKC.DHINCLUSAO, current_timestamp) >= 4) " +
                        "  AND (FKC.SEQUENCIA >= (select coalesce(max(FKC2.SEQUENCIA), FKC.SEQUENCIA) " +
                        "                           from FK_COMANDOS_DISP FKC2 " +
                        "                          where (FKC2.EXECUTADO = 'S') and " +
                        "                                (FKC2.SEQCOMPONENTE = FKC.SEQCOMPONENTE))) " +
                        " ORDER BY 1 ASC "
                    , fbCon, transaction);

                    var dr = cmd.ExecuteReader();

                    int nRetorno = 0;
                    while (dr.Read())
                    {
                        nRetorno = Convert.ToInt32(dr[0]);
                    }
                    dr.Close();
                    transaction.Commit();

                    return nRetorno;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return 0;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

        /// <summary>
        /// Shared by all calls: written by getConexao from the PortaDS registry value and read by
        /// ObterComponente. While it is empty, Componente.PortaDS keeps 0.
        /// </summary>
        static string ctxPortaDS = "";
        /// <summary>
        /// Looks up the profile photo flagged as showing a face for the person holding enroll
        /// number id; ids of 0 or less match nothing. If several rows match, the last one read
        /// wins. With no match, Sequencia is 0 and FacePhotoBlob stays null. Any error, including a
        /// null FOTO that cannot be cast to byte[], returns Sequencia 0 with an empty array.
        /// </summary>
        public static Foto ObterPessoaFoto(int id)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbTI = new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read };
                var transaction = fbCon.BeginTransaction(fbTI);
                try
                {
                    var cmd = new FbCommand(
                         " SELECT PF.FOTO, PF.SEQUENCIA FROM PESSOAS_FORMASACESSO PFA " +
                         " INNER JOIN PESSOAS P ON P.SEQUENCIA = PFA.SEQPESSOA " +
                         " INNER JOIN PESSOAS_FOTOS PF ON (PF.SEQ_PESSOA = P.SEQUENCIA) " +
                         "  AND (PF.DEPERFIL = 'S') AND (PF.TEM_ROSTO = 'S') " +
                         " WHERE (coalesce(PFA.FK_ENROLLNUMBER,0) > 0) and (PFA.FK_ENROLLNUMBER = " + id.ToString() + ")"
                    , fbCon
                    , transaction);
                    
                    var dr = cmd.ExecuteReader();
                    Foto retorno = new Foto();
                    retorno.Sequencia = 0;
                    // (int)dr[1] is an unboxing cast, so PF.SEQUENCIA must arrive as a 32-bit
                    // integer or the cast throws into the catch.
                    while (dr.Read()) { retorno.FacePhotoBlob = (byte[])dr[0]; retorno.Sequencia = (int)dr[1]; }
                    dr.Close();
                    transaction.Commit();
                    return retorno;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return new Foto() { Sequencia = 0, FacePhotoBlob = new byte[0] };
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

        /// <summary>
        /// Reads the name tied to enroll number id, cut to copySize characters and cast to
        /// CHAR(copySize), which pads shorter names with spaces. With the default 15, a 6-letter
        /// name returns as those 6 letters plus 9 spaces. No match gives a Pessoa with a null Nome;
        /// an error gives null.
        /// </summary>
        public static Pessoa ObterPessoa(int id, int copySize = 15)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                fbCon.Open();
                var fbTI = new FbTransactionOptions()
                {
                    TransactionBehavior = FbTransactionBehavior.Read, 
                };
                var transaction = fbCon.BeginTransaction(fbTI);
                try
                {
                    var cmd = new FbCommand(
                        "SELECT cast(LEFT(P.NOME, " + copySize.ToString() + ") as char("+ copySize.ToString()+")) AS NOMEPESSOA FROM PESSOAS_FORMASACESSO PFA " +
                         " INNER JOIN PESSOAS P ON P.SEQUENCIA = PFA.SEQPESSOA " +
                        " WHERE (PFA.FK_ENROLLNUMBER > 0) and (PFA.FK_ENROLLNUMBER=" + id.ToString() + ") "
                    , fbCon
                    , transaction);

                    var dr = cmd.ExecuteReader();
                    Pessoa retorno = new Pessoa();
                    while (dr.Read()) { retorno.Nome = dr[0].ToString(); }
                    dr.Close();
                    transaction.Commit();
                    return retorno;
                }
                catch
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return null;
                }
                finally
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

        /// <summary>
        /// Loads one component with its device: terminal id, trimmed device description, address,
        /// port and type. It also returns, as text, the sequence of one type-20 component of the
        /// same device, or "0" when there is none. An unknown id returns a Componente with default
        /// values (SeqComponente 0 included) rather than null; errors return null.
        /// </summary>
        public static Componente ObterComponente(int id)
        {
            using (var fbCon = getInstancia().getConexao())
            {
                Componente retorno = null;

                fbCon.Open();
                var fbTI = new FbTransactionOptions(){TransactionBehavior = FbTransactionBehavior.Read};
                var transaction = fbCon.BeginTransaction(fbTI);
                try
                {
                    var cmd = new FbCommand(
                        " SELECT DC.TERMINALID, D.DESCRICAO, DC.COMPONENTE_IP, DC.COMPONENTE_PORTA, DC.TIPO, " +
                        " coalesce((SELECT first(1) DC2.SEQUENCIA from DISPOSITIVOS_COMPONENTES DC2 WHERE (DC2.SEQDISPOSITIVO = D.SEQUENCIA) AND (DC2.TIPO = 20)), 0) " +
                        " FROM DISPOSITIVOS D " +
                        " INNER JOIN DISPOSITIVOS_COMPONENTES DC ON DC.SEQDISPOSITIVO=D.SEQUENCIA " +
                        " WHERE DC.SEQUENCIA=" + id.ToString()
                    , fbCon
                    , transaction);

                    var dr = cmd.ExecuteReader();
                    retorno = new Componente();
                    while (dr.Read())
                    {
                        retorno.SeqComponente = id;
                        retorno.TerminalID = Convert.ToInt32(dr[0]);
                        retorno.Dispositivo = dr[1].ToString().Trim();
                        retorno.IP = dr[2].ToString();
                        retorno.Porta = Convert.ToInt32(dr[3]);
                        retorno.Tipo = Convert.ToInt32(dr[4]);
                        retorno.ComponenteLuxand = dr[5].ToString();
                        // ctxPortaDS was just refreshed by this call's getConexao. A non-numeric
                        // value throws and makes the method return null.
                        if (ctxPortaDS.Trim() != "")
                            retorno.PortaDS = Convert.ToInt32(ctxPortaDS);
                    }

                    dr.Close();
                    transaction.Commit();

                    return retorno;
                }
                catch 
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                    return null;
                }
                finally 
                {
                    try { transaction.Commit(); transaction.Dispose(); } catch { }
                    fbCon.Close();
                }
            }
        }

    }

}
