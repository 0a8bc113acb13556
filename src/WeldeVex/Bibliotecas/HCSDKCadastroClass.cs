/*
 * Drives an access-control terminal through the native CHCNetSDK wrapper to read, delete and write
 * card records and to upload or delete face images, all keyed by a card number. Each session-based
 * operation builds a condition struct, copies it into unmanaged memory, opens a session with
 * NET_DVR_StartRemoteConfig, then calls NET_DVR_SendWithRecvRemoteConfig in a loop until a status
 * ends it, and finally stops the session and frees its buffers. Session handles live in instance
 * fields, so two operations sharing a field must not overlap on one instance. EnviarDado opens the
 * session that SendCardData sends on and stops. ReadFaceData allocates the image buffer that
 * EnviarFace frees.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using BriteDex.Bibliotecas;
using BriteDex.Modelos;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace WeldeVex.Bibliotecas
{
    public class HCSDKCadastroClass
    {
        /// <summary>
        /// Handle for card read and delete sessions, shared by ObterDado and DeletarDado; -1 means
        /// no session is open.
        /// </summary>
        private int m_lGetCardCfgHandle = -1;
        /// <summary>
        /// Handle for card write sessions: EnviarDado opens it, and SendCardData sends on it, stops
        /// it and sets it back to -1.
        /// </summary>
        private int m_lSetCardCfgHandle = -1;
        /// <summary>
        /// Handle for face upload sessions, set only by EnviarFace.
        /// </summary>
        private int m_lSetFaceCfgHandle = -1;
     
        public HCSDKCadastroClass()
        {
            
        }
        /// <summary>
        /// Reads the card record for enrollNumber from the terminal identified by userID. Returns
        /// true only if at least one SUCCESS status arrived and the exchange ended with FINISH;
        /// returns false if the exchange stopped with any other status. Throws if no session could
        /// be opened after 20 attempts.
        /// </summary>
        public bool ObterDado(int userID, String enrollNumber, IntPtr mainFormHandle)
        {
            // Holds the outcome of the most recent SUCCESS or FAILED status, so a FAILED that
            // arrives after a SUCCESS turns it back to false.
            bool bBackRes = false;
            // The pointers start as IntPtr.Zero so that the finally block can free all three even
            // when an exception comes before an allocation, because FreeHGlobal does nothing for a
            // zero pointer.
            IntPtr ptrCardRecord = IntPtr.Zero;
            IntPtr ptrCardSend = IntPtr.Zero;
            IntPtr ptrCardCond = IntPtr.Zero;

            try {
                // The condition asks for exactly one card. dwSize is set from the marshalled size
                // before the struct is copied into unmanaged memory, because the SDK receives only
                // a raw pointer and a length.
                CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
                struCardCond.Init();
                struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
                struCardCond.dwCardNum = 1;
                ptrCardCond = Marshal.AllocHGlobal((Int32)struCardCond.dwSize);
                Marshal.StructureToPtr(struCardCond, ptrCardCond, false);

                // The record struct also serves as the receive buffer: once marshalled,
                // ptrCardRecord is where each reply lands.
                CHCNetSDK.NET_DVR_CARD_RECORD struCardRecordCond = new CHCNetSDK.NET_DVR_CARD_RECORD();
                struCardRecordCond.Init();
                struCardRecordCond.dwSize = (uint)Marshal.SizeOf(struCardRecordCond);
                // byCardNo has the encoded length, not ACS_CARD_NO_LEN. A card number that encodes
                // to more bytes than the record's byCardNo holds will throw in the copy loop.
                byte[] byCardNo = Encoding.UTF8.GetBytes(enrollNumber);
                for (int i = 0; i < byCardNo.Length; i++)
                {
                    struCardRecordCond.byCardNo[i] = byCardNo[i];
                }
                ptrCardRecord = Marshal.AllocHGlobal((Int32)struCardRecordCond.dwSize);
                Marshal.StructureToPtr(struCardRecordCond, ptrCardRecord, false);

                // The send data holds the requested card number and is passed unchanged on every
                // call of the receive loop.
                CHCNetSDK.NET_DVR_CARD_SEND_DATA struCardSendData = new CHCNetSDK.NET_DVR_CARD_SEND_DATA();
                struCardSendData.Init();
                struCardSendData.dwSize = (uint)Marshal.SizeOf(struCardSendData);

                for (int i = 0; i < byCardNo.Length; i++)
                {

                    struCardSendData.byCardNo[i] = byCardNo[i];
                }
                ptrCardSend = Marshal.AllocHGlobal((Int32)struCardSendData.dwSize);
                Marshal.StructureToPtr(struCardSendData, ptrCardSend, false);
                int nCount = 0;
                // We will attempt 20 times. If the config is busy it will not start
                while (true)
                {
                    m_lGetCardCfgHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userID, CHCNetSDK.NET_DVR_GET_CARD, ptrCardCond, (int)struCardCond.dwSize, null, mainFormHandle);
                    if ((m_lGetCardCfgHandle >= 0))
                    {
                        break;
                    }
                    nCount++;

                    if (nCount >= 20)
                    {
                        break;
                    }

                    // Waits about 2 seconds between attempts, pumping the message loop every 50 ms
                    // to keep the UI responsive. Waits follow attempts 1 to 19 only, so 20
                    // failures take about 38 seconds before the exception.
                    DateTime dt1 = DateTime.Now;
                    TimeSpan ts1 = (DateTime.Now - dt1);
                    while (ts1.TotalSeconds < 2)
                    {
                        ts1 = (DateTime.Now - dt1);
                        Thread.Sleep(50);
                        Application.DoEvents();
                    }
                }

                // Zeroing ptrCardCond stops the finally block from freeing it a second time. The
                // finally block still calls NET_DVR_StopRemoteConfig with the -1 handle, inside a
                // catch.
                if (m_lGetCardCfgHandle < 0)
                {
                    Marshal.FreeHGlobal(ptrCardCond);
                    ptrCardCond = IntPtr.Zero;
                    throw new Exception("ERRO AO OBTERDADOS DA PESSOA NO DISP");
                }
                
                // 1000 is only a starting value; every pass of the loop overwrites it before it is
                // read.
                int dwState = 1000;
                UInt32 dwReturned = 0;
                while (true)
                {
                    //infinite loop
                    dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(m_lGetCardCfgHandle, ptrCardSend, struCardSendData.dwSize, ptrCardRecord, struCardRecordCond.dwSize, ref dwReturned);
                    // The device reply is copied back into struCardRecordCond after each call,
                    // NEED_WAIT included.
                    struCardRecordCond = (CHCNetSDK.NET_DVR_CARD_RECORD)Marshal.PtrToStructure(ptrCardRecord, typeof(CHCNetSDK.NET_DVR_CARD_RECORD));
                    if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                    {
                        Thread.Sleep(50);
                        Application.DoEvents();                     
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                    {
                        
                        bBackRes = false;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                    {
                        bBackRes = true;
                    }
                    else
                    {
                        // FINISH, or any status not handled above, ends the loop.
                        break;
                    }

                }

                // Only a FINISH end keeps the result. For example, SUCCESS followed by an
                // unhandled status returns false.
                if (dwState != CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
                {
                   
                    bBackRes = false;
                }
        

                return bBackRes;
            } finally {
                // The stop call is wrapped so that the three buffers are still freed if it throws.
                try {
                    CHCNetSDK.NET_DVR_StopRemoteConfig(m_lGetCardCfgHandle);
                    m_lGetCardCfgHandle = -1;
                } catch {}
                Marshal.FreeHGlobal(ptrCardSend);               
                Marshal.FreeHGlobal(ptrCardRecord);
                Marshal.FreeHGlobal(ptrCardCond);
            }
        }

        /// <summary>
        /// Deletes the face data linked to a card number on card reader 1 with a single
        /// NET_DVR_RemoteControl call and no session. Any exception is swallowed and gives false.
        /// </summary>
        public bool DeletarFace(int userID, String enrollNumber)
        {
            try { 
                CHCNetSDK.NET_DVR_FACE_PARAM_CTRL_CARDNO struCtrlParams = new CHCNetSDK.NET_DVR_FACE_PARAM_CTRL_CARDNO();
                struCtrlParams.init();
                struCtrlParams.dwSize = Marshal.SizeOf(struCtrlParams);
                struCtrlParams.byMode = 0;

                int dwInBufferSize = struCtrlParams.dwSize;

                byte[] byCardNo = Encoding.UTF8.GetBytes(enrollNumber);
                for (int i = 0; i < byCardNo.Length; i++)
                {
                    struCtrlParams.struByCard.byCardNo[i] = byCardNo[i];
                }

                // The reader number is fixed at 1, so the guard never changes it. Reader 1 maps to
                // index 0 of byEnableCardReader.
                int dwCardReaderNo = 1;
                if (dwCardReaderNo <= 0)
                {
                    dwCardReaderNo = 1;
                }
                struCtrlParams.struByCard.byEnableCardReader[dwCardReaderNo - 1] = 1;

                //Face ID (up to two faces can be linked)              
                for (int i = 0; i < 2; i++)
                {
                    struCtrlParams.struByCard.byFaceID[i] = 1;
                }

                // The struct is passed by ref, with its own marshalled size as the input length.
                if (!CHCNetSDK.NET_DVR_RemoteControl(userID, CHCNetSDK.NET_DVR_DEL_FACE_PARAM_CFG, ref struCtrlParams, dwInBufferSize))
                {
                    return false;
                }
                else
                {
                    return true;
                }             
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Deletes the card record for enrollNumber in a NET_DVR_DEL_CARD session, with no retry.
        /// It returns true only if the last SUCCESS or FAILED status was SUCCESS and the exchange
        /// ended with FINISH. lastError receives NET_DVR_GetLastError when a FAILED status arrives
        /// or the exchange ends any other way.
        /// </summary>
        public bool DeletarDado(int userID, string enrollNumber, IntPtr mainFormHandle, out uint lastError)
        {

            bool bBackRes = false;
            lastError = 0;
            IntPtr ptrCardCond = IntPtr.Zero;
            IntPtr ptrCardSend = IntPtr.Zero;
            IntPtr ptrCardStatus = IntPtr.Zero;
            
            CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
            struCardCond.Init();
            struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
            struCardCond.dwCardNum = 1;
            ptrCardCond = Marshal.AllocHGlobal((Int32)struCardCond.dwSize);
            Marshal.StructureToPtr(struCardCond, ptrCardCond, false);

            CHCNetSDK.NET_DVR_CARD_SEND_DATA struCardSendData = new CHCNetSDK.NET_DVR_CARD_SEND_DATA();
            struCardSendData.Init();
            struCardSendData.dwSize = (uint)Marshal.SizeOf(struCardSendData);

            byte[] byCardNo = Encoding.UTF8.GetBytes(enrollNumber);
            for (int i = 0; i < byCardNo.Length; i++)
            {
                struCardSendData.byCardNo[i] = byCardNo[i];
            }
            ptrCardSend = Marshal.AllocHGlobal((Int32)struCardSendData.dwSize);
            Marshal.StructureToPtr(struCardSendData, ptrCardSend, false);

            CHCNetSDK.NET_DVR_CARD_STATUS struCardStatus = new CHCNetSDK.NET_DVR_CARD_STATUS();
            struCardStatus.Init();
            struCardStatus.dwSize = (uint)Marshal.SizeOf(struCardStatus);
            ptrCardStatus = Marshal.AllocHGlobal((Int32)struCardStatus.dwSize);
            Marshal.StructureToPtr(struCardStatus, ptrCardStatus, false);

            // Uses the same handle field as ObterDado, so the two must not run at the same time on
            // one instance.
            m_lGetCardCfgHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userID, CHCNetSDK.NET_DVR_DEL_CARD, ptrCardCond, (int)struCardCond.dwSize, null, mainFormHandle);
            // When the session cannot be opened, all three buffers are freed here and lastError
            // stays 0.
            if (m_lGetCardCfgHandle < 0)
            {
                Marshal.FreeHGlobal(ptrCardCond);
                Marshal.FreeHGlobal(ptrCardSend);
                Marshal.FreeHGlobal(ptrCardStatus);
                return false;
            }
            int dwState = 1000;
            UInt32 dwReturned = 0;
            while (true)
            {
                //infinite loop
                dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(m_lGetCardCfgHandle, ptrCardSend, struCardSendData.dwSize, ptrCardStatus, struCardStatus.dwSize, ref dwReturned);

                // Waits 10 ms without pumping the message loop, unlike ObterDado.
                if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                {
                    Thread.Sleep(10);
                }
                else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                {
                    lastError = CHCNetSDK.NET_DVR_GetLastError();
                    bBackRes = false;
                }
                else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                {
                    bBackRes = true;
                }
                else
                {
                    break;
                }
                
            }
            
            if (dwState != CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
            {
                // A non-FINISH end replaces any error code captured inside the loop.
                lastError = CHCNetSDK.NET_DVR_GetLastError();
                bBackRes = false;                
            }

            CHCNetSDK.NET_DVR_StopRemoteConfig(m_lGetCardCfgHandle);
            m_lGetCardCfgHandle = -1;
            Marshal.FreeHGlobal(ptrCardSend);            
            Marshal.FreeHGlobal(ptrCardStatus);
            Marshal.FreeHGlobal(ptrCardCond);

            return bBackRes;
        }

        /// <summary>
        /// Writes a card record. It opens a NET_DVR_SET_CARD session for one card, then
        /// SendCardData builds and sends the record on m_lSetCardCfgHandle. The session must be
        /// open before SendCardData runs, because SendCardData reads the field directly.
        /// </summary>
        public bool EnviarDado(int userID, String enrollNumber, string nomePessoa)
        {

            bool bBackRes = false;

            IntPtr ptrCardCond = IntPtr.Zero;

            CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
            struCardCond.Init();
            struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
            struCardCond.dwCardNum = 1;
            ptrCardCond = Marshal.AllocHGlobal((Int32)struCardCond.dwSize);
            Marshal.StructureToPtr(struCardCond, ptrCardCond, false);

            m_lSetCardCfgHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userID, CHCNetSDK.NET_DVR_SET_CARD, ptrCardCond, (int)struCardCond.dwSize, null, IntPtr.Zero);
            if (m_lSetCardCfgHandle < 0)
            {
                // The error code is fetched and discarded, and the method returns false.
                CHCNetSDK.NET_DVR_GetLastError();
                Marshal.FreeHGlobal(ptrCardCond);
                return bBackRes;
            }
            bBackRes = this.SendCardData(enrollNumber,nomePessoa);

            // SendCardData has already stopped the session and set the field to -1, so this check
            // normally skips a second stop.
            if (m_lSetCardCfgHandle >= 0)
            {
                CHCNetSDK.NET_DVR_StopRemoteConfig(m_lSetCardCfgHandle);
                m_lSetCardCfgHandle = -1;
            }

            Marshal.FreeHGlobal(ptrCardCond);

            return bBackRes;
        }

        /// <summary>
        /// Builds one normal-card record with door 1 and right plan 1 and sends it on the session
        /// EnviarDado opened, then stops that session. dwEmployeeNo comes from TryParse of the card
        /// number: "1234" gives 1234, while "A12" fails and leaves 0.
        /// </summary>
        private bool SendCardData(String enrollNumber, string nomePessoa)
        {
            bool bBackRes = false;

            // Open IN buffer
            CHCNetSDK.NET_DVR_CARD_RECORD struCardRecordCond = new CHCNetSDK.NET_DVR_CARD_RECORD();
            struCardRecordCond.Init();
            struCardRecordCond.dwSize = (uint)Marshal.SizeOf(struCardRecordCond);
            struCardRecordCond.byCardType = 1; //Normal card

            // Card Number
            byte[] byCardNo = Encoding.UTF8.GetBytes(enrollNumber);
            
            for (int i = 0; i < byCardNo.Length; i++)
            {
                struCardRecordCond.byCardNo[i] = byCardNo[i];
            }

            // Card rights plan
            struCardRecordCond.wCardRightPlan[0] = 1;

            // EmpId
            UInt32.TryParse(enrollNumber, out struCardRecordCond.dwEmployeeNo);

            // Employee name
            // The name uses the system ANSI code page, not UTF-8, and is cut at the length of
            // byName. Multibyte text may be cut in the middle of a character.
            byte[] name = Encoding.Default.GetBytes(nomePessoa);

            for (int i = 0; i < name.Length && i < struCardRecordCond.byName.Length; i++)
            {
                struCardRecordCond.byName[i] = name[i];
            }

            //valididade
            struCardRecordCond.struValid.byEnable = 1;
            // The validity window is enabled with fixed begin and end times, set field by field. A
            // card written here stops being valid once the device clock passes the end time.
            struCardRecordCond.struValid.struBeginTime.wYear = 2000;
            struCardRecordCond.struValid.struBeginTime.byMonth = 1;
            struCardRecordCond.struValid.struBeginTime.byDay = 1;
            struCardRecordCond.struValid.struBeginTime.byHour = 11;
            struCardRecordCond.struValid.struBeginTime.byMinute = 11;
            struCardRecordCond.struValid.struBeginTime.bySecond = 11;
            struCardRecordCond.struValid.struEndTime.wYear = 2030;
            struCardRecordCond.struValid.struEndTime.byMonth = 1;
            struCardRecordCond.struValid.struEndTime.byDay = 1;
            struCardRecordCond.struValid.struEndTime.byHour = 11;
            struCardRecordCond.struValid.struEndTime.byMinute = 11;
            struCardRecordCond.struValid.struEndTime.bySecond = 11;

            // Grants door 1 and assigns plan 1 to the first right slot, which repeats the assignment
            // above.
            struCardRecordCond.byDoorRight[0] = 1;
            struCardRecordCond.wCardRightPlan[0] = 1;

            // Open IN buffer
            IntPtr ptrCardRecord = Marshal.AllocHGlobal((Int32)struCardRecordCond.dwSize);
            // The record is marshalled once, before the loop, so every call resends the same
            // bytes.
            Marshal.StructureToPtr(struCardRecordCond, ptrCardRecord, false);

            // Open OUT buffer
            CHCNetSDK.NET_DVR_CARD_STATUS struCardStatus = new CHCNetSDK.NET_DVR_CARD_STATUS();
            struCardStatus.Init();
            struCardStatus.dwSize = (uint)Marshal.SizeOf(struCardStatus);
            // The status struct receives the device's per-card reply and is copied back after each
            // call.
            IntPtr ptrCardStatus = Marshal.AllocHGlobal((Int32)struCardStatus.dwSize);
            Marshal.StructureToPtr(struCardStatus, ptrCardStatus, false);

            int dwState = 1000;
            uint dwReturned = 0;
            while (true)
            {
                dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(m_lSetCardCfgHandle, ptrCardRecord, struCardRecordCond.dwSize,
    ptrCardStatus, struCardStatus.dwSize, ref dwReturned);
                struCardStatus = (CHCNetSDK.NET_DVR_CARD_STATUS)Marshal.PtrToStructure(ptrCardStatus, typeof(CHCNetSDK.NET_DVR_CARD_STATUS));
                if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                {
                    Thread.Sleep(10);
                }
                else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                {
                    CHCNetSDK.NET_DVR_GetLastError();
                    bBackRes = false;
                }

                else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                {
                    // bBackRes depends only on the status code. The dwErrorCode in the reply does
                    // not change it.
                    uint dwErrorCode = struCardStatus.dwErrorCode;
                 
                    bBackRes = true;
                }
                else
                {
                    break;
                }

                
            }
            // As in ObterDado, any end other than FINISH makes the result false.
            if (dwState != CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
            {
                CHCNetSDK.NET_DVR_GetLastError();
                bBackRes = false;
            }

            // Stops the session opened in EnviarDado and resets the field, which EnviarDado's
            // later check relies on.
            CHCNetSDK.NET_DVR_StopRemoteConfig(m_lSetCardCfgHandle);
            m_lSetCardCfgHandle = -1;

            Marshal.FreeHGlobal(ptrCardRecord);
            Marshal.FreeHGlobal(ptrCardStatus);

            return bBackRes;
        }

        /// <summary>
        /// Uploads an image file as the face for a card number on reader 1. It opens a
        /// NET_DVR_SET_FACE session, fills the face record with the card number and the file bytes,
        /// and loops the ref overload of the send call. It returns true only when the last SUCCESS
        /// reply had byRecvStatus 1 and the loop then ended with FINISH.
        /// </summary>
        public bool EnviarFace(int userID, String enrollNumber,String filePath)
        {
            bool bBackRes = false;
            CHCNetSDK.NET_DVR_FACE_COND struFaceCondCfg = new CHCNetSDK.NET_DVR_FACE_COND();
            struFaceCondCfg.init();
            struFaceCondCfg.dwSize = Marshal.SizeOf(struFaceCondCfg);
            struFaceCondCfg.dwFaceNum = 1;
            struFaceCondCfg.dwEnableReaderNo = 1;
            byte[] byCardNo = Encoding.UTF8.GetBytes(enrollNumber);
            for (int i = 0; i < byCardNo.Length; i++)
            {
                struFaceCondCfg.byCardNo[i] = byCardNo[i];
            }
            
            int dwCondSize = struFaceCondCfg.dwSize;
            IntPtr ptrFaceCond = Marshal.AllocHGlobal(dwCondSize);
            Marshal.StructureToPtr(struFaceCondCfg, ptrFaceCond, false);
            m_lSetFaceCfgHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userID, CHCNetSDK.NET_DVR_SET_FACE, ptrFaceCond, dwCondSize, null, IntPtr.Zero);
            // Only a handle of exactly -1 counts as a failed open here.
            if (-1 == m_lSetFaceCfgHandle)
            {
                Marshal.FreeHGlobal(ptrFaceCond);
                CHCNetSDK.NET_DVR_GetLastError();
                return false;
            }
            CHCNetSDK.NET_DVR_FACE_RECORD struFaceData = new CHCNetSDK.NET_DVR_FACE_RECORD();
            struFaceData.init();
            struFaceData.dwSize = Marshal.SizeOf(struFaceData);
            for (int i = 0; i < byCardNo.Length; i++)
            {
                struFaceData.byCardNo[i] = byCardNo[i];
            }

            // Read image and check if image size is GT 200kB
            ReadFaceData(ref struFaceData, filePath);
            int dwFaceSize = Marshal.SizeOf(struFaceData);
            int nState = 0;
            CHCNetSDK.NET_DVR_FACE_STATUS struFaceStatus = new CHCNetSDK.NET_DVR_FACE_STATUS();
            struFaceStatus.init();
            struFaceStatus.dwSize = Marshal.SizeOf(struFaceStatus);
            int dwStatusSize = struFaceStatus.dwSize;
            // A 4-byte unmanaged buffer is passed as the last argument of this overload and freed
            // after the loop.
            IntPtr ptrFaceStatus = Marshal.AllocHGlobal(4);
            bool flag = true;
            while (flag)
            {
                nState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(m_lSetFaceCfgHandle, ref struFaceData, dwFaceSize, ref struFaceStatus, dwStatusSize, ptrFaceStatus);

                switch (nState)
                {
                    case CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS:
                        // A SUCCESS whose byRecvStatus is not 1 ends the loop and leaves
                        // bBackRes false.
                        ProcessSetFaceData(ref struFaceStatus, ref flag);
                        bBackRes = struFaceStatus.byRecvStatus == 1;
                        break;
                    case CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT:
                        Thread.Sleep(50);
                        break;
                    case CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED:
                        CHCNetSDK.NET_DVR_GetLastError();
                        bBackRes = false;
                        flag = false;
                        break;
                    // FINISH ends the loop and keeps whatever the last SUCCESS set. For example,
                    // SUCCESS with byRecvStatus 1 followed by FINISH returns true.
                    case CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH:
                        flag = false;
                        break;
                    default:
                        CHCNetSDK.NET_DVR_GetLastError();
                        flag = false;
                        bBackRes = false;
                        break;
                }
            }
            // pFaceBuffer was allocated inside ReadFaceData, which received struFaceData by ref.
            // It is freed only if set.
            CHCNetSDK.NET_DVR_StopRemoteConfig(m_lSetFaceCfgHandle);
            Marshal.FreeHGlobal(ptrFaceCond);
            Marshal.FreeHGlobal(ptrFaceStatus);
            if (struFaceData.pFaceBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(struFaceData.pFaceBuffer);
            }

            return bBackRes;

        }

        /// <summary>
        /// Reads the image file into a new unmanaged buffer and stores its pointer and length in
        /// struRecord. The caller owns that buffer and must free it. Missing files, empty files and
        /// files over 204800 bytes leave struRecord unchanged.
        /// </summary>
        private void ReadFaceData(ref CHCNetSDK.NET_DVR_FACE_RECORD struRecord, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // OpenOrCreate is used with read access on a file that was just checked to exist.
            FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read);
            if (fs.Length == 0) 
            {
                fs.Close();
                return;
            }
            if(204800 < fs.Length)
            {
                fs.Close();
                return;
            }
            try
            {
                // The cast to int cannot overflow, because the length is at most 204800 at this
                // point.
                struRecord.dwFaceLen = (int)fs.Length;
                int nLen = struRecord.dwFaceLen;
                byte[] by = new byte[nLen];
                struRecord.pFaceBuffer = Marshal.AllocHGlobal(nLen);

                fs.Read(by, 0, nLen);
                Marshal.Copy(by, 0, struRecord.pFaceBuffer, nLen);
                fs.Close();
            }
            catch
            {
                // If the exception comes after the allocation, pFaceBuffer and dwFaceLen stay set,
                // so the caller still frees the buffer.
                fs.Close();
            }
        }


        /// <summary>
        /// Ends EnviarFace's loop by clearing flag when the device reports a byRecvStatus other
        /// than 1. Otherwise flag is left as it is.
        /// </summary>
        private void ProcessSetFaceData(ref CHCNetSDK.NET_DVR_FACE_STATUS struStatus, ref bool flag)
        {
            if (struStatus.byRecvStatus != 1)
            {
                flag = false;
            }
        }

        /// <summary>
        /// Replaces each accented letter in sAccents with the letter at the same index in
        /// sAccentless, one Replace pass per character. For example, "Ação" becomes "Acao", and
        /// letters not listed, such as "å", stay unchanged. Both strings must keep the same length
        /// and order, or letters map wrongly or the indexing throws.
        /// </summary>
        public string LimparAcentos(string text)
        {
             string sAccents = "ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇçÑñ";
             string sAccentless = "AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCcNn";
               for (int i = 0; i < sAccents.Length; i++)
                 text = text.Replace(sAccents[i].ToString(), sAccentless[i].ToString());
               return text;
        }
    }
}
