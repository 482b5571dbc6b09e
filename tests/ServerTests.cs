// The server scene's jobs (S1–S13 of JOBS.md), each run through the start as a user runs it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StbImageSharp;
using Xunit;

public class ServerTests {
    [Fact]
    public void S1_StartUp_RestoresSettingsFillsDefaultsAndShowsHostAddressesAndPort() {
        using Host h = new Host();
        // Index 99 is out of range for the address list, so the saved config is expected to hold 0
        // instead.
        File.WriteAllText(h.Dir + "/data/config.txt", "tcp_port_number,50123\nip_local_idx,99\n");
        h.Start();
        h.Expect("Canvas/TextHost: " + Dns.GetHostName());
        h.Expect("Canvas/DropdownIP/Label: " + Host.Address);
        h.Expect("Canvas/InputFieldPortNo: 50123");
        // A port that is not a number must be refused with a message and must not start the
        // server.
        h.Type("set Canvas/InputFieldPortNo x", "call Canvas StartServer");
        h.Expect("Canvas/TextMessage: Port number representation is error");
        h.Connect();
        h.Quit();
        string config = File.ReadAllText(h.Dir + "/data/config.txt");
        Assert.Contains("usb_auto_flag,False", config);
        Assert.Contains("ip_local_idx,0", config);
        Assert.Contains("usb_vendorID,04D8", config);
        Assert.Contains("usb_productID,EC27", config);
    }

    [Fact]
    public void S2_ServerTakesOneClientAndASecondPressStopsIt() {
        using Host h = new Host();
        h.Start();
        h.Connect();
        // With a client connected, a second press stops the server and sends the client back to
        // Connect.
        h.Type("call Canvas StartServer");
        h.Expect("Canvas/ButtonStart/Text: Start");
        h.Expect("Canvas_C/ButtonConnect/Text: Connect");
        h.Type("call Canvas StartServer");
        h.Expect("Canvas/ButtonStart/Text: STOP");
    }

    [Fact]
    public void S2_AClientThatClosesInsideAFileOrASoundBlockIsLetGo() {
        using Host h = new Host();
        int port = Host.FreePort();
        h.Start("set Canvas/InputFieldPortNo " + port);
        foreach (string head in new[] { "fa.jpg 100", "Baudio 16384" }) {
            h.Type("call Canvas StartServer");
            h.Expect("Canvas/ButtonStart/Text: STOP");
            using (TcpClient c = new TcpClient(Host.Address, port)) {
                // Each head announces more bytes than follow (100 for the file, 16384 for the
                // sound), and the client then closes. The server has to notice the close in the
                // middle of the block.
                c.GetStream().Write(Encoding.ASCII.GetBytes(head + "\r\n0123456789"));
            }
            h.Expect("Canvas/TextMessage: TCP receive stream closed");
            h.Expect("Canvas/ButtonStart/Text: Start");
        }
    }

    [Fact]
    public void S3_C3_AMessageFromTheClientAppearsInTheServersInputFieldRec() {
        using Host h = new Host();
        h.Start();
        h.Connect();
        h.Type("set Canvas_C/InputFieldSnd hello server", "call Canvas_C SendMessage");
        h.Expect("Canvas/InputFieldRec: \\nhello server");
    }

    [Fact]
    public void S4_C5_ARemoteButtonSendsItsCommandFileWhoseLinesReachTheDevice() {
        using Host h = new Host();
        using Device d = new Device(h.Dir);
        File.WriteAllText(h.Ueme + "/a.umh", "Lamp,100,200,200,50\r\nS0100\r\nR0200\r\n");
        // The command line X0100 makes bad.umh fail on both sides. The device must still receive
        // Lamp's lines afterwards.
        File.WriteAllText(h.Ueme + "/bad.umh", "Bad,100,300,200,50\r\nX0100\r\n");
        File.WriteAllText(h.Ueme + "/ueme_dir.txt", "a.umh\r\nbad.umh\r\n");
        h.Env["SERIAL_USB_DEVICES"] = d.Setting;
        h.Start("call My_USB OnClick_USB_Open");
        h.Connect();
        h.Type("show");
        h.Expect("gui: Lamp");
        h.Type("gui Lamp");
        d.Expect("S0100\r\nR0200\r\n");
        h.Type("gui Bad");
        h.Expect("Canvas/TextMessage: Receive data format error");
        h.Type("call Canvas/bad.umh PointerUp");
        h.Expect("Canvas/TextMessage: Transmission data format error");
        h.Type("gui Lamp");
        // The device output accumulates, so both sends of Lamp appear in order.
        d.Expect("S0100\r\nR0200\r\nS0100\r\nR0200\r\n");
    }

