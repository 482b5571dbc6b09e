/*
 * Keeps one shared record per command file in a folder, keyed by file name. Each record holds the
 * button label and the button's position and size, which sit in the file's first line as
 * comma-separated fields, while the lines below hold the commands. load reads that header and
 * SetCmdButton places a movable button from it. update_file_ByUI copies the button's current place
 * and the input field text back, and update_file then rewrites the header. loadUseFile and
 * saveUseFile read and write a separate list of the files whose buttons are shown, saveUseFile
 * also deletes files whose input field was left empty, and loadBody returns the command lines for
 * sending.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.IO;
using System.Text;

public class FileData
{

    /// <summary>
    /// Name of the list file in the same folder; it holds one command file name per line, is read
    /// by loadUseFile and is overwritten by saveUseFile.
    /// </summary>
    static string useFile = "ueme_dir.txt";
    public static System.Text.Encoding encoding = new UTF8Encoding(false);     // BOMなしでファイルを書き込む
    /// <summary>
    /// Registry of every record. The constructor adds itself here, so building a second record with
    /// the same name would throw; creation therefore goes through getFileDataWithCreating.
    /// </summary>
    public static Dictionary<string, FileData> dic = new Dictionary<string, FileData>();
    static int margin = 50;
    /// <summary>
    /// Allowed area for buttons, taken from the screen size when the class is first used, so later
    /// resolution changes don't alter it. With margin 50 on a 1920x1080 screen it spans x 50 to
    /// 1870 and y 50 to 1030.
    /// </summary>
    static Rect btnRange = new Rect(
        margin, margin,                                 //起点
        Screen.width - 2 * margin, Screen.height - 2 * margin //幅と高さ
        );

    public GameObject itemPanelObject; // パネルオブジェクト
    public string btnText = ""; // コマンドテキスト
    /// <summary>
    /// Default place and size; a header with fewer than five fields leaves the missing parts at
    /// these values.
    /// </summary>
    public Rect rect = new Rect(0, 0, 200, 50);
    public Toggle toggle; //  Toggleの操作
    public InputField inputField; // InputFieldの操作
    public GameObject myButtonCmdObject; // 実行ボタン（自由に移動可能）
    public Button myButtonCmd; //  実行ボタンの制御
    public My_Button_CMD my_Button_CMD;
    public bool useFlag;
    public string fname;
    /// <summary>
    /// Set by the constructor and by dragging the button. update_file_ByUI writes the file only
    /// while this is set and clears it, so a second save with nothing moved writes nothing.
    /// </summary>
    public bool flagUpdate;

    // ファイル名をキーにしてクラスを管理する
    private FileData(string fname)
    {
        this.fname = fname;
        FileData.dic.Add(fname, this);
        this.flagUpdate = true;
    }

    // ファイル名（fname）をキーにしてデータフィールドを作成
    public static FileData getFileDataWithCreating(string fname)
    {
        // Returns the existing record for a name or builds and registers a new one, so repeated
        // names share one object.
        if (FileData.dic.ContainsKey(fname))
        {
            return FileData.dic[fname];
        }
        return new FileData(fname);
    }

    // 指定したファイルを読み込んで、テキストを作成し、実行ボタンの準備をする
    // ファイルフォルダーメニュー（1行目にカンマ区切りのデータフィールドでボタンテキスト、位置情報を記録する
    public void load(string folderPath)
    {
        FileInfo fileInfo = new FileInfo(folderPath + "/" + this.fname);
        StreamReader sr = new StreamReader(fileInfo.FullName, encoding);
        // The header "Run,100,200,160,40" gives label Run and rect (100,200,160,40). Each number
        // is parsed as a float and truncated, so "100.9" becomes 100.
        string[] ss = sr.ReadLine().Split(',');
        if (ss.Length < 1) return;
        this.btnText = ss[0];

        try
        {
            // A missing field ends parsing early, and the finally block still closes the reader on
            // these returns. A field that fails to parse stops parsing there, keeping the values
            // read before it.
            if (ss.Length < 2) return;
            this.rect.x = (int)float.Parse(ss[1]);
            if (ss.Length < 3) return;
            this.rect.y = (int)float.Parse(ss[2]);
            if (ss.Length < 4) return;
            this.rect.width = (int)float.Parse(ss[3]);
            if (ss.Length < 5) return;
            this.rect.height = (int)float.Parse(ss[4]);
        }
        catch (System.Exception e)
        {
            Debug.Log("Scroll_Files:load error:" + e.Message);
        }
        finally
        {
            sr.Close();
        }
    }

    // ファイルの内容を文字列の配列にして返す
    public string[] loadBody()
    {
        // Reads from Panel_SelectFile.ueme_dir_path rather than a passed folder. The header line
        // is skipped, so only command lines are returned, in file order.
        FileInfo fileInfo = new FileInfo(Panel_SelectFile.ueme_dir_path + "/" + this.fname);
        StreamReader sr = new StreamReader(fileInfo.FullName, encoding);
        sr.ReadLine();
        List<string> slist = new List<string>();
        try
        {
            while (!sr.EndOfStream)
            {
                string ss = sr.ReadLine();
                // Only lines starting with S, R, G, E or T pass the check. Any other line, or an
                // empty one, throws here, and the catch then returns an empty array, so nothing is
                // sent.
                switch (ss[0])
                {
                    case 'S':
                    case 'R':
                    case 'G':
                    case 'E':
                    case 'T':
                        break;
                    default:
                        ServerTcp.self.text_message.text = "Transmission data format error";
                        throw new System.Exception("Transmission data format error");
                }
                slist.Add(ss);
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("Scroll_Files:load error:" + e.Message);
            return new string[0];
        }
        finally
        {
            sr.Close();
        }
        return slist.ToArray();
    }

    //ファイルフォルダーメニュー（1行目にカンマ区切りのデータフィールドでボタンテキスト、位置情報を記録する
    public void update_file(string folderPath)
    {
        string first_line = "";

        // Builds the header in the field order load expects. Values are truncated to whole
        // numbers, so x 100.9 is stored as 100.
        first_line += btnText;
        first_line += "," + (int)rect.x;
        first_line += "," + (int)rect.y;
        first_line += "," + (int)rect.width;
        first_line += "," + (int)rect.height;

        // The new content goes to a fixed temp.txt in the folder, overwritten on each call: first
        // the new header, then every line after the old header, copied unchanged.
        FileInfo newFile = new FileInfo(folderPath + "/" + "temp.txt");
        StreamWriter sw = new StreamWriter(newFile.FullName, false, encoding);
        sw.WriteLine(first_line);

        FileInfo oldFile = new FileInfo(folderPath + "/" + this.fname);
        StreamReader sr = new StreamReader(oldFile.FullName, encoding);
        string line = sr.ReadLine();
        line = sr.ReadLine();
        while (line != null)
        {
            sw.WriteLine(line);
            line = sr.ReadLine();
        }
        // Both streams are closed before the old file is deleted and temp.txt is moved onto its
        // name, so the file is replaced only after the full copy is written.
        sr.Close(); sw.Close();
        oldFile.Delete();
        newFile.MoveTo(oldFile.FullName);
    }

    // コマンド実行エリアの入力フィールドとコマンドの終了フラグ、位置情報をファイルに保管する
    // ファイルフォルダーメニュー（1行目にカンマ区切りのデータフィールドでボタンテキスト、位置情報を記録する
    public void update_file_ByUI(string folderPath)
    {
        // コマンド実行エリアの入力フィールドを更新しない
        if (this.inputField == null) return;
        // 更新フラグが無効
        if (!this.flagUpdate) return;
        // 更新フラグを無効にする
        this.flagUpdate = false;
        // 実行ボタンの座標位置情報をデータフィールドに保存する
        if (this.myButtonCmd != null)
        {
            // Stores the button's transform position and its RectTransform sizeDelta, the same
            // values SetCmdButton applies when it builds the button.
            this.rect.x = this.myButtonCmd.transform.position.x;
            this.rect.y = this.myButtonCmd.transform.position.y;
            Vector2 v2 = this.myButtonCmdObject.GetComponent<RectTransform>().sizeDelta;
            this.rect.width = v2.x;
            this.rect.height = v2.y;
        }
        // 入力フィールドのテキストを、メニューフィールド（this.btnText）に保管する
        this.btnText = this.inputField.text;
        // メニューフィールド（this.btnText）と位置情報（this.rect）をファイルに保管する
        this.update_file(folderPath);
    }


    // コマンドメニュー（1行目にカンマ区切りのデータフィールドでボタンテキスト、位置情報を記録する
    // 新規コマンド指令列データの保存
    public static void saveUMH(string fileName, string data)
    {
        // 新規コマンド指令列データを保存するファイルを生成する
        FileInfo newFile = new FileInfo(Panel_SelectFile.ueme_dir_path + "/" + fileName);
        using (FileStream fs = new FileStream(newFile.FullName, FileMode.Create))
        {
            // Trims the text and writes it as ASCII into a new or truncated file; characters
            // outside ASCII are written as '?'.
            byte[] d = System.Text.Encoding.ASCII.GetBytes(data.Trim());
            fs.Write(d, 0, d.Length);

            Debug.Log("Create File:[" + data + "]");

            fs.Close();
        }
    }

    // 実行ボタンを生成して、移動可能なUIにする
    public void SetCmdButton(GameObject myButtonCmdObj)
    {
        this.myButtonCmdObject = myButtonCmdObj;
        // Only buttons whose file was named in the list read by loadUseFile start visible.
        this.myButtonCmdObject.SetActive(this.useFlag);
        this.myButtonCmd = this.myButtonCmdObject.GetComponent<Button>();
        // 実行ボタンのテキストを作成
        this.myButtonCmd.GetComponentInChildren<Text>().text = this.btnText;
        // 実行ボタンの位置を作成
        Vector3 pos = this.myButtonCmd.transform.position;
        // Only x and y come from the header; z keeps the button's current value.
        pos.x = this.rect.x;
        pos.y = this.rect.y;
        this.myButtonCmd.transform.position = pos;
        // 実行ボタンのサイズを作成
        Vector2 v = new Vector2(this.rect.width, this.rect.height);
        this.myButtonCmdObject.GetComponent<RectTransform>().sizeDelta = v;

        // Links the button back to this record, so dragging it updates rect and flagUpdate here.
        this.my_Button_CMD = myButtonCmdObj.GetComponent<My_Button_CMD>();
        this.my_Button_CMD.fileData = this;

        // Clamps after placing, so a header saved on a larger screen can't leave the button
        // outside the allowed area.
        FileData.adjustPosition(this.myButtonCmd);
    }

    public void setActive(bool active)
    {
        this.myButtonCmdObject.SetActive(active);
    }

    // UIの座標データを画面範囲内に手直しする
    public static void adjustPosition(Button btn)
    {
        // The first two checks pull the position up to the area's left and bottom edges, and the
        // last two pull it back so that position plus size stays inside. On a 1920x1080 screen, x
        // 1800 with width 200 reaches 2000, past 1870, so x becomes 1670.
        Vector3 pos = btn.transform.position;
        // 左右がはみ出していたら直す
        if (FileData.btnRange.x > pos.x)
        {
            pos.x = FileData.btnRange.x;
        }
        // 上下がはみ出していたら直す
        if (FileData.btnRange.y > pos.y)
        {
            pos.y = FileData.btnRange.y;
        }
        btn.transform.position = pos;
        // UIの右下座標を取得
        Vector2 v2 = btn.GetComponent<RectTransform>().sizeDelta;
        // 左右がはみ出していたら直す
        if (FileData.btnRange.x + FileData.btnRange.width < (pos.x + v2.x))
        {
            pos.x = FileData.btnRange.x + FileData.btnRange.width - v2.x;
        }
        // 上下がはみ出していたら直す
        if (FileData.btnRange.y + FileData.btnRange.height < (pos.y + v2.y))
        {
            pos.y = FileData.btnRange.y + FileData.btnRange.height - v2.y;
        }
        btn.transform.position = pos;
    }

    public static Button getButtonCMD(string fname)
    {
        // Returns null for an unknown name; it also returns null when the record exists but
        // SetCmdButton hasn't run yet.
        if (!FileData.dic.ContainsKey(fname))
        {
            return null;
        }
        FileData fd = FileData.dic[fname];
        return fd.myButtonCmd;
    }

    public static void loadUseFile(string folderPath)
    {
        FileInfo fi = new FileInfo(folderPath + "/" + useFile);
        // Without a list file, every flag is left as it is.
        if (!fi.Exists)
        {
            return;
        }
        StreamReader sr = new StreamReader(fi.FullName, encoding);
        string line = sr.ReadLine();
        while (line != null)
        {
            line = line.Trim();
            // Blank lines are skipped and repeated names reuse their record. Flags are only set to
            // true here, never cleared.
            if (line != "")
            {
                FileData fd = FileData.getFileDataWithCreating(line);
                fd.useFlag = true;
            }
            line = sr.ReadLine();
        }
        sr.Close();
    }

    //　実行ボタンのリストを取得して、有効な実行ボタンをファイルに保管する
    public static void saveUseFile(string folderPath)
    {
        // Records to drop are collected and removed after the loop, because removing from dic
        // while enumerating its Keys would throw.
        List<FileData> deletelist = new List<FileData>();
        FileInfo newFile = new FileInfo(folderPath + "/" + useFile);
        StreamWriter sw = new StreamWriter(newFile.FullName, false, encoding);

        // 実行ボタンのリストを生成
        foreach (string fname in FileData.dic.Keys)
        {
            FileData fd = FileData.dic[fname];

            // 実行ボタンの座標位置情報を更新する
            fd.update_file_ByUI(folderPath);
            // 入力フィールドが空なら実行ボタンを削除する
            if (fd.inputField != null && fd.inputField.text == "")
            {
                // An empty input field discards the entry: its file is deleted now, and its
                // button, panel and registry entry are removed after the loop.
                FileInfo fileInfo = new FileInfo(folderPath + "/" + fd.fname);
                fileInfo.Delete();
                deletelist.Add(fd);
            }
            else
            {
                // 実行ボタンのラベル文字列を更新
                if (fd.inputField != null && fd.inputField.text != "")
                {
                    fd.btnText = fd.inputField.text;
                    if (fd.myButtonCmd != null) fd.myButtonCmd.GetComponentInChildren<Text>().text = fd.btnText;
                }
                // 有効な実行ボタンを使用ファイルFileData.useFileにファイル名を保管する
                if ((fd.toggle != null) && (fd.toggle.isOn))
                {
                    // Only entries whose toggle is on are listed, so an entry with no toggle is
                    // left out and starts hidden on the next load.
                    sw.WriteLine(fd.fname);
                }
            }
        }
        sw.Close();

        foreach (FileData fd in deletelist)
        {
            MonoBehaviour.Destroy(fd.myButtonCmdObject);
            MonoBehaviour.Destroy(fd.itemPanelObject);
            FileData.dic.Remove(fd.fname);
            Debug.Log("FileData.dic.Remove(" + fd.fname + ") の直後サイズ:" + FileData.dic.Keys.Count);
        }
    }

    // デバッグ用
    public static void DebugPrint()
    {
        string s = "";
        foreach (string fname in FileData.dic.Keys)
        {
            FileData fd = FileData.dic[fname];
            s += fd.btnText + ":" + fd.useFlag;
        }
        Debug.Log("DebugPrint:" + s);
    }

    public static string getNormalization(string s)
    {
        s = s.Trim();
        // "\r\n" is listed first so that a Windows line break counts as one break. For example, "
        // a \n b\r\n" trims to "a \n b" and comes back as "a\r\nb\r\n". Every line, the last one
        // included, ends in "\r\n", and an empty input gives "\r\n".
        string[] lines = s.Split(new string[] { "\r\n", "\n", "\r" }, System.StringSplitOptions.None);
        System.Text.StringBuilder sbList = new System.Text.StringBuilder();
        foreach (string line in lines)
        {
            sbList.Append(line.Trim());
            sbList.Append("\r\n");
        }
        return sbList.ToString();
    }

}
