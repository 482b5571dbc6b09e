using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Net;
using System.IO; // Stream
using System.Net.Sockets;
using System.Threading;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Text;

public class ClientTcp : MonoBehaviour {
    public static ClientTcp self;
    public Text text_message = null;
    QueueBuffer msgRecBuff = new QueueBuffer(512);
    [SerializeField]
    private GUIStyle myLabelstyle = new GUIStyle();
    [SerializeField]
    private GUIStyleState guiStyleState = new GUIStyleState();

    GameObject canvasObject = null;
    GameObject panel_object = null;
    private string host = null;
    private Text textHost = null;
    private IPAddress[] ipAdrs = null;
    private Dropdown dropdownIP = null;
    private int idxUse = -1;
    private InputField inputFieldTargetIP = null;
    private InputField inputFieldPortNo = null;
    private Button buttonConnect = null;
    static private InputField inputFieldRec = null;
    private InputField inputFieldSnd = null;

    private SynchronizationContext context = null;   //メインスレッドのコンテキストを格納

    // ネットワーク スレッド

    private Thread mythread = null;
    private string target_http = "http://files.example/up/ume/ume_android01.html";
    private string target_IP = "192.168.0.99";
    private int tcp_port = 59154;
    private bool _isRunning = false;
    private Thread myRecthread = null;
    public bool _isRecRunning = false;

    TcpClient tcpClient = null;
    StreamRW stream_RW = null;
    public static Stream stream;

    private Encoding encoding = new System.Text.UTF8Encoding(false);

    public static byte[] sndSBytes = new byte[My_Sound.RSBSIZE * 4];
    public static byte[] sndRBytes = new byte[My_Sound.RSBSIZE * 4];
    RawImage rawImage = null;

    void Start() {
        Main.Restore();

        self = this;

        context = SynchronizationContext.Current; //メインスレッドのコンテキストを保存しておく

        canvasObject = GameObject.Find("Canvas_C");
        panel_object = canvasObject.transform.Find("Panel").gameObject;
        panel_object.GetComponent<Image>().color = MyColor.TCP_CLIENT_DEFAULT;

        GameObject obj = canvasObject.transform.Find("TextHost").gameObject;
        textHost = obj.GetComponent<Text>();
        host = Dns.GetHostName();
        textHost.text = host;

        text_message = canvasObject.transform.Find("TextMessage").gameObject.GetComponent<Text>();


        obj = canvasObject.transform.Find("DropdownIP").gameObject;
        dropdownIP = obj.GetComponent<Dropdown>();
        up_dropdownIP();

        obj = canvasObject.transform.Find("InputFieldTargetIP").gameObject;
        inputFieldTargetIP = obj.GetComponent<InputField>();
        target_IP = Main.Get(MainEnum.ip_remote_address.ToString());
        inputFieldTargetIP.text = target_IP;

        obj = canvasObject.transform.Find("InputFieldPortNo").gameObject;
        inputFieldPortNo = obj.GetComponent<InputField>();
        inputFieldPortNo.text = Main.Get(MainEnum.tcp_port_number.ToString());

        obj = canvasObject.transform.Find("ButtonConnect").gameObject;
        buttonConnect = obj.GetComponent<Button>();
        
        obj = canvasObject.transform.Find("InputFieldRec").gameObject;
        inputFieldRec = obj.GetComponent<InputField>();

        obj = canvasObject.transform.Find("InputFieldSnd").gameObject;
        inputFieldSnd = obj.GetComponent<InputField>();

        obj = canvasObject.transform.Find("RawImage").gameObject;
        rawImage = obj.GetComponent<RawImage>();
    }

