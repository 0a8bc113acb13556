// Stand-in for the FKv2 terminal's COM control (FP_CLOCKLib.FP_CLOCK), which can't be had here.
// It plays the device: it keeps in memory what the terminal holds and writes one line per call
// to standard output with the values it received. Only the members CADFKv2Form calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FP_CLOCKLib
{
    public class FP_CLOCK
    {
        string ip;
        readonly Dictionary<int, string> nomes = new Dictionary<int, string>();
        readonly HashSet<string> dados = new HashSet<string>();
        readonly Dictionary<int, int> fotos = new Dictionary<int, int>();

        // How many of the next SetUserName calls the terminal refuses, as when it is busy; only
        // a test sets it.
        public int Ocupado;

        static bool Log(string chamada, bool ret)
        {
            Console.WriteLine("FP_CLOCK " + chamada + " -> " + ret);
            return ret;
        }

        public bool OpenCommPort(int terminal)
        {
            return Log("OpenCommPort(" + terminal + ")", ip != null);
        }

        public bool SetIPAddress(ref string ipAddress, int port, int password)
        {
            ip = ipAddress;
            return Log("SetIPAddress(" + ip + ", " + port + ", " + password + ")", true);
        }

        public bool EnableDevice(int terminal, int enable)
        {
            return Log("EnableDevice(" + terminal + ", " + enable + ")", true);
        }

        public bool SetDeviceTime(int terminal)
        {
            return Log("SetDeviceTime(" + terminal + ") " + DateTime.Now.ToString("s"), true);
        }

        public bool EmptyEnrollData(int terminal)
        {
            nomes.Clear();
            dados.Clear();
            fotos.Clear();
            return Log("EmptyEnrollData(" + terminal + ")", true);
        }

        public bool SetUserName(int flag, int terminal, int enroll, int eTerminal, ref object name)
        {
            string nome = (string)((VariantWrapper)name).WrappedObject;
            bool ret = Ocupado <= 0;
            if (ret)
            {
                nomes[enroll] = nome;
            }
            else
            {
                Ocupado--;
            }
            return Log("SetUserName(" + terminal + ", " + enroll + ", \"" + nome + "\")", ret);
        }

        public bool SetEnrollData(int terminal, int enroll, int eTerminal, int backup, int privilege, ref object data, int password)
        {
            dados.Add(enroll + "/" + backup);
            return Log("SetEnrollData(" + terminal + ", " + enroll + ", " + backup + ", " + privilege + ", " + password + ")", true);
        }

        public bool DeleteEnrollData(int terminal, int enroll, int eTerminal, int backup)
        {
            return Log("DeleteEnrollData(" + terminal + ", " + enroll + ", " + backup + ")", dados.Remove(enroll + "/" + backup));
        }

        public bool SetEnrollPhotoCS(int terminal, int enroll, int size, IntPtr photo)
        {
            fotos[enroll] = size;
            return Log("SetEnrollPhotoCS(" + terminal + ", " + enroll + ", " + size + " bytes)", true);
        }
    }
}
