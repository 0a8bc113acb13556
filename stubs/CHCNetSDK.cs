// Stand-in for CHCNetSDK, the P/Invoke wrapper of another terminal family's native network SDK,
// which can't be had here. Written from HCSDKCadastroClass alone: it plays the device, keeping
// in memory the cards and faces that the calls send, and writes one line per call to standard
// output. Constants and layouts are its own, not the maker's.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BriteDex.Bibliotecas
{
    public class CHCNetSDK
    {
        public const int ACS_CARD_NO_LEN = 32;
        public const int NAME_LEN = 32;

        public const int NET_DVR_GET_CARD = 1;
        public const int NET_DVR_SET_CARD = 2;
        public const int NET_DVR_DEL_CARD = 3;
        public const int NET_DVR_SET_FACE = 4;
        public const int NET_DVR_DEL_FACE_PARAM_CFG = 5;

        public const int NET_SDK_GET_NEXT_STATUS_SUCCESS = 1;
        public const int NET_SDK_GET_NEXT_STATUS_NEED_WAIT = 2;
        public const int NET_SDK_GET_NEXT_STATUS_FINISH = 3;
        public const int NET_SDK_GET_NEXT_STATUS_FAILED = 4;

        const uint ERRO_NAO_ENCONTRADO = 1;
        const uint ERRO_SESSAO = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_COND
        {
            public uint dwSize;
            public uint dwCardNum;

            public void Init()
            {
                dwCardNum = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_TIME_EX
        {
            public ushort wYear;
            public byte byMonth;
            public byte byDay;
            public byte byHour;
            public byte byMinute;
            public byte bySecond;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_VALID_PERIOD_CFG
        {
            public byte byEnable;
            public NET_DVR_TIME_EX struBeginTime;
            public NET_DVR_TIME_EX struEndTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_RECORD
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public byte byCardType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] byDoorRight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public ushort[] wCardRightPlan;
            public uint dwEmployeeNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NAME_LEN)]
            public byte[] byName;
            public NET_DVR_VALID_PERIOD_CFG struValid;

            public void Init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
                byDoorRight = new byte[4];
                wCardRightPlan = new ushort[4];
                byName = new byte[NAME_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_SEND_DATA
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;

            public void Init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_STATUS
        {
            public uint dwSize;
            public uint dwErrorCode;

            public void Init()
            {
                dwErrorCode = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FACE_PARAM_BYCARD
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] byEnableCardReader;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] byFaceID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FACE_PARAM_CTRL_CARDNO
        {
            public int dwSize;
            public byte byMode;
            public NET_DVR_FACE_PARAM_BYCARD struByCard;

            public void init()
            {
                struByCard.byCardNo = new byte[ACS_CARD_NO_LEN];
                struByCard.byEnableCardReader = new byte[4];
                struByCard.byFaceID = new byte[2];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FACE_COND
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public int dwFaceNum;
            public int dwEnableReaderNo;

            public void init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FACE_RECORD
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public int dwFaceLen;
            public IntPtr pFaceBuffer;

            public void init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
                dwFaceLen = 0;
                pFaceBuffer = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FACE_STATUS
        {
            public int dwSize;
            public byte byRecvStatus;

            public void init()
            {
                byRecvStatus = 0;
            }
        }

        // What the device holds: cards by number (name, employee number) and faces by card number.
        static readonly Dictionary<string, NET_DVR_CARD_RECORD> cartoes = new Dictionary<string, NET_DVR_CARD_RECORD>();
        static readonly Dictionary<string, byte[]> faces = new Dictionary<string, byte[]>();
        // Open remote-config sessions: handle -> command, and the handles that already answered.
        static readonly Dictionary<int, int> sessoes = new Dictionary<int, int>();
        static readonly HashSet<int> respondidas = new HashSet<int>();
        static int proximoHandle = 0;
        static uint ultimoErro = 0;

        static void Log(string linha)
        {
            Console.WriteLine("CHCNetSDK " + linha);
        }

        static string Cartao(byte[] byCardNo)
        {
            return Encoding.UTF8.GetString(byCardNo).TrimEnd('\0');
        }

        /// <summary>
        /// Here any user id and command open a session, with no login or device check, and handles
        /// count up from 0; the real SDK returns -1 when it can't start the remote config.
        /// </summary>
        public static int NET_DVR_StartRemoteConfig(int lUserID, int dwCommand, IntPtr lpInBuffer, int dwInBufferLen, Delegate cbStateCallback, IntPtr pUserData)
        {
            int handle = proximoHandle++;
            sessoes[handle] = dwCommand;
            Log("StartRemoteConfig(" + lUserID + ", " + dwCommand + ") -> " + handle);
            return handle;
        }

        public static bool NET_DVR_StopRemoteConfig(int lHandle)
        {
            respondidas.Remove(lHandle);
            bool ret = sessoes.Remove(lHandle);
            Log("StopRemoteConfig(" + lHandle + ") -> " + ret);
            return ret;
        }

        public static uint NET_DVR_GetLastError()
        {
            Log("GetLastError() -> " + ultimoErro);
            return ultimoErro;
        }

        /// <summary>
        /// Each session answers its one record, then FINISH.
        /// </summary>
        static bool Respondida(int lHandle)
        {
            if (!sessoes.ContainsKey(lHandle))
            {
                ultimoErro = ERRO_SESSAO;
                return true;
            }
            return !respondidas.Add(lHandle);
        }

        /// <summary>
        /// This stub answers at once from memory and never returns NEED_WAIT. It doesn't check the
        /// buffer sizes and leaves dwOutDataLen as passed. The real SDK can return NEED_WAIT and
        /// fills dwOutDataLen with the length it wrote.
        /// </summary>
        public static int NET_DVR_SendWithRecvRemoteConfig(int lHandle, IntPtr lpInBuff, uint dwInBuffSize, IntPtr lpOutBuff, uint dwOutBuffSize, ref uint dwOutDataLen)
        {
            if (Respondida(lHandle))
            {
                return NET_SDK_GET_NEXT_STATUS_FINISH;
            }

            int nState = NET_SDK_GET_NEXT_STATUS_SUCCESS;
            string sCartao;
            switch (sessoes[lHandle])
            {
                case NET_DVR_SET_CARD:
                    var registro = (NET_DVR_CARD_RECORD)Marshal.PtrToStructure(lpInBuff, typeof(NET_DVR_CARD_RECORD));
                    sCartao = Cartao(registro.byCardNo);
                    cartoes[sCartao] = registro;
                    var status = new NET_DVR_CARD_STATUS() { dwSize = dwOutBuffSize };
                    Marshal.StructureToPtr(status, lpOutBuff, false);
                    Log("SET_CARD " + sCartao + " \"" + Encoding.Default.GetString(registro.byName).TrimEnd('\0') + "\" emp " + registro.dwEmployeeNo);
                    break;
                case NET_DVR_GET_CARD:
                    sCartao = Cartao(((NET_DVR_CARD_SEND_DATA)Marshal.PtrToStructure(lpInBuff, typeof(NET_DVR_CARD_SEND_DATA))).byCardNo);
                    if (cartoes.ContainsKey(sCartao))
                    {
                        Marshal.StructureToPtr(cartoes[sCartao], lpOutBuff, false);
                    }
                    else
                    {
                        nState = NET_SDK_GET_NEXT_STATUS_FINISH;
                    }
                    Log("GET_CARD " + sCartao + " -> " + nState);
                    break;
                case NET_DVR_DEL_CARD:
                    sCartao = Cartao(((NET_DVR_CARD_SEND_DATA)Marshal.PtrToStructure(lpInBuff, typeof(NET_DVR_CARD_SEND_DATA))).byCardNo);
                    if (!cartoes.Remove(sCartao))
                    {
                        ultimoErro = ERRO_NAO_ENCONTRADO;
                        nState = NET_SDK_GET_NEXT_STATUS_FAILED;
                    }
                    Log("DEL_CARD " + sCartao + " -> " + nState);
                    break;
                default:
                    ultimoErro = ERRO_SESSAO;
                    nState = NET_SDK_GET_NEXT_STATUS_FAILED;
                    break;
            }
            return nState;
        }

        public static int NET_DVR_SendWithRecvRemoteConfig(int lHandle, ref NET_DVR_FACE_RECORD lpInBuff, int dwInBuffSize, ref NET_DVR_FACE_STATUS lpOutBuff, int dwOutBuffSize, IntPtr dwOutDataLen)
        {
            if (Respondida(lHandle))
            {
                return NET_SDK_GET_NEXT_STATUS_FINISH;
            }

            string sCartao = Cartao(lpInBuff.byCardNo);
            byte[] foto = new byte[lpInBuff.pFaceBuffer == IntPtr.Zero ? 0 : lpInBuff.dwFaceLen];
            // A record without image data is answered, but refused (receive status 0).
            if (foto.Length > 0)
            {
                Marshal.Copy(lpInBuff.pFaceBuffer, foto, 0, foto.Length);
                faces[sCartao] = foto;
            }
            lpOutBuff.byRecvStatus = (byte)(foto.Length > 0 ? 1 : 0);
            Log("SET_FACE " + sCartao + " " + foto.Length + " bytes -> " + lpOutBuff.byRecvStatus);
            return NET_SDK_GET_NEXT_STATUS_SUCCESS;
        }

        /// <summary>
        /// In this stub only NET_DVR_DEL_FACE_PARAM_CFG acts; any other command returns false and
        /// sets the not-found code, unlike the real SDK, which carries out many remote-control
        /// commands.
        /// </summary>
        public static bool NET_DVR_RemoteControl(int lUserID, int dwCommand, ref NET_DVR_FACE_PARAM_CTRL_CARDNO lpInBuffer, int dwInBufferSize)
        {
            string sCartao = Cartao(lpInBuffer.struByCard.byCardNo);
            bool ret = dwCommand == NET_DVR_DEL_FACE_PARAM_CFG && faces.Remove(sCartao);
            if (!ret)
            {
                ultimoErro = ERRO_NAO_ENCONTRADO;
            }
            Log("RemoteControl(" + lUserID + ", " + dwCommand + ") DEL_FACE " + sCartao + " -> " + ret);
            return ret;
        }
    }
}