    // Unityのスレッドからサーバーへ接続
    public void ConnectTo() {
        text_message.text = "";
        if (_isRunning) {
            return;
        }

        // While connected the same button reads STOP, so pressing it disconnects instead of
        // connecting again.
        if (_isRecRunning) {
            ResetTcpClient();
            return;
        }

        // An http address belongs to do_GetHtmlData, not to a TCP server.
        if (inputFieldTargetIP.text.StartsWith("http")) {
            text_message.text = "Enter umehoshi server address.";
            return;
        }

        idxUse = dropdownIP.value;
        Main.Put(MainEnum.ip_local_idx.ToString(), idxUse + "");

        try {
            tcp_port = int.Parse(inputFieldPortNo.text);
            text_message.text = "";
        } catch (Exception) {
            text_message.text = "Port number representation is error";
            return;
        }

        inputFieldRec.text = "";

        Main.Put(MainEnum.tcp_port_number.ToString(), tcp_port + "");

        target_IP = inputFieldTargetIP.text;
        Main.Put(MainEnum.ip_remote_address.ToString(), target_IP);

        Main.Store();

        mythread = new Thread(new ThreadStart(MyThread));

        buttonConnect.interactable = false;

        mythread.Start();   //マルチスレッド開始

        panel_object.GetComponent<Image>().color = MyColor.TCP_CLIENT_START;
    }

    IEnumerator GetHtmlData() {
        _isRunning = true;
        UnityWebRequest req = UnityWebRequest.Get(target_http);
        yield return req.SendWebRequest();
        string target_dir = "";
        int idx = target_http.LastIndexOf("/");
        if (idx != 1) {
            target_dir = target_http.Substring(idx+1);

            idx = target_dir.IndexOf(".");
            if (idx != -1) {
                target_dir = target_dir.Substring(0, idx + 1);
            }
        }

        if (req.isNetworkError || req.isHttpError) {
            text_message.text = req.error;
        } else {
            if (req.responseCode != 200) {
                // 全部が成功の礼で200が返る...
            } else {
                // Umehoshiのボタンのデータを取得
                string allText = req.downloadHandler.text;
                List<string> fnames = new List<string>();
                List<string> texts = new List<string>();
                int next = 0;
                int end = 0;
                while (true) {
                    // Each button is an element with id="UMH<n>". The text between the following
                    // ">" and "</" is its label.
                    string word = "id=\"UMH";
                    next = allText.IndexOf(word, next);
                    if (next == -1) break;
                    next = next + word.Length;
                    end = allText.IndexOf("\"", next);
                    if (end == -1) break;
                    string ume_fnum = allText.Substring(next, end - next);
                    word = ">";
                    next = allText.IndexOf(word, next);
                    if (next == -1) break;
                    next = next + word.Length;
                    end = allText.IndexOf("</", next);
                    if (end == -1) break;
                    string btnUMH = allText.Substring(next, end - next);

                    // With the default URL, target_dir is "ume_android01.", so id UMH3 becomes
                    // "ume_android01.3.umh".
                    fnames.Add(target_dir + ume_fnum + ".umh");

                    btnUMH = FileData.getNormalization(btnUMH);
                    texts.Add(btnUMH);
                }

                if (fnames.Count > 0) {
                    int pos_y = 700;

                    // ファイルの作成
                    for (int i = 0; i < fnames.Count; i++) {
                        Debug.Log(fnames[i] + ":" + texts[i]);

                        bool flag_one_time_putdown = false;
                        if (!FileData.dic.ContainsKey(fnames[i])) {
                            flag_one_time_putdown = true;
                        }

                        FileData fd = FileData.getFileDataWithCreating(fnames[i]);
                        // Only buttons not already known get a label and a position, stacked
                        // downward at y 700, 650, 600 and so on. Existing buttons keep their
                        // layout, but their file content is still rewritten.
                        if (flag_one_time_putdown) {
                            string[] lines = texts[i].Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                            fd.btnText = lines[0];
                            fd.rect.y = pos_y;
                            fd.useFlag = true;
                            pos_y = pos_y - 50;
                        }
                        fd.useFlag = true;
                        FileData.saveUMH(fnames[i], texts[i]);
                        fd.update_file(Panel_SelectFile.ueme_dir_path);
                    }

                    Panel_SelectFile.self.scrollView_Files.SetFiles(SelectMode.EXEC);
                    text_message.text = "Got the data of " + fnames.Count + " buttons.";
                } else {
                    text_message.text = "There was no UMH content.";
                }
            }
        }
        _isRunning = false;
    }

