using System.Collections;
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Net;
using System.IO; // Stream
using System.Net.Sockets;
using System.Threading;
using UnityEngine.SceneManagement;

public class ServerTcp : MonoBehaviour {
    public static ServerTcp self;
    public Text text_message = null;
    QueueBuffer msgRecBuff = new QueueBuffer(512);

    GameObject panel_object = null;
    private IPAddress[] ipAdrs = null;
    private Dropdown dropdownIP = null;
    private InputField inputFieldPortNo = null;
    private Button buttonStart = null;
    public static InputField inputFieldRec = null;

    private SynchronizationContext context = null;   //メインスレッドのコンテキストを格納

    // ネットワーク スレッド
    public static int tcp_port = 59154;
    public static bool _isRecRunning = false;

    TcpListener tcpListener = null;     // 待ち受け中または接続中は null 以外
    TcpClient tcpClient = null;
    StreamRW stream_RW = null;
    public static Stream stream;

    public static byte[] sndSBytes = new byte[My_Sound.RSBSIZE * 4];
    public static byte[] sndRBytes = new byte[My_Sound.RSBSIZE * 4];

    void Start() {
        Main.Restore();

        self = this;

        context = SynchronizationContext.Current; //メインスレッドのコンテキストを保存しておく

        panel_object = transform.Find("Panel").gameObject;
        panel_object.GetComponent<Image>().color = MyColor.TCP_SERVER_DEFAULT;

        Text textHost = transform.Find("TextHost").GetComponent<Text>();
        string host = Dns.GetHostName();
        textHost.text = host;

        text_message = transform.Find("TextMessage").GetComponent<Text>();

        // 自分のIPアドレス一覧
        dropdownIP = transform.Find("DropdownIP").GetComponent<Dropdown>();
        ipAdrs = Dns.GetHostEntry(host).AddressList;
        dropdownIP.options.Clear();
        if (ipAdrs.Length == 0) {
            textHost.text = "can't get own IP address";
        }
        foreach (IPAddress ip in ipAdrs) {
            dropdownIP.options.Add(new Dropdown.OptionData(ip.ToString()));
        }
        int idxUse = int.Parse(Main.Get(MainEnum.ip_local_idx.ToString()));
        if (ipAdrs.Length <= idxUse) {
            idxUse = 0;
        }
        dropdownIP.value = idxUse;
        dropdownIP.RefreshShownValue();

        inputFieldPortNo = transform.Find("InputFieldPortNo").GetComponent<InputField>();
        inputFieldPortNo.text = Main.Get(MainEnum.tcp_port_number.ToString());

        buttonStart = transform.Find("ButtonStart").GetComponent<Button>();

        inputFieldRec = transform.Find("InputFieldRec").GetComponent<InputField>();
    }

    // 待ち受けの開始、待ち受け中・接続中なら停止
    public void StartServer() {
        text_message.text = "";
        if (tcpListener != null) {
            ResetTcpServer();
            return;
        }

        try {
            tcp_port = int.Parse(inputFieldPortNo.text);
        } catch (Exception) {
            text_message.text = "Port number representation is error";
            return;
        }

        try {
            tcpListener = new TcpListener(ipAdrs[dropdownIP.value], tcp_port);
            tcpListener.Start();
        } catch (Exception err) {
            tcpListener = null;
            text_message.text = err.Message;
            return;
        }

        inputFieldRec.text = "";

        Main.Put(MainEnum.ip_local_idx.ToString(), dropdownIP.value + "");
        Main.Put(MainEnum.tcp_port_number.ToString(), tcp_port + "");
        Main.Store();

        Thread mythread = new Thread(new ThreadStart(MyThread));
        mythread.IsBackground = true;
        mythread.Start();   //マルチスレッド開始

        buttonStart.GetComponentInChildren<Text>().text = "STOP";
        panel_object.GetComponent<Image>().color = MyColor.TCP_SERVER_START;
    }

    // 待ち受けスレッド（クライアントは一つだけ）
    private void MyThread() {
        try {
            tcpClient = tcpListener.AcceptTcpClient();
            tcpListener.Stop();
            stream = tcpClient.GetStream();
            _isRecRunning = true;
            context.Post((object state) => {
                panel_object.GetComponent<Image>().color = MyColor.TCP_SERVER_ACCEPT;
            }, null);

            Thread myRecthread = new Thread(new ThreadStart(MyRecThread));
            myRecthread.IsBackground = true;
            myRecthread.Start();
        } catch (Exception) {
            // ResetTcpServer で待ち受けを止めた
        }
    }

    private void ResetTcpServer() {
        if (tcpListener != null) {
            tcpListener.Stop();
            tcpListener = null;
        }
        if (stream != null) {
            stream.Dispose();
            stream = null;
        }
        _isRecRunning = false;
        if (tcpClient != null) {
            tcpClient.Dispose();
            tcpClient = null;
        }

        buttonStart.GetComponentInChildren<Text>().text = "Start";
        panel_object.GetComponent<Image>().color = MyColor.TCP_SERVER_DEFAULT;
    }