    [Fact]
    public void S5_C7_TheClientsPictureIsShownOnTheServerAndFramedOnTheClient() {
        using Host h = new Host();
        h.Env["UNITY_WEBCAM"] = Host.Data("cam.png");
        h.Start("call MyWebCamera ChangeCamera");
        h.Expect("Canvas/ButtonCamera/Text: Off Camera");
        h.Connect();
        h.Type("call Canvas_C send_picture");
        h.Expect("Create File:[picture.jpg]");
        h.Type("wait 0.3");
        StbImageSharp.ImageResult server = h.Picture("Canvas/RawImage");
        Assert.Equal(64, server.Width);
        StbImageSharp.ImageResult client = h.Picture("Canvas_C/RawImage");
        // This is the first of the three bytes of the bottom-left pixel: row Height - 1, column 0,
        // at 3 bytes per pixel.
        int corner = ((client.Height - 1) * client.Width) * 3;
        Assert.True(client.Data[corner] < 80 && client.Data[corner + 1] > 180 && client.Data[corner + 2] > 180);
    }

    [Fact]
    public void S6_C6_C8_ThePictureRequestReturnsTheServersCameraPictureToTheClient() {
        using Host h = new Host();
        h.Env["UNITY_WEBCAM"] = Host.Data("cam.png");
        h.Start("call MyWebCamera ChangeCamera", "call MyWebCamera doRoate");
        h.Expect("Canvas/ButtonCamera/Text: Off Camera");
        h.Connect();
        h.Type("call Canvas_C recive_take_picture");
        h.Expect("setDisplay file:serverpicture.jpg");
        StbImageSharp.ImageResult picture = h.Picture("Canvas_C/RawImage");
        Assert.Equal(48, picture.Width);
        Assert.Equal(64, picture.Height);
    }

    [Fact]
    public void S7_MicrophoneBuffersGoToTheOtherSideAndArePlayed() {
        using Host h = new Host();
        h.Env["UNITY_MIC"] = Host.Data("mic.wav");
        h.Start("call My_Sound do_on_off_mic_system");
        h.Connect();
        h.Expect("AudioSource.Play: 32000 samples, peak 0.48", 20);
    }

    [Fact]
    public void S7_TheFirstSoundBlockHoldsTheSamplesJustRecorded() {
        using Host h = new Host();
        int port = Host.FreePort();
        h.Env["UNITY_MIC"] = Host.Data("mic.wav");
        h.Start("set Canvas/InputFieldPortNo " + port, "call Canvas StartServer");
        h.Expect("Canvas/ButtonStart/Text: STOP");
        using TcpClient c = new TcpClient(Host.Address, port) { ReceiveTimeout = 15000 };
        Stream s = c.GetStream();
        h.Type("wait 0.5", "call My_Sound do_on_off_mic_system");
        StringBuilder head = new StringBuilder();
        // The head is read byte by byte up to the line feed, so the carriage return of the CRLF
        // ending stays in the text. End of stream (-1) also stops the loop.
        for (int b; (b = s.ReadByte()) != '\n' && b != -1; ) head.Append((char)b);
        Assert.Equal("Baudio 16384\r", head.ToString());
        byte[] block = new byte[16384];
        s.ReadExactly(block);
        float[] samples = new float[4096];
        // The block is 16384 bytes of 4-byte floats, so it fills exactly 4096 samples.
        Buffer.BlockCopy(block, 0, samples, 0, block.Length);
        // More than 3500 of the 4096 samples must be non-zero, so the first block carries recorded
        // sound rather than silence.
        Assert.True(samples.Count(v => v != 0) > 3500);
    }

    [Fact]
    public void S8_MicrophoneChoiceStepsThroughTheDevices() {
        using (Host h = new Host()) {
            h.Start("call My_Sound do_on_off_mic_system");
            h.Expect("Canvas/ButtonSound/Text: [NOT MIC]");
        }
        using (Host h = new Host()) {
            h.Env["UNITY_MIC"] = Host.Data("mic.wav");
            h.Start("call My_Sound do_on_off_mic_system");
            h.Expect("Canvas/ButtonSound/Text: [mic.wav]\\nChange MIC");
            h.Type("call My_Sound do_on_off_mic_system");
            h.Expect("Canvas/ButtonSound/Text: [NOT MIC]\\nChange MIC");
        }
    }

