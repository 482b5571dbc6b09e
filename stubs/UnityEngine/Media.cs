// Stands in for the engine's camera and sound: UNITY_WEBCAM names an image file that is the camera, UNITY_MIC a 16-bit PCM WAV that is the microphone.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine {
    public struct WebCamDevice {
        public string name { get; internal set; }
    }

    // Every frame is the image file, decoded once on the first Play.
    public class WebCamTexture : Texture {
        private Texture2D frame;

        public static WebCamDevice[] devices {
            get {
                string path = Environment.GetEnvironmentVariable("UNITY_WEBCAM");
                return File.Exists(path) ? new[] { new WebCamDevice { name = Path.GetFileName(path) } } : new WebCamDevice[0];
            }
        }

        public WebCamTexture(string deviceName) { }

        public void Play() {
            if (frame == null) {
                frame = new Texture2D(0, 0);
                frame.LoadImage(File.ReadAllBytes(Environment.GetEnvironmentVariable("UNITY_WEBCAM")));
            }
            width = frame.width;
            height = frame.height;
        }

        // The frames are the same image whether playing or not.
        public void Pause() { }

        /// <summary>
        /// Stop does nothing here. Unity releases the camera; here Play afterwards shows the same
        /// image.
        /// </summary>
        public void Stop() { }

        public Color[] GetPixels() { return frame.GetPixels(); }
    }

    // Records the WAV in real time into a looping clip; the clip is filled lazily up to the clock's position.
    public static class Microphone {
        private static AudioClip clip;
        private static float[] wav;
        private static int wavRate, rate;
        private static long filled;
        private static Stopwatch clock;

        public static string[] devices {
            get {
                string path = Environment.GetEnvironmentVariable("UNITY_MIC");
                return File.Exists(path) ? new[] { Path.GetFileName(path) } : new string[0];
            }
        }

        /// <summary>
        /// loop is ignored, and recording always wraps at the clip's end. Unity stops recording
        /// there when loop is false.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) {
            byte[] b = File.ReadAllBytes(Environment.GetEnvironmentVariable("UNITY_MIC"));
            int channels = 1;
            for (int pos = 12; pos + 8 <= b.Length; ) {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ") {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    wavRate = BitConverter.ToInt32(b, pos + 12);
                } else if (id == "data") {
                    wav = new float[size / 2 / channels];
                    for (int i = 0; i < wav.Length; i++) wav[i] = BitConverter.ToInt16(b, pos + 8 + i * 2 * channels) / 32768f;
                    break;
                }
                pos += 8 + size + (size & 1);
            }
            clip = AudioClip.Create(deviceName, lengthSec * frequency, 1, frequency, false);
            clip.reading = Fill;
            rate = frequency;
            filled = 0;
            clock = Stopwatch.StartNew();
            return clip;
        }

        private static void Fill() {
            if (clock == null) return;
            int n = clip.samples;
            long now = (long)(clock.Elapsed.TotalSeconds * rate);
            for (long i = Math.Max(filled, now - n); i < now; i++) clip.data[i % n] = wav[i * wavRate / rate % wav.Length];
            filled = now;
        }

        public static int GetPosition(string deviceName) {
            Fill();
            return clock == null ? 0 : (int)(filled % clip.samples);
        }

        public static bool IsRecording(string deviceName) { return clock != null; }

        public static void End(string deviceName) {
            Fill();
            clock = null;
        }
    }

    public class AudioClip : Object {
        internal float[] data;
        internal Action reading;
        public int samples { get; private set; }
        private int channels;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, data = new float[lengthSamples * channels] };
        }

        // Copies data.Length values from offsetSamples on, wrapping around the clip's end.
        public bool GetData(float[] data, int offsetSamples) {
            reading?.Invoke();
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples) {
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    // Nothing is played: Play logs the clip's sample count and peak.
    public class AudioSource : Component {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }

        public void Play() {
            float peak = 0;
            foreach (float v in clip.data) peak = Math.Max(peak, Math.Abs(v));
            Debug.Log("AudioSource.Play: " + clip.samples + " samples, peak " + peak.ToString("0.000", CultureInfo.InvariantCulture));
        }
    }
}