    // Unityのスレッドからサーバーへ接続
    public void do_GetHtmlData() {
        if (!inputFieldTargetIP.text.StartsWith("http")) {
            text_message.text = "Enter the URL of http ~";
            return;
        }
        // 次回の為のhttpsの取得
        target_http = inputFieldTargetIP.text;
        StartCoroutine(GetHtmlData());
        ctrl_panel_menu();
    }

    // クライアントスレッド
    private void MyThread() {
        _isRunning = true;
        try {
            // The TcpClient constructor blocks until connected or failed, which is why this runs
            // off the main thread. Only SocketException is caught here.
            tcpClient = new TcpClient(inputFieldTargetIP.text, tcp_port);
            // Unity objects may only be touched on the main thread, so UI changes go through the
            // saved context.
            context.Post((object state) => {
                panel_object.GetComponent<Image>().color = MyColor.TCP_CLIENT_CONNECT;
                buttonConnect.GetComponentInChildren<Text>().text = "STOP";
                text_message.text = "";
                buttonConnect.interactable = true;
            }, null);

            stream = tcpClient.GetStream();

            myRecthread = new Thread(new ThreadStart(MyRecThread));
            myRecthread.Start();
        }
        catch (SocketException err) {
            context.Post((object state) => {
                text_message.text = err.Message;
                buttonConnect.interactable = true;
            }, null);
        }
        // Cleared even after a successful connection. From here on _isRecRunning marks the live
        // connection.
        _isRunning = false;
    }

    public void ResetTcpClient() {
        // Closing the stream and clearing _isRecRunning is what ends the receive loop.
        if (stream != null) {
            stream.Dispose();
            stream = null;
        }
        _isRecRunning = false;
        if (tcpClient != null) {
            tcpClient.Dispose();
            tcpClient = null;
        }

        buttonConnect.GetComponentInChildren<Text>().text = "Connect";
        panel_object.GetComponent<Image>().color = MyColor.TCP_CLIENT_DEFAULT;
    }

