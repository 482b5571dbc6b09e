/*
 * Connects to a USB serial device through SerialPortUtilityPro, chooses it by the vendor and
 * product IDs kept in Main's settings, and forwards received text to ServerTcp. Update runs a
 * periodic check that moves usbMyState through GetList (search with SetConnectedDevice), Conneted
 * (initUSB then Open), TryOpen and Opened, and restarts the port object with
 * Close_And_Init_Usb_port after a disconnect or error. While the port is open, FixedUpdate pumps
 * ReadUpdate. ReadCompleteString passes each chunk through AdcBinaryToFile, which saves ADC_START
 * binary blocks as .bin files and returns the rest as text. That text is queued in msgRecBuff from
 * the port callback, and Update splits it into lines.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using SerialPortUtility;
using System;
using System.IO;
using System.Text;
using UnityEngine.Events;


public class My_USB : MonoBehaviour {
	public UsbMyState usbMyState;
	public static My_USB My;
	/// <summary>
	/// Hands text from ReadCompleteString to Update, and is created with a size of 512.
	/// </summary>
	private QueueBuffer msgRecBuff = new QueueBuffer(512);
	/// <summary>
	/// Holds received text after the last newline until the rest of the line arrives.
	/// </summary>
	private string actionUsbData = "";
	private string usb_SerialNumber = "";
	// デバッグメッセージ
	public string usbMsg = "";
	/// <summary>
	/// Defaults only; Start overwrites them from Main.
	/// </summary>
	public static bool usb_auto_open = true;
	public static string myVendorID = "04D8";
	public static string myProductID = "EC27";
	public static GameObject gameObject_Panel_USB;
	public static InputField input_V_ID;
	public static InputField input_P_ID;
	public static Toggle toggle_usb_auto;
	/// <summary>
	/// Frame counter for Update's periodic check.
	/// </summary>
	private static int checkIntervalFrame = 0;
	// 自分でアタッチした SerialPortUtility.SerialPortUtilityPro スクリプトのオブジェクト
	public GameObject seirialPortObj;
	public SerialPortUtilityPro usb_port = null;
	private SerialPortUtilityPro.DeviceInfo[] devicelist;

	/// <summary>
	/// Expects "\r\nADC_START&lt;name&gt;\n" followed either by a line starting with 'T' (passed on
	/// as text) or by a hex count line and count*2 bytes of binary data, which may span several
	/// chunks. For example, "\r\nADC_START01\n0010\n" followed by 32 bytes is saved as
	/// ADC_START01.bin.
	/// </summary>
	class AdcBinaryToFile {
		private string[] prefixes = { "\r\nADC_START" };
		private int prefixes_size;
		/// <summary>
		/// Returns the index of the key in buf, or -1. It also sets prefixes_size, which readData
		/// uses right after the call.
		/// </summary>
		private int IndexOfKey (byte[] buf, int iStart) {
			byte[] cs = Encoding.ASCII.GetBytes (prefixes [0]);
			prefixes_size = cs.Length;
			for (int i = 0; i < buf.Length - prefixes_size; i++) {
				int j = 0;
				for (; j < cs.Length; j++) {
					if (cs [j] != buf [i + j])
						break;
				}
				if (j == cs.Length) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// binMode stays true from a header until byteSize bytes have been collected in bArray.
		/// </summary>
		private bool binMode = false;
		private int byteSize;
		private byte[] bArray;
		private int bCount;
		private string filename = "";
		/// <summary>
		/// Returns the text to forward, or "" while a binary block is still incomplete.
		/// </summary>
		internal string readData (byte[] buf) {
			string msg = "";
			int iBuf = 0;
			if (binMode==false) {
				try {
					int iKey = IndexOfKey(buf, 0);
					if (iKey != -1) {
						int i = iKey + prefixes_size;
						for (; i < buf.Length && buf [i] != (byte)'\n'; i++) {
						}
						// Any failure inside this try is shown in the message text, and the whole
						// chunk is returned as text.
						if (i == buf.Length) {
							throw new Exception ("USB recive format ERROR");
						}
						// The name runs from the key itself through the newline, so after Trim it
						// still starts with "ADC_START".
						filename = Encoding.ASCII.GetString (buf, iKey, (i + 1) - iKey).Trim ();
						if (buf [i + 1] == (byte)'T') {
							return Encoding.ASCII.GetString (buf);
						}
						i++;
						int i2 = i;
						for (; i2 < buf.Length && buf [i2] != (byte)'\n'; i2++) {
						}
						string s = Encoding.ASCII.GetString (buf, i, (i2 + 1) - i);
						i2++;
						s = s.Trim ();
						// The hex count is doubled: "0010" gives 16, so 32 bytes are expected.
						byteSize = int.Parse (s, System.Globalization.NumberStyles.HexNumber) * 2;
						bArray = new byte[byteSize];
						bCount = 0;
						// The header lines, trimmed and ended with CRLF, are forwarded as text.
						msg = Encoding.ASCII.GetString (buf, iKey, (i2 - iKey));
						msg = msg.Trim () + "\r\n";
						binMode = true;
						iBuf = binaryCopy (buf, i2);
						// Incomplete block: the header is returned now, and later chunks continue
						// at the copy below.
						if (bCount != byteSize)
							return msg;
					}
				} catch (Exception ee) {
					ServerTcp.self.text_message.text = ee.ToString ();
					Debug.Log (ee);
				}
				if (binMode==false) {
					return Encoding.ASCII.GetString (buf);
				}
			}
			// In a continuation chunk, the copy starts at the chunk's first byte.
			if (bCount != byteSize) {
				iBuf = binaryCopy (buf, iBuf);
			}
			if (bCount < byteSize) {
				return "";
			}
			// Block complete: any bytes after the binary data are appended as text, and the file
			// is written.
			binMode=false;
			msg += Encoding.ASCII.GetString (buf, iBuf, buf.Length - iBuf);
			bCount = 0;
			string fullpath = Panel_SelectFile.cyvemex_dir_path + "/" + filename + ".bin";
			// The resolved path must lie inside the folder; otherwise nothing is written.
			if (!IsInsideFolder (Panel_SelectFile.cyvemex_dir_path, fullpath)) {
				ServerTcp.self.text_message.text = fullpath + ": invalid file name";
				return msg;
			}
			using (FileStream fs = new FileStream (fullpath, FileMode.Create)){
				fs.Write (bArray, 0, bArray.Length);
			}
			ServerTcp.self.text_message.text = fullpath + ": create file　byte=" + bArray.Length;
			return msg;
		}

		private static bool IsInsideFolder (string baseDir, string path) {
			// Both paths are resolved in full, and the root ends with a separator. A name such as
			// "../x" resolves outside and fails, and the folder itself fails the length test.
			string root = Path.GetFullPath ((baseDir ?? "") + "/");
			string target = Path.GetFullPath (path);
			return target.StartsWith (root, StringComparison.Ordinal) && target.Length > root.Length;
		}

		/// <summary>
		/// Copies the smaller of what remains in the chunk and what bArray still needs, and returns
		/// the index of the first byte not copied. For example, with bArray 32, bCount 20 and a
		/// 50-byte chunk from 0, it copies 12 and returns 12.
		/// </summary>
		private int binaryCopy (byte[] buffer, int iBuf) {
			while (iBuf < buffer.Length) {
				var rsize = buffer.Length - iBuf;
				if (rsize >= bArray.Length - bCount) {
					rsize = bArray.Length - bCount;
					Debug.Log ("======================== copySize = bArray.Length - bCount:" + rsize);
				}
				Buffer.BlockCopy (buffer, iBuf, bArray, bCount, rsize);
				Debug.Log (buffer.Length + " of " + iBuf + " to set write byte:" + rsize);
				bCount += rsize;
				iBuf += rsize;
				if (bArray.Length == bCount) {
					break;
				}
			}
			Debug.Log ("copy byte size:" + bCount);
			return iBuf;
		}
	}
	AdcBinaryToFile binToFile = new AdcBinaryToFile ();

	/// <summary>
	/// usb_auto_flag is stored as the string "True" or "False". Panel_USB, its three children and
	/// SeirialPortObj are looked up by name.
	/// </summary>
	void Start () {
		My = this;
		Main.Restore ();
		usb_auto_open = Main.Get (MainEnum.usb_auto_flag.ToString ()) == "True";
		myVendorID = Main.Get (MainEnum.usb_vendorID.ToString ());
		myProductID = Main.Get (MainEnum.usb_productID.ToString ());
		gameObject_Panel_USB = GameObject.Find ("Canvas").transform.Find ("Panel_USB").gameObject;
		input_V_ID = gameObject_Panel_USB.transform.Find ("InputFieldVendorID").GetComponent<InputField> ();
		input_P_ID = gameObject_Panel_USB.transform.Find ("InputFieldProductID").GetComponent<InputField> ();
		toggle_usb_auto = gameObject_Panel_USB.transform.Find ("ToggleAuto").GetComponent<Toggle> ();
		input_V_ID.text = myVendorID;
		input_P_ID.text = myProductID;
		toggle_usb_auto.isOn = usb_auto_open;
		seirialPortObj = GameObject.Find ("SeirialPortObj");
		usb_port = seirialPortObj.GetComponent<SerialPortUtilityPro> ();
		usbMyState = UsbMyState.GetList;
		seirialPortObj.SetActive (true);
	}

	/// <summary>
	/// Every device matching both IDs sets the port's IDs and serial number, and the last match
	/// wins. Non-matching devices are listed in the message. On an exception it sets the configured
	/// IDs with an empty serial number and returns true, leaving usbMyState unchanged.
	/// </summary>
	public bool SetConnectedDevice () {
		usbMsg = "usb unConnected";
		bool flag = false;
		string buff = "";
		try {
			devicelist = SerialPortUtilityPro.GetConnectedDeviceList (SerialPortUtilityPro.OpenSystem.USB);
			usbMsg = "usb get devicelist";
			if (devicelist == null) {
				return false;
			}
			if (usb_port.name == null) {
				return false;
			}
			foreach (SerialPortUtilityPro.DeviceInfo d in devicelist) {
				Debug.Log ("VendorID:" + d.Vendor+" DeviceName:"+d.SerialNumber);				
				// Exact string compare; the OnClick handlers upper-case the typed IDs.
				if (d.Vendor == myVendorID && d.Product == myProductID) {
					usb_port.VendorID = d.Vendor;
					usb_port.ProductID = d.Product;
					usb_port.SerialNumber = d.SerialNumber;
					usb_SerialNumber = d.SerialNumber;
					flag = true;
					usbMyState = UsbMyState.Conneted;
					usbMsg = "usb Connected";
					ServerTcp.self.text_message.text = "";
				}else{
					buff +="[VID:"+d.Vendor+",PID:"+d.Product+"]  ";
				}
			}
			if (buff!="") {
				ServerTcp.self.text_message.text = "other "+buff;				
			}
		} catch (Exception) {
			usb_port.VendorID = myVendorID;
			usb_port.ProductID = myProductID;
			usb_port.SerialNumber = "";
			flag = true;
			usbMsg = (devicelist == null) ? "Device list acquisition failure" : ("Error usb check Connect");
		}
		return flag;
	}


	private void initUSB () {
		usbMsg = "usb initialize";
		// Each handler is removed before it is added, so repeated initUSB calls register it only
		// once.
		usb_port.SystemEventObject.RemoveListener (SystemEvent_proc);
		usb_port.SystemEventObject.AddListener (SystemEvent_proc);
		usb_port.ReadCompleteEventObject.RemoveListener (ReadCompleteString);
		usb_port.ReadCompleteEventObject.AddListener (ReadCompleteString);

		usb_port.OpenMethod = SerialPortUtilityPro.OpenSystem.USB;
		usb_port.BaudRate = 115200;
		usb_port.Parity = SerialPortUtilityPro.ParityEnum.No;
		usb_port.StopBit = SerialPortUtilityPro.StopBitEnum.OneBit;
		usb_port.ReadProtocol = SerialPortUtilityPro.MethodSystem.BinaryStreaming;

		// PC上のアプリケーションの動作フレームレートは60FPS(1秒間に60回Updateが呼ばれる)前提だとタイミングがずれてくる環境があるようです。
		// VSyncを有効にする方法もありますが、処理によってはフレームレートが落ちたりすると思うので、
		// fixedDeltaTime を 20msec(50FPS)にしてタイミングのズレを吸収します。
		// 20msecのタイミング補正はSerialPortUtilityProの処理で行わせています。
		Time.fixedDeltaTime = 0.02f;
	}

	/// <summary>
	/// Closes the port and deactivates its object for a frame, then reactivates it and fetches the
	/// component again. usb_port is null in between, so FixedUpdate and SendToUSB skip it.
	/// </summary>
	private IEnumerator Close_And_Init_Usb_port () {
		usb_port.Close ();
		if (seirialPortObj != null) {
			seirialPortObj.SetActive (false);
		}
		usb_port = null;
		yield return null;
		Debug.Log ("usb_port :Close() 実行試み終了(null設定)");
		if (seirialPortObj != null) {
			seirialPortObj.SetActive (true);
		}
		yield return null;
		usb_port = seirialPortObj.GetComponent<SerialPortUtilityPro> ();
	}

	/**
	 * ReadUpdateを行います。
	 * 
	 */
	private IEnumerator read_update () {
		// Five ReadUpdate calls spread over one fixed step: 0.02 / 5 gives 4 ms apart.
		int N = 5;
		for (int n = 0; n < N; n++) {
			usb_port.ReadUpdate ();
			yield return new WaitForSeconds (Time.fixedDeltaTime / N);
		}
	}
	public void FixedUpdate () {
		if (usb_port == null)
			return;
		if (usb_port.name == null)
			return;
		if (usb_port.IsErrorFinished ()) {
			return;
		}
		if (usb_port.IsOpened () == true) {
			StartCoroutine (read_update ());
		}
	}

	/// <summary>
	/// One queued line is handled each frame before any state check. RequestResset halts the rest
	/// until the app restarts.
	/// </summary>
	private void Update () {
		try {
			SubReceiveActionIfUsbData ();
		} catch (Exception e) {
			Debug.Log (e.ToString ());
		}
		if (usbMyState == UsbMyState.RequestResset) {
			usbMsg = "アプリの再起動が必要です";
			return;
		}
		// With auto-open off, Update only keeps usb_port fetched; opening is left to
		// OnClick_USB_Open.
		if (!usb_auto_open) {
			if (usb_port == null) {
				usb_port = seirialPortObj.GetComponent<SerialPortUtilityPro> ();
			}
			return;
		}
		if (usb_port == null) {
			usb_port = seirialPortObj.GetComponent<SerialPortUtilityPro> ();
			usbMsg = "Get SerialPortUtilityPro";
			usbMyState = UsbMyState.GetList;
			return;
		} else if (usb_port.name == null)
			return;
		// Dots show at count 50. The check runs when the count reads 100 and then resets, so it
		// runs once every 101 frames.
		if (checkIntervalFrame == 50 && usbMyState!= UsbMyState.Opened) {
			usbMsg = ".....";
		}
		if (checkIntervalFrame++ == 100) {
			checkIntervalFrame = 0;
			// An open but disconnected port is restarted. A closed port is searched for in GetList
			// or TryOpen, and opened in Conneted.
			if (usb_port.IsOpened () == true) {
				usbMyState = UsbMyState.Opened;
				usbMsg = "usb check connected";
				if (usb_port.IsConnected () == false) {
					Debug.Log ("usb_port :Close() 実行");
					usbMsg = "usb try close";
					StartCoroutine (Close_And_Init_Usb_port ());
					usbMyState = UsbMyState.GetList;
					usbMsg = "usb try port!";
					return;
				}else {
					usbMsg = "usb opened";
				}
			} else {
				usbMsg = "usb closed";
				if (usbMyState == UsbMyState.GetList || usbMyState == UsbMyState.TryOpen) {
					SetConnectedDevice ();
					return;
				} else if (usbMyState == UsbMyState.Conneted) {
					initUSB();
					usbMsg = "usb open !";
					try {
						// The state becomes TryOpen before Open, so if the port does not open, the
						// next check goes back through SetConnectedDevice.
						usbMyState = UsbMyState.TryOpen;
						usb_port.Open ();
						usbMsg = "usb opening !!";
						Debug.Log ("usb_port :Open実行をした。:"+usb_port.IsOpened ());
						return;
					} catch (Exception e) {
						usbMsg = e.ToString();
					}
				}
			}
			// Error, set below, lasts one check. Then usb_port is cleared so the next frame
			// fetches it again with GetList.
			if (usbMyState == UsbMyState.Error) {
				usbMyState = UsbMyState.GetList;
				usb_port = null;
				return;
			}
			if (usb_port.IsErrorFinished ()) {
				StartCoroutine (Close_And_Init_Usb_port ());
				usbMsg = "usb error!";
				usbMyState = UsbMyState.Error;
			}
		}
	}
	// usb_port のオープンやクローズは別スレッドで動作する
	// このメソッドはそのスレッドから呼び出されてくるので、
	// (Unity を操作する場合は)メインスレッドに回さないといけません
	// Update メソッドなどをポーリングさせておいて そこから録打たせましょう
	public void SystemEvent_proc (SerialPortUtilityPro usb_port, string message) {
		// CLOSED restarts the search. DISCONNECT_ERROR and OPEN_ERROR restart the port object.
		// OPENED hides the settings panel.
		usbMsg = "SysEvent:" + message;
		if (message == "CLOSED") {
			usbMyState = UsbMyState.GetList;
		} else if (message == "DISCONNECT_ERROR") {
			StartCoroutine (Close_And_Init_Usb_port ());
			
		} else if (message == "OPENED") {
			gameObject_Panel_USB.SetActive (false);
		} else if (message == "OPEN_ERROR") {
			usbMsg = "OpenError:["+usb_port.VendorID+","+usb_port.ProductID+"]";
			StartCoroutine (Close_And_Init_Usb_port ());
		}
	}

	// dataReceived のオープンやクローズは別スレッドで動作する
	// このメソッドはそのスレッドから呼び出されてくるので、
	// (Unity を操作する場合は)メインスレッドに回さないといけません
	// Update メソッドなどをポーリングさせておいて そこから録打たせましょう
	public void ReadCompleteString (object data) {
		// The chunk goes through binToFile first, and only non-empty text is queued.
		byte[] buf = data as byte[];
		string str = binToFile.readData (buf);
		if (str == "") {
			return;
		}
		Debug.Log ("=================ReadCompleteString:" + str);
		SubReceiveAction (str);
	}

	static void SubReceiveAction__ (string msg) {
		if (ServerTcp._isRecRunning) {
			ServerTcp.SendText (msg);
			ServerTcp.set_inputFieldRec (msg);
		} else {
			ServerTcp.set_inputFieldRec (msg);
		}
	}

	private void SubReceiveAction (string msg) {
		// When the queue is full, the message is dropped and an overflow notice is shown.
		if (!QueueBuffer.Is_Full (msgRecBuff)) {
			QueueBuffer.SetBuff (msgRecBuff, msg);
		} else {
			ServerTcp.self.text_message.text = "QueueBuffer Overflow";
		}
	}

	/// <summary>
	/// Dequeues at most one item, and only when no complete line is pending, then emits at most one
	/// line. For example, "A\nB" sends "A\n" and keeps "B".
	/// </summary>
	private void SubReceiveActionIfUsbData () {
		string send_str = "";
		int i = actionUsbData.IndexOf ("\n");
		if (i == -1) {
			string bobj = QueueBuffer.GetBuff (msgRecBuff);
			if (bobj == null) {
				return;
			}
			actionUsbData += bobj;
		}

		i = actionUsbData.IndexOf ("\n");
		if (i == -1) {
			return;
		}
		send_str = actionUsbData.Substring (0, i + 1);
		actionUsbData = actionUsbData.Substring (i + 1);
		// When ServerTcp._isRecRunning is true, the line is also sent with SendText; either way it
		// is shown with set_inputFieldRec.
		if (ServerTcp._isRecRunning) {
			ServerTcp.SendText (send_str);
			ServerTcp.set_inputFieldRec (send_str);
			ServerTcp.self.text_message.text = "send usb:" + send_str;
		} else {
			ServerTcp.set_inputFieldRec (send_str);
		}
	}

	/// <summary>
	/// Returns false unless the port exists, has not finished with an error, and is open; otherwise
	/// it returns Write's result.
	/// </summary>
	public bool SendToUSB (string msg) {
		if (usb_port == null)
			return false;
		if (usb_port.name == null)
			return false;
		if (usb_port.IsErrorFinished ()) {
			return false;
		}
		if (usb_port.IsOpened () == false)
			return false;
		return usb_port.Write (msg);
	}

	/// <summary>
	/// Saves the IDs and the auto flag. A changed auto flag leaves usb_auto_open as it is and sets
	/// RequestResset. StartCoroutine runs Close_And_Init_Usb_port up to its first yield at once,
	/// closing and clearing usb_port, and the next line fetches the component again.
	/// </summary>
	public  void OnClick_USB_Set () {
		myVendorID = input_V_ID.text.Trim ().ToUpper ();
		myProductID = input_P_ID.text.Trim ().ToUpper ();
		Main.Put (MainEnum.usb_auto_flag.ToString(), toggle_usb_auto.isOn ? "True" : "False");
		Main.Put (MainEnum.usb_vendorID.ToString(), myVendorID);
		Main.Put (MainEnum.usb_productID.ToString(), myProductID);
		Main.Store ();
		gameObject_Panel_USB.SetActive (false);
		if (toggle_usb_auto.isOn != My_USB.usb_auto_open) {
			My.usbMyState = UsbMyState.RequestResset;
		}
		StartCoroutine (Close_And_Init_Usb_port ());
		usb_port = seirialPortObj.GetComponent<SerialPortUtilityPro> ();
	}

	/// <summary>
	/// Opens with the typed IDs and the serial number from the last SetConnectedDevice match. The
	/// IDs are put into Main, but Main.Store is not called here.
	/// </summary>
	public void OnClick_USB_Open () {
		myVendorID = input_V_ID.text.Trim ().ToUpper ();
		myProductID = input_P_ID.text.Trim ().ToUpper ();
		Main.Put (MainEnum.usb_vendorID.ToString(), myVendorID);
		Main.Put (MainEnum.usb_productID.ToString(), myProductID);
		usb_port.VendorID = myVendorID;
		usb_port.ProductID = myProductID;
		usb_port.SerialNumber = usb_SerialNumber;
		usbMsg = "usb Device Setting";
		usbMyState = UsbMyState.Conneted;
		ServerTcp.self.text_message.text = "";
		initUSB ();
		try {
			usb_port.Open ();
		} catch (Exception ee) {
			ServerTcp.self.text_message.text = ee.ToString ();
		}
	}
}
