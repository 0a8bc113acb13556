/*
 * Turns one button press into a single FBContexto call for the main form's component. The call is
 * wrapped in a closure and handed to Enfileirar, which closes the dialog with OK when the call
 * returns. When the call throws, the exception message goes into the red status label.
 */
using ALBETRA.Contextos;
using System;
using System.Linq;
using System.Windows.Forms;

namespace ALBETRA
{
    /// <summary>
    /// Modal dialog behind "ReEnviar Faciais". It queues, for the component of the running main
    /// form, the resend of all enrolls (optionally deleting all from the terminal first) or of one
    /// enroll; the polls that follow send them. An error is shown and the dialog stays open.
    /// </summary>
    public class ReEnviarFacesForm : Form
    {
        int nSeqComponente;
        private GroupBox groupBox1;
        private CheckBox cbApagarTodos;
        private Button btnReEnviarTodos;
        private GroupBox groupBox2;
        private Label label1;
        private TextBox tbEnroll;
        private Button btnReEnviarEnroll;
        private Label LbLStatus;

        public ReEnviarFacesForm()
        {
            InitializeComponent();

            // First() throws InvalidOperationException when no CADFKv2Form is open, so this dialog
            // can only be built while the main form exists; the component number is read once,
            // here.
            nSeqComponente = Application.OpenForms.OfType<CADFKv2Form>().First().nSeqComponente;
        }

        void Enfileirar(Action aReenvio)
        {
            try
            {
                aReenvio();
                // Reached only when the action returned without throwing; setting DialogResult on
                // a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                LbLStatus.Text = "Erro: " + ex.Message;
                // Refresh repaints the label at once, before the handler returns.
                LbLStatus.Refresh();
            }
        }

        private void btnReEnviarTodos_Click(object sender, EventArgs e)
        {
            Enfileirar(() => FBContexto.ReenviarTodosEnrolls(nSeqComponente, cbApagarTodos.Checked));
        }

        private void btnReEnviarEnroll_Click(object sender, EventArgs e)
        {
            Enfileirar(() => FBContexto.ReenviarEnrollEspecifico(nSeqComponente, tbEnroll.Text));
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbApagarTodos = new System.Windows.Forms.CheckBox();
            this.btnReEnviarTodos = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbEnroll = new System.Windows.Forms.TextBox();
            this.btnReEnviarEnroll = new System.Windows.Forms.Button();
            this.LbLStatus = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbApagarTodos);
            this.groupBox1.Controls.Add(this.btnReEnviarTodos);
            this.groupBox1.Location = new System.Drawing.Point(10, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(444, 100);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Todos os Enrolls";
            // 
            // cbApagarTodos
            // 
            this.cbApagarTodos.AutoSize = true;
            this.cbApagarTodos.Location = new System.Drawing.Point(15, 30);
            this.cbApagarTodos.Name = "cbApagarTodos";
            this.cbApagarTodos.Size = new System.Drawing.Size(260, 25);
            this.cbApagarTodos.TabIndex = 0;
            this.cbApagarTodos.Text = "Apagar todos do leitor antes";
            this.cbApagarTodos.UseVisualStyleBackColor = true;
            // 
            // btnReEnviarTodos
            // 
            this.btnReEnviarTodos.Location = new System.Drawing.Point(284, 60);
            this.btnReEnviarTodos.Name = "btnReEnviarTodos";
            this.btnReEnviarTodos.Size = new System.Drawing.Size(150, 31);
            this.btnReEnviarTodos.TabIndex = 1;
            this.btnReEnviarTodos.Text = "ReEnviar Todos";
            this.btnReEnviarTodos.UseVisualStyleBackColor = true;
            this.btnReEnviarTodos.Click += new System.EventHandler(this.btnReEnviarTodos_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.tbEnroll);
            this.groupBox2.Controls.Add(this.btnReEnviarEnroll);
            this.groupBox2.Location = new System.Drawing.Point(10, 110);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(444, 70);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Um Enroll";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 21);
            this.label1.TabIndex = 0;
            this.label1.Text = "Enroll";
            // 
            // tbEnroll
            // 
            this.tbEnroll.Location = new System.Drawing.Point(85, 30);
            this.tbEnroll.Name = "tbEnroll";
            this.tbEnroll.Size = new System.Drawing.Size(150, 29);
            this.tbEnroll.TabIndex = 1;
            // 
            // btnReEnviarEnroll
            // 
            this.btnReEnviarEnroll.Location = new System.Drawing.Point(284, 29);
            this.btnReEnviarEnroll.Name = "btnReEnviarEnroll";
            this.btnReEnviarEnroll.Size = new System.Drawing.Size(150, 31);
            this.btnReEnviarEnroll.TabIndex = 2;
            this.btnReEnviarEnroll.Text = "ReEnviar Enroll";
            this.btnReEnviarEnroll.UseVisualStyleBackColor = true;
            this.btnReEnviarEnroll.Click += new System.EventHandler(this.btnReEnviarEnroll_Click);
            // 
            // LbLStatus
            // 
            this.LbLStatus.ForeColor = System.Drawing.Color.Red;
            this.LbLStatus.Location = new System.Drawing.Point(10, 185);
            this.LbLStatus.Name = "LbLStatus";
            this.LbLStatus.Size = new System.Drawing.Size(444, 45);
            this.LbLStatus.TabIndex = 2;
            this.LbLStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ReEnviarFacesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 21F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 235);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.LbLStatus);
            this.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ReEnviarFacesForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ReEnviar Faciais";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