    private void MyRecThread() {
        _isRecRunning = true;
        My_Sound.self.do_recordStatus = 1;

        bool do_head = true;
        string headLine = "";
        char sepChr = ' ';
        while (_isRecRunning) {
            // While a received file waits for the main thread to write it, the receiver reads
            // nothing more, so the next header cannot replace stream_RW before GenerateOnRequest
            // has handled it.
            if ((stream_RW != null) && (stream_RW.requestFile != null)) {
                Thread.Sleep(1);
                continue;
            }
            try {
                // Every frame starts with a one-letter command followed by text and CRLF. M is a
                // message, F or f is a file as "name size", and B is a block as "name size". F and
                // f switch to body mode until size bytes have arrived.
                if (do_head) {
                    headLine = StreamRW.FirstReadLine(stream, ref _isRecRunning);
                    if (headLine.Length < 1) continue;
                    sepChr = headLine[0];
                    headLine = headLine.Substring(1);

                    if (sepChr == 'M') {
                        // 受信メッセージ
                        context.Post((object state) => {
                            return;
                        }, null);
                        // Messages arriving while the queue is full are dropped.
                        if (!QueueBuffer.Is_Full(msgRecBuff)) {
                            QueueBuffer.SetBuff(msgRecBuff, headLine);
                        }
                    } else if (sepChr == 'F' || sepChr == 'f') {
                        string[] words = headLine.Split(' ');
                        // The header is split on spaces, so a file name with a space breaks
                        // parsing. A non-numeric size throws and ends the connection through the
                        // catch below.
                        int buffSize = int.Parse(words[1]);
                        stream_RW = new StreamRW(words[0], buffSize);
                        // Only 'f' asks Update to act on the file once it is written. 'F' only
                        // saves it.
                        stream_RW.actionFlag = sepChr == 'f';
                        do_head = false;

                        Debug.Log("ClientTcp MyRecThread ファイル生成指示 ファイル名:" + words[0]);
                    } else if (sepChr == 'B') {
                        // 音のチャンクを想定
                        string[] words = headLine.Split(' ');
                        int size = int.Parse(words[1]);
                        if (words[0] == "audio") {
                            // 受け取るセンダー側が大きい時
                            if (size != sndRBytes.Length) throw new Exception("Baudio size Error");

                            float[] wRecAudioChunk = My_Sound.self.recPlayBuf.getRecBuff();
                            if (wRecAudioChunk != null) {
                                StreamRW.receiveByteBuf(stream, sndRBytes);
                                // Four bytes per float, so the chunk fills RSBSIZE samples of the
                                // record buffer.
                                System.Buffer.BlockCopy(sndRBytes, 0, wRecAudioChunk, 0, sndRBytes.Length);
                            } else {
                                // With no record buffer free, the payload is still drained so that
                                // the next header starts at the right byte.
                                StreamRW.receiveNone(stream, size);
                            }
                        }
                    }
                } else {
                    if (stream_RW != null) {
                        if (stream_RW.ReadToBuffer(stream)) {   // ファイルを全て受信したならば true
                            // Hands the finished file to the main thread. Update picks it up
                            // through GenerateOnRequest, which clears requestFile and so lets this
                            // loop read the next header.
                            stream_RW.requestFile = stream_RW;
                            do_head = true;
                        }
                    }
                }
            } catch (Exception err) {
                _isRecRunning = false;
                My_Sound.self.do_recordStatus = 0;

                context.Post((object state) => {
                    text_message.text = err.Message;
                }, null);
                break;
            }
        }

        // ResetTcpClient touches UI objects, so it is posted to the main thread rather than called
        // here.
        context.Post((object state) => {
            _isRecRunning = false;
            ResetTcpClient();
        }, null);

        My_Sound.self.do_recordStatus = 0;
        _isRecRunning = false;
    }

    // Send message in InputField
    public void SendMessage() {
        string text = inputFieldSnd.text;
        StreamRW.SendMessage(stream, text);
    }

    public void ToServer() {
        ctrl_panel_menu();
        if (!SceneCtrl.sceneServer.isLoaded) {
            SceneManager.LoadScene("SeverScene");
        } else {
            SceneManager.SetActiveScene(SceneCtrl.sceneServer);
            Debug.Log("ToServer");
            SceneManager.UnloadSceneAsync(SceneCtrl.sceneClient);
        }
    }

    public void OnApplicationQuit() {
    }

    private void up_dropdownIP() {
        if (_isRecRunning) {
            return;
        }
        IPHostEntry ipHost = Dns.GetHostEntry(host);
        ipAdrs = ipHost.AddressList;

        dropdownIP.options.Clear();

        if (ipAdrs.Length == 0) {
            textHost.text = "can't get own IP address";
            return;
        }

        for (int i = 0; i < ipAdrs.Length; i++) {
            Dropdown.OptionData item = new Dropdown.OptionData(ipAdrs[i].ToString());
            dropdownIP.options.Add(item);
        }

        string wIPnum = Main.Get(MainEnum.ip_local_idx.ToString());
        idxUse = int.Parse(wIPnum);
        // A stored index beyond the current address list falls back to the first address.
        if (ipAdrs.Length <= idxUse) {
            idxUse = 0;
        }
        dropdownIP.value = idxUse;
        dropdownIP.RefreshShownValue();
    }

