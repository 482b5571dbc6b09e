// Runs the start (host/) as a user runs it: typed commands go to its standard input, and its screen, printed as
// text, is read back. Each run has its own working folder. Device plays a USB device on a socat pseudo-terminal pair.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StbImageSharp;
using Xunit;

public sealed class Host : IDisposable {
    public static readonly string Address = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
    public readonly string Dir = Directory.CreateTempSubdirectory("umh").FullName;
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    private Process process;
    private StringBuilder output;
    private int mark;

    public Host() { Directory.CreateDirectory(Ueme); }

    public string Ueme { get { return Path.Combine(Dir, "data", "ueme"); } }
    public static string Data(string name) { return Path.Combine(AppContext.BaseDirectory, "data", name); }

    public void Start(params string[] commands) {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll")) {
            WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        foreach (KeyValuePair<string, string> e in Env) psi.Environment[e.Key] = e.Value;
        output = new StringBuilder();
        mark = 0;
        process = Process.Start(psi);
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        Type(commands);
    }

    public void Type(params string[] commands) {
        foreach (string c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    // Waits until the screen shows the text after what the last Expect found; returns what is printed after it.
    public string Expect(string text, int seconds = 15) {
        DateTime deadline = DateTime.Now.AddSeconds(seconds);
        while (true) {
            lock (output) {
                string all = output.ToString();
                int i = all.IndexOf(text, mark, StringComparison.Ordinal);
                if (i >= 0) {
                    mark = i + text.Length;
                    return all.Substring(mark);
                }
                if (DateTime.Now > deadline) Assert.Fail("never shown: " + text + "\n" + all);
            }
            Thread.Sleep(50);
        }
    }

    // Ends the input and waits for the program to end.
    public void Quit() {
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(20000));
        process.WaitForExit();
    }

    public bool Exited(int seconds) { return process.WaitForExit(seconds * 1000); }

    // The files that the program holds open now.
    public List<string> OpenFiles() {
        List<string> files = new List<string>();
        foreach (string fd in Directory.GetFileSystemEntries("/proc/" + process.Id + "/fd")) {
            try { files.Add(File.ResolveLinkTarget(fd, false)?.FullName); } catch (IOException) { }
        }
        return files;
    }

    public static int FreePort() {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Starts the server on a free port, opens the client scene over it and connects the client to the server.
    public void Connect() {
        int port = FreePort();
        Type("set Canvas/InputFieldPortNo " + port, "call Canvas StartServer", "call Canvas ToClient",
            "set Canvas_C/InputFieldTargetIP " + Address, "set Canvas_C/InputFieldPortNo " + port, "call Canvas_C ConnectTo");
        Expect("Canvas/ButtonStart/Text: STOP");
        Expect("Canvas_C/ButtonConnect/Text: STOP");
    }

    // Saves the picture on the RawImage at the path and returns it decoded.
    public ImageResult Picture(string path) {
        string file = Path.Combine(Dir, Guid.NewGuid() + ".jpg");
        Type("save " + path + " " + file);
        for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        return ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlue);
    }

    public void Dispose() {
        if (process != null && !process.HasExited) process.Kill();
        Directory.Delete(Dir, true);
    }
}

public sealed class Device : IDisposable {
    private readonly Process socat;
    private readonly SerialPort peer;
    private readonly StringBuilder got = new StringBuilder();
    public readonly string Port;

    public Device(string dir, string ids = "04D8:EC27:SN1") {
        Port = dir + "/usbA";
        socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + dir + "/usbB");
        for (int i = 0; i < 100 && !File.Exists(dir + "/usbB"); i++) Thread.Sleep(50);
        peer = new SerialPort(dir + "/usbB", 115200);
        peer.Open();
        Setting = ids + "=" + Port;
        new Thread(() => {
            byte[] buf = new byte[256];
            try {
                int n;
                while ((n = peer.BaseStream.Read(buf, 0, buf.Length)) > 0) {
                    lock (got) got.Append(Encoding.ASCII.GetString(buf, 0, n));
                }
            } catch (Exception) {
            }
        }) { IsBackground = true }.Start();
    }

    // SERIAL_USB_DEVICES for the program: this device's IDs and the end that the program opens.
    public string Setting { get; private set; }

    public void Send(string text) { peer.Write(text); }

    public void Send(byte[] bytes) { peer.Write(bytes, 0, bytes.Length); }

    public void Expect(string text) {
        for (int i = 0; i < 200; i++) {
            lock (got) if (got.ToString().Contains(text)) return;
            Thread.Sleep(50);
        }
        Assert.Fail("the device never got: " + text + "\nbut: " + got);
    }

    public void Dispose() {
        peer.Dispose();
        socat.Kill();
    }
}
