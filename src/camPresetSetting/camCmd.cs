/*
 * Builds camera control command paths from a fixed CGI prefix, a command code and the "&res=1"
 * suffix, and sends them to a camera as hand-written HTTP/1.1 GET requests over a raw TCP socket.
 * Some methods only return the built path for the caller to pass to send. absolutevalueCmd(),
 * zoomPostion(), presetSpeedTable, presetSpeed and presetPlay send the path themselves through the
 * shared fields m_strCamIp and m_ipCam, so those fields must be set first. Replies are read once
 * into a 512-byte buffer and decoded as Shift-JIS. Exceptions are caught and logged, and show up
 * as a false result or an empty string instead of being thrown.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Reflection;

using log4net;
using log4net.Config;

namespace camPresetSetting
{
    public class camCmd
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string           m_strCamIp = "";
        /// <summary>
        /// "%23" is the URL-encoded '#', so every command reaches the camera prefixed with '#'.
        /// </summary>
        public string           m_strControlCommand = "/cgi-bin/aw_ptz?cmd=%23"; 
        /// <summary>
        /// Appended after the command code by every builder, so each path ends in "&amp;res=1".
        /// </summary>
        public string           m_strRes = "&res=1";

        /// <summary>
        /// Encodes only the outgoing request. The command text is plain ASCII, so UTF-8 produces
        /// the same bytes.
        /// </summary>
        public Encoding         m_enc;
        public IPAddress        m_hostAddressCam;
        /// <summary>
        /// Target endpoint for the methods that send on their own. It must be assigned before any
        /// of them is called.
        /// </summary>
        public IPEndPoint       m_ipCam;

        public camCmd()
        {
            m_enc               = Encoding.UTF8;
        }

        ~camCmd()
        {

        }

        /// <summary>
        /// cam送信&返答受信
        /// </summary>
        /// <param name="strIpAddress"></param>
        /// <param name="l_ipCam"></param>
        /// <param name="strCmd"></param>
        /// <param name="strRcvMsg"></param>
        public bool send(string strIpAddress, IPEndPoint l_ipCam, string strCmd, ref string strRcvMsg)
        {
            // Opens a fresh connection for each call, sends one request, reads one reply and
            // closes the socket.
            bool bRet   = false;

            try
            {
                //設定されているIPアドレス
                string  strsendData     = "GET " + strCmd + " HTTP/1.1" + "\r\n" + "Host: " + strIpAddress + "\r\n" + "\r\n";
                // The blank line after the Host header ends the request headers. For example,
                // strCmd "/cgi-bin/aw_ptz?cmd=%23O&res=1" becomes "GET
                // /cgi-bin/aw_ptz?cmd=%23O&res=1 HTTP/1.1".
                byte[]  SendBytes       = m_enc.GetBytes(strsendData);

                // IPv4 TCP only, so l_ipCam must be an IPv4 endpoint.
                Socket  sock            = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(l_ipCam);
                sock.Send(SendBytes, SendBytes.Length, SocketFlags.None);

                byte[]  rcvBuffer       = new byte[512];

                // Waits 100 ms before the single Receive so more of the reply has time to arrive.
                // Only what has arrived by then is read, up to 512 bytes, and nothing after that.
                Thread.Sleep(100);

                int     nRcvSize        = sock.Receive(rcvBuffer, rcvBuffer.Length, SocketFlags.None);
                // Decodes only the nRcvSize bytes actually received. The text is the raw HTTP
                // response, status line and headers included.
                strRcvMsg = System.Text.Encoding.GetEncoding("SHIFT-JIS").GetString(rcvBuffer, 0, nRcvSize);

                sock.Close();

                // True means a reply was read. The HTTP status is not checked.
                bRet = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());

                // Any failure in connecting, sending or receiving ends up here, and strRcvMsg then
                // keeps whatever value the caller passed in.
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// camコマンド送信
        /// </summary>
        /// <param name="strIpAddress"></param>
        /// <param name="l_ipCam"></param>
        /// <param name="strCmd"></param>
        public bool send(string strIpAddress, IPEndPoint l_ipCam, string strCmd)
        {
            // Fire-and-forget variant: no reply is read. True only means the bytes were handed to
            // the socket.
            bool bRet   = false;

            try
            {
                //設定されているIPアドレス
                string  strsendData = "GET " + strCmd + " HTTP/1.1" + "\r\n" + "Host: " + strIpAddress + "\r\n" + "\r\n";
                byte[]  SendBytes   = m_enc.GetBytes(strsendData);

                Socket  sock        = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(l_ipCam);
                sock.Send(SendBytes, SendBytes.Length, SocketFlags.None);

                sock.Close();

                bRet = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());

                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// 電源状態取得
        /// </summary>
        /// <returns></returns>
        public string standbyCheck()
        {
            // Builds the power-state query "/cgi-bin/aw_ptz?cmd=%23O&res=1" but does not send it.
            // The caller needs the reply-reading send to see the state.
            string strCommand  = "";

            try
            {
                strCommand  = m_strControlCommand;
                strCommand += "O"; 
                strCommand += m_strRes;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strCommand;
        }

        /// <summary>
        /// パワーON
        /// </summary>
        public string powerOnCmd()
        {
            // Builds "/cgi-bin/aw_ptz?cmd=%23O1&res=1" without sending it.
            string strCommand  = "";

            try
            {
                strCommand  = m_strControlCommand;
                strCommand += "O1"; 
                strCommand += m_strRes;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strCommand;
        }

        /// <summary>
        /// 絶対値取得
        /// </summary>
        public string absolutevalueCmd()
        {
            // Sends the "APC" query through the shared fields and returns the raw reply. It
            // returns "" when no reply was received.
            string strRetVal  = "";

            try
            {
                string strSndMsg  = "";

                strSndMsg  = m_strControlCommand;
                strSndMsg += "APC"; 
                strSndMsg += m_strRes;

                send(m_strCamIp, m_ipCam, strSndMsg, ref strRetVal);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strRetVal;
        }

        /// <summary>
        /// 絶対値指定
        /// </summary>
        /// <param name="strValue"></param>
        public string absolutevalueCmd(string strValue)
        {
            // Appends strValue after "APC" unchanged, so the caller supplies the exact value text
            // the camera expects.
            string strCommand  = "";

            try
            {
                strCommand  = m_strControlCommand;
                strCommand += "APC"; 
                strCommand += strValue;
                strCommand += m_strRes;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strCommand;
        }

        /// <summary>
        /// ズーム位置取得
        /// </summary>
        public string zoomPostion()
        {
            // Sends the "GZ" query and returns the raw HTTP reply text, or "" if none was
            // received.
            string strRetVal  = "";

            try
            {
                string strSndMsg  = "";

                strSndMsg  = m_strControlCommand;
                strSndMsg += "GZ"; 
                strSndMsg += m_strRes;

                send(m_strCamIp, m_ipCam, strSndMsg, ref strRetVal);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strRetVal;
        }


        /// <summary>
        /// ズーム位置設定
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public string zoomPostion(string strValue)
        {
            // Builds the path without sending it. For example, strValue "555" gives
            // "/cgi-bin/aw_ptz?cmd=%23AXZ555&res=1".
            string strCommand  = "";

            try
            {
                strCommand  = m_strControlCommand;
                strCommand += "AXZ"; 
                strCommand += strValue;
                strCommand += m_strRes;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strCommand;
        }

        /// <summary>
        /// プリセットスピードテーブル
        /// </summary>
        public bool presetSpeedTable()
        {
            // Sends "PST2" with no reply read, so the result reflects only the connect and send.
            bool bRet   = false;

            try
            {
                string  strSndcommand  = m_strControlCommand;
                strSndcommand += "PST2"; 
                strSndcommand += m_strRes;

                bRet = send(m_strCamIp, m_ipCam, strSndcommand);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return bRet;
        }

        /// <summary>
        /// プリセットスピード
        /// </summary>
        /// <returns></returns>
        public bool presetSpeed()
        {
            // Sends "UPVS000" through the fire-and-forget send. The result is send's success flag.
            bool bRet   = false;

            try
            {
                string  strSndcommand  = m_strControlCommand;
                strSndcommand += "UPVS000"; 
                strSndcommand += m_strRes;

                bRet = send(m_strCamIp, m_ipCam, strSndcommand);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return bRet;
        }

        /// <summary>
        /// プリセットメモリー
        /// </summary>
        /// <param name="nNo"></param>
        public string presetMemory(int nNo)
        {
            // Returns the preset-store path for the caller to send.
            string strCommand   = "";

            try
            {
                strCommand = m_strControlCommand;
                strCommand += "M";
                // Pads to at least two digits: 5 becomes "05", giving "...%23M05&res=1". 123 stays
                // "123", since the number is not range-checked.
                strCommand += nNo.ToString("00");
                strCommand += m_strRes;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return strCommand;
        }

        /// <summary>
        /// プリセット呼び出し
        /// </summary>
        /// <param name="strNo"></param>
        public bool presetPlay(string strNo)
        {
            // strNo is inserted as given, so the caller must pad it the same way presetMemory
            // does, for example "05".
            bool bRetVal   = false;

            try
            {
                string strSndMsg = m_strControlCommand;
                strSndMsg += "R";
                strSndMsg += strNo;
                strSndMsg += m_strRes;

                bRetVal = send(m_strCamIp, m_ipCam, strSndMsg);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return bRetVal;
        }

        /// <summary>
        /// pingチェック
        /// </summary>
        /// <param name="strIpAddress"></param>
        /// <returns></returns>
        public bool PingCheck(string strIpAddress)
        {
 	        bool bRet   = false;
            // Created outside the try block so that the finally block can always dispose it.
            Ping ping   = new Ping();

            try
            {
                // Text that is not a valid IP address throws here, and the catch turns that into
                // false.
                IPAddress objCamAddress     = System.Net.IPAddress.Parse(strIpAddress);

                // Times out after 100 ms. Any status other than Success counts as unreachable.
                if (ping.Send(objCamAddress, 100).Status == IPStatus.Success)
                {
                    bRet = true;
                    logger.Debug("pingチェックOK");
                }
                else
                {
                    bRet = false;
                    logger.Debug("pingチェックNG");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());

                bRet = false;
            }
            finally
            {
                ping.Dispose();
            }

            return bRet;
        }        

    }
}