    private void Update() {
        if (!_isRunning && !_isRecRunning) {
            panel_object.GetComponent<Image>().color = MyColor.TCP_CLIENT_DEFAULT;
            buttonConnect.GetComponentInChildren<Text>().text = "Connect";
        }

        // Takes at most one queued message per frame.
        string readText = QueueBuffer.GetBuff(msgRecBuff);
        if (readText != null) {
            StartCoroutine(SetMsgInputField(readText, 10));
        }

        if (Time.time % 10 == 0) {
            up_dropdownIP();
        }

        if (stream_RW == null) {
            return;
        }
        StreamRW rw = stream_RW.GenerateOnRequest();
        if (rw == null) {
            return;
        }
        // Only files sent with 'f' trigger registering a .umh button or showing a .jpg.
        if (!rw.actionFlag) {
            return;
        }
        if (rw.fileName.EndsWith(".umh")) {
            FileData.getFileDataWithCreating(rw.fileName);
            return;
        }
        if (rw.fileName.EndsWith(".jpg")) {
            Debug.Log("ClentTcp setDisplay file:" + rw.fileName);
            MyWebCamera.setFileImage(rawImage, rw.fileName);
            rawImage.gameObject.SetActive(true);
        }
        return;
    }

    public static IEnumerator SetMsgInputField(string msg, int line) {
        string s = inputFieldRec.text.Trim();
        s = s + "\r\n" + msg;
        // Hiding and reshowing the field, then activating it over the next frames, lets the caret
        // move to the end so that the newest line is in view.
        inputFieldRec.gameObject.SetActive(false);
        inputFieldRec.text = s;

        // The message "clear" empties the field instead of being appended.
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

    void OnGUI() {
        GUIStyle guiStyle = new GUIStyle(GUI.skin.button);
        GUIStyleState guiStyleState = guiStyle.normal;
        guiStyle.fontSize = 30;
        if (_isRecRunning) {
            guiStyleState.textColor = Color.cyan;
        }

        foreach (string wName in FileData.dic.Keys) {
            FileData fd = FileData.dic[wName];

            if (fd.useFlag) {
                Rect rect = fd.rect;
                // rect.y counts up from the bottom of the screen, while GUI counts down from the
                // top. For example, height 1080, y 700 and button height 50 give a top of 330.
                rect.y = Screen.height - fd.rect.y;
                rect.y -= fd.rect.height;
                if (GUI.Button(rect, fd.btnText, guiStyle)) {
                    // Pressing a button sends its file with 'f' only while connected. Otherwise
                    // the click does nothing.
                    if (_isRecRunning) {
                        inputFieldRec.text = "";
                        StreamRW.SendFile(stream, fd.fname, 'f');
                        stream.Flush();
                    }
                }
            }
        }
    }

    public void ctrl_panel_menu() {
        GameObject w = GameObject.Find("Canvas_C").transform.Find("PanelMenu").gameObject;
        if (w.activeSelf) {
            w.SetActive(false);
        } else {
            w.SetActive(true);
        }
    }

    public void send_picture() {
        self.text_message.text = "";
        if (!_isRecRunning) {
            self.text_message.text = "connect to server";
            return;
        }

        if (MyWebCamera.self.webCamTexture == null) {
            self.text_message.text = "Check the camera";
            return;
        }

        // The camera is paused while the frame is saved so that a still image is written.
        MyWebCamera.self.webCamTexture.Pause();
        MyWebCamera.saveWebCamImage(MyWebCamera.self.webCamTexture, MyWebCamera.self.rotate);
        MyWebCamera.self.webCamTexture.Play();

        // File send.
        StreamRW.SendFile(stream, "picture.jpg", 'f');
        MyWebCamera.self.webCamTexture.Play();

        // Texture set into Mating Scene.
        MyWebCamera.setTexture(rawImage, "serverpicture.jpg", "picture.jpg");
    }

    public void recive_take_picture() {
        self.text_message.text = "";
        if (!_isRecRunning) {
            self.text_message.text = "connect to server";
            return;
        }
        // A bare T header asks the server to take a picture.
        StreamRW.SendText(stream, "T\r\n");
    }

    public void ApplicationQuit() {
        Application.Quit();
    }

    public void clear_InputFieldRec() {
        inputFieldRec.text = "";
        ctrl_panel_menu();
    }
}

public class MyColor {
    public static Color TCP_SERVER_DEFAULT = new Color32(200, 200, 200, 255);
    public static Color TCP_SERVER_START = new Color32(250, 200, 200, 255);
    public static Color TCP_SERVER_ACCEPT = new Color32(255, 255, 200, 255);

