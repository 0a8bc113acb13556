using ALBETRA;
using System;
using System.Windows.Forms;

namespace WeldeVex
{
    public static class Program
    {
        /// <summary>
        /// Environment given by "-ambiente NAME". When set, FBContexto reads the connection from
        /// that environment's LocalMachine key; "" keeps the CurrentUser one.
        /// </summary>
        public static string gAmbiente = "";

        [STAThread]
        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-ambiente")
                {
                    try
                    {
                        gAmbiente = args[i + 1];
                    }
                    catch
                    {
                    }
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CADFKv2Form(args, Application.ProductVersion));
        }

        /// <summary>
        /// Minimizes the main form, one second after a good start.
        /// </summary>
        public static void gMinimizar()
        {
            Application.OpenForms[0].WindowState = FormWindowState.Minimized;
        }
    }
}
