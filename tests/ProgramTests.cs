using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Each test starts Program.exe under mono on its own port 18079, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Holds one running program for one test. The output handlers run on other threads, so every read
/// and write of the collected text locks it.
/// </summary>
public sealed class Dinleyici : IDisposable
{
    private readonly Process islem;
    private readonly ManualResetEventSlim hazir = new ManualResetEventSlim(false);
    private readonly StringBuilder cikti = new StringBuilder();
    private readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18079/") };
    /// <summary>
    /// Passed as XDG_DATA_HOME, so the program's log lands under a folder unique to this instance,
    /// which the tests read and Dispose removes.
    /// </summary>
    public readonly string VeriKlasoru = Path.Combine(Path.GetTempPath(), "beko-test-" + Guid.NewGuid().ToString("N"));

    public Dinleyici(string index, string kopmaMs = null)
    {
        // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/Program.exe
        DirectoryInfo cikis = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Four parents up from .../tests/bin/Debug/net10.0 is the repository root, and
        // cikis.Parent.Name ("Debug") picks the matching src build.
        string exe = Path.Combine(cikis.Parent.Parent.Parent.Parent.FullName, "src", "bin", cikis.Parent.Name, "net48", "Program.exe");
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.Environment["BEKO_INDEX"] = index;
        psi.Environment["XDG_DATA_HOME"] = VeriKlasoru;
        // Left unset when no value is given, so the device stays connected for the whole test.
        if (kopmaMs != null) psi.Environment["BEKO_KOPMA_MS"] = kopmaMs;
        islem = new Process { StartInfo = psi };
        islem.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) return;
            lock (cikti) cikti.AppendLine(e.Data);
            if (e.Data.StartsWith("dinleniyor")) hazir.Set();
        };
        islem.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (cikti) cikti.AppendLine(e.Data); };
        islem.Start();
        // Both streams are read asynchronously so that a full stdout or stderr pipe cannot stall
        // the program.
        islem.BeginOutputReadLine();
        islem.BeginErrorReadLine();
        // A constructor that throws never reaches the using's Dispose, so it cleans up itself
        // before failing, with the output so far in the message.
        if (!hazir.Wait(30000)) { Dispose(); Assert.Fail("dinleniyor gelmedi:\n" + Cikti); }
    }

    public string Cikti { get { lock (cikti) return cikti.ToString(); } }

    /// <summary>
    /// Sends synchronously. The path is relative to BaseAddress, a null body sends no content, and
    /// the response is returned too for header checks.
    /// </summary>
    public (HttpStatusCode kod, string govde, HttpResponseMessage cevap) Cagir(HttpMethod metot, string yol, string govde = null)
    {
        HttpRequestMessage istek = new HttpRequestMessage(metot, yol);
        if (govde != null) istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
        HttpResponseMessage cevap = http.Send(istek);
        return (cevap.StatusCode, cevap.Content.ReadAsStringAsync().Result, cevap);
    }

    /// <summary>
    /// Safe to call twice, as Satis300IkiOdemeyle does. WaitForExit without a timeout also waits
    /// for the redirected output to be fully read.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
        if (!islem.HasExited) islem.Kill(true);
        islem.WaitForExit();
        if (Directory.Exists(VeriKlasoru)) Directory.Delete(VeriKlasoru, true);
    }
}

