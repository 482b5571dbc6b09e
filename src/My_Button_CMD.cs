/*
 * Attached to each command button, it moves or resizes the button while it is pressed in MOVE
 * mode, and sends its file's command lines over USB when released in EXEC mode. PointerDown
 * records the pointer position. Update then applies the pointer movement since the previous frame
 * to the button and to the linked FileData record, and PointerUp ends the drag. fileData must be
 * set by FileData.SetCmdButton before the button is pressed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class My_Button_CMD : MonoBehaviour
{
    // ユーザー操作 Eventデリゲートによるタッチイベントの受け取りかた
    public FileData fileData;
    /// <summary>
    /// Set by PointerDown and cleared by PointerUp; Update acts only while it is set.
    /// </summary>
    bool downFlag;
    Vector2 prevPos = Vector2.zero;
    Button button;

	void Start()
	{
        button = gameObject.GetComponent<Button>();
		prevPos.x = prevPos.y = 0;
	}

	void Update()
	{
		if (Panel_SelectFile.change_now_value == SelectMode.MOVE)
		{
			if (downFlag)
			{
                // Marks the record as changed on each frame of a press, so the next saveUseFile
                // writes the new place or size.
                fileData.flagUpdate=true;

				RectTransform parent_rt = button.transform.root.gameObject.GetComponent<RectTransform>();

                if (Panel_SelectFile.checkM)
                {
                    Vector2 nowPos = Input.mousePosition;
                    // prevPos briefly holds the movement since the last frame and is reset to the
                    // current position afterwards. Pressed at (100,100) with the pointer now at
                    // (110,95), the button moves by (10,-5).
                    prevPos = nowPos - prevPos;
                    Vector3 point = button.transform.position;
                    point += new Vector3(prevPos.x, prevPos.y, 0f);
                    // Keeps the position between 0 and the root canvas size minus 30 on each axis.
                    if (point.x < 0)
                    {
                        point.x = 0;
                    }
                    if (point.x > (parent_rt.rect.width - 30))
                    {
                        point.x = (parent_rt.rect.width - 30);
                    }
                    if (point.y < 0)
                    {
                        point.y = 0;
                    }
                    if (point.y > (parent_rt.rect.height - 30))
                    {
                        point.y = (parent_rt.rect.height - 30);
                    }
                    button.transform.position = point;

					// 実行ボタンの新規座標位置情報をデータフィールドに保存する
					this.fileData.rect.x=button.transform.position.x;
					this.fileData.rect.y=button.transform.position.y;

                    prevPos = nowPos;
                }
                else if (Panel_SelectFile.checkS)
                {
                    Vector2 nowPos = Input.mousePosition;
                    prevPos = nowPos - prevPos;
					RectTransform rt = button.GetComponent<RectTransform>();
                    // Resizing adds the same movement to width and height with a floor of 50:
                    // width 160 with a movement of -120 gives 40, which is raised to 50.
                    fileData.rect.width += prevPos.x;
                    fileData.rect.height += prevPos.y;
                    if(fileData.rect.width<50) fileData.rect.width=50;
                    if(fileData.rect.height<50) fileData.rect.height=50;
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fileData.rect.width);
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, fileData.rect.height);
                    prevPos = nowPos;
                }
            }
        }
    }
	
	// Down時のイベント
	public void PointerDown()
	{
		downFlag = true;
		prevPos = Input.mousePosition;
	}

    IEnumerator SubSendToUSB()
    {
        // loadBody returns an empty array on a format error, so nothing is sent then. Each line
        // gets "\r\n" and is sent on its own frame.
        string[] sa=fileData.loadBody();

        foreach (string line in sa) {
            My_USB.My.SendToUSB(line+"\r\n");
            yield return null;
        }
    }


        // Up時のイベント
        public void PointerUp ()
	{
		// Cleared in every mode, so any release ends a drag.
		downFlag = false;

        if (Panel_SelectFile.change_now_value == SelectMode.EXEC) 
        {
            // Sending needs an open USB port; without a connection the message field says so and
            // nothing is sent.
            if(My_USB.My == null) return;
            if(My_USB.My.usb_port == null) return;
            if(!My_USB.My.usb_port.IsOpened()) {
                ServerTcp.self.text_message.text="Not connected to USB";
                return;
            }
            ServerTcp.inputFieldRec.text="";
            // The coroutine is started by its name string, so renaming SubSendToUSB breaks this
            // call without a compile error.
            StartCoroutine("SubSendToUSB");
        }
    }

	// Click時のイベント
	public void PointerClick()
	{
	}

}