    [Fact]
    public void S9_CameraShowsItsPictureRotatesAndTurnsOff() {
        using Host h = new Host();
        h.Env["UNITY_WEBCAM"] = Host.Data("cam.png");
        h.Start("call MyWebCamera ChangeCamera");
        h.Expect("Canvas/TextMessage: Camera:cam.png");
        h.Expect("Canvas/ButtonCamera/Text: Off Camera");
        h.Type("wait 0.3");
        ImageResult upright = h.Picture("Canvas/RawImage");
        h.Type("call MyWebCamera doRoate", "wait 0.3");
        ImageResult picture = h.Picture("Canvas/RawImage");
        // One quarter turn swaps the 64 × 48 picture to 48 wide and 64 high.
        Assert.Equal(48, picture.Width);
        Assert.Equal(64, picture.Height);
        h.Type("call MyWebCamera doRoate", "wait 0.3");
        // Two quarter turns from the upright picture make a half turn.
        AssertHalfTurnOf(upright, h.Picture("Canvas/RawImage"));
        h.Type("call MyWebCamera doRoate", "wait 0.3");
        // Three quarter turns are a half turn from the first turned picture.
        AssertHalfTurnOf(picture, h.Picture("Canvas/RawImage"));
        h.Type("call MyWebCamera ChangeCamera");
        h.Expect("Canvas/ButtonCamera/Text: On Camera");
    }

    // Each quarter of the camera picture has its own colour: the quarters at the top are compared with the opposite ones.
    private static void AssertHalfTurnOf(ImageResult a, ImageResult b) {
        Assert.Equal(a.Width, b.Width);
        // The points sit at a quarter and three quarters of the width and a quarter of the height,
        // inside the two top quarters.
        foreach (int x in new[] { a.Width / 4, a.Width * 3 / 4 }) {
            int y = a.Height / 4;
            for (int c = 0; c < 3; c++) {
                // A half turn moves pixel (x, y) to (Width - 1 - x, Height - 1 - y). The ±40 range
                // allows small colour differences between the pictures.
                Assert.InRange(b.Data[((b.Height - 1 - y) * b.Width + b.Width - 1 - x) * 3 + c] - a.Data[(y * a.Width + x) * 3 + c], -40, 40);
            }
        }
    }