    public static Color TCP_CLIENT_DEFAULT = new Color32(200, 200, 200, 255);
    public static Color TCP_CLIENT_START = new Color32(250, 200, 200, 255);
    public static Color TCP_CLIENT_CONNECT = new Color32(200, 255, 255, 255);

    public static Color USB_MSG = new Color32(0, 0, 200, 255);
}

/// <summary>
/// Holds one incoming file: buffer is sized from the header and offset counts the bytes received so
/// far. requestFile passes a completed file from the receive thread to the main thread.
/// </summary>
public class StreamRW {

    [ThreadStatic]
    private static byte[] bufferFirstLine;
    private static Encoding encoding = new System.Text.UTF8Encoding(false);

    public byte[] buffer;
    public int offset;
    public string fileName;
    public bool actionFlag;
    private FileInfo fileinfo;

    public StreamRW requestFile;

    public StreamRW(string fileName, int size) {
        this.fileName = fileName;
        this.buffer = new byte[size];
        this.offset = 0;
    }

    // 格納したバイト長ならば true が返る
    public bool ReadToBuffer(Stream stream) {
        int requestSize = buffer.Length - offset;
        if (requestSize == 0) {
            return true;
        }
        // Does at most one Read per call. The caller keeps calling until the buffer is full. A
        // zero-byte read means the peer closed the connection.
        int readSize = stream.Read(buffer, offset, requestSize);
        if (readSize == 0) {
            throw new Exception("TCP receive stream closed");
        }
        offset += readSize;
        requestSize = buffer.Length - offset;
        return requestSize == 0;
    }

    // 受信出来たら返る
    public StreamRW GenerateOnRequest() {
        if (requestFile == null) return null;
        StreamRW rw = requestFile;

        rw.fileinfo = new FileInfo(Panel_SelectFile.ueme_dir_path + "/" + rw.fileName);
        string baseFullPath = Path.GetFullPath(Panel_SelectFile.ueme_dir_path + "/");
        // The resolved path must lie inside the file directory and be longer than it. Names that
        // climb out with ".." or resolve to the directory itself are dropped.
        if (!rw.fileinfo.FullName.StartsWith(baseFullPath, StringComparison.Ordinal)
            || rw.fileinfo.FullName.Length <= baseFullPath.Length) {
            Debug.Log("Receive file name error:[" + rw.fileName + "]");
            requestFile = null;
            return null;
        }

        if (rw.fileName.EndsWith(".umh")) {
            string[] strs = System.Text.Encoding.ASCII.GetString(rw.buffer).Trim().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            char btntype = ' ';
            // A .umh body must have a second line starting with one of S, R, G, E or T. Otherwise
            // it is rejected and nothing is written.
            if (strs.Length >= 2) {
                btntype = strs[1][0];
            }
            switch (btntype) {
                case 'S':
                case 'R':
                case 'G':
                case 'E':
                case 'T':
                    break;
                default:
                    ServerTcp.self.text_message.text = "Receive data format error";
                    requestFile = null;
                    return null;
            }
        }

        // FileMode.Create overwrites any existing file of the same name.
        using (System.IO.FileStream writeStream = new System.IO.FileStream(rw.fileinfo.FullName, FileMode.Create)) {
            writeStream.Write(rw.buffer, 0, rw.buffer.Length);
            Debug.Log("Create File:[" + rw.fileName + "]");
        }

        requestFile = null;
        return rw; // 生成したオブジェクトを返す
    }

