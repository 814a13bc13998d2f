// カメラの代役（スタブ）: パン・チルト・ズームカメラの HTTP 制御（/cgi-bin/aw_ptz）の代わりをする。カメラではない。
// camCmd が送るコマンドだけを受け付け、状態（電源・位置・ズーム・プリセット）から返答を作る。
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CameraStub
{
    public class StubCamera
    {
        private TcpListener m_listener;
        private bool m_power;                       // false:待機 true:電源ON
        private string m_strPos = "80008000";       // パン・チルト（16進8桁）
        private string m_strZoom = "555";           // ズーム（16進3桁）
        private Dictionary<string, string[]> m_dictPreset = new Dictionary<string, string[]>();   // プリセット番号 → 位置・ズーム

        public StubCamera(int nPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, nPort);
        }

        /// <summary>
        /// 待ち受けポート
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// 待ち受け開始（接続は一つずつ順に処理）
        /// </summary>
        public void Start()
        {
            m_listener.Start();
            Thread thread = new Thread(acceptLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;             // Stop()
                }
                try
                {
                    using (client)
                    {
                        serve(client.GetStream());
                    }
                }
                catch (Exception ex)
                {
                    // 読まずに閉じたクライアント（camCmd の返答なし send）
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private void serve(NetworkStream stream)
        {
            byte[] buffer = new byte[1024];
            string strRequest = "";
            while (!strRequest.Contains("\r\n\r\n"))
            {
                int nRead = stream.Read(buffer, 0, buffer.Length);
                if (nRead == 0)
                {
                    break;
                }
                strRequest += Encoding.ASCII.GetString(buffer, 0, nRead);
            }

            Match m = Regex.Match(strRequest, "[?&]cmd=([^& ]*)");
            string strCmd = m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : "";
            string strAnswer = answer(strCmd);
            Console.WriteLine(strCmd + " -> " + strAnswer);

            byte[] sendBytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: "
                + strAnswer.Length + "\r\n\r\n" + strAnswer);
            stream.Write(sendBytes, 0, sendBytes.Length);
        }

        /// <summary>
        /// コマンドを実行して返答を作る
        /// </summary>
        private string answer(string strCmd)
        {
            if (!strCmd.StartsWith("#"))
            {
                return "er1";
            }
            string strBody = strCmd.Substring(1);

            if (strBody == "O")
            {
                return m_power ? "p1" : "p0";
            }
            if (strBody == "O1")
            {
                m_power = true;
            }
            else if (strBody == "APC")
            {
                return "aPC" + m_strPos;
            }
            else if (Regex.IsMatch(strBody, "^APC[0-9A-F]{8}$"))
            {
                m_strPos = strBody.Substring(3);
            }
            else if (strBody == "GZ")
            {
                return "gz" + m_strZoom;
            }
            else if (Regex.IsMatch(strBody, "^AXZ[0-9A-F]{3}$"))
            {
                m_strZoom = strBody.Substring(3);
            }
            else if (Regex.IsMatch(strBody, "^M[0-9]{2}$"))
            {
                m_dictPreset[strBody.Substring(1)] = new string[] { m_strPos, m_strZoom };
            }
            else if (Regex.IsMatch(strBody, "^R[0-9]{2}$"))
            {
                string[] preset;
                if (m_dictPreset.TryGetValue(strBody.Substring(1), out preset))
                {
                    m_strPos = preset[0];
                    m_strZoom = preset[1];
                }
            }
            else if (strBody != "PST2" && strBody != "UPVS000")
            {
                return "er1";
            }
            return strBody;     // 設定コマンドはそのまま返す
        }
    }
}
