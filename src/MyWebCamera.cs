/*
 * Shows a live webcam feed or a stored image in a RawImage, and saves rotated snapshots as JPEG
 * files under Panel_SelectFile.cyvemex_dir_path. ChangeCameraProc uses the button label as its
 * state ("On Camera", "Next Camera", "Off Camera") to step through devices, and after a 0.4 second
 * wait it calls createTexture2D so the static work textures match the camera size. Each Update
 * copies the camera frame into texture2DWebCam, rotates it with getRotateTexture into a reused
 * buffer, and resizes the RawImage to the canvas width. setDisplayDownCount queues a file to show
 * and holds off live updates for a number of frames, and the static helpers keep one texture per
 * slot, destroying the previous one when it is replaced.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class MyWebCamera : MonoBehaviour {
    public static MyWebCamera self;
    public string displayRecFileName="";
    public RawImage rawImage;
    public GameObject buttonCamera;
    private Button btnCamera;
    private Text btnCameraText;
    private RectTransform canvasRect;
    public WebCamTexture webCamTexture=null;
    private WebCamDevice[] webCamDevice;
    private int selectCamera = 0;
    public int displayDownCount=0;
    private bool flagCameraDisplay=false;
    public int rotate = 0;


    /// <summary>
    /// Fixed name, so each saveImage call overwrites the same file.
    /// </summary>
    public static string savePictureFileName = "picture.jpg";
    /// <summary>
    /// Work textures: texture2DWebCam and texture2DN are camera-sized (texture2DN takes 180 degree
    /// turns), and texture2DR has width and height swapped for quarter turns.
    /// </summary>
    private static Texture2D texture2DWebCam=null;
    private static Texture2D texture2DN=null;
    private static Texture2D texture2DR=null;
    /// <summary>
    /// These hold the last texture that setFileImage or setTexture gave to a RawImage, so it can be
    /// destroyed when the next one replaces it.
    /// </summary>
    private static Texture2D texture2D_setFileImage=null;
    private static Texture2D texture2D_setTexture=null;

    /// <summary>
    /// Each new texture is allocated before the old one is destroyed, and all three are sized from
    /// webCamTexture's width and height at the time of the call.
    /// </summary>
    private static void createTexture2D(WebCamTexture webCamTexture) {
        Texture2D t = texture2DWebCam;
        texture2DWebCam = new Texture2D(webCamTexture.width, webCamTexture.height, TextureFormat.ARGB32, false);
        if (t != null) {
            Destroy(t); t = null;
        }
        t = texture2DN; /* GC */
        texture2DN = new Texture2D(webCamTexture.width, webCamTexture.height, TextureFormat.ARGB32, false);
        if (t != null) {
            Destroy(t); t = null;
        }
        t = texture2DR;
        // Swapped size: for example, a 640x480 camera gives a 480x640 texture, which rotate 1 and
        // 3 write into.
        texture2DR = new Texture2D(webCamTexture.height, webCamTexture.width, TextureFormat.ARGB32, false);
        if (t != null) {
            Destroy(t); t = null;
        }
    }

    /// <summary>
    /// Sets the static self that the static helpers read, and disables the button when no camera
    /// exists, so ChangeCameraProc is not reached with an empty device array.
    /// </summary>
    void Start() {
        self = this;
        GameObject canvasObj = GameObject.Find("Canvas");
        //      一覧画面の基準になっているキャノバスのサイズを取得する
        canvasRect = canvasObj.GetComponent<RectTransform>();
        btnCamera = buttonCamera.GetComponent<Button>();
        btnCameraText = buttonCamera.GetComponentInChildren<Text>();
        btnCameraText.text = "On Camera";
        // The device list is read only here, so cameras attached later are not offered.
        webCamDevice = WebCamTexture.devices;
        if (webCamDevice.Length == 0) {
            btnCamera.interactable = false;
        } else {
            btnCamera.interactable = true;
        }
    }

    void Update() {
        // A file name queued by setDisplayDownCount is shown once and then cleared. The flag stops
        // live frames from overwriting it, and the label lets the next click stop the camera.
        if (displayRecFileName != "") {
            setFileImage(this.rawImage, this.displayRecFileName);
            displayRecFileName = "";
            btnCameraText.text = "Off Camera";
            rawImage.gameObject.SetActive(true);
            flagCameraDisplay = false;
        }
        // The count drops by one per frame, and the live copy is skipped until it reaches 0;
        // ChangeCameraProc also refuses to switch while it is nonzero.
        if (displayDownCount > 0) {
            displayDownCount--;
			return;
        }
        // texture2DWebCam is non-null only after createTexture2D has run in ChangeCameraProc.
        if (webCamTexture != null&& texture2DWebCam != null && flagCameraDisplay) {
            texture2DWebCam.SetPixels(webCamTexture.GetPixels());
            texture2DWebCam.Apply();
            // With rotate 0 this is texture2DWebCam itself; otherwise it is a shared buffer.
            Texture2D t = getRotateTexture(texture2DWebCam, rotate);
			sizeAdjust (rawImage, t);
            rawImage.texture = t;
        }

    }
    public void ChangeCamera() {
        StartCoroutine(ChangeCameraProc());
    }

    public IEnumerator ChangeCameraProc() {
        // While a file is being displayed, the click opens ServerTcp's panel menu instead of
        // changing the camera.
        if (displayDownCount != 0) {
            ServerTcp.self.ctrl_panel_menu();
            yield break;
        }
        // Starts device selectCamera, which is 0 after Start or after "Off Camera".
        if (btnCameraText.text == "On Camera") {
            string s = webCamDevice[selectCamera].name;
            ServerTcp.self.text_message.text = "Camera:" + s;
            webCamTexture = new WebCamTexture(s);
            rawImage.gameObject.SetActive(true);
            webCamTexture.Play();
            // The camera runs for 0.4 seconds before the textures are sized from it.
            yield return new WaitForSeconds(0.4f);
            createTexture2D(webCamTexture);
            flagCameraDisplay = true;
            // For example, with two devices: after device 0 the label reads "Next Camera", and
            // after device 1 it reads "Off Camera".
            if (selectCamera + 1 < webCamDevice.Length) {
                btnCameraText.text = "Next Camera";
            } else {
                btnCameraText.text = "Off Camera";
            }
        } else if (btnCameraText.text == "Next Camera") {
            // The old stream stops before the next device's texture is created. The label changes
            // before the wait.
            webCamTexture.Stop();
            this.selectCamera++;
            string s = webCamDevice[selectCamera].name;
            ServerTcp.self.text_message.text = "Camera:" + s;
            webCamTexture = new WebCamTexture(s);
            if (selectCamera + 1 >= webCamDevice.Length) {
                btnCameraText.text = "Off Camera";
            } 
            webCamTexture.Play();
            yield return new WaitForSeconds(0.4f);
            createTexture2D(webCamTexture);
            flagCameraDisplay = true;
        } else if (btnCameraText.text == "Off Camera") {
            flagCameraDisplay = false;
            webCamTexture.Stop();
            // Resets the index so the next "On Camera" begins with the first device again.
            this.selectCamera = 0;
            rawImage.gameObject.SetActive(false);
            btnCameraText.text = "On Camera";
            webCamTexture = null;
        }
    }

	/// <summary>
	/// The height is the canvas width times height/width. For example, a 480x640 texture on a
	/// 1080-wide canvas gives ratio 1.333 and a height of 1440.
	/// </summary>
	private static void sizeAdjust(RawImage rawImage,Texture texture)
	{
		// リストの各行の縦サイズを、写真の縦横比から計算で求める
		Debug.Log (texture.width+","+texture.height);
		float ratio = 1.0f * texture.height / texture.width;
		Vector2 rowSize = new Vector2 (0.0f, ratio * self.canvasRect.sizeDelta.x);
		RectTransform row = rawImage.GetComponent<RectTransform> ();
		row.sizeDelta = rowSize;
		Debug.Log ("変更後の高さ:"+row.sizeDelta.y);
	}
	/// <summary>
	/// Encodes to JPEG, writes to savePictureFileName in the folder, and returns the full path.
	/// </summary>
	public static string saveImage(Texture2D texture){
		var bytes = texture.EncodeToJPG ();
		string fullpath= Panel_SelectFile.cyvemex_dir_path+"/" +savePictureFileName;
		System.IO.File.WriteAllBytes(new System.IO.FileInfo(fullpath).FullName, bytes);
		return fullpath;
	}

	/// <summary>
	/// Relies on texture2DWebCam having been created by createTexture2D for the same camera size.
	/// </summary>
	public static string saveWebCamImage(WebCamTexture webCam,int rotate){
		texture2DWebCam.SetPixels(webCam.GetPixels());
		texture2DWebCam.Apply();
		return MyWebCamera.saveImage (getRotateTexture (texture2DWebCam,rotate));
	}

	/// <summary>
	/// LoadImage resizes the 0x0 placeholder to the file's image size. The previous file texture is
	/// destroyed only after rawImage points to the new one.
	/// </summary>
	public static void setFileImage(RawImage rawImage, string filename) { 
		byte[] imgByte = System.IO.File.ReadAllBytes(new System.IO.FileInfo(Panel_SelectFile.cyvemex_dir_path+"/" +filename).FullName);
		Texture2D t = new Texture2D(0,0);
		t.LoadImage (imgByte);
		rawImage.texture = t;
        if (texture2D_setFileImage != null) {
			Destroy (texture2D_setFileImage); texture2D_setFileImage = null;
        }
        texture2D_setFileImage = t;
	}

    /// <summary>
    /// The file is displayed by the next Update, and count frames of live copying are skipped after
    /// that.
    /// </summary>
    public static void setDisplayDownCount(int count,string fname) {
        self.displayDownCount=count;
        self.displayRecFileName = fname;
    }

    /// <summary>
    /// Returns false and shows a message when no camera has been started. Otherwise it pauses the
    /// stream around the save and resumes it.
    /// </summary>
    public static bool doTakePicture() {
        ServerTcp.self.text_message.text = "";
        if (self.webCamTexture == null) {
            ServerTcp.self.text_message.text = "Check the camera";
            return false;
        }
        self.webCamTexture.Pause();
        saveWebCamImage (self.webCamTexture,self.rotate); 
        self.webCamTexture.Play();
        return true;
    }

    /// <summary>
    /// Cycles 0, 1, 2, 3, 0; each step is one quarter turn in getRotateTexture.
    /// </summary>
    public void doRoate() {
        if (rotate + 1 > 3) {
            rotate = 0;
        } else {
            rotate++;
        }
    }

    /**
	 * ファイルを読み込んでTextureオブジェクトを作成して返す。ファイルが無い場合は null を返す。
	 * 
	 */
	public static Texture2D createTexture2DByFile(string filename) {
		// Returns null when the file does not exist. The caller owns the returned texture.
		FileInfo fileInfo = new FileInfo (Panel_SelectFile.cyvemex_dir_path + "/" + filename);
		if (fileInfo.Exists == false) {
			return null;
		}
        byte[] imgByte  = System.IO.File.ReadAllBytes(fileInfo.FullName);
        Texture2D t = new Texture2D(0, 0);
        t.LoadImage(imgByte);
        return t;
	}

	/**
	 * 指定された画像ファイル(fnameFull)に、枠線を付けた縮小画像ファイル(fimageSmall)を重ねて
	 * rawImage に表示する。
	 * 
	 */

	public static void setTexture(RawImage rawImage, string fnameFull,string fimageSmall)
	{
		// The output size is the small image's size when that file exists, and the full image's
		// size otherwise.
		Texture2D t2Dw=null;
		RenderTexture rt=null;
		Texture2D t2d=createTexture2DByFile(fimageSmall);
		if(t2d!=null){
			int wd = t2d.width;
			int ht = t2d.height;
			t2Dw = new Texture2D (wd, ht, TextureFormat.RGBA32, false);

		}
        Texture2D t2dFull=createTexture2DByFile(fnameFull);
        if(t2Dw==null&&t2dFull!=null){
            int wd = t2dFull.width;
            int ht = t2dFull.height;
            t2Dw = new Texture2D (wd, ht, TextureFormat.RGBA32, false);
        }

		// Neither file exists, so nothing is shown.
		if(t2Dw==null)
		{
            Destroy(t2d); t2d=null;
            Destroy(t2dFull); t2dFull = null;
            return;
		}

		// ReadPixels reads from RenderTexture.active, so the current target is saved here and
		// restored after each read.
		RenderTexture currentRT = RenderTexture.active;
		if (t2dFull != null) {
			// The full image is blitted at its own size and read into t2Dw starting at its origin.
			rt = new RenderTexture (t2dFull.width, t2dFull.height, 32);
			Graphics.Blit (t2dFull, rt);
			RenderTexture.active = rt;
			t2Dw.ReadPixels (new Rect (0,0, rt.width,rt.height), 0, 0);
			t2Dw.Apply();
			RenderTexture.active = currentRT;
			Destroy (rt);
		}
		if (t2d != null) {
			// The cyan border is drawn on t2d itself before scaling, so it shrinks with the image.
			// The copy at one third size lands in t2Dw's lower-left corner; for example, a 900x600
			// small image gives a 300x200 inset.
			drawFrame (t2d, new Color (0f, 1f, 1f, 1f));
			rt = new RenderTexture (t2d.width / 3, t2d.height / 3, 32);
			Graphics.Blit (t2d, rt);
			RenderTexture.active = rt;
			t2Dw.ReadPixels (new Rect (0,0, rt.width,rt.height), 0, 0);
			t2Dw.Apply();
			RenderTexture.active = currentRT;
			Destroy (rt);
		}
		rawImage.texture = t2Dw;
		rawImage.gameObject.SetActive(true);
        // Only t2Dw is kept, and it replaces the previous texture2D_setTexture.
        Destroy(t2d); t2d=null;
        Destroy(t2dFull); t2dFull = null;
        if (texture2D_setTexture != null) {
            Destroy(texture2D_setTexture);texture2D_setTexture=null;
        }
        texture2D_setTexture=t2Dw;
    }
	/// <summary>
	/// Paints a 5-pixel border: i from 1 to 5 covers rows 0 to 4 and height-5 to height-1, and the
	/// same columns on the left and right.
	/// </summary>
	public static void drawFrame(Texture2D tex,Color color){
		for (int x = 0; x < tex.width; x++) {
			for (int i = 1; i < 6; i++) {
				tex.SetPixel (x, i - 1, color);
				tex.SetPixel (x, tex.height - i, color);
			}
		}
		for (int y = 0; y < tex.height; y++) {
			for (int i = 1; i < 6; i++) {
				tex.SetPixel (i - 1, y, color);
				tex.SetPixel (tex.width -i, y, color);
			}
		}
		tex.Apply ();
	}

	/// <summary>
	/// For nonzero rotate, the result is a shared static buffer, so the next call overwrites it and
	/// callers must not destroy it. tex must have the camera size that createTexture2D used.
	/// </summary>
	public static Texture2D getRotateTexture(Texture2D tex,int rotate){
		if (rotate == 0) {
			return tex;
		}
		Texture2D t = null;
		if (rotate == 1 || rotate == 3) {
			t = texture2DR;
		} else {
			t = texture2DN;
		}

		if (rotate == 1) {
			for (int y = 0; y < tex.height; y++) {
				for (int x = 0; x < tex.width; x++) {
					Color s = tex.GetPixel (x, y);
					// Quarter turn: (x,y) goes to (height-1-y, x). For example, in a 640x480
					// source, pixel (0,0) lands at (479,0).
					t.SetPixel (tex.height - y-1,x, s);
				}
			}
		}else if (rotate == 3) {
			for (int y = 0; y < tex.height; y++) {
				for (int x = 0; x < tex.width; x++) {
					Color s = tex.GetPixel (x,y );
					// Three-quarter turn: (x,y) goes to (y, width-1-x), so (0,0) lands at (0,639).
					t.SetPixel (y, tex.width - x-1, s);
				}
			}
		}else if  (rotate == 2) {
			for (int y = 0; y < tex.height; y++) {
				for (int x = 0; x < tex.width; x++) {
					Color s = tex.GetPixel (x,y);
					// Half turn: (x,y) goes to (width-1-x, height-1-y).
					t.SetPixel (tex.width - x-1, tex.height - y-1, s);
				}
			}
		}
		t.Apply ();
		return t;
	}
}
