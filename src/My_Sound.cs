/*
 * Captures microphone audio in 4096-sample blocks, drops quiet blocks and sends the rest as raw
 * float bytes over a TCP stream; separately, it plays received blocks from a SoundBuff. Update
 * runs each frame: it keeps PlayCoroutine alive, starts or stops the microphone according to
 * do_recordStatus and the chosen device, and calls doRecording. doRecording counts new samples in
 * the looping clip. Once a block is full, it copies the block into one of five rotating buffers
 * and hands it to sendBuffer on a worker thread, while number_used_buffers tracks blocks in flight
 * and sets how strict the quiet check is.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Very simple microphone capture and playback example, can be used for calibration to see the recorded audio.
/// </summary>
public class My_Sound : MonoBehaviour
{
    public static My_Sound self;
	/// <summary>
	/// 1 means the microphone should run once a device is chosen; any other value stops it.
	/// </summary>
	public int do_recordStatus;

    public Button button_sound;
	private Color defaultColor = new Color(0.8f, 0.8f, 0.7f, 1f);
	private Color excColor = new Color(1f, 1f, 0.8f, 1f);

	private string micDeviceName="";
    /// <summary>
    /// Index into Microphone.devices; -1 means no device is chosen.
    /// </summary>
    private int idxDevice = -1;

    /// <summary>
    /// 4096 / 16000 / 2 = 0.128 seconds; PlayCoroutine waits 0.99 times this between blocks.
    /// </summary>
    private float secPlayPeriod = (float)RSBSIZE / Frequency /2f; // 再生周期

    public static int RSBSIZE = 4096;
    /// <summary>
    /// Five capture buffers used in turn; sendBuffer moves idx_buffers to the next one, wrapping
    /// from 4 to 0.
    /// </summary>
    private float[][] buffers = new float[5][] { new float[RSBSIZE], new float[RSBSIZE], new float[RSBSIZE], new float[RSBSIZE], new float[RSBSIZE] };
    // 雑音のしきい値は雑音に何もしゃべっていない時に呼吸音を拾って勝手に送信するようになった。0.005f dameMore2
	private float[] varThresholds = new float[] { 0.0001f, 0.001f, 0.01f, 0.1f }; // 雑音のしきい値
    private const int Frequency = 16000; // サンプリング周波数

    /// <summary>
    /// Whether we are currently recording.
    /// </summary>
    public bool IsRecording
    {
        get;
        private set;
    }

    /// <summary>
    /// Maximum length of a recorded clip.
    /// </summary>
    private const int MaxLengthSec = 2;
    /// <summary>
    /// The last recorded clip.
    /// </summary>
    private AudioClip recordAudioClip;
	/// <summary>
	/// Samples recorded since the last block was taken; recordHead is the clip position seen on the
	/// previous frame.
	/// </summary>
	private int recordSize;
	private int recordPos;
	private int recordHead;
    private bool excPlayCoroutine = false;
    private Coroutine _recordingCoroutine;
    private int idx_buffers = 0;
    private int number_used_buffers = 0;
    public SoundBuff recPlayBuf = new SoundBuff();
    private float soundVarThreshold;
    private float soundVar;
    public AudioSource audioSource;
    private AudioClip myClip;

    void Start()
    {
        self=this;
        this.defaultColor = button_sound.GetComponent<Image>().color;
		// Playback clip of 32000 mono samples; play writes each block at its start and plays from
		// there.
		myClip = AudioClip.Create("MyPay", Frequency * MaxLengthSec, 1, Frequency, false);
        audioSource = GetComponent<AudioSource>();
        audioSource.clip = myClip;
        audioSource.loop = false;
        this.do_recordStatus = 1;
    }

    IEnumerator PlayCoroutine()
    {
        excPlayCoroutine = true;
        // Loops while SoundBuff has more than one filled block. Once play returns false the
        // coroutine ends, and Update starts a new one on the next frame.
        while (recPlayBuf.play(this.audioSource))
        {
            yield return new WaitForSeconds(this.secPlayPeriod * 0.99f);
        }
        excPlayCoroutine = false;
    }

	private bool start_Microphone()
	{
		try
		{
			// Records in a loop, so the clip's write position wraps back to 0 after 2 × 16000 =
			// 32000 samples.
			this.recordAudioClip = Microphone.Start(micDeviceName, true, MaxLengthSec, Frequency);
			Debug.Log("サンプルバッファサイズ:" + this.recordAudioClip.samples);
			this.recordPos = 0; this.recordHead = 0;
			return true;
		}
		catch (System.Exception e)
		{
			Debug.Log(e.ToString());
		}
		return false;
	}

	private void doRecording()
	{
		// 録音中
		if (this.IsRecording && this.idxDevice!=-1)
		{
			this.button_sound.GetComponent<Image>().color = excColor;

			this.recordPos = Microphone.GetPosition(this.micDeviceName);
			// Wrap example: with recordHead 31000 and the position now 1000, the difference is
			// negative, so the count adds 1000 plus 32000 - 31000, that is 2000 new samples.
			int recordingNewSize = this.recordPos - this.recordHead;
			if (recordingNewSize >= 0)
			{
				recordSize += recordingNewSize;
			}
			else
			{
				recordSize += recordPos + (this.recordAudioClip.samples - this.recordHead);
			}
			this.recordHead = this.recordPos;


            // Until 4096 new samples have gathered, the button stays highlighted and nothing is
            // copied.
            if (recordSize < this.buffers[this.idx_buffers].Length) return;
            this.button_sound.GetComponent<Image>().color = defaultColor;

            // Copies the 4096 samples that end at the current head, the freshly recorded ones. Near the
            // clip's start they begin at its end, and GetData wraps around to the start.
            this.recordAudioClip.GetData(this.buffers[this.idx_buffers], (this.recordHead - this.buffers[this.idx_buffers].Length + this.recordAudioClip.samples) % this.recordAudioClip.samples);

            // Samples past 4096 are not carried over; counting restarts at zero.
            this.recordSize = 0;

            // Counted before the task starts; sendBuffer subtracts one on each of its returns.
            this.number_used_buffers++;
            System.Threading.Tasks.Task.Run(
                ()=>{this.sendBuffer(this.idx_buffers);})
            .ContinueWith(task =>
            {
                // A failed send never reaches its own decrement, so it is counted off here.
                if (task.IsFaulted)
                {
                    Debug.Log(task.Exception.ToString());
                    this.number_used_buffers--;
                }
            });

		}
    }

    private static float variance(float[] x)
    {
        // 和
        float total = 0;

        // 2乗和
        float square = 0;

        // Population variance, computed as the mean of squares minus the square of the mean. [0.1,
        // -0.1] has mean 0 and mean square 0.01, so its variance is 0.01.
        foreach (var v in x)
        {
            total += v;
            square += v * v;
        }

        // 平均
        var average = total / x.Length;

        // 分散 = 平均(2乗)-平均^2
        return square / x.Length - average * average;
    }

    private void sendBuffer(int idx_buffers)
    {
        int next_idx_buffers;
        next_idx_buffers = idx_buffers + 1;
        if (buffers.Length <= next_idx_buffers)
        {
            next_idx_buffers = 0;
        }
        // Advancing here, on the worker, switches doRecording to the next buffer for its following
        // block.
        this.idx_buffers = next_idx_buffers;

        // The queue depth picks the threshold: with 2 to 5 buffers in use, i is 0 to 3, and with more
        // it stays at 3. When fewer than 2 are in use, every buffer is sent.
        int i = System.Math.Min(this.number_used_buffers - 2, varThresholds.Length - 1);
        if (i >= 0)
        {
            // With 3 blocks in use, i is 1 and the threshold is 0.001, so a block with variance
            // 0.0005 is dropped.
            float v = variance(buffers[idx_buffers]);

            this.soundVar = v;
            this.soundVarThreshold = varThresholds[i];

            if (v < this.soundVarThreshold)
            {
                this.number_used_buffers--;
                return;
            }

        }
        else
        {
            this.soundVarThreshold = 0f;
        }


        // The server stream comes first; the client stream is used only when the server isn't
        // receiving. BlockCopy copies as many bytes as the send array holds, and all 4096 floats
        // take 16384 bytes.
        if (ServerTcp._isRecRunning)
        {
            System.Buffer.BlockCopy(buffers[idx_buffers], 0, ServerTcp.sndSBytes, 0, ServerTcp.sndSBytes.Length);

            // A failed send clears IsRecording, which stops doRecording; while do_recordStatus is
            // 1, Update then restarts the microphone on the next frame.
            if (!StreamRW.sendBlock(ServerTcp.stream, ServerTcp.sndSBytes, "audio"))
                IsRecording = false;

        }
        else
        {
            if ((ClientTcp.self != null) && ClientTcp.self._isRecRunning)
            {
                System.Buffer.BlockCopy(buffers[idx_buffers], 0, ClientTcp.sndSBytes, 0, ClientTcp.sndSBytes.Length);

                if (!StreamRW.sendBlock(ClientTcp.stream, ClientTcp.sndSBytes, "audio"))
                    IsRecording = false;
            }
        }
        this.number_used_buffers--;
    }

    // Update is called once per frame
    void Update()
    {
        if (!this.excPlayCoroutine)
        {
            StartCoroutine(PlayCoroutine());
        }

        // 録音ボタンの制御
        if (this.do_recordStatus == 1)
        {
            // 録音装置の選択を完了
            if (this.micDeviceName != "")
            {
                if (!this.IsRecording)
                {
                    if (start_Microphone())
                    {
                        this.IsRecording = true;
                    }
                }
            }
        }
        else
        {
            // Any status other than 1 stops the device and resets the button color.
            if (this.micDeviceName != "" && Microphone.IsRecording(this.micDeviceName)) Microphone.End(this.micDeviceName);
            this.IsRecording = false;
            this.button_sound.GetComponent<Image>().color = defaultColor;
        }
        // モニター（サウンド出力）
        if (this.IsRecording)
        {
            doRecording();
        }

    }

    /// <summary>
    /// Each call selects the next microphone; after the last one it selects none, and the call
    /// after that goes back to the first. With two devices the order is first, second, none, first.
    /// </summary>
    public void do_on_off_mic_system()
    {
        string nextMicDeviceName = null;

        // マイク無し
        if (Microphone.devices.Length == 0)
        {
            this.button_sound.GetComponentInChildren<Text>().text = "[NOT MIC]";
            this.button_sound.interactable = false;
            return;
        }

        // システムマイクオフ（組み込みボタンaはマイク装置に接続していない音声ソースを割り当てる）
        if (this.do_recordStatus == 0)
        {
            // In off mode only the chosen name changes; the microphone starts once the status is
            // 1.
            this.idxDevice++;
            if (0 <= this.idxDevice && this.idxDevice < Microphone.devices.Length)
            {
                nextMicDeviceName = Microphone.devices[this.idxDevice];
                this.button_sound.GetComponentInChildren<Text>().text = "[" + nextMicDeviceName + "]\r\nChange MIC";
            }
            else
            {
                this.idxDevice = -1;
                this.button_sound.GetComponentInChildren<Text>().text = "[NOT MIC]\r\nChange MIC";
                nextMicDeviceName = "";
            }
            this.micDeviceName = nextMicDeviceName;
            return;
        }

        // システムマイクオン（組み込みボタンbはマイク装置に接続していない音声ソースを割り当てる）
        if (this.do_recordStatus == 1)
        {
            this.idxDevice++;
            if (0 <= this.idxDevice && this.idxDevice < Microphone.devices.Length)
            {
                nextMicDeviceName = Microphone.devices[this.idxDevice];
                this.button_sound.GetComponentInChildren<Text>().text = "[" + nextMicDeviceName + "]\r\nChange MIC";
            }
            else
            {
                this.idxDevice = -1;
                this.button_sound.GetComponentInChildren<Text>().text = "[NOT MIC]\r\nChange MIC";
                nextMicDeviceName = "";
                this.button_sound.GetComponent<Image>().color = defaultColor;
            }
            // Stops the current device and clears IsRecording, so Update starts the newly chosen
            // one on the next frame.
            if (this.micDeviceName != "" && Microphone.IsRecording(this.micDeviceName))
            {
                this.IsRecording = false;
                Microphone.End(this.micDeviceName);
            }
            this.micDeviceName = nextMicDeviceName;
        }
    }

    private void OnGUI()
    {
        // soundVarThreshold is zero while fewer than two blocks are in flight, so nothing is drawn
        // then.
        if (this.soundVarThreshold == 0) return; // 整理して画面に表示する表示データがないなら何もしない

        GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 32 };
        string s = string.Format("Threshold={0:F5} Var={1:F5}", this.soundVarThreshold, this.soundVar);
        GUI.Label(new Rect(50, 0, 700, 50), s, style);
    }

}

//================ 受信バッキングロジック ===============
public class SoundBuff {

    /// <summary>
    /// Five playback blocks in a ring. getRecBuff hands out the next slot in order and play takes
    /// blocks in the same order; count is the number of filled slots.
    /// </summary>
    float[][] buffers = new float[5][] { new float[My_Sound.RSBSIZE], new float[My_Sound.RSBSIZE], new float[My_Sound.RSBSIZE], new float[My_Sound.RSBSIZE], new float[My_Sound.RSBSIZE] };
    private int idx_rec = 0;
    private int ind_play = 0;
    private float paramThreshold = 0.05f;
    internal int count = 0;

    /// <summary>
    /// Both methods are Synchronized, so they lock the same instance and don't interleave.
    /// getRecBuff returns null once all five slots are filled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public float[] getRecBuff()
    {
        if (this.buffers.Length <= this.count) return null;

        this.count++;
        int i = this.idx_rec;
        if (this.buffers.Length <= ++this.idx_rec)
        {
            this.idx_rec = 0;
        }
        return buffers[i];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool play(AudioSource audioSource)
    {
        // play takes a block only when at least two are filled, so one filled block always waits
        // for the next.
        if (this.count <= 1) return false;

        this.count--;
        int i = this.ind_play;
        if (this.buffers.Length <= ++this.ind_play)
        {
            this.ind_play = 0;
        }

        // The silence level adapts: each silent block lowers it by 1%, down to 0.02, and each
        // played block raises it by 0.01%, up to 0.9. After a silent block, 0.05 becomes 0.0495.
        if (is_Silence(this.buffers[i])) {
            this.paramThreshold *= 0.99f;
            if (this.paramThreshold < 0.02f) this.paramThreshold = 0.02f;
        } else {
            audioSource.clip.SetData(buffers[i], 0);
            audioSource.Play();
            this.paramThreshold *= 1.0001f;
            if (this.paramThreshold > 0.9f) this.paramThreshold = 0.9f;
        }

        return true;
    }

    public bool is_Silence(float[] buff)
    {
        float min, max; min = max = buff[0];
        for (int i = 1; i < buff.Length; i++)
        {
            if (min > buff[i]) min = buff[i];
            else if (max < buff[i]) max = buff[i];
        }
        // Silence is judged on the peak-to-peak range. Max 0.03 and min -0.01 give 0.04, below
        // 0.05, so that block counts as silent and is skipped.
        float param = max - min;
        bool flag=(param < this.paramThreshold );
        Debug.Log("max - min:"+param+" < param:"+this.paramThreshold+"Silence:"+flag);
        return flag;
    }
}
