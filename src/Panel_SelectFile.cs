using System.IO;
using UnityEngine;

public class Panel_SelectFile : MonoBehaviour {
    public static Panel_SelectFile self;
    // コマンドファイルと受信ファイルのフォルダー（写真、USBの.binデータも同じフォルダー）
    public static string ueme_dir_path;
    public static string cyvemex_dir_path;
    // EXECで始まるので、実行ボタンはすぐに使える
    public static SelectMode change_now_value = SelectMode.EXEC;
    public static bool checkM;
    public static bool checkS;
    public Scroll_Files scrollView_Files;

    void Start() {
        self = this;
        ueme_dir_path = Application.persistentDataPath + "/ueme";
        cyvemex_dir_path = ueme_dir_path;
        Directory.CreateDirectory(ueme_dir_path);
        FileData.loadUseFile(ueme_dir_path);
        scrollView_Files.SetFiles(change_now_value);
    }

    public void OnClick_LIST() {
        ChangeMode(SelectMode.LIST);
    }

    public void OnClick_MOVE() {
        ChangeMode(SelectMode.MOVE);
    }

    public void OnClick_EXEC() {
        ChangeMode(SelectMode.EXEC);
    }

    public void OnChange_checkM(bool value) {
        checkM = value;
    }

    public void OnChange_checkS(bool value) {
        checkS = value;
    }

    // LISTかMOVEから抜ける時は、ラベル、位置、使用ファイルを保存する
    private void ChangeMode(SelectMode mode) {
        if (change_now_value != SelectMode.EXEC) {
            FileData.saveUseFile(ueme_dir_path);
        }
        change_now_value = mode;
        scrollView_Files.SetFiles(mode);
    }
}