public class ProgramTests
{
    [Fact]
    public void Saglik()
    {
        using var d = new Dinleyici("0");
        var r = d.Cagir(HttpMethod.Get, "token/health");
        Assert.Equal(HttpStatusCode.OK, r.kod);
        Assert.Equal("{\"bagli\":1,\"mali_no\":\"BK00000001\",\"index\":0}", r.govde);
        // Cevabi beklemeden baglantiyi kesen istemci dinleyiciyi dusurmez.
        using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            s.Connect("127.0.0.1", 18079);
            // A zero linger timeout makes the close send a reset right after the request, so the
            // program meets a dropped client while it answers.
            s.LingerState = new LingerOption(true, 0);
            s.Send(Encoding.ASCII.GetBytes("GET /token/health HTTP/1.1\r\nHost: 127.0.0.1:18079\r\n\r\n"));
        }
        // Gives the program time to handle the reset before it must still answer.
        Thread.Sleep(500);
        Assert.Equal(HttpStatusCode.OK, d.Cagir(HttpMethod.Get, "token/health").kod);
    }

    [Fact]
    public void KisimlarGelir()
    {
        using var d = new Dinleyici("1");
        var r = d.Cagir(HttpMethod.Get, "token/fiscal");
        Assert.Equal(HttpStatusCode.OK, r.kod);
        Assert.StartsWith("{\"sections\":[", r.govde);
    }

    [Fact]
    public void X30TartiliSatirBirimFiyatlaSatilir()
    {
        using var d = new Dinleyici("0");
        // Stub total is price*quantity/1000. With Elma at 5000: 5000*500/1000 + 1000*1000/1000 =
        // 3500, which equals the payment, so the sale completes. At 2500 the total would be 2250.
        var r = d.Cagir(HttpMethod.Post, "token/basket",
            "{\"basketID\":\"S1\",\"items\":[{\"name\":\"Elma\",\"price\":2500,\"quantity\":500},{\"name\":\"Su\",\"price\":1000,\"quantity\":1000}]," +
            "\"paymentItems\":[{\"type\":1,\"amount\":3500}]}");
        Assert.Equal(HttpStatusCode.OK, r.kod);
        Assert.Contains("\"basketID\":\"S1\",\"isVoid\":false,\"total\":3500", r.govde);
        Assert.Contains("{\"name\":\"Elma\",\"price\":5000,\"quantity\":500}", r.govde);
    }

    [Fact]
    public void Satis300IkiOdemeyle()
    {
        using var d = new Dinleyici("1");
        // Total 1000*2000/1000 = 2000 matches 1500+500. The expected output line shows the second
        // of the two payments going through sendPayment.
        var r = d.Cagir(HttpMethod.Post, "token/basket",
            "{\"basketID\":\"S2\",\"items\":[{\"name\":\"Su\",\"price\":1000,\"quantity\":2000}]," +
            "\"paymentItems\":[{\"type\":1,\"amount\":1500},{\"type\":2,\"amount\":500}]}");
        Assert.Equal(HttpStatusCode.OK, r.kod);
        Assert.Contains("\"basketID\":\"S2\",\"isVoid\":false", r.govde);
        Assert.Contains("\"paymentItems\":[{\"type\":1,\"amount\":1500},{\"type\":2,\"amount\":500}]", r.govde);
        d.Dispose(); // ciktinin sonuna kadar okunmasi icin
        Assert.Contains("300 sendPayment 2/2: 1", d.Cikti);
    }

    [Fact]
    public void Iptal300()
    {
        using var d = new Dinleyici("1");
        var r = d.Cagir(HttpMethod.Post, "token/basket",
            "{\"basketID\":\"S3\",\"items\":[{\"name\":\"Su\",\"price\":1000,\"quantity\":1000}],\"isVoid\":true}");
        Assert.Equal(HttpStatusCode.OK, r.kod);
        Assert.Contains("\"basketID\":\"S3\",\"isVoid\":true", r.govde);
    }

    [Fact]
    public void OnUcusVeBilinmeyenYol()
    {
        using var d = new Dinleyici("0");
        // A preflight gets 204 with the private-network header, and an unknown path gets 404 with
        // a JSON message and the open CORS origin.
        var r = d.Cagir(HttpMethod.Options, "token/basket");
        Assert.Equal(HttpStatusCode.NoContent, r.kod);
        Assert.Equal("true", string.Join("", r.cevap.Headers.GetValues("Access-Control-Allow-Private-Network")));
        r = d.Cagir(HttpMethod.Get, "token/yok");
        Assert.Equal(HttpStatusCode.NotFound, r.kod);
        Assert.Equal("{\"message\":\"yok\"}", r.govde);
        Assert.Equal("*", string.Join("", r.cevap.Headers.GetValues("Access-Control-Allow-Origin")));
    }

    [Fact]
    public void KopmaBagliyiSifirlarVeLogaYazilir()
    {
        // The stub reports a disconnect 1000 ms after connecting.
        using var d = new Dinleyici("0", "1000");
        DateTime son = DateTime.Now.AddSeconds(15);
        // Polls every 200 ms for at most 15 s. If the device never drops, the loop ends anyway and
        // the asserts below fail.
        while (d.Cagir(HttpMethod.Get, "token/health").govde.StartsWith("{\"bagli\":1") && DateTime.Now < son)
            Thread.Sleep(200);
        var r = d.Cagir(HttpMethod.Get, "token/fiscal");
        Assert.Equal(HttpStatusCode.Conflict, r.kod);
        Assert.Equal("{\"bagli\":0,\"index\":0}", r.govde);
        string log = File.ReadAllText(Path.Combine(d.VeriKlasoru, "RenvirelOne", "logs", "beko.log"));
        Assert.Contains("kisim alindi index=0 mali=BK00000001", log);
        Assert.Contains("cihaz koptu", log);
    }

    [Fact]
    public void BosVeBozukSepet()
    {
        using var d = new Dinleyici("0");
        // An empty body, then an item without quantity.
        Assert.Equal("{\"message\":\"sepet bos\"}", d.Cagir(HttpMethod.Post, "token/basket", "").govde);
        Assert.Equal("{\"status\":-1,\"message\":\"sepet bozuk\"}",
            d.Cagir(HttpMethod.Post, "token/basket", "{\"items\":[{\"name\":\"Su\",\"price\":1000}]}").govde);
    }

    [Fact]
    public void DesteklenmeyenCihaz()
    {
        // Index 2 is a connected device of a model the program rejects, so fiscal gives 409 with
        // bagli 1 and a basket is refused as not connected.
        using var d = new Dinleyici("2");
        var r = d.Cagir(HttpMethod.Get, "token/fiscal");
        Assert.Equal(HttpStatusCode.Conflict, r.kod);
        Assert.Equal("{\"bagli\":1,\"index\":2}", r.govde);
        Assert.Equal("{\"message\":\"Beko bagli degil\"}",
            d.Cagir(HttpMethod.Post, "token/basket", "{\"items\":[]}").govde);
    }

    [Fact]
    public void Reddedilen300Sepet()
    {
        using var d = new Dinleyici("1");
        // With no items the stub replies status 1 "sepette urun yok" before it looks at isVoid,
        // and the program reports this as status -1.
        var r = d.Cagir(HttpMethod.Post, "token/basket", "{\"basketID\":\"S4\",\"items\":[],\"isVoid\":true}");
        Assert.Equal("{\"status\":-1,\"message\":\"300 TR sepeti kabul etmedi\"}", r.govde);
    }
}
