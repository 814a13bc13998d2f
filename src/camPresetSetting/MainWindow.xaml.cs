/*
 * Connects to a networked camera by IP address, powers it on if it is in standby, and loads one of
 * two XML preset backups into a DataTable and into two dictionaries keyed by preset number; six
 * buttons then recall the camera's presets. Reading and registration run as DispatcherTimer state
 * machines. Each preset takes one tick to send a first command and a later tick to finish it, and
 * m_nReadingCount or m_nRegistrationCount steps through the six checkbox states captured when the
 * run starts. Reading replaces rows in the backup file with values returned by the camera.
 * Registration sends the stored pan/tilt and zoom values to the camera and then stores that
 * position as the preset. Shared fields carry the loaded data, the per-step flags and the progress
 * count between handlers, so connect or power-on polling must complete init before either run is
 * started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using log4net;

namespace camPresetSetting
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Logger for this class; each event handler below catches its own exceptions and logs them
        /// here instead of letting them reach the dispatcher.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// カメラ制御クラス
        /// </summary>
        public camCmd m_camCmd;
        /// <summary>
        /// プリセットデータセット
        /// </summary>
        public DataSet m_dSet;
        /// <summary>
        /// プリセットデータテーブル
        /// </summary>
        public DataTable m_dt;
        /// <summary>
        /// プリセット位置値ディクショナリ
        /// </summary>
        public Dictionary<int, string> m_dictPresetPos;
        /// <summary>
        /// プリセットズーム値ディクショナリ
        /// </summary>
        public Dictionary<int, string> m_dictPresetZoom;
        /// <summary>
        /// データ読み込みのチェックボックス保持リスト
        /// </summary>
        public List<bool?> m_isCheckList;           // 読込処理用のチェックボックスの状態を保持
        /// <summary>
        /// 読込処理カウント
        /// </summary>
        public int m_nReadingCount;                 // 読込処理用のカウント
        /// <summary>
        /// 登録処理カウント
        /// </summary>
        public int m_nRegistrationCount;            // 登録処理用のカウント
        /// <summary>
        /// プログレスバーカウント
        /// </summary>
        public int m_nprogressCount;                // プログレスバー処理用のカウント

        // 起動監視タイマ
        private DispatcherTimer m_powerOnTimer;
        // 点灯監視タイマ
        private DispatcherTimer m_flashTimer;
        // 灯火タイマ
        private DispatcherTimer m_LightingTimer;
        // プリセット読込処理用
        private DispatcherTimer m_PresetReadingTimer;
        // プリセット登録処理用
        private DispatcherTimer m_PresetRegistrationTimer;

        // 点灯色 HI
        public SolidColorBrush m_colHiBack;
        // 点灯色 LO
        public SolidColorBrush m_colLoBack;

        /// <summary>
        /// DataSetの関係でデータテーブルが更新された場合更新ハンドラを抑制するフラグ
        /// </summary>
        public bool mbInhibitDataEvent;             // DataSetの関係でデータテーブルが更新された場合更新ハンドラを抑制するフラグ
        /// <summary>
        /// プリセット情報のソート完了まで更新ハンドラの開始を抑制して間引いて行くフラグ
        /// </summary>
        public bool mbOverrideInhibitFlag;          // プリセット情報のソート完了まで更新ハンドラの開始を抑制して間引いて行くフラグ

        /// <summary>
        /// 読込処理フラグ
        /// </summary>
        public bool m_ReadingFlag;                  // 読込処理用のフラグ
        /// <summary>
        /// 登録処理フラグ
        /// </summary>
        public bool m_RegistrationFlag;             // 登録処理用のフラグ
        /// <summary>
        /// 点灯監視用フラグ
        /// </summary>
        public bool m_flashFlag;                    // 点灯監視用のフラグ

        /// <summary>
        /// プリセット対象　カメラ1名
        /// </summary>
        private static string m_strCamName1c = "プリセットバックアップ 1";  // カメラ1名
        /// <summary>
        /// プリセット対象　カメラ2名
        /// </summary>
        private static string m_strCamName2c = "プリセットバックアップ 2";  // カメラ2名
        /// <summary>
        /// プリセット対象　カメラ名配列
        /// </summary>
        private string[] m_ComboItms = new string[] { m_strCamName1c, m_strCamName2c };
        /// <summary>
        /// プリセット保存データ取得検索キーワード①
        /// </summary>
        private static string m_strPanTiltSerchWord = "\r\n\r\naPC";                 // 位置情報の検索キーワード
        /// <summary>
        /// プリセット保存データ取得検索キーワード②
        /// </summary>
        private static string m_strZoomSerchWord = "\r\n\r\ngz";                     // ズーム情報の検索キーワード

        /// <summary>
        /// プリセット対象
        /// </summary>
        public string m_strCamName = "";            // プリセット対象名
        /// <summary>
        /// プリセットバックアップのファイパス
        /// </summary>
        public string m_strReadPath = "";           // プリセットバックアップの読込データパス  1 or 2

        /// <summary>
        /// プリセット設定コンストラクタ
        /// </summary>
        public MainWindow()
        {
            // Must run first so the named XAML controls (Choi, mask, progressBar and the others)
            // exist before the calls below use them.
            InitializeComponent();

            // カメラ制御クラスの生成
            m_camCmd = new camCmd();
            // コンポボックスのパラメータ設定
            Choi.ItemsSource = m_ComboItms;
            // IPアドレス接続マスク開始
            maskOn();
            // プログレスバールマスク開始
            progressRateOff();
            // プリセット位置値ディクショナリ生成
            m_dictPresetPos = new Dictionary<int, string>();
            // プリセットズーム値ディクショナリ
            m_dictPresetZoom = new Dictionary<int, string>();
            // データ読み込みのチェックボックス保持
            m_isCheckList = new List<bool?>();
            // 起動監視タイマのadd
            m_powerOnTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // Power-on poll every 7 s; the tick stops this timer and restarts it only while the
            // camera still reports standby.
            m_powerOnTimer.Interval = new TimeSpan(0, 0, 7);
            m_powerOnTimer.Tick += new EventHandler(powerOnTimer_Tick);
            // 点灯監視タイマのadd
            m_flashTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // 1 s blink period for the status text shown while waiting for the camera to power on.
            m_flashTimer.Interval = new TimeSpan(0, 0, 1);
            m_flashTimer.Tick += new EventHandler(flashTimer_Tick);
            // 灯火タイマのadd
            m_LightingTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // 300 ms one-shot: after a button is painted with the HI colour, the tick puts every
            // button back to the LO colour.
            m_LightingTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            m_LightingTimer.Tick += new EventHandler(LightingTimer_Tick);
            // プリセット読込処理のタイマ
            m_PresetReadingTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // A checked preset needs at least two reading ticks (recall, then read back), so the
            // camera has about 2 s to move before its position is queried.
            m_PresetReadingTimer.Interval = new TimeSpan(0, 0, 2);
            m_PresetReadingTimer.Tick += new EventHandler(PresetReadingTimer_Tick);
            // プリセット登録処理のタイマ
            m_PresetRegistrationTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // A checked preset needs a registration tick to send pan/tilt and zoom and another, 3
            // s later, to store the preset.
            m_PresetRegistrationTimer.Interval = new TimeSpan(0, 0, 3);
            m_PresetRegistrationTimer.Tick += new EventHandler(PresetRegistrationTimer_Tick);

            // 点灯色 Hi
            m_colHiBack = new SolidColorBrush();
            // 点灯色 LO
            m_colLoBack = new SolidColorBrush();
            // 点灯色 HI 設定
            m_colHiBack.Color = Color.FromRgb(21, 207, 21);
            // 点灯色 LO 設定
            m_colLoBack.Color = Color.FromRgb(162, 162, 162);
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <returns></returns>
        public bool init()
        {
            // Returns true only when the XML file was read and both dictionaries were rebuilt from
            // it; any exception is logged and gives false.
            bool bRtn = false;
            try
            {
                // A new DataSet is built on every init, so reconnecting or switching backups drops
                // any rows loaded before.
                m_dSet = new DataSet();
                m_dSet.BeginInit();
                m_dSet.DataSetName = "NewDataSet";          // システム規定値
                m_dSet.EndInit();

                // The file is chosen by the camera name set in connect_Click. If m_strCamName
                // matches neither name, the path stays empty, ReadXml throws and init returns
                // false through the catch.
                m_strReadPath = "";
                if (m_strCamName.Equals(m_strCamName1c))
                {
                    m_strReadPath = ".\\res\\camPreset_1.xml";
                }
                else if (m_strCamName.Equals(m_strCamName2c))
                {
                    m_strReadPath = ".\\res\\camPreset_2.xml";
                }
                // A relative path, so it is resolved against the process's current directory.
                m_dSet.ReadXml(m_strReadPath);
                // Expects a table named "preset" whose first three columns hold number, pan/tilt
                // and zoom. If the file has no such table, m_dt is null and FlashDictionary fails,
                // making init return false.
                m_dt = m_dSet.Tables["preset"];

                bRtn = FlashDictionary();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                bRtn = false;
            }
            return bRtn;
        }

        /// <summary>
        /// プリセット値ディクショナリのデータを更新
        /// </summary>
        /// <returns></returns>
        public bool FlashDictionary()
        {
            // Rebuilds both dictionaries from m_dt; both the reading and the registration ticks
            // depend on their contents.
            bool bRtn = false;
            try
            {
                // Both dictionaries are cleared first, so after a failure part-way through they
                // hold only the rows handled before the error.
                m_dictPresetPos.Clear();
                m_dictPresetZoom.Clear();

                for (int i = 0; i < m_dt.Rows.Count; i++)
                {
                    DataRow dr = m_dt.Rows[i];
                    // Columns are read by position, not by name. Column 0 must parse as an int
                    // (for example "3" becomes key 3), or Int32.Parse throws and the method
                    // returns false.
                    int nkey = Int32.Parse(dr[0].ToString());
                    string strPos = dr[1].ToString();
                    string strZoom = dr[2].ToString();

                    // Add throws on a repeated preset number, so a backup with two rows carrying
                    // the same number makes this method return false.
                    m_dictPresetPos.Add(nkey, strPos);
                    m_dictPresetZoom.Add(nkey, strZoom);
                }
                bRtn = true;
            }
            catch (Exception ex)
            {
                bRtn = false;
                logger.Error(ex);
            }
            return bRtn;
        }

        /// <summary>
        /// カメラから撮り込まれたデータをキーワードから切り出して値を格納
        /// </summary>
        /// <param name="strRcvMsg">カメラから撮り込まれたデータ</param>
        /// <returns></returns>
        private string checkMsgPosValue(string strRcvMsg)
        {
            // An empty string is the "no value" result, both when the keyword is missing and when
            // extraction fails.
            string strRtn = "";
            try
            {
                // The keyword is 7 characters (CR LF CR LF, then "aPC"), so nIndex + 7 is the
                // first character after it and the next 8 characters are returned. For example,
                // with the keyword at index 20, characters 27 to 34 are returned.
                int nIndex = strRcvMsg.IndexOf(m_strPanTiltSerchWord);
                // A reply with fewer than 8 characters after the keyword makes Substring throw;
                // the catch logs it and "" is returned.
                if (0 <= nIndex)
                {
                    strRtn = strRcvMsg.Substring(nIndex + 7, 8);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return strRtn;
        }

        /// <summary>
        /// カメラから撮り込まれたデータをキーワードから切り出して値を格納
        /// </summary>
        /// <param name="strRcvMsg">カメラから撮り込まれたデータ</param>
        /// <returns></returns>
        private string checkMsgZoomValue(string strRcvMsg)
        {
            string strRtn = "";
            try
            {
                // The keyword is 6 characters (CR LF CR LF, then "gz"), so the 3 characters right
                // after it are returned. For example, with the keyword at index 10, characters 16
                // to 18 are returned.
                int nIndex = strRcvMsg.IndexOf(m_strZoomSerchWord);
                if (0 <= nIndex)
                {
                    // Fewer than 3 characters after the keyword makes Substring throw; the catch
                    // logs it and "" is returned.
                    strRtn = strRcvMsg.Substring(nIndex + 6, 3);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return strRtn;
        }

        /// <summary>
        /// 起動監視タイマ定義
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void powerOnTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first. The timer is restarted below only in the standby case, so a
                // failed send, a missing marker, a powered-on reply or a failed init all end
                // polling.
                m_powerOnTimer.Stop();

                string strcv = "";
                string strCm = m_camCmd.standbyCheck();
                if (m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strCm, ref strcv))
                {
                    // The marker is 5 characters (CR LF CR LF, then "p"), so the single character
                    // after it is the power state: "0" means standby and "1" means on.
                    int nIndex = strcv.IndexOf("\r\n\r\np");
                    if (0 <= nIndex)
                    {
                        string str = strcv.Substring(nIndex + 5, 1);
                        if (str.Equals("0"))
                        {
                            // Still in standby: poll again in 7 s.
                            m_powerOnTimer.Start();

                        }
                        else if (str.Equals("1"))
                        {
                            // 初期化
                            if (init())
                            {
                                // スピード切替テーブル設定
                                m_camCmd.presetSpeedTable();
                                // The speed table is sent before the speed, with a 300 ms pause
                                // between them; Thread.Sleep blocks the UI thread for that time.
                                Thread.Sleep(300);
                                // プリセット速度設定
                                m_camCmd.presetSpeed();
                                // マスク解除
                                maskOff();
                                // 点灯監視タイマを止める
                                m_flashTimer.Stop();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// 点灯監視タイマ定義
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void flashTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Toggles once a second between white text on a transparent background and black
                // text on green, using m_flashFlag to remember which state comes next.
                if (m_flashFlag)
                {
                    m_flashFlag = false;
                    // A new brush is created on each tick; lbIP and comt are visible only while
                    // the connection mask is shown.
                    lbIP.Foreground = new SolidColorBrush(Colors.White);
                    comt.Background = new SolidColorBrush(Colors.Transparent);
                }
                else
                {
                    m_flashFlag = true;
                    lbIP.Foreground = new SolidColorBrush(Colors.Black);
                    comt.Background = new SolidColorBrush(Color.FromRgb(21, 207, 21));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// 灯火タイマ定義
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LightingTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // One-shot: the timer stops itself so the LO colour is applied once, 300 ms after
                // the button press that started it.
                m_LightingTimer.Stop();

                lblLightingLo();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット読込処理 タイマイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PresetReadingTimer_Tick(object sender, EventArgs e)
        {
            // Each tick handles the preset at m_nReadingCount (0-based, so the preset number is
            // the index + 1). An unchecked preset is skipped in one tick. A checked preset takes
            // two ticks: first a recall sets m_ReadingFlag, then the position and zoom are read
            // back, the row is replaced, the flag is cleared and the index advances. When every
            // step succeeds the first time, six presets give 12 progress steps.
            try
            {
                // チェックボックスにチェックが入っているか検査
                if (true == m_isCheckList[m_nReadingCount])
                {
                    // If presetPlay returns false, the flag stays false and the same preset is
                    // recalled again on the next tick, 2 s later.
                    if (m_ReadingFlag == false)
                    {
                        // PRESET再生
                        m_ReadingFlag = m_camCmd.presetPlay(m_nReadingCount.ToString("00"));
                        m_nprogressCount++;
                    }
                    // 位置とズームの値を取得
                    else if (m_ReadingFlag == true)
                    {

                        // If either query returns "", nothing changes on this tick and the
                        // read-back is tried again on the next one, with the flag still true.
                        string strRcvMsgPos = m_camCmd.absolutevalueCmd();
                        if ("" != strRcvMsgPos)
                        {
                            // 300 ms pause between the position query and the zoom query, blocking
                            // the UI thread meanwhile.
                            Thread.Sleep(300);
                            string strRcvMsgZoom = m_camCmd.zoomPostion();
                            if ("" != strRcvMsgZoom)
                            {
                                // The number written is the 1-based preset number; for example,
                                // index 2 writes "3".
                                int nBak = m_nReadingCount + 1;
                                string strBak = checkMsgPosValue(strRcvMsgPos);        // 位置情報
                                string strBak2 = checkMsgZoomValue(strRcvMsgZoom);       // ズーム情報

                                // Assumes row index i holds preset i+1. This holds when the file
                                // lists presets 1 to 6 in order, because the table is re-sorted by
                                // "no" after each replacement. A value whose extraction failed is
                                // stored as an empty string.
                                m_dt.Rows.RemoveAt(m_nReadingCount);
                                DataRow newRow = m_dt.NewRow();

                                newRow["no"] = nBak.ToString();                         // プリセットNo
                                newRow["pos"] = strBak;                                 // Pan Tiltバックアップ値
                                newRow["zoom"] = strBak2;                               // Zoomバックアップ値

                                // The new row is appended at the end, and sortData moves it back
                                // into numbered order before the next tick indexes the rows again.
                                m_dt.Rows.Add(newRow);                                  // 上記に設定した行を追加
                                sortData("no", "ASC", m_dt);                            // ソート条件を呼び出し、No順 )昇順
                                // The file is rewritten after each preset, so presets finished
                                // before a later failure are already saved.
                                m_dt.WriteXml(m_strReadPath);                           // バックアップファイルを書き換えるため。

                                m_ReadingFlag = false;
                                m_nReadingCount++;
                                m_nprogressCount++;
                            }
                        }
                    }
                }
                else
                {
                    // Unchecked preset: move on and add both of its progress steps at once. The
                    // bar shows 10 per step, so 7 steps display as 70.
                    m_nReadingCount++;
                    // NOの場合は進捗カウント２個プラス処理
                    m_nprogressCount++;
                    m_nprogressCount++;
                }
                // プログレスバー表示
                progressBar.Value = (m_nprogressCount * 10);

                // 保存したらタイマストップ
                if (m_nReadingCount == 6 && m_ReadingFlag == false)
                {
                    // Stops only after the sixth index and only when no read-back is pending.
                    m_PresetReadingTimer.Stop();
                    // XMLの再読み込み
                    if (m_dSet != null)
                    {
                        // The DataSet rows are cleared and reloaded from the file just written,
                        // and the dictionaries are rebuilt so later registrations use the new
                        // values.
                        m_dSet.Clear();                                     // XMLオブジェクトクリア
                        m_dSet.ReadXml(m_strReadPath);                      // バックアップファイルの読み込み
                        FlashDictionary();                                  // プリセット値ディクショナリ書き換え
                        // Only hides the progress overlay; no message reports completion.
                        progressRateOff();                                  // プログレスバー表示を消す。
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        /// <summary>
        /// プリセット登録処理 タイマイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PresetRegistrationTimer_Tick(object sender, EventArgs e)
        {
            // Same two-tick pattern as reading, over the checkbox snapshot taken at start. The
            // first tick sends absolute pan/tilt, waits 1 s and sends absolute zoom; the next tick
            // stores the camera's current position as the preset. m_RegistrationFlag records which
            // half runs next.
            try
            {
                // チェックボックスにチェックが入っているか検査
                if (true == m_isCheckList[m_nRegistrationCount])
                {
                    // カメラに「絶対値」を発行
                    if (m_RegistrationFlag == false)
                    {
                        string strPos = "";
                        string strZoom = "";
                        // Dictionary keys are 1-based preset numbers, so index 0 looks up preset
                        // 1; a missing key sets strPos or strZoom to null.
                        int nPreset = m_nRegistrationCount + 1;
                        m_dictPresetPos.TryGetValue(nPreset, out strPos);
                        m_dictPresetZoom.TryGetValue(nPreset, out strZoom);
                        string strcm = m_camCmd.absolutevalueCmd(strPos);
                        // An empty command means nothing is sent and the flag stays false, so the
                        // same preset is tried again on the next tick.
                        if ("" != strcm)
                        {
                            // The flag becomes true only if this send succeeds. It is then
                            // replaced by the result of the zoom send, so a failed zoom also
                            // repeats this half on the next tick. An empty zoom command leaves the
                            // flag true, and the preset is then stored without a zoom being sent.
                            m_RegistrationFlag = m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strcm);
                            if (m_RegistrationFlag == true)
                            {
                                // 1 s pause between the pan/tilt and zoom commands; it blocks the
                                // UI thread.
                                Thread.Sleep(1000);
                                // 絶対値ズーム
                                string strcm2 = m_camCmd.zoomPostion(strZoom);
                                if ("" != strcm2)
                                {
                                    m_RegistrationFlag = m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strcm2);
                                }
                            }
                        }
                        // A progress step is counted on every first-half tick, including ticks
                        // that will be repeated.
                        m_nprogressCount++;
                    }
                    // カメラに「プリセットメモリ」を発行
                    else if (m_RegistrationFlag == true)
                    {
                        // presetMemory gets the 0-based index (preset 1 → 0), unlike the 1-based
                        // dictionary key above. The flag is cleared and the index advances
                        // whatever the send returns.
                        string strcmMemory = m_camCmd.presetMemory(m_nRegistrationCount);
                        m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strcmMemory);
                        m_RegistrationFlag = false;
                        m_nRegistrationCount++;
                        m_nprogressCount++;
                    }
                }
                else
                {
                    // Unchecked preset: skip it in one tick, adding both of its progress steps.
                    m_nRegistrationCount++;
                    // NOの場合は進捗カウント２個プラス処理
                    m_nprogressCount++;
                    m_nprogressCount++;
                }
                // プログレスバー表示
                progressBar.Value = (m_nprogressCount * 10);

                // 登録したらタイマストップ
                if (m_nRegistrationCount == 6 && m_RegistrationFlag == false)
                {
                    // Stops after the sixth index once no store is pending. The dictionaries and
                    // the backup file are left unchanged by registration.
                    m_PresetRegistrationTimer.Stop();
                    progressRateOff();              // プログレスバー表示を消す。
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// 接続ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void connect_Click(object sender, RoutedEventArgs e)
        {
            // Checks, in order, for non-empty IP text, a parsable address, a backup chosen in the
            // combo, and a ping reply; each failure shows its own message and stops. On success it
            // builds the endpoint used by every send, checks the power state, and either powers
            // the camera on and starts polling or, if it is already on, initialises at once.
            try
            {
                logger.Debug("接続ボタン押下");
                // IP入力ボックスの値を取得
                string strTargetIp = textBox.Text;
                // Comboのインデックス値を取得
                int nComboIndex = Choi.SelectedIndex;

                // 対象カメラIPタイプの判別
                if (strTargetIp != "")
                {
                    if (ipParse(strTargetIp))
                    {
                        // The IP is stored before the combo check, so it is kept even when the
                        // user is then asked to pick a backup.
                        m_camCmd.m_strCamIp = strTargetIp;

                        if (nComboIndex != -1)
                        {
                            // Index 0 or 1 maps to the two names that init turns into
                            // camPreset_1.xml or camPreset_2.xml.
                            if (nComboIndex == 0)
                            {
                                m_strCamName = m_strCamName1c;
                            }
                            else if (nComboIndex == 1)
                            {
                                m_strCamName = m_strCamName2c;
                            }

                            // カメラ生存確認 → Pingの送信
                            if (m_camCmd.PingCheck(m_camCmd.m_strCamIp) == true)
                            {
                                // 接続カメラIP更新
                                TargetCamName.Content = strTargetIp;

                                // カメラIPアドレスからのデータを受信するためのIPEndPointクラスを生成
                                m_camCmd.m_hostAddressCam = System.Net.IPAddress.Parse(m_camCmd.m_strCamIp);
                                // The endpoint is fixed to port 80; every send in this class
                                // passes m_strCamIp together with this endpoint.
                                m_camCmd.m_ipCam = new System.Net.IPEndPoint(m_camCmd.m_hostAddressCam, 80);

                                // 電源状態の確認（0002:待機・0003:電源ON）
                                string strrc = "";
                                string strcm = m_camCmd.standbyCheck();
                                if (m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strcm, ref strrc))
                                {
                                    // Same reply format as in powerOnTimer_Tick. Any other reply
                                    // or a failed send leaves the mask up with no message, and so
                                    // does an init failure below.
                                    int nindex = strrc.IndexOf("\r\n\r\np");
                                    if (0 <= nindex)
                                    {
                                        string str = strrc.Substring(nindex + 5, 1);
                                        // 待機中なら
                                        if (str.Equals("0"))
                                        {
                                            // 電源ONコマンド発行
                                            strcm = m_camCmd.powerOnCmd();
                                            // After a successful power-on command, init is
                                            // deferred: the 7 s poll waits for the camera to
                                            // report "1", while the flash timer blinks the status
                                            // text.
                                            if (m_camCmd.send(m_camCmd.m_strCamIp, m_camCmd.m_ipCam, strcm, ref strrc))
                                            {
                                                lbIP.Content = "対象カメラ起動中";
                                                // 起動監視タイマスタート
                                                m_powerOnTimer.Start();
                                                // 点灯監視タイマスタート
                                                m_flashTimer.Start();
                                            }
                                        }
                                        // 電源ONの場合
                                        else if (str.Equals("1"))
                                        {
                                            // 初期化
                                            if (init())
                                            {
                                                // スピード切替テーブル設定
                                                m_camCmd.presetSpeedTable();
                                                // Same speed setup and 300 ms blocking pause as the
                                                // power-on poll uses.
                                                Thread.Sleep(300);
                                                // プリセット速度設定（60°/ｓ）
                                                m_camCmd.presetSpeed();
                                                // マスク解除
                                                maskOff();
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show("カメラとの接続ができませんでした。\r\nIpアドレスに間違いがないか、再度確認してください。", "接続エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                                // IPアドレス接続マスク開始
                                maskOn();
                            }
                        }
                        else
                        {
                            // コンボボックスで未選択
                            MessageBox.Show("使用するバックアップデータを選択してください。", "選択エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        MessageBox.Show("入力されてたIPアドレスが不正です。\n入力したIPアドレスを確認してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    MessageBox.Show("IPアドレスを入力してください。", "IPアドレス未入力", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// IPアドレスのアドレスチェック
        /// </summary>
        /// <param name="strIp">判断するIPアドレス</param>
        /// <returns></returns>
        public bool ipParse(string strIp)
        {
            bool bRtn = false;
            try
            {
                System.Net.IPAddress.Parse(strIp);
                bRtn = true;
            }
            catch
            {
                bRtn = false;
            }
            return bRtn;
        }

        /// <summary>
        /// アイピーマスクをOn（隠す）処理
        /// </summary>
        private void maskOn()
        {
            try
            {
                // Shows the connection overlay (mask, IP box, combo, connect control and labels)
                // and resets the status text.
                mask.Visibility = System.Windows.Visibility.Visible;
                comt.Visibility = System.Windows.Visibility.Visible;
                lbIP.Visibility = System.Windows.Visibility.Visible;
                Choi.Visibility = System.Windows.Visibility.Visible;
                cone.Visibility = System.Windows.Visibility.Visible;
                lbBA.Visibility = System.Windows.Visibility.Visible;
                textBox.Visibility = System.Windows.Visibility.Visible;
                lbIP.Content = "設定するカメラIP入力してください。";                 // Label「対象カメラがOFFの場合表示」
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// ＩＰアドレスマスクをOff（見える）処理
        /// </summary>
        private void maskOff()
        {
            try
            {
                // Hides the same seven controls that maskOn shows; the status text is left as it
                // was.
                mask.Visibility = System.Windows.Visibility.Hidden;
                comt.Visibility = System.Windows.Visibility.Hidden;
                lbIP.Visibility = System.Windows.Visibility.Hidden;
                Choi.Visibility = System.Windows.Visibility.Hidden;
                cone.Visibility = System.Windows.Visibility.Hidden;
                lbBA.Visibility = System.Windows.Visibility.Hidden;
                textBox.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プログレスバーをOn（Mask有）処理
        /// </summary>
        private void progressRateOn()
        {
            try
            {
                // Resets the bar and the shared step counter before a run, because both tick
                // handlers add to m_nprogressCount starting from zero.
                progressBar.Value = 0;
                m_nprogressCount = 0;

                mask2.Visibility = System.Windows.Visibility.Visible;
                labe2.Visibility = System.Windows.Visibility.Visible;
                progressBar.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プログレスバーをOff（Mask無）処理
        /// </summary>
        private void progressRateOff()
        {
            try
            {
                // Only hides the overlay; the counter and the bar value are reset by
                // progressRateOn at the next run.
                mask2.Visibility = System.Windows.Visibility.Hidden;
                labe2.Visibility = System.Windows.Visibility.Hidden;
                progressBar.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// カメラチェンジイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CamChange_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Returns to the connection overlay and drops the endpoint and the loaded data, so
                // connect and init must run again; m_camCmd.m_strCamIp is kept until it is
                // overwritten.
                logger.Debug("カメラ変更ボタン押下");
                // IPアドレス接続マスク
                maskOn();

                // カメラIPアドレスからのデータを受信するためのIPEndPointクラスを生成のNULL設定
                if (m_camCmd.m_hostAddressCam != null)
                {
                    m_camCmd.m_hostAddressCam = null;
                }
                if (m_camCmd.m_ipCam != null)
                {
                    m_camCmd.m_ipCam = null;
                }
                if (m_dSet != null)
                {
                    m_dSet = null;
                }
                if (m_dt != null)
                {
                    m_dt = null;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット1 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Preset buttons 1 to 6 send 0-based two-digit numbers "00" to "05". The button is
                // painted HI and the lighting timer paints it LO again 300 ms later; the result of
                // presetPlay is not used.
                btn_CallPreset1.Background = m_colHiBack;
                m_camCmd.presetPlay("00");
                logger.Debug("プリセット再生 1");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット2 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                btn_CallPreset2.Background = m_colHiBack;
                // Preset 2 is sent as "01".
                m_camCmd.presetPlay("01");
                logger.Debug("プリセット再生 2");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット3 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset3_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                btn_CallPreset3.Background = m_colHiBack;
                // Preset 3 is sent as "02".
                m_camCmd.presetPlay("02");
                logger.Debug("プリセット再生 3");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        /// <summary>
        /// プリセット4 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset4_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                btn_CallPreset4.Background = m_colHiBack;
                // Preset 4 is sent as "03".
                m_camCmd.presetPlay("03");
                logger.Debug("プリセット再生 4");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット5 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset5_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                btn_CallPreset5.Background = m_colHiBack;
                // Preset 5 is sent as "04".
                m_camCmd.presetPlay("04");
                logger.Debug("プリセット再生 5");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット6 再生処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_CallPreset6_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                btn_CallPreset6.Background = m_colHiBack;
                // Preset 6 is sent as "05".
                m_camCmd.presetPlay("05");
                logger.Debug("プリセット再生 6");

                // タイマ処理開始
                m_LightingTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット読込処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Reading_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                logger.Debug("読み込みボタン押下");
                // The button is painted and the lighting timer started before the confirmation
                // dialog appears.
                btn_Reading.Background = m_colHiBack;
                m_LightingTimer.Start();

                // チェックボックスの入力状態を取得
                List<bool?> isCheckList = isCheck();
                // カウンター初期化
                int nCount = 0;
                // カウンターに取得した状態を足していく
                foreach (bool? isChecked in isCheckList)
                {
                    // Null (indeterminate) and false both count as unchecked.
                    if (isChecked == true)
                        nCount++;
                }
                // いずれかにチェックが入っていた場合
                if (nCount != 0)
                {
                    // 1-based numbers for the listing; for example, with boxes 2 and 5 checked the
                    // message lists "【Preset 2】" and "【Preset 5】".
                    int nCounter = 1;

                    string stMsg = "カメラプリセット情報の読み込みを開始しますか？\n\n";
                    stMsg += "以下のプリセット位置を読み込みます。\n\n";

                    // チェックが入っているプリセットを配列
                    foreach (bool? isChecked in isCheckList)
                    {
                        if (isChecked == true)
                            stMsg += "【Preset " + nCounter + "】\n";
                        nCounter++;
                    }
                    stMsg += "\n";
                    stMsg += "※ 現在システム内部に保持されているデータは上書きされます。\n　 カメラのプリセットは変更されません。";

                    // MessageBox.Showを表示した時に[はい]が押された場合
                    if (MessageBox.Show(stMsg, "読込確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // プリセット値を読み込む処理を行う
                        ReadingValue();
                    }
                }
                // 何もチェックが入っていない場合
                else
                {
                    MessageBox.Show("読み込むプリセットのチェックボックスにチェックしてください。", "チェック無し",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット登録処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Registration_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                logger.Debug("登録ボタン押下");
                // Same lighting, counting and listing steps as the read button; only the texts and
                // the method started after "Yes" differ.
                btn_Registration.Background = m_colHiBack;
                m_LightingTimer.Start();

                // チェックボックスの入力状態を取得
                List<bool?> isCheckList = isCheck();
                // カウンター初期化
                int nCount = 0;
                // カウンターに取得した状態を足していく
                foreach (bool? isChecked in isCheckList)
                {
                    if (isChecked == true)
                        nCount++;
                }
                // いずれかにチェックが入っていた場合
                if (nCount != 0)
                {
                    int nCounter = 1;

                    string stMsg = "カメラプリセットの登録を開始しますか？\n\n";
                    stMsg += "以下のプリセットを登録します。\n\n";

                    // チェックが入っているプリセットを配列
                    foreach (bool? isChecked in isCheckList)
                    {
                        if (isChecked == true)
                            stMsg += "【Preset " + nCounter + "】\n";
                        nCounter++;
                    }
                    stMsg += "\n";
                    // Unlike reading, this run changes the presets stored in the camera.
                    stMsg += "※ 現在のカメラプリセットが上書きされます。";
                    // MessageBox.Showを表示した時に[はい]が押された場合
                    if (MessageBox.Show(stMsg, "登録確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // プリセット登録処理を行う
                        RegistrationPrest();
                    }
                }
                // 何もチェックが入っていない場合
                else
                {
                    MessageBox.Show("登録するプリセットのチェックボックスにチェックしてください。", "チェック無し",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// プリセット値を読み込む処理
        /// </summary>
        /// <returns></returns>
        private bool ReadingValue()
        {
            bool bRtn = false;
            try
            {
                // プリセット読込処理用チェックボックス配列
                m_isCheckList.Clear();
                // The shared list is replaced by a fresh snapshot, so checkboxes changed during
                // the run do not affect which presets the ticks process.
                m_isCheckList = isCheck();
                // プリセット読込処理用カウンター初期化
                m_nReadingCount = 0;
                // The overlay label is set before progressRateOn makes it visible.
                labe2.Content = "プリセット値読み込み 処理実行中";
                // プログレスバー開始
                progressRateOn();
                // タイマスタート
                m_PresetReadingTimer.Start();
                // Returns as soon as the timer starts; the work itself happens in
                // PresetReadingTimer_Tick.
                bRtn = true;
            }
            catch (Exception ex)
            {
                bRtn = false;
                logger.Error(ex);
            }
            return bRtn;
        }

        /// <summary>
        /// プリセット登録処理
        /// </summary>
        /// <returns></returns>
        private bool RegistrationPrest()
        {
            bool bRtn = false;

            try
            {
                // プリセット登録処理用チェックボックス配列
                m_isCheckList.Clear();
                // Fresh snapshot, as for reading; registration and reading share m_isCheckList and
                // the progress counter.
                m_isCheckList = isCheck();
                // プリセット登録処理用カウンター初期化
                m_nRegistrationCount = 0;

                labe2.Content = "プリセット登録処理実行中";

                // プログレスバー開始
                progressRateOn();
                // タイマスタート
                m_PresetRegistrationTimer.Start();
                // Returns once the timer starts; PresetRegistrationTimer_Tick does the work.
                bRtn = true;
            }
            catch (Exception ex)
            {
                bRtn = false;
                logger.Error(ex);
            }
            return bRtn;
        }

        /// <summary>
        /// チェックボックスの状態を取得する処理
        /// </summary>
        /// <returns></returns>
        private List<bool?> isCheck()
        {
            // The order fixes what each index means: element i is checkbox i+1 and preset i+1, and
            // both tick handlers index this list from 0 to 5.
            List<bool?> elements = new List<bool?>();

            try
            {
                elements.Add(ChePreset1.IsChecked);
                elements.Add(ChePreset2.IsChecked);
                elements.Add(ChePreset3.IsChecked);
                elements.Add(ChePreset4.IsChecked);
                elements.Add(ChePreset5.IsChecked);
                elements.Add(ChePreset6.IsChecked);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return elements;
        }

        /// <summary>
        /// PresetデータのSort
        /// </summary>
        /// <param name="sortKey"></param>
        /// <param name="sortOrder"></param>
        /// <param name="dt"></param>
        public void sortData(string sortKey, string sortOrder, DataTable dt)
        {
            try
            {
                // Validates the key, the column and the order; each throw is caught below and
                // logged, leaving dt unchanged.
                if (sortKey == "")
                {
                    throw new Exception("ソートキーが指定されていません。");
                }
                if (dt.Columns.Contains(sortKey) == false)
                {
                    throw new Exception("ソートキーと同名のカラムが定義されていません。");
                }
                if (sortOrder != "ASC" && sortOrder != "DESC")
                {
                    throw new Exception("ソートオーダーが不正です。");
                }

                // The previous value is saved, and mbInhibitDataEvent is true while the rows are
                // rebuilt.
                bool bTmpFlag = mbInhibitDataEvent;
                mbInhibitDataEvent = true;

                // An empty filter selects every row, ordered by the sort expression, for example
                // "no ASC".
                DataRow[] foundRows = dt.Select("", sortKey + " " + sortOrder);

                // Clone copies the columns only. The sorted rows are imported into it, dt is
                // emptied, and the rows are imported back, so dt ends with the same rows in sorted
                // order.
                DataTable newTable = dt.Clone();


                foreach (DataRow foundRow in foundRows)
                {
                    newTable.ImportRow(foundRow);
                }

                // The rows in foundRows belong to dt, so they were copied into newTable before
                // this clear.
                dt.Rows.Clear();

                foreach (DataRow foundRow in newTable.Rows)
                {
                    dt.ImportRow(foundRow);
                }

                newTable = null;
                // With mbOverrideInhibitFlag set, the value from before the call is restored;
                // otherwise the flag is always false after a sort.
                if (mbOverrideInhibitFlag == true)
                {
                    mbInhibitDataEvent = bTmpFlag;
                }
                else
                {
                    mbInhibitDataEvent = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// 灯火ボタン処理
        /// </summary>
        public void lblLightingLo()
        {
            try
            {
                // Puts all eight buttons (six presets, read and register) back to LO, whichever
                // one was lit.
                btn_CallPreset1.Background = m_colLoBack;
                btn_CallPreset2.Background = m_colLoBack;
                btn_CallPreset3.Background = m_colLoBack;
                btn_CallPreset4.Background = m_colLoBack;
                btn_CallPreset5.Background = m_colLoBack;
                btn_CallPreset6.Background = m_colLoBack;
                btn_Reading.Background = m_colLoBack;
                btn_Registration.Background = m_colLoBack;

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
    }
}
