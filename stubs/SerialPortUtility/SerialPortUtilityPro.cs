// Stand-in for the engine asset SerialPortUtility (SerialPortUtilityPro): only the members My_USB uses,
// over System.IO.Ports; devices come from SERIAL_USB_DEVICES ("VID:PID:SERIAL=path;...").
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace SerialPortUtility {
    public class SerialPortUtilityPro : MonoBehaviour {
        public enum OpenSystem { USB }
        public enum ParityEnum { No }
        public enum StopBitEnum { OneBit }
        public enum MethodSystem { BinaryStreaming }

        public class DeviceInfo {
            public string Vendor;
            public string Product;
            public string SerialNumber;
            public string Path;
        }

        public string VendorID = "";
        public string ProductID = "";
        public string SerialNumber = "";
        public OpenSystem OpenMethod;
        public int BaudRate = 115200;
        public ParityEnum Parity;
        public StopBitEnum StopBit;
        public MethodSystem ReadProtocol;
        public UnityEvent<SerialPortUtilityPro, string> SystemEventObject = new UnityEvent<SerialPortUtilityPro, string>();
        public UnityEvent<object> ReadCompleteEventObject = new UnityEvent<object>();

        private volatile SerialPort port = null;
        private string path = null;
        private volatile bool errorFinished = false;

        public static DeviceInfo[] GetConnectedDeviceList(OpenSystem system) {
            string env = Environment.GetEnvironmentVariable("SERIAL_USB_DEVICES") ?? "";
            string[] entries = env.Split(';', StringSplitOptions.RemoveEmptyEntries);
            DeviceInfo[] list = new DeviceInfo[entries.Length];
            for (int i = 0; i < entries.Length; i++) {
                string[] kv = entries[i].Split('=', 2);
                string[] ids = kv[0].Split(':', 3);
                list[i] = new DeviceInfo { Vendor = ids[0], Product = ids[1], SerialNumber = ids[2], Path = kv[1] };
            }
            return list;
        }

        public void Open() {
            DeviceInfo d = Array.Find(GetConnectedDeviceList(OpenMethod), x => x.Vendor == VendorID && x.Product == ProductID
                && (string.IsNullOrEmpty(SerialNumber) || x.SerialNumber == SerialNumber));
            SerialPort p = null;
            try {
                // d is null when no listed device matches
                p = new SerialPort(d.Path, BaudRate, System.IO.Ports.Parity.None, 8, StopBits.One);
                p.Open();
            } catch (Exception) {
                SystemEventObject.Invoke(this, "OPEN_ERROR");
                return;
            }
            path = d.Path;
            errorFinished = false;
            port = p;
            new Thread(() => ReadLoop(p)) { IsBackground = true }.Start();
            SystemEventObject.Invoke(this, "OPENED");
        }

        private void ReadLoop(SerialPort p) {
            byte[] buf = new byte[4096];
            try {
                while (true) {
                    int n = p.BaseStream.Read(buf, 0, buf.Length);
                    ReadCompleteEventObject.Invoke(buf.AsSpan(0, n).ToArray());
                }
            } catch (Exception) {
                // Close() clears port before closing it: only an unexpected end is an error
                if (port == p) {
                    errorFinished = true;
                }
            }
        }

        public void Close() {
            SerialPort p = port;
            port = null;
            if (p != null) {
                p.Close();
            }
            SystemEventObject.Invoke(this, "CLOSED");
        }

        public bool Write(string text) {
            try {
                port.Write(text);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public bool IsOpened() {
            return port != null;
        }

        public bool IsConnected() {
            return port != null && File.Exists(path);
        }

        public bool IsErrorFinished() {
            return errorFinished;
        }

        public void ReadUpdate() {
        }
    }
}