    private void MyRecThread() {
        TcpClient client = tcpClient;
        string message = null;
        My_Sound.self.do_recordStatus = 1;

        bool do_head = true;
        string headLine = "";
        char sepChr = ' ';
        while (_isRecRunning) {
            if ((stream_RW != null) && (stream_RW.requestFile != null)) {
                Thread.Sleep(1);
                continue;
            }
            try {
                if (do_head) {
                    headLine = StreamRW.FirstReadLine(stream, ref _isRecRunning);
                    if (headLine.Length < 1) continue;
                    sepChr = headLine[0];
                    headLine = headLine.Substring(1);

                    if (sepChr == 'M') {
                        // 受信メッセージ
                        if (!QueueBuffer.Is_Full(msgRecBuff)) {
                            QueueBuffer.SetBuff(msgRecBuff, headLine);
                        }
                    } else if (sepChr == 'F' || sepChr == 'f') {
                        string[] words = headLine.Split(' ');
                        stream_RW = new StreamRW(words[0], int.Parse(words[1]));
                        stream_RW.actionFlag = sepChr == 'f';
                        do_head = false;
                    } else if (sepChr == 'B') {
                        // 音のチャンクを想定
                        string[] words = headLine.Split(' ');
                        int size = int.Parse(words[1]);
                        if (words[0] == "audio") {
                            if (size != sndRBytes.Length) throw new Exception("Baudio size Error");

                            float[] wRecAudioChunk = My_Sound.self.recPlayBuf.getRecBuff();
                            if (wRecAudioChunk != null) {
                                StreamRW.receiveByteBuf(stream, sndRBytes);
                                System.Buffer.BlockCopy(sndRBytes, 0, wRecAudioChunk, 0, sndRBytes.Length);
                            } else {
                                StreamRW.receiveNone(stream, size);
                            }
                        }
                    } else if (sepChr == 'T') {
                        // 撮影してクライアントへ送り返す
                        context.Post((object state) => {
                            MyWebCamera.savePictureFileName = "serverpicture.jpg";
                            bool taken = MyWebCamera.doTakePicture();
                            MyWebCamera.savePictureFileName = "picture.jpg";
                            if (taken) {
                                StreamRW.SendFile(stream, "serverpicture.jpg", 'f');
                            }
                        }, null);
                    }
                } else {
                    if (stream_RW.ReadToBuffer(stream)) {   // ファイルを全て受信したならば true
                        stream_RW.requestFile = stream_RW;
                        do_head = true;
                    }
                }
            } catch (Exception err) {
                message = err.Message;
                break;
            }
        }

        My_Sound.self.do_recordStatus = 0;
        _isRecRunning = false;

        context.Post((object state) => {
            if (tcpClient != client) return;    // 停止・再開済み
            if (message != null) text_message.text = message;
            ResetTcpServer();
        }, null);
    }

    private void Update() {
        string readText = QueueBuffer.GetBuff(msgRecBuff);
        if (readText != null) {
            set_inputFieldRec(readText);
        }

        if (stream_RW == null) {
            return;
        }
        StreamRW rw = stream_RW.GenerateOnRequest();
        if (rw == null || !rw.actionFlag) {
            return;
        }
        if (rw.fileName.EndsWith(".umh")) {
            StartCoroutine(SubSendToUSB(FileData.getFileDataWithCreating(rw.fileName)));
        } else if (rw.fileName.EndsWith(".jpg")) {
            MyWebCamera.setDisplayDownCount(300, rw.fileName);
        }
    }

    IEnumerator SubSendToUSB(FileData fd) {
        string[] sa = fd.loadBody();

        foreach (string line in sa) {
            My_USB.My.SendToUSB(line + "\r\n");
            yield return null;
        }
    }

    public static void SendText(string text) {
        StreamRW.SendMessage(stream, text);
    }

    public static void set_inputFieldRec(string msg) {
        self.StartCoroutine(SetMsgInputField(msg));
    }

    private static IEnumerator SetMsgInputField(string msg) {
        string s = inputFieldRec.text.Trim();
        s = s + "\r\n" + msg;
        inputFieldRec.gameObject.SetActive(false);
        inputFieldRec.text = s;

        if (msg == "clear") {
            inputFieldRec.text = "";
        }

        inputFieldRec.gameObject.SetActive(true);
        yield return null;
        inputFieldRec.ActivateInputField();
        yield return null;
        inputFieldRec.MoveTextEnd(false);
        yield return null;
        inputFieldRec.DeactivateInputField();
    }

    public void ToClient() {
        ctrl_panel_menu();
        if (!SceneCtrl.sceneClient.isLoaded) {
            SceneManager.LoadScene("ClientScene", LoadSceneMode.Additive);
        } else {
            SceneManager.SetActiveScene(SceneCtrl.sceneClient);
        }
    }

    public void ctrl_panel_menu() {
        GameObject w = transform.Find("PanelMenu").gameObject;
        w.SetActive(!w.activeSelf);
    }
}