    public static void SendFile(Stream stream, string fileName, char cmdChar) {
        FileInfo fileinfo = new FileInfo(Panel_SelectFile.ueme_dir_path + "/" + fileName);
        // Header sent as, for example, "fpicture.jpg 12345\r\n", followed by exactly that many raw
        // bytes.
        string head = cmdChar + fileName + " " + fileinfo.Length + "\r\n";
        byte[] sendBuff = encoding.GetBytes(head);
        stream.Write(sendBuff, 0, sendBuff.Length);

        sendBuff = new byte[fileinfo.Length];
        FileStream fileStream = new FileStream(fileinfo.FullName, FileMode.Open);
        {
            int readSize = 0;
            // Read may return fewer bytes than asked, so this loops until the whole file is in
            // memory.
            do {
                int requestSize = fileStream.Read(sendBuff, readSize, sendBuff.Length - readSize);
                readSize += requestSize;
            } while (readSize < sendBuff.Length);
        }
        fileStream.Close();
        stream.Write(sendBuff, 0, sendBuff.Length);
    }

    // 遅い、殴り書き
    public static string FirstReadLine(Stream stream, ref bool flag) {
        int index = 0;
        int a = 0;
        if (bufferFirstLine == null) bufferFirstLine = new byte[2000];
        // Reads one byte at a time so that no bytes past the CRLF are taken from the stream. The
        // file body or audio chunk that follows starts right after it. If flag turns false, the
        // partial line read so far is returned.
        while (flag) {
            a = stream.ReadByte();
            if (a == -1) {
                throw new Exception("TCP receive stream closed");
            }
            // Doubles the buffer when full, for example from 2000 to 4000 bytes. It is
            // thread-static, so the receive thread keeps its own copy.
            if (index == bufferFirstLine.Length) Array.Resize(ref bufferFirstLine, index * 2);
            bufferFirstLine[index++] = (byte)a;
            // A line ends only on CR followed by LF. A bare LF is kept as data.
            if (a == 0x0a) {
                if (index - 2 >= 0) {
                    if (bufferFirstLine[index - 2] == 0x0d) {
                        break;
                    }
                }
            }
        }
        // Trim removes the CRLF, so a blank line comes back empty and the caller skips it.
        return encoding.GetString(bufferFirstLine, 0, index).Trim();
    }

    public static bool SendMessage(Stream stream, string text) {
        if (stream == null) return false;
        // The text is trimmed and gets an M prefix and a CRLF ending to match the receiver's
        // header framing.
        text = "M" + text.Trim();
        byte[] writeBytes = encoding.GetBytes(text + "\r\n");
        stream.Write(writeBytes, 0, writeBytes.Length);
        stream.Flush();
        return true;
    }

    public static bool SendText(Stream stream, string text) {

        if (stream == null) return false;
        byte[] writeBytes = encoding.GetBytes(text);
        stream.Write(writeBytes, 0, writeBytes.Length);
        stream.Flush();
        return true;
    }

    public static void receiveByteBuf(Stream stream, byte[] buffs) {
        int size = buffs.Length;
        int offset = 0;
        // Loops because a network read may return only part of the requested bytes.
        while (size > 0) {
            int readSize = stream.Read(buffs, offset, size);
            if (readSize == 0) {
                throw new Exception("TCP receive stream closed");
            }
            offset += readSize;
            size -= readSize;
        }
    }
    public static bool receiveNone(Stream stream, int size) {
        for (int i = 0; i < size; i++) {
            if (stream.ReadByte() == -1) {
                return false;
            }
        }
        return true;
    }

    // Send block buffer.
    public static bool sendBlock(Stream stream, byte[] buffs, string blockName) {
        try {
            // Same framing as a received 'B' frame, for example "Baudio n\r\n" followed by n
            // bytes.
            string text = "B" + blockName + " " + buffs.Length + "\r\n";
            byte[] writeBytes = encoding.GetBytes(text);
            stream.Write(writeBytes, 0, writeBytes.Length);

            stream.Write(buffs, 0, buffs.Length);
        } catch (Exception) {
            return false;
        }
        return true;
    }
}
