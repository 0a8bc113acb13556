/*
 * Runs one terminal's command queue as a Windows Forms window. On load it reads the terminal's
 * settings through FBContexto, and a polling timer then repeatedly fetches queued commands, each
 * stored as JSON. It replays them on the device through the FP_CLOCK component (clock, user names,
 * enroll data, face photos) and reports the Executado flags back with ComandosProcessados. The
 * flags bExecutando, bIsClosing and bDeviceOpened are shared by the timers, the resend button and
 * the closing handler. They keep a batch from starting twice and let a batch stop midway through
 * its loop. Load must fill terminalID, strIP and nPort before any timer runs. Each batch connects
 * if needed, disables the device, runs its commands, and in its finally block reports results and
 * re-enables the device.
 */
using WeldeVex;
using ALBETRA.Contextos;
using ALBETRA.Modelos;
using FirebirdSql.Data.FirebirdClient;
using FP_CLOCKLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ALBETRA
{
    public class CADFKv2Form : Form
    {
        /// <summary>
        /// Device address copied from LblIP in the Load handler and passed by ref to SetIPAddress
        /// when connecting.
        /// </summary>
        string strIP;
        /// <summary>
        /// Set only by the second OpenCommPort in ConectarFacial and cleared by VerificaPing on a
        /// failed ping; the finally block of ProcessarComandos re-enables the device only while it
        /// is true.
        /// </summary>
        bool bDeviceOpened;
        /// <summary>
        /// True while ProcessarComandos is inside its command loop; timer_Tick and
        /// btnReEnviar_Click do nothing while it is set, which prevents re-entry through the
        /// Application.DoEvents calls.
        /// </summary>
        bool bExecutando;
        /// <summary>
        /// Once true, the command loop throws at its next check and the poll timer is not re-armed.
        /// </summary>
        bool bIsClosing;

        /// <summary>
        /// Component id read from the "-seqcomponente" argument; it stays 0 if the argument is
        /// absent or unparsable, and it keys every FBContexto call.
        /// </summary>
        public int nSeqComponente;
        public int nPort;
        /// <summary>
        /// Passed to SetIPAddress; nothing in this class assigns it, so it keeps its default of 0
        /// unless set from outside.
        /// </summary>
        public int nPassword;

        /// <summary>
        /// Device number passed as the first argument to every axFP_CLOCK call; it is filled from
        /// the component record in the Load handler.
        /// </summary>
        public int terminalID;
        private IContainer components;
        private GroupBox groupBox1;
        private Label label4;
        private Label label2;
        private Label label1;
        private Label label3;
        private Label LblPorta;
        private Label LblIP;
        private Label LblDispositivo;
        private Label LblTerminalID;
        private FbCommand fbCommand1;
        private Label LbLStatus;
        private System.Windows.Forms.Timer timer;
        private Label LblInicio;
        private Label LblFim;
        private System.Windows.Forms.Timer tDesconecta;
        private CheckBox cbDebug;
        private System.Windows.Forms.Timer tFechar;
        private System.Windows.Forms.Timer tMinimiza;
        private Button btnReEnviar;
        private Panel pFechando;
        private Label lbFechando;
        /// <summary>
        /// Replaces each character of acentuadas with the character at the same index in semAcento,
        /// so both strings must keep the same length and order; for example "João" becomes "Joao"
        /// because ã sits in the lowercase a group.
        /// </summary>
        string LimparAcentos(String text)
        {
            String acentuadas = "ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇçÑñ";
            String semAcento = "AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCcNn";

            for(int x = 0; x < acentuadas.Length; x++)
            {
                text = text.Replace(acentuadas[x].ToString(), semAcento[x].ToString());
            }

            return text;
        }
        /// <summary>
        /// Refresh repaints the label at once, because the command loop blocks the UI thread
        /// between DoEvents calls.
        /// </summary>
        void SetaStatus(string aMsg)
        {
            LbLStatus.Text = aMsg;
            LbLStatus.Refresh();
        }
        /// <summary>
        /// Version text shown in the window title.
        /// </summary>
        string gVersao = "";
        /// <summary>
        /// COM device object shared by every device call in this form; all of those calls run on
        /// the UI thread.
        /// </summary>
        public FP_CLOCK axFP_CLOCK = new FP_CLOCK();
        /// <summary>
        /// Scans args for "-seqcomponente" followed by a number. A missing value throws
        /// IndexOutOfRange, and a non-number throws a format error. The empty catch swallows both,
        /// leaving nSeqComponente at 0.
        /// </summary>
        public CADFKv2Form(string[] args, string aVersao)
        {
            InitializeComponent();

            gVersao = aVersao;

            bIsClosing = false;
            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-seqcomponente")
                    {
                        try
                        {
                            nSeqComponente = Convert.ToInt32(args[i + 1]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Three cases: forcar true sleeps for delay milliseconds (50 by default), forcar false
        /// with Debugar checked sleeps 1000 ms, and forcar false unchecked does not sleep. Every
        /// case ends with DoEvents so the window keeps painting and handling input.
        /// </summary>
        public void DelaySeDebug(bool forcar = false, int delay = 50)
        {
            if (cbDebug.Checked && !forcar)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(1000d));
            }
            else if (forcar)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(delay));
            }

            Application.DoEvents();
        }

        /// <summary>
        /// On a missing component it arms tFechar for 10 s so the application exits. On success it
        /// starts the poll timer and the one-shot minimise timer. An exception only shows the
        /// message, so neither timer starts and the window stays idle.
        /// </summary>
        private void CADFKv2Form_Load(object sender, EventArgs e)
        {
            Text = "WeldeVex FKv2 [" + nSeqComponente + "] - " + gVersao;

            pFechando.Visible = false;
            try
            {
                Componente c = FBContexto.ObterComponente(nSeqComponente);
                // An unknown id comes back with default fields: Dispositivo stays null.
                if (c == null || c.Dispositivo == null)
                {
                    LbLStatus.Text = "Erro ao obter componente!";
                    LbLStatus.Refresh();
                    tFechar.Interval = 10000;
                    tFechar.Enabled = true;
                    return;
                }

                LblTerminalID.Text = c.TerminalID.ToString();
                LblDispositivo.Text = c.Dispositivo.ToString();
                LblIP.Text = c.IP.ToString();
                LblPorta.Text = c.Porta.ToString();

                terminalID = c.TerminalID;
                // strIP and nPort are taken back from the labels just filled, so the port must be
                // numeric text or Convert.ToInt32 throws into the catch below.
                strIP = LblIP.Text;
                nPort = Convert.ToInt32(LblPorta.Text);

                timer.Enabled = true;
                tMinimiza.Enabled = true;
                return;
            }
            catch (Exception ex)
            {
                LbLStatus.Text = "Erro: " + ex.Message;
                LbLStatus.Refresh();
            }
        }

        /// <summary>
        /// Throws on a failed ping so the command loop aborts through its catch and finally blocks;
        /// bDeviceOpened is cleared first so that finally skips EnableDevice on an unreachable
        /// device.
        /// </summary>
        private void VerificaPing()
        {
            if (Rede.PingHost(LblIP.Text))
            {
                groupBox1.Text = "Componente [ Processando ... ]";
                groupBox1.Refresh();
                Application.DoEvents();
            }
            else
            {
                groupBox1.Text = "Componente [ SEM PING ]";
                groupBox1.Refresh();
                bDeviceOpened = false;
                Application.DoEvents();

                throw new Exception("SEM PING!");
            }
        }

        /// <summary>
        /// With aList null the batch comes from the database; otherwise the given list is used as
        /// is, as timer_Tick does for its synthetic clock command. Each command's Executado flag is
        /// set in place and the list is handed to ComandosProcessados every tenth item and again in
        /// finally.
        /// </summary>
        private void ProcessarComandos(ref List<ComandoComponente> aList)
        {

            btnReEnviar.Enabled = false;
            LbLStatus.Text = "Procurando Comandos para Executar ...";
            LbLStatus.Refresh();
            DateTime startTime = DateTime.Now;
            LblInicio.Text = startTime.ToString("G");
            LblFim.Text = "";
            LblInicio.Refresh();
            LblFim.Refresh();

            List<ComandoComponente> ListaC = null;
            int nCount = 0;
            if (aList == null)
            {
                ListaC = FBContexto.ObterComandoComponente(nSeqComponente);
                // The count from this separate query is shown in parentheses next to the loop
                // position, for example "3/50 (120)".
                nCount = FBContexto.ObterCOUNTComandoComponente(nSeqComponente);
            }
            else
            {
                ListaC = aList;
                nCount = ListaC.Count;
            }

            if (ListaC != null && ListaC.Count == 0)
            {
                LbLStatus.Text = "Sem comandos para executar no momento!";
                LbLStatus.Refresh();
                // tDesconecta is started only when it is not already running, so repeated empty
                // polls do not restart its countdown; the device is dropped after a full idle
                // interval.
                if (!tDesconecta.Enabled)
                {
                    tDesconecta.Enabled = true;
                }
                btnReEnviar.Enabled = true;
                return;
            }

            if (ListaC == null)
            {
                LbLStatus.Text = "Lista nula!";
                LbLStatus.Refresh();
                if (!tDesconecta.Enabled)
                {
                    tDesconecta.Enabled = true;
                }
                btnReEnviar.Enabled = true;
                return;
            }

            if (ListaC != null)
            {
                try
                {
                    // Any pending idle disconnect is cancelled while commands run; it is armed
                    // again only by a later empty poll.
                    tDesconecta.Enabled = false;
                    bExecutando = true;

                    if (!bDeviceOpened)
                    {
                        if (!ConectarFacial())
                        {
                            bExecutando = false;
                            btnReEnviar.Enabled = true;
                            // This return sits inside the try, so the finally block still runs and
                            // reports the list, with every Executado flag still false.
                            return;
                        }
                    }

                    DisableDevice();

                    Cursor.Current = Cursors.WaitCursor;

                    for (int i = 0; i < ListaC.Count; i++)
                    {
                        Application.DoEvents();
                        if (bIsClosing)
                        {
                            throw new Exception("FORM CLOSING!");
                        }
                        LblInicio.Text = (i + 1).ToString() + "/" + ListaC.Count.ToString() + " (" + nCount.ToString() + ") " + startTime.ToString("G");
                        LblInicio.Refresh();

                        // Before items 10, 20, 30 and so on (i = 9, 19, ...) progress is flushed
                        // to the database with ComandosProcessados, so a later abort does not lose
                        // the earlier results; a failure there is ignored.
                        if ((i + 1) % 10 == 0)
                        {
                            try
                            {
                                LbLStatus.Text = "Executando GC!";
                                LbLStatus.Refresh();
                                Application.DoEvents();
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                Thread.Sleep(100);
                                Application.DoEvents();

                                LbLStatus.Text = "Executando ComandosProcessados()!";
                                LbLStatus.Refresh();
                                Application.DoEvents();

                                FBContexto.ComandosProcessados(nSeqComponente, ref ListaC);
                            }
                            catch
                            {

                            }
                        }

                        VerificaPing();

                        // Reset first so a command counts as done only when its case explicitly
                        // sets it true.
                        ListaC[i].Executado = false;

                        // A JSON field that is missing leaves EnrollNumber null, and the ternary
                        // below and the Convert calls depend on it being present.
                        ComandoJson c = JsonConvert.DeserializeObject<ComandoJson>(ListaC[i].Comando);

                        LbLStatus.Text = c.EnrollNumber == "0" ? c.Comando : c.Comando + ": " + c.EnrollNumber;

                        int nTry = 0;
                        string sMsg = "";
                        int j;
                        switch (c.Comando)
                        {
                            case "FK_SetDeviceTime":
                                axFP_CLOCK.SetDeviceTime(terminalID);
                                VerificaPing();
                                DelaySeDebug(true);
                                ListaC[i].Executado = true;
                                break;

                            // Clears all enroll data, then puts back user 1 named ADMIN with a
                            // single enroll record. FK_EmptyEnrollData below runs the identical
                            // three steps.
                            case "FK_DeleteAllUser":
                                axFP_CLOCK.EmptyEnrollData(terminalID);
                                VerificaPing();
                                DelaySeDebug(true);

                                object vAdminDeleteAll = new VariantWrapper("ADMIN");
                                axFP_CLOCK.SetUserName(0, terminalID, 1, 1, ref vAdminDeleteAll);
                                VerificaPing();
                                DelaySeDebug(true);

                                object vDadosDeleteAll = null;
                                axFP_CLOCK.SetEnrollData(terminalID, 1, terminalID, 10, 1, ref vDadosDeleteAll, 2018);
                                DelaySeDebug(true);
                                ListaC[i].Executado = true;
                                break;

                            case "FK_EmptyEnrollData":
                                axFP_CLOCK.EmptyEnrollData(terminalID);
                                VerificaPing();
                                DelaySeDebug(true);

                                object vAdminEmpty = new VariantWrapper("ADMIN");
                                axFP_CLOCK.SetUserName(0, terminalID, 1, 1, ref vAdminEmpty);
                                VerificaPing();
                                DelaySeDebug(true);

                                object vDadosEmpty = null;
                                axFP_CLOCK.SetEnrollData(terminalID, 1, terminalID, 10, 1, ref vDadosEmpty, 2018);
                                DelaySeDebug(true);
                                ListaC[i].Executado = true;
                                break;

                            // Deletes four kinds of enroll data for the user, 12, 13, 50 and 20,
                            // one after another. Each kind gets up to seven attempts 10 ms apart,
                            // because nTry runs from 0 and the give-up test is nTry > 5. A kind
                            // that still fails is only reported, and the command is marked done
                            // either way.
                            case "FK_DeleteUserData":
                                nTry = 0;
                                sMsg = c.Comando.Trim() + " Enroll[" + c.EnrollNumber.ToString() + "]\n";

                                while (true)
                                {
                                    SetaStatus(sMsg + "DeleteEnrolData[12]");
                                    bool bOKDE = axFP_CLOCK.DeleteEnrollData(terminalID, Convert.ToInt32(c.EnrollNumber), 1, 12);
                                    VerificaPing();
                                    DelaySeDebug(true);
                                    if (bOKDE)
                                    {
                                        break;
                                    }

                                    if (nTry > 5)
                                    {
                                        SetaStatus(sMsg + "Erro ao Deletar Enroll[" + c.EnrollNumber.ToString() + "] Tipo[12]");
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                        break;
                                    }
                                    else
                                    {
                                        nTry++;
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                    }
                                }

                                nTry = 0;
                                while (true)
                                {
                                    SetaStatus(sMsg + "DeleteEnrolData[13]");
                                    bool bOKDE = axFP_CLOCK.DeleteEnrollData(terminalID, Convert.ToInt32(c.EnrollNumber), 1, 13);
                                    VerificaPing();
                                    DelaySeDebug(true);
                                    if (bOKDE)
                                    {
                                        break;
                                    }

                                    if (nTry > 5)
                                    {
                                        SetaStatus(sMsg + "Erro ao Deletar Enroll[" + c.EnrollNumber.ToString() + "] Tipo[13]");
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                        break;
                                    }
                                    else
                                    {
                                        nTry++;
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                    }
                                }

                                nTry = 0;
                                while (true)
                                {
                                    SetaStatus(sMsg + "DeleteEnrolData[50]");
                                    bool bOKDE = axFP_CLOCK.DeleteEnrollData(terminalID, Convert.ToInt32(c.EnrollNumber), 1, 50);
                                    VerificaPing();
                                    DelaySeDebug(true);
                                    if (bOKDE)
                                    {
                                        break;
                                    }

                                    if (nTry > 5)
                                    {
                                        SetaStatus(sMsg + "Erro ao Deletar Enroll[" + c.EnrollNumber.ToString() + "] Tipo[50]");
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                        break;
                                    }
                                    else
                                    {
                                        nTry++;
                                        Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                    }
                                }
                                // This loop runs only for j = 20, so on its seventh failure the
                                // goto jumps straight to DAD_FACIAL.
                                for (j = 20; j <= 20; j++)
                                {
                                    nTry = 0;
                                    while (true)
                                    {
                                        SetaStatus(sMsg + "DeleteEnrolData[" + j.ToString() + "]");
                                        bool bOKDE = axFP_CLOCK.DeleteEnrollData(terminalID, Convert.ToInt32(c.EnrollNumber), 1, j);
                                        VerificaPing();
                                        DelaySeDebug(true);
                                        if (bOKDE)
                                        {
                                            break;
                                        }

                                        if (nTry > 5)
                                        {
                                            SetaStatus(sMsg + "Erro ao Deletar Enroll[" + c.EnrollNumber.ToString() + "] Tipo[" + j.ToString() + "]");
                                            Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                            if (j < 20)
                                            {
                                                break;
                                            }
                                            goto DAD_FACIAL;
                                        }
                                        else
                                        {
                                            nTry++;
                                            Thread.Sleep(TimeSpan.FromMilliseconds(10));
                                        }
                                    }
                                }

                                DAD_FACIAL :
                                    ListaC[i].Executado = true;

                                break;

                            // Loads the person from the database and strips accents from the name.
                            // It then writes the name to the device under the enroll number. An
                            // exception from either step lands in the catch below, which leaves
                            // Executado false.
                            case "FK_PutEnrollData":
                                try
                                {
                                    nTry = 0;
                                    sMsg = "FK_PutEnrollData [" + c.EnrollNumber.ToString() + "]\n";

                                    Pessoa p = null;

                                    while (true)
                                    {
                                        SetaStatus(sMsg + "Obter Pessoa Try[" + nTry.ToString() + "]");
                                        // Up to seven lookups, 250 ms apart; after the last one
                                        // the throw exits to the catch of this case.
                                        p = FBContexto.ObterPessoa(Convert.ToInt32(c.EnrollNumber), 15);

                                        // No enrollment match comes back as a null Nome.
                                        if (p != null && p.Nome != null)
                                        {
                                            p.Nome = LimparAcentos(p.Nome);
                                            break;
                                        }

                                        SetaStatus("Erro get pessoa! Enroll[" + c.EnrollNumber + "] Try[" + nTry.ToString() + "]");
                                        
                                        DelaySeDebug();

                                        if (nTry > 5)
                                        {
                                            throw new Exception(sMsg + "Erro ao Pegar dados da Pessoa!");
                                        }
                                        else
                                        { 
                                            nTry++;
                                            Thread.Sleep(TimeSpan.FromMilliseconds(250));
                                        }
                                    }

                                    nTry = 0;
                                    object vNome = null;
                                    bool bEnviado = false;
                                    while (true)
                                    {
                                        SetaStatus("Enviar Dados Try[" + nTry.ToString() + "]");
                                        vNome = new VariantWrapper(p.Nome);
                                        // nTry > 5 also ends the loop after the seventh failure,
                                        // and bEnviado below tells that exit apart from a
                                        // success.
                                        bEnviado = axFP_CLOCK.SetUserName(0, terminalID, Convert.ToInt32(c.EnrollNumber), 1, ref vNome);
                                        if (bEnviado || nTry > 5)
                                        {
                                            break ;
                                        }
                                        else
                                        { 
                                            nTry++;
                                            Thread.Sleep(TimeSpan.FromMilliseconds(250));
                                        }
                                    }

                                    if (!bEnviado)
                                    {
                                        throw new Exception(sMsg + "Erro ao Enviar Dados da Pessoa para o Leitor!");
                                    }

                                    VerificaPing();
                                    DelaySeDebug(true);

                                    ListaC[i].Executado = true;
                                }
                                catch (Exception ex)
                                {
                                    LbLStatus.Text = "Err PutEnrollData " + ex.Message;
                                    LbLStatus.Refresh();
                                    DelaySeDebug();
                                    // A failed ping here throws out of the switch into the outer
                                    // catch, which ends the whole batch rather than only this
                                    // command.
                                    VerificaPing();
                                }

                                break;

                            // Fetches the person's face photo, retrying like the person lookup,
                            // and uploads its bytes. Executado is set once UploadFoto returns
                            // without throwing, whatever bool it returns.
                            case "FK_SetEnrollPhoto":
                                try
                                {
                                    nTry = 0;
                                    sMsg = "FK_PutEnrollData [" + c.EnrollNumber.ToString() + "]\n";

                                    Foto foto = null;

                                    while (true)
                                    {
                                        foto = FBContexto.ObterPessoaFoto(Convert.ToInt32(c.EnrollNumber));

                                        // A record whose Sequencia is 0 is treated as not found
                                        // and retried.
                                        if (foto != null && foto.Sequencia != 0)
                                        {
                                            break;
                                        }

                                        foto = null;
                                        SetaStatus("Erro ao obter foto! Try[" + nTry.ToString() + "]");
                                        DelaySeDebug();

                                        if (nTry > 5)
                                        {
                                            throw new Exception(sMsg + "Erro ao obter foto!");
                                        }
                                        else
                                        { 
                                            nTry++;
                                            Thread.Sleep(TimeSpan.FromMilliseconds(250));
                                        }
                                    }

                                    nTry = 0;
                                    try
                                    {
                                        UploadFoto(Convert.ToInt32(c.EnrollNumber), foto.FacePhotoBlob);
                                        
                                        DelaySeDebug(true, 100);
                                        ListaC[i].Executado = true;
                                    }
                                    catch(Exception ex)
                                    {
                                        LbLStatus.Text = "Err SetEnrollPhoto NO UPLOAD\n" + ex.Message;
                                        LbLStatus.Refresh();
                                        DelaySeDebug();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LbLStatus.Text = "Err SetEnrollPhoto [" + c.EnrollNumber + "] \n" + ex.Message;
                                    LbLStatus.Refresh();
                                    DelaySeDebug();
                                    VerificaPing();
                                }

                                break;

                            default:
                                break;
                        }
                        // Commands with EnrollNumber 0 or below, or one that does not parse, are
                        // marked done whatever the switch did, so unknown commands for enroll 0 do
                        // not stay pending; an unknown command with a positive number keeps
                        // Executado false.
                        try
                        {
                            if (Convert.ToInt32(c.EnrollNumber) <= 0)
                            {
                                ListaC[i].Executado = true;                                
                            }
                        }
                        catch
                        {
                            ListaC[i].Executado = true;
                        }

                        if (bIsClosing)
                        {
                            throw new Exception("FORM CLOSING!");
                        }
                        Application.DoEvents();
                    }

                    LbLStatus.Text = "Finalizado Processamento de Comandos!";
                    LbLStatus.Refresh();
                }
                catch (Exception ex)
                {
                    LbLStatus.Text = "Exception [" + ex.Message + "]";
                    LbLStatus.Refresh();

                    // The list is reported here and again in finally, so the same flags reach
                    // ComandosProcessados twice when the loop throws.
                    FBContexto.ComandosProcessados(nSeqComponente, ref ListaC);
                }
                finally
                {
                    btnReEnviar.Enabled = true;

                    FBContexto.ComandosProcessados(nSeqComponente, ref ListaC);

                    TimeSpan t = DateTime.Now - startTime;

                    LblFim.Text = "Duração [" + t.ToString(@"c") + "] " + DateTime.Now.ToString("G");
                    LblFim.Refresh();
                    bExecutando = false;

                    Cursor.Current = Cursors.Default;

                    // Skipped when the connection was never made or a ping failed, since
                    // bDeviceOpened is false then.
                    if (bDeviceOpened)
                    {
                        EnableDevice();

                        DesconectarFacial();
                    }

                    Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// SetEnrollPhotoCS takes a raw pointer and length, so the bytes are copied to unmanaged
        /// memory first; the finally frees that block even when the call throws.
        /// </summary>
        private bool UploadFoto(int id, byte[] foto)
        {
            IntPtr pHeap = Marshal.AllocHGlobal(foto.Length);
            Marshal.Copy(foto, 0, pHeap, foto.Length);
            try
            {
                return axFP_CLOCK.SetEnrollPhotoCS(terminalID, id, foto.Length, pHeap);
            }
            finally
            {
                Marshal.FreeHGlobal(pHeap);
            }
        }

        /// <summary>
        /// Disables the device, clears its enroll data and re-enables it, reporting OK or ERROR in
        /// the status label.
        /// </summary>
        private void EmptyEnrollData()
        {
            DisableDevice();
            if (!axFP_CLOCK.EmptyEnrollData(terminalID))
            {
                LbLStatus.Text = "EmptyEnrollData ERROR";
            }
            else
            {
                LbLStatus.Text = "EmptyEnrollData OK";
            }
            EnableDevice();
        }

        /// <summary>
        /// Calls OpenCommPort, then SetIPAddress with strIP, nPort and nPassword, then OpenCommPort
        /// again. Only the second open decides bDeviceOpened and the return value. Any exception is
        /// reported in the status label and returns false.
        /// </summary>
        private bool ConectarFacial()
        {
            try
            {
                axFP_CLOCK.OpenCommPort(terminalID);

                if (!axFP_CLOCK.SetIPAddress(ref strIP, nPort, nPassword))
                {
                    LbLStatus.Text = "SetIPAddress ERROR";
                    return false;
                }

                bDeviceOpened = axFP_CLOCK.OpenCommPort(terminalID);
                if (!bDeviceOpened)
                {
                   
                    LbLStatus.Text = "OpenCommPort ERROR";
                    return false;
                }

                groupBox1.Text = "Dispositivo [ CONECTADO ]";
                return true;
            }
            catch (Exception ex)
            {
                LbLStatus.Text = "Exception: " + ex.Message;
                LbLStatus.Refresh();
                return false;
            }
        }

        /// <summary>
        /// Makes the next poll send a clock sync first; timer_Tick clears it and tDesconecta_Tick
        /// sets it again.
        /// </summary>
        bool firstTime = true;

        /// <summary>
        /// The timer is switched off for the whole tick so that DoEvents in the batch cannot start
        /// a nested tick. Each tick runs GC, then (on the first pass only) a one-item batch that
        /// sets the device clock, then a database batch. The timer is re-armed only if the form is
        /// not closing.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Enabled = false;
            if (!bExecutando)
            {
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Application.DoEvents();
                }
                catch { }

                if (firstTime)
                {
                    LblFim.Text = "";
                    LblInicio.Text = DateTime.Now.ToString("HH:mm:ss");
                    LblInicio.Text = LblInicio.Text + " SetTime";

                    firstTime = false;
                    List<ComandoComponente> l = new List<ComandoComponente>();

                    ComandoComponente c = new ComandoComponente();
                    c.Sequencia = 0;
                    // Property names are unquoted and lower-case; this relies on Json.NET
                    // accepting unquoted names and matching properties without regard to case.
                    c.Comando = "{comando:\"FK_SetDeviceTime\", enrollnumber:\"0\"}";
                    c.Executado = false;

                    l.Add(c);

                    ProcessarComandos(ref l);

                    DelaySeDebug(true, 500);
                }

                LblFim.Text = "";
                LblInicio.Text = DateTime.Now.ToString("HH:mm:ss");
                List<ComandoComponente> listaC = null;
                ProcessarComandos(ref listaC);
            }

            if (!bIsClosing)
            {
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Closing is not cancelled; setting bIsClosing makes a running batch throw at its next
        /// check so its finally block still reports results and re-enables the device.
        /// </summary>
        private void CADFKv2Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            tDesconecta.Enabled = false;
            timer.Enabled = false;

            bIsClosing = true;
        }

        /// <summary>
        /// Armed by the Load handler when the component cannot be read; it sets bIsClosing so any
        /// loop stops, then exits the application.
        /// </summary>
        private void tFechar_Tick(object sender, EventArgs e)
        {
            tFechar.Enabled = false;
            bIsClosing = true;
            Application.DoEvents();
            Application.Exit();
        }

        /// <summary>
        /// One-shot: it disables itself and fires once, one second after a successful load.
        /// </summary>
        private void tMinimiza_Tick(object sender, EventArgs e)
        {
            tMinimiza.Enabled = false;
            Program.gMinimizar();
        }

        /// <summary>
        /// Ignored while a batch runs. Polling stops, and a panel sized to the whole window covers
        /// it with a centred message while the resend dialog is open modally.
        /// </summary>
        private void btnReEnviar_Click(object sender, EventArgs e)
        {
            if (!bExecutando)
            {
                try
                {
                    timer.Enabled = false;

                    pFechando.Visible = true;
                    pFechando.Size = Size;
                    lbFechando.Text = "Aguardando Formulario de ReEnviar Faces ...";
                    lbFechando.Refresh();
                    lbFechando.Left = (pFechando.Width / 2) - (lbFechando.Width / 2);
                    lbFechando.Top = (pFechando.Height / 2) - (lbFechando.Height / 2);
                    pFechando.Refresh();
                    lbFechando.Refresh();
                    Application.DoEvents();

                    ReEnviarFacesForm f = new ReEnviarFacesForm();
                    f.ShowDialog();
                    f.Dispose();

                    return;
                }
                finally
                {
                    pFechando.Visible = false;
                    pFechando.Refresh();
                    Application.DoEvents();

                    // Called directly to poll at once; because the return above sits inside the
                    // try, this runs on every path and re-arms the polling timer.
                    timer_Tick(null, null);
                }
            }
        }

        private void LblInicio_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fires after 10 idle minutes. It stops polling, clears the busy flag and drops the
        /// connection if one is open. Unless the form is closing, it restarts polling with
        /// firstTime set so the next poll syncs the clock again.
        /// </summary>
        private void tDesconecta_Tick(object sender, EventArgs e)
        {
            timer.Enabled = false;
            tDesconecta.Enabled = false;
            bExecutando = false;
            if (bDeviceOpened)
            {
                DesconectarFacial();
            }

            if (!bIsClosing)
            {
                firstTime = true;
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Only changes the group caption; bDeviceOpened is left as it is.
        /// </summary>
        private void DesconectarFacial()
        {
            groupBox1.Text = "Dispositivo [ Aguardando ... ]";
            groupBox1.Refresh();
        }


        /// <summary>
        /// Disables the device, sets its clock and re-enables it, reporting OK or ERROR in the
        /// status label.
        /// </summary>
        private void SetDeviceTime()
        {
            DisableDevice();
            if (!axFP_CLOCK.SetDeviceTime(terminalID))
            {
                LbLStatus.Text = "SetDeviceTime ERROR";
            }
            else
            {
                LbLStatus.Text = "SetDeviceTime OK";
            }
            EnableDevice();
        }

        /// <summary>
        /// EnableDevice with 0 disables the terminal and with 1, in EnableDevice below, re-enables
        /// it. ProcessarComandos ignores the returned bool.
        /// </summary>
        private bool DisableDevice()
        {
            return axFP_CLOCK.EnableDevice(terminalID, 0);
        }

        private void EnableDevice()
        {
            axFP_CLOCK.EnableDevice(terminalID, 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout and timer setup. The poll timer ticks every 3000 ms, tDesconecta every
        /// 600000 ms (10 minutes) and tMinimiza after 1000 ms. tFechar is set to 5000 ms, but the
        /// Load handler overrides it to 10000. pFechando starts small and hidden, and
        /// btnReEnviar_Click stretches it over the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CADFKv2Form));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnReEnviar = new System.Windows.Forms.Button();
            this.cbDebug = new System.Windows.Forms.CheckBox();
            this.LblInicio = new System.Windows.Forms.Label();
            this.LblFim = new System.Windows.Forms.Label();
            this.LbLStatus = new System.Windows.Forms.Label();
            this.LblPorta = new System.Windows.Forms.Label();
            this.LblIP = new System.Windows.Forms.Label();
            this.LblDispositivo = new System.Windows.Forms.Label();
            this.LblTerminalID = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.fbCommand1 = new FirebirdSql.Data.FirebirdClient.FbCommand();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.tDesconecta = new System.Windows.Forms.Timer(this.components);
            this.tFechar = new System.Windows.Forms.Timer(this.components);
            this.tMinimiza = new System.Windows.Forms.Timer(this.components);
            this.pFechando = new System.Windows.Forms.Panel();
            this.lbFechando = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.pFechando.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnReEnviar);
            this.groupBox1.Controls.Add(this.cbDebug);
            this.groupBox1.Controls.Add(this.LblInicio);
            this.groupBox1.Controls.Add(this.LblFim);
            this.groupBox1.Controls.Add(this.LbLStatus);
            this.groupBox1.Controls.Add(this.LblPorta);
            this.groupBox1.Controls.Add(this.LblIP);
            this.groupBox1.Controls.Add(this.LblDispositivo);
            this.groupBox1.Controls.Add(this.LblTerminalID);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Location = new System.Drawing.Point(10, 5);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(7, 5, 7, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(7, 5, 7, 5);
            this.groupBox1.Size = new System.Drawing.Size(644, 217);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Componente [ DESCONECTADO ]";
            // 
            // btnReEnviar
            // 
            this.btnReEnviar.Location = new System.Drawing.Point(494, 183);
            this.btnReEnviar.Name = "btnReEnviar";
            this.btnReEnviar.Size = new System.Drawing.Size(150, 31);
            this.btnReEnviar.TabIndex = 15;
            this.btnReEnviar.Text = "ReEnviar Faciais";
            this.btnReEnviar.UseVisualStyleBackColor = true;
            this.btnReEnviar.Click += new System.EventHandler(this.btnReEnviar_Click);
            // 
            // cbDebug
            // 
            this.cbDebug.AutoSize = true;
            this.cbDebug.Location = new System.Drawing.Point(544, 0);
            this.cbDebug.Name = "cbDebug";
            this.cbDebug.Size = new System.Drawing.Size(95, 25);
            this.cbDebug.TabIndex = 14;
            this.cbDebug.Text = "Debugar";
            this.cbDebug.UseVisualStyleBackColor = true;
            // 
            // LblInicio
            // 
            this.LblInicio.Location = new System.Drawing.Point(265, 75);
            this.LblInicio.Name = "LblInicio";
            this.LblInicio.Size = new System.Drawing.Size(355, 21);
            this.LblInicio.TabIndex = 13;
            this.LblInicio.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.LblInicio.Click += new System.EventHandler(this.LblInicio_Click);
            // 
            // LblFim
            // 
            this.LblFim.Location = new System.Drawing.Point(164, 100);
            this.LblFim.Name = "LblFim";
            this.LblFim.Size = new System.Drawing.Size(455, 21);
            this.LblFim.TabIndex = 12;
            this.LblFim.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // LbLStatus
            // 
            this.LbLStatus.ForeColor = System.Drawing.Color.Red;
            this.LbLStatus.Location = new System.Drawing.Point(20, 125);
            this.LbLStatus.Name = "LbLStatus";
            this.LbLStatus.Size = new System.Drawing.Size(600, 85);
            this.LbLStatus.TabIndex = 11;
            this.LbLStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LblPorta
            // 
            this.LblPorta.Location = new System.Drawing.Point(115, 100);
            this.LblPorta.Name = "LblPorta";
            this.LblPorta.Size = new System.Drawing.Size(89, 21);
            this.LblPorta.TabIndex = 10;
            // 
            // LblIP
            // 
            this.LblIP.Location = new System.Drawing.Point(115, 75);
            this.LblIP.Name = "LblIP";
            this.LblIP.Size = new System.Drawing.Size(150, 21);
            this.LblIP.TabIndex = 9;
            // 
            // LblDispositivo
            // 
            this.LblDispositivo.Location = new System.Drawing.Point(115, 50);
            this.LblDispositivo.Name = "LblDispositivo";
            this.LblDispositivo.Size = new System.Drawing.Size(250, 21);
            this.LblDispositivo.TabIndex = 8;
            // 
            // LblTerminalID
            // 
            this.LblTerminalID.Location = new System.Drawing.Point(115, 25);
            this.LblTerminalID.Name = "LblTerminalID";
            this.LblTerminalID.Size = new System.Drawing.Size(89, 21);
            this.LblTerminalID.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(55, 100);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(51, 21);
            this.label4.TabIndex = 5;
            this.label4.Text = "Porta";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 50);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 21);
            this.label2.TabIndex = 4;
            this.label2.Text = "Dispositivo";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(29, 25);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 21);
            this.label1.TabIndex = 3;
            this.label1.Text = "Terminal";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(81, 75);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(25, 21);
            this.label3.TabIndex = 2;
            this.label3.Text = "IP";
            // 
            // fbCommand1
            // 
            this.fbCommand1.CommandTimeout = 30;
            // 
            // timer
            // 
            this.timer.Interval = 3000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // tDesconecta
            // 
            this.tDesconecta.Interval = 600000;
            this.tDesconecta.Tick += new System.EventHandler(this.tDesconecta_Tick);
            // 
            // tFechar
            // 
            this.tFechar.Interval = 5000;
            this.tFechar.Tick += new System.EventHandler(this.tFechar_Tick);
            // 
            // tMinimiza
            // 
            this.tMinimiza.Interval = 1000;
            this.tMinimiza.Tick += new System.EventHandler(this.tMinimiza_Tick);
            // 
            // pFechando
            // 
            this.pFechando.Controls.Add(this.lbFechando);
            this.pFechando.Location = new System.Drawing.Point(-1, 1);
            this.pFechando.Name = "pFechando";
            this.pFechando.Size = new System.Drawing.Size(33, 29);
            this.pFechando.TabIndex = 14;
            // 
            // lbFechando
            // 
            this.lbFechando.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.lbFechando.AutoSize = true;
            this.lbFechando.Location = new System.Drawing.Point(0, 0);
            this.lbFechando.Name = "lbFechando";
            this.lbFechando.Size = new System.Drawing.Size(89, 21);
            this.lbFechando.TabIndex = 0;
            this.lbFechando.Text = "Fechando!";
            this.lbFechando.UseWaitCursor = true;
            // 
            // CADFKv2Form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 21F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(664, 231);
            this.Controls.Add(this.pFechando);
            this.Controls.Add(this.groupBox1);
            this.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.Name = "CADFKv2Form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WeldeVex FKv2 []";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CADFKv2Form_FormClosing);
            this.Load += new System.EventHandler(this.CADFKv2Form_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.pFechando.ResumeLayout(false);
            this.pFechando.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