    [Fact]
    public void S10_DeviceLinesReachInputFieldRecAndTheClientAndAnAdcBlockBecomesABinFile() {
        using Host h = new Host();
        using Device d = new Device(h.Dir);
        h.Env["SERIAL_USB_DEVICES"] = d.Setting;
        h.Start("call My_USB OnClick_USB_Open");
        h.Connect();
        d.Send("TEMP 21\r\n");
        h.Expect("Canvas/InputFieldRec: \\nTEMP 21");
        h.Expect("Canvas_C/InputFieldRec: \\nTEMP 21");
        // The count 0002 yields four data bytes, and 0001 below yields the two bytes "ab".
        d.Send(Encoding.ASCII.GetBytes("\r\nADC_START01\r\n0002\r\n\x01\x02\x03\x04\r\n"));
        h.Expect("ADC_START01.bin: create file");
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(h.Ueme + "/ADC_START01.bin"));
        // A name that climbs out with "../" is refused. Only its last part appears in the message.
        d.Send(Encoding.ASCII.GetBytes("\r\nADC_START/../../x\r\n0001\r\nab\r\n"));
        h.Expect("x.bin: invalid file name");
    }

    [Fact]
    public void S11_UsbSettingsAreStoredAndTheAutoFlagOpensTheDeviceAfterARestart() {
        using Host h = new Host();
        using Device d = new Device(h.Dir, "1A2B:3C4D:SN9");
        h.Env["SERIAL_USB_DEVICES"] = d.Setting;
        // The ids are typed in lower case and are expected back in upper case, both in the config
        // and in the field after a restart.
        h.Start("call Canvas/Panel_USB SetActive True", "set Canvas/Panel_USB/InputFieldVendorID 1a2b",
            "set Canvas/Panel_USB/InputFieldProductID 3c4d", "set Canvas/Panel_USB/ToggleAuto true", "call My_USB OnClick_USB_Set");
        h.Quit();
        string config = File.ReadAllText(h.Dir + "/data/config.txt");
        Assert.Contains("usb_auto_flag,True", config);
        Assert.Contains("usb_vendorID,1A2B", config);
        h.Start();
        h.Expect("Canvas/Panel_USB/InputFieldProductID: 3C4D");
        h.Expect("usb_port :Open実行をした。:True", 20);
        d.Send("AUTO\r\n");
        h.Expect("Canvas/InputFieldRec: \\nAUTO");
    }

    [Fact]
    public void S12_ListSavesUseAndLabelsAndAnEmptiedLabelDeletesItsFile() {
        using Host h = new Host();
        File.WriteAllText(h.Ueme + "/a.umh", "A,100,200,200,50\r\nS01\r\n");
        // b.umh has a shorter head and is not in ueme_dir.txt. Listing it must not leave the file
        // open.
        File.WriteAllText(h.Ueme + "/b.umh", "B,100,300\r\nS02\r\n");
        File.WriteAllText(h.Ueme + "/ueme_dir.txt", "a.umh\r\n");
        h.Start("call Canvas/Panel_SelectFile OnClick_LIST", "show");
        h.Expect("Canvas/Panel_SelectFile/Scroll_Files/b.umh/InputField: B");
        Assert.DoesNotContain(h.OpenFiles(), f => f != null && f.EndsWith("/b.umh"));
        // Emptying a's label must delete a.umh. Ticking b puts it alone in ueme_dir.txt, and the
        // second EXEC renames it to Bea.
        h.Type("set Canvas/Panel_SelectFile/Scroll_Files/b.umh/Toggle true", "set Canvas/Panel_SelectFile/Scroll_Files/b.umh/InputField Bee",
            "set Canvas/Panel_SelectFile/Scroll_Files/a.umh/InputField", "call Canvas/Panel_SelectFile OnClick_EXEC",
            "call Canvas/Panel_SelectFile OnClick_LIST", "set Canvas/Panel_SelectFile/Scroll_Files/b.umh/InputField Bea",
            "call Canvas/Panel_SelectFile OnClick_EXEC");
        h.Quit();
        Assert.False(File.Exists(h.Ueme + "/a.umh"));
        Assert.Equal("b.umh", File.ReadAllText(h.Ueme + "/ueme_dir.txt").Trim());
        h.Start("show");
        h.Expect("Canvas/b.umh/Text: Bea");
    }

    [Fact]
    public void S12_MoveDragsWithinTheScreenAndResizesAndExecSaysWhenUsbIsClosed() {
        using Host h = new Host();
        File.WriteAllText(h.Ueme + "/a.umh", "A,100,200,200,50\r\nS01\r\n");
        File.WriteAllText(h.Ueme + "/ueme_dir.txt", "a.umh\r\n");
        // The drag goes far past the screen, so the saved position is the clamped one. The second
        // drag resizes the width from 200 to 300.
        h.Start("call Canvas/Panel_SelectFile OnClick_MOVE", "call Canvas/Panel_SelectFile OnChange_checkM true",
            "call Canvas/a.umh PointerDown", "mouse 3000 3000", "wait 0.2", "call Canvas/a.umh PointerUp",
            "call Canvas/Panel_SelectFile OnChange_checkM false", "call Canvas/Panel_SelectFile OnChange_checkS true",
            "call Canvas/a.umh PointerDown", "mouse 3100 2800", "wait 0.2", "call Canvas/a.umh PointerUp",
            "call Canvas/Panel_SelectFile OnClick_EXEC", "call Canvas/a.umh PointerUp");
        h.Expect("Canvas/TextMessage: Not connected to USB");
        h.Quit();
        Assert.StartsWith("A,1890,1050,300,50\n", File.ReadAllText(h.Ueme + "/a.umh"));
    }

    [Fact]
    public void S12_ButtonsOutsideTheScreenAreMovedInsideAndSavedThere() {
        using Host h = new Host();
        File.WriteAllText(h.Ueme + "/a.umh", "A,1800,2000,200,50\r\nS01\r\n");
        File.WriteAllText(h.Ueme + "/ueme_dir.txt", "a.umh\r\n");
        h.Start("call Canvas/Panel_SelectFile OnClick_MOVE", "call Canvas/Panel_SelectFile OnClick_EXEC");
        h.Quit();
        Assert.StartsWith("A,1670,980,200,50\n", File.ReadAllText(h.Ueme + "/a.umh"));
    }

    [Fact]
    public void S13_C9_ToClientOpensTheClientSceneAndToServerGoesBack() {
        using Host h = new Host();
        h.Start("call Canvas ToClient", "call Canvas_C ctrl_panel_menu", "show");
        h.Expect("Canvas_C/PanelMenu/Text: Menu");
        // The second ToServer finds no Canvas_C, because the first one already left the client
        // scene.
        h.Type("set Canvas_C/InputFieldRec abc", "call Canvas_C clear_InputFieldRec", "call Canvas_C ToServer", "call Canvas_C ToServer");
        h.Expect("Canvas_C/InputFieldRec: \n");
        h.Expect("call Canvas_C ToServer: no object Canvas_C");
        h.Type("call Canvas ToClient", "call Canvas_C ApplicationQuit");
        h.Expect("Canvas_C/TextHost");
        Assert.True(h.Exited(10));
    }
}
