using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class Scroll_Files : MonoBehaviour {

    // フォルダーの*.umhファイルごとに一覧の行と実行ボタンを用意して、モードに合わせて表示する
    public void SetFiles(SelectMode mode) {
        foreach (FileInfo fi in new DirectoryInfo(Panel_SelectFile.ueme_dir_path).GetFiles("*.umh")) {
            FileData fd = FileData.getFileDataWithCreating(fi.Name);
            fd.load(Panel_SelectFile.ueme_dir_path);
            if (fd.itemPanelObject == null) {
                // 一覧の行（使用チェックとボタンテキスト）
                fd.itemPanelObject = new GameObject(fi.Name);
                fd.itemPanelObject.transform.SetParent(transform, false);
                GameObject obj = new GameObject("Toggle");
                obj.transform.SetParent(fd.itemPanelObject.transform, false);
                fd.toggle = obj.AddComponent<Toggle>();
                fd.toggle.isOn = fd.useFlag;
                fd.toggle.onValueChanged.AddListener((bool isOn) => {
                    fd.useFlag = isOn;
                });
                obj = new GameObject("InputField");
                obj.transform.SetParent(fd.itemPanelObject.transform, false);
                fd.inputField = obj.AddComponent<InputField>();
                fd.inputField.text = fd.btnText;
                // ラベルを編集したら、次の保存でファイルの1行目を書き直す
                fd.inputField.onValueChanged.AddListener((string text) => {
                    fd.flagUpdate = true;
                });

                // 実行ボタン（ルートのキャンバスの範囲で移動する）
                obj = new GameObject(fi.Name);
                obj.transform.SetParent(transform.root, false);
                obj.AddComponent<Image>();
                obj.AddComponent<Button>();
                obj.AddComponent<My_Button_CMD>();
                GameObject text = new GameObject("Text");
                text.transform.SetParent(obj.transform, false);
                text.AddComponent<Text>();
                fd.SetCmdButton(obj);
            }
            fd.toggle.isOn = fd.useFlag;
            fd.itemPanelObject.SetActive(mode == SelectMode.LIST);
            fd.setActive(mode != SelectMode.LIST && fd.useFlag);
        }
    }
}
