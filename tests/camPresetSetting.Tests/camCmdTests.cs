/*
 * Runs camCmd against a StubCamera on loopback, calling it in the same order as the MainWindow
 * handlers. xUnit builds a new instance for each test, so every test gets its own listener and a
 * camera that starts in standby with its start position and zoom. Dispose stops that listener. The
 * send and query helpers assert that the transfer succeeded, and query also hands back the raw
 * reply.
 */
using System.Net;
using CameraStub;
using Xunit;

namespace camPresetSetting.Tests
{
    /// <summary>
    /// camCmd をカメラの代役（StubCamera）に対して MainWindow のハンドラと同じ順で呼ぶ
    /// </summary>
    public class camCmdTests : System.IDisposable
    {
        private StubCamera m_camera;
        private camCmd m_camCmd;

        public camCmdTests()
        {
            m_camera = new StubCamera(0);
            m_camera.Start();

            // connect_Click と同じ設定（ポートだけ代役のもの）
            m_camCmd = new camCmd();
            m_camCmd.m_strCamIp = "127.0.0.1";
            m_camCmd.m_hostAddressCam = IPAddress.Parse(m_camCmd.m_strCamIp);
            m_camCmd.m_ipCam = new IPEndPoint(m_camCmd.m_hostAddressCam, m_camera.Port);
        }

        public void Dispose()
        {
            m_camera.Stop();
        }

        private void send(string strCmd)
        {
            Assert.True(m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strCmd));
        }

        private string query(string strCmd)
        {
            string strrc = "";
            // The reply given back includes the HTTP status line and headers, which is why power()
            // and the EndsWith checks look for the text after "\r\n\r\n".
            Assert.True(m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strCmd, ref strrc));
            return strrc;
        }

        // connect_Click と同じ切り出しで電源状態を得る
        private string power()
        {
            string strrc = query(m_camCmd.standbyCheck());
            // For a body of "p1", the match lands on the blank line before the body; "\r\n\r\np"
            // is five characters, so index + 5 is the state digit "1".
            int nindex = strrc.IndexOf("\r\n\r\np");
            Assert.True(0 <= nindex, strrc);
            return strrc.Substring(nindex + 5, 1);
        }

        [Fact]
        public void Connect_PingsThenPowersOnFromStandby()
        {
            Assert.True(m_camCmd.PingCheck("127.0.0.1"));
            Assert.False(m_camCmd.PingCheck("camera"));

            Assert.Equal("0", power());
            query(m_camCmd.powerOnCmd());
            Assert.Equal("1", power());

            // init(): プリセットスピードの設定が届いたことを返す
            Assert.True(m_camCmd.presetSpeedTable());
            Assert.True(m_camCmd.presetSpeed());
        }

        [Fact]
        public void Register_ThenRecallAndRead_GivesStoredPreset()
        {
            // 登録（PresetRegistrationTimer_Tick: Preset 3）
            send(m_camCmd.absolutevalueCmd("6A408200"));
            send(m_camCmd.zoomPostion("6A0"));
            send(m_camCmd.presetMemory(2));

            // 別の位置へ動かしてから呼び出し・読込
            send(m_camCmd.absolutevalueCmd("95C07E80"));
            send(m_camCmd.zoomPostion("7B0"));
            Assert.True(m_camCmd.presetPlay(2.ToString("00")));

            // 返答は受信した分だけ（後ろに空きバッファの NUL が付かない）
            Assert.EndsWith("\r\n\r\naPC6A408200", m_camCmd.absolutevalueCmd(), System.StringComparison.Ordinal);
            Assert.EndsWith("\r\n\r\ngz6A0", m_camCmd.zoomPostion(), System.StringComparison.Ordinal);
        }

        [Fact]
        public void NoCamera_SendFailsAndQueriesAreEmpty()
        {
            // With the listener stopped, connections are refused, so the sends fail and the read
            // forms (called without an argument) give "".
            m_camera.Stop();

            Assert.False(m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, m_camCmd.standbyCheck()));
            Assert.False(m_camCmd.presetPlay("00"));
            Assert.Equal("", m_camCmd.absolutevalueCmd());
            Assert.Equal("", m_camCmd.zoomPostion());
        }
    }
}
