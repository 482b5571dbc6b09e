// The client scene's jobs (C1–C9 of JOBS.md) not already run through the server's tests.
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class ClientTests {
    [Fact]
    public void C1_StartUp_ShowsHostAddressesAndTheStoredRemoteAddressAndPort() {
        using Host h = new Host();
        // Written before Start, so the address and port that the scene shows at start-up come from
        // this file.
        File.WriteAllText(h.Dir + "/data/config.txt", "ip_remote_address,server.example\ntcp_port_number,50007\n");
        h.Start("call Canvas ToClient");
        h.Expect("Canvas_C/TextHost: " + Dns.GetHostName());
        h.Expect("Canvas_C/DropdownIP/Label: " + Host.Address);
        h.Expect("Canvas_C/InputFieldTargetIP: server.example");
        h.Expect("Canvas_C/InputFieldPortNo: 50007");
    }

    [Fact]
    public void C2_ConnectToRefusesHttpAndBadPortsStoresTheSettingsAndASecondPressDisconnects() {
        using Host h = new Host();
        // An address given as an http URL must be refused by ConnectTo before any connection is
        // tried.
        h.Start("call Canvas ToClient", "set Canvas_C/InputFieldTargetIP http://server.example/", "call Canvas_C ConnectTo");
        h.Expect("server address.");
        // "x" is not a number, so the port check has to fail even though the address is now valid.
        h.Type("set Canvas_C/InputFieldTargetIP " + Host.Address, "set Canvas_C/InputFieldPortNo x", "call Canvas_C ConnectTo");
        h.Expect("Canvas_C/TextMessage: Port number representation is error");
        h.Connect();
        // A successful connect must have stored the address in config.txt.
        Assert.Contains("ip_remote_address," + Host.Address, File.ReadAllText(h.Dir + "/data/config.txt"));
        h.Type("call Canvas_C ConnectTo");
        h.Expect("Canvas_C/ButtonConnect/Text: Connect");
        h.Expect("Canvas/ButtonStart/Text: Start");
    }

    [Fact]
    public void C4_TheUmhElementsOfAPageBecomeCommandFilesAndButtons() {
        using Host h = new Host();
        HttpListener web = new HttpListener();
        int port = 0;
        // Ports are tried from 50300 upward until one is free. A failed Start is followed by a new
        // listener, because Prefixes.Add would otherwise keep every failed prefix on the old one.
        for (port = 50300; ; port++) {
            web.Prefixes.Add("http://localhost:" + port + "/");
            try { web.Start(); break; } catch (HttpListenerException) { web = new HttpListener(); }
        }
        // GetContext is called once, so the page can be fetched only once per test.
        Task.Run(() => {
            HttpListenerContext c = web.GetContext();
            // Two UMH paragraphs give two buttons. The spaces around " S0100 " must be trimmed, as
            // the file checked below holds "S0100".
            byte[] page = Encoding.ASCII.GetBytes("<p id=\"UMH01\">Lamp on\n S0100 </p><p id=\"UMH02\">Off\nS0000</p>");
            c.Response.OutputStream.Write(page, 0, page.Length);
            c.Response.Close();
        });
        // An address without http must be refused by do_GetHtmlData.
        h.Start("call Canvas ToClient", "set Canvas_C/InputFieldTargetIP server.example", "call Canvas_C do_GetHtmlData");
        h.Expect("Canvas_C/TextMessage: Enter the URL of http ~");
        h.Type("set Canvas_C/InputFieldTargetIP http://localhost:" + port + "/ume/page.html", "call Canvas_C do_GetHtmlData");
        h.Expect("Canvas_C/TextMessage: Got the data of 2 buttons.");
        h.Type("show");
        h.Expect("gui: Lamp on");
        Assert.Equal("Lamp on,0,700,200,50\nS0100\n", File.ReadAllText(h.Ueme + "/page.01.umh"));
        web.Stop();
    }

    [Fact]
    public void C7_C8_WithoutAConnectionOrACameraThePicturesAreRefused() {
        using Host h = new Host();
        h.Start("call Canvas ToClient", "call Canvas_C send_picture");
        h.Expect("Canvas_C/TextMessage: connect to server");
        h.Connect();
        h.Type("call Canvas_C send_picture");
        h.Expect("Canvas_C/TextMessage: Check the camera");
        // This message is expected on Canvas, not Canvas_C.
        h.Type("call Canvas_C recive_take_picture");
        h.Expect("Canvas/TextMessage: Check the camera");
    }
}
