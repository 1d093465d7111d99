/*
 * Runs a local HTTP listener that passes basket JSON to a point-of-sale device through the
 * POSCommunication instance and returns the device's sale result. Main gets that instance and
 * registers the device-state and serial callbacks on a background thread. It then waits up to 90
 * seconds for a first connection so the fiscal section list can be fetched, and after that serves
 * requests one at a time. The callbacks run outside the request loop and hand their data back
 * through shared static strings, each paired with a ManualResetEvent. sepetGonder resets those
 * events under satisKilit before each send and then blocks on them until the device answers or a
 * timeout expires.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using IntegrationHub;

namespace QuareTec
{
    internal static class Program
    {
        /// <summary>
        /// Loopback-only prefix, so only clients on this machine can reach the listener.
        /// </summary>
        private const string dinleme = "http://127.0.0.1:18079/";
        private static POSCommunication communication;
        /// <summary>
        /// Set only by cihazDurumu on a connect callback; Main waits on it once at startup.
        /// </summary>
        private static readonly ManualResetEvent fiscalHazir = new ManualResetEvent(false);
        /// <summary>
        /// Set by seriGeldi for a type 9 result or a type 3 result that matches beklenenSepet, and
        /// reset before every basket send.
        /// </summary>
        private static readonly ManualResetEvent satisHazir = new ManualResetEvent(false);
        /// <summary>
        /// sepetHazir carries the type 1 basket status and odemeHazir the type 10 payment status;
        /// both are used only on the device index 1 split path.
        /// </summary>
        private static readonly ManualResetEvent sepetHazir = new ManualResetEvent(false);
        private static readonly ManualResetEvent odemeHazir = new ManualResetEvent(false);
        /// <summary>
        /// Held for a whole send-and-wait sequence, so the shared result fields belong to one
        /// basket at a time.
        /// </summary>
        private static readonly object satisKilit = new object();

        private static string sepetDurumJson = "";
        private static string odemeDurumJson = "";

        private static int cihazIndex = -1;  // -1 yok, 0 = X30 TR, 1 = 300 TR
        /// <summary>
        /// Stays 0 until the first connect callback, becomes 1 on connect and returns to 0 on
        /// disconnect.
        /// </summary>
        private static int bagli;
        /// <summary>
        /// Records which serial type (9 or 3) filled satisJson; it is reset to -1 before each send.
        /// </summary>
        private static int satisTip = -1;
        private static string maliNo = "";
        private static string fiscalJson = "";
        private static string fiscalMesaj = "";
        private static string satisJson = "";
        /// <summary>
        /// Volatile because seriGeldi reads it on the callback thread; an empty value turns off the
        /// basketID filter on type 3 results.
        /// </summary>
        private static volatile string beklenenSepet = "";

        [STAThread]
        private static void Main()
        {
            // The library may sit in a lib folder four levels above the executable or next to it;
            // startup stops only when it is found in neither place.
            string kaynak = Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "lib", "IntegrationHub.dll"));
            string yanda = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrationHub.dll");
            if (!File.Exists(kaynak) && !File.Exists(yanda))
            {
                Console.WriteLine("IntegrationHub.dll yok.");
                Console.WriteLine(kaynak);
                return;
            }

            Console.WriteLine("RenvirelOne Beko dinleyici (X30 TR index 0, 300 TR index 1). Sepet yalniz POST /token/basket ile gider.");
            // Must be created before callbackKur runs, because every other method uses this one
            // shared instance.
            communication = POSCommunication.getInstance("TOKEN FINTECH");

            // Registering on a background thread lets Main block on fiscalHazir with a timeout,
            // and IsBackground keeps this thread from holding the process open.
            Thread kurulum = new Thread(callbackKur);
            kurulum.IsBackground = true;
            kurulum.Start();

            // On timeout the listener still starts, but bagli stays 0, so the fiscal and basket
            // endpoints refuse work until a connect callback arrives.
            if (!fiscalHazir.WaitOne(90000))
            {
                Console.WriteLine("90 sn icinde mali kimlik gelmedi. Dinleyici acik, cihaz sonradan baglanabilir.");
            }
            else if (bagli == 1 && (cihazIndex == 0 || cihazIndex == 1))
            {
                Console.WriteLine("mali no: " + maliNo);
                Console.WriteLine("cihaz index: " + cihazIndex);
                // Up to three more fetches, 1.5 s apart. The check before each call skips the
                // fetch when the connect callback already left a section list or a message.
                for (int i = 0; i < 3; i++)
                {
                    if (fiscalJson.IndexOf("\"sections\"") >= 0 || fiscalMesaj.Length > 0) break;
                    fiscalCek();
                    if (fiscalJson.IndexOf("\"sections\"") >= 0 || fiscalMesaj.Length > 0) break;
                    Thread.Sleep(1500);
                }
            }

            HttpListener dinle = new HttpListener();
            dinle.Prefixes.Add(dinleme);
            dinle.IgnoreWriteExceptions = true;
            dinle.Start();
            Console.WriteLine("dinleniyor " + dinleme);

            while (true)
            {
                // GetContext blocks and requests are handled in turn, so a basket request waiting
                // up to five minutes also holds back health and fiscal requests.
                HttpListenerContext ctx = dinle.GetContext();
                string yol = ctx.Request.Url.AbsolutePath;
                string metot = ctx.Request.HttpMethod;
                string cikis = "";
                int kod = 200;
                // Tarayici yerel aga istek atmadan once OPTIONS sorar; izin basliklari her cevapta gider.
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                ctx.Response.Headers.Add("Access-Control-Allow-Private-Network", "true");
                if (metot == "OPTIONS")
                {
                    // Preflight replies end here with an empty 204 and skip the shared write path
                    // below.
                    ctx.Response.StatusCode = 204;
                    ctx.Response.ContentLength64 = 0;
                    ctx.Response.OutputStream.Close();
                    continue;
                }
                if (metot == "GET" && yol == "/token/health")
                {
                    // Answers even while disconnected; before the first connect it reports bagli 0
                    // and index -1.
                    cikis = "{\"bagli\":" + bagli + ",\"mali_no\":\"" + maliNo + "\",\"index\":" + cihazIndex + "}";
                }
                else if (metot == "GET" && yol == "/token/fiscal")
                {
                    // 409 means no device is connected, or its index is neither 0 nor 1.
                    if (bagli != 1 || (cihazIndex != 0 && cihazIndex != 1))
                    {
                        kod = 409;
                        cikis = "{\"bagli\":" + bagli + ",\"index\":" + cihazIndex + "}";
                    }
                    else
                    {
                        // The cached list is reused, and the device is asked again only while the
                        // cache lacks a "sections" key.
                        if (fiscalJson.IndexOf("\"sections\"") < 0) fiscalCek();
                        if (fiscalJson.IndexOf("\"sections\"") < 0)
                        {
                            kod = 409;
                            StringBuilder sb = new StringBuilder();
                            sb.Append("{\"bagli\":1,\"index\":" + cihazIndex + ",\"message\":\"");
                            // Backslashes and quotes are escaped and line breaks become spaces, so
                            // the device message fits inside a JSON string.
                            foreach (char ch in fiscalMesaj)
                            {
                                if (ch == '\\') sb.Append("\\\\");
                                else if (ch == '"') sb.Append("\\\"");
                                else if (ch == '\r') sb.Append(" ");
                                else if (ch == '\n') sb.Append(" ");
                                else sb.Append(ch);
                            }
                            sb.Append("\"}");
                            cikis = sb.ToString();
                        }
                        else
                        {
                            cikis = fiscalJson;
                        }
                    }
                }
                else if (metot == "POST" && yol == "/token/basket")
                {
                    string govde;
                    // The body is always read as UTF-8, whatever charset the request declares.
                    using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        govde = sr.ReadToEnd();
                    // Any exception thrown while parsing, such as a line without a price key, is
                    // turned into status -1 with HTTP 200.
                    try { cikis = sepetGonder(govde); }
                    catch (Exception) { cikis = "{\"status\":-1,\"message\":\"sepet bozuk\"}"; }
                    // sepetGonder returns an empty string only when the sale result did not arrive
                    // in time, and that case maps to 504.
                    if (cikis.Length == 0)
                    {
                        kod = 504;
                        cikis = "{\"message\":\"satis sonucu gelmedi\"}";
                    }
                }
                else
                {
                    kod = 404;
                    cikis = "{\"message\":\"yok\"}";
                }
                // Every branch except OPTIONS ends on this single write path.
                byte[] veri = Encoding.UTF8.GetBytes(cikis);
                ctx.Response.StatusCode = kod;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = veri.Length;
                ctx.Response.OutputStream.Write(veri, 0, veri.Length);
                ctx.Response.OutputStream.Close();
            }
        }

        /// <summary>
        /// Returns a JSON string: a refusal, the device's sale payload, or an empty string on
        /// timeout. It may rewrite prices before sending, and then takes either the split
        /// basket-then-payments path (device index 1) or a single send.
        /// </summary>
        private static string sepetGonder(string sepet)
        {
            if (bagli != 1 || (cihazIndex != 0 && cihazIndex != 1))
            {
                return "{\"message\":\"Beko bagli degil\"}";
            }
            if (sepet == null || sepet.Length == 0)
            {
                return "{\"message\":\"sepet bos\"}";
            }

            // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
            // ArrayList, so the as-casts give null for any other shape.
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> ust = js.Deserialize<Dictionary<string, object>>(sepet);
            ArrayList satirlar = ust.ContainsKey("items") ? ust["items"] as ArrayList : null;
            ArrayList odemeSatirlari = ust.ContainsKey("paymentItems") ? ust["paymentItems"] as ArrayList : null;

            // satirToplami adds raw prices and agirlikBrut adds price × quantity / 1000, with
            // quantity in thousandths. Example: price 2500 with quantity 500 adds 2500 to the
            // first and 1250 to the second.
            long satirToplami = 0;
            long agirlikBrut = 0;
            long odemeToplami = 0;
            if (satirlar != null)
            {
                for (int i = 0; i < satirlar.Count; i++)
                {
                    Dictionary<string, object> s = satirlar[i] as Dictionary<string, object>;
                    if (s == null) continue;
                    long birim = Convert.ToInt64(s["price"]);
                    long miktar = Convert.ToInt64(s["quantity"]);
                    // A zero or negative quantity counts as 1000, which is one whole unit.
                    if (miktar <= 0) miktar = 1000;
                    satirToplami += birim;
                    agirlikBrut += birim * miktar / 1000;
                }
            }
            if (odemeSatirlari != null)
            {
                for (int i = 0; i < odemeSatirlari.Count; i++)
                {
                    Dictionary<string, object> o = odemeSatirlari[i] as Dictionary<string, object>;
                    if (o == null) continue;
                    odemeToplami += Convert.ToInt64(o["amount"]);
                }
            }
            // A rewrite happens when the payments match the plain sum of prices but not the
            // weighted sum, which means prices were given as line totals. Example: price 2500,
            // quantity 500 and payment 2500 give a new unit price of 2500*1000/500 = 5000, and
            // 5000*500/1000 = 2500.
            if (satirlar != null && agirlikBrut != odemeToplami &&
                satirToplami == odemeToplami)
            {
                long yeniDip = 0;
                for (int i = 0; i < satirlar.Count; i++)
                {
                    Dictionary<string, object> s = satirlar[i] as Dictionary<string, object>;
                    if (s == null) continue;
                    long birim = Convert.ToInt64(s["price"]);
                    long miktar = Convert.ToInt64(s["quantity"]);
                    if (miktar <= 0) miktar = 1000;
                    // Integer division truncates. Example: price 1000 with quantity 3000 gives
                    // 333, so yeniDip grows by 333*3000/1000 = 999.
                    long dusuk = miktar == 1000 ? birim : birim * 1000 / miktar;
                    s["price"] = dusuk;
                    yeniDip += dusuk * miktar / 1000;
                }
                // Only a single payment line is set to the new total (999 in the example above);
                // two or more payment lines keep their amounts.
                if (odemeSatirlari != null && odemeSatirlari.Count == 1)
                {
                    Dictionary<string, object> o = odemeSatirlari[0] as Dictionary<string, object>;
                    if (o != null) o["amount"] = yeniDip;
                }
                // The single-send path sends this rewritten text, and the split path serializes
                // ust again later, so both paths see the new prices.
                sepet = js.Serialize(ust);
                Console.WriteLine("sepet birim fiyata cevrildi");
            }
            string beklenen = "";
            if (ust.ContainsKey("basketID") && ust["basketID"] != null)
                beklenen = Convert.ToString(ust["basketID"]);

            // Used only by the single-send path: 300 s when there are several payment lines, 120 s
            // otherwise.
            int olusum = (odemeSatirlari != null && odemeSatirlari.Count > 1) ? 300000 : 120000;
            // Only a JSON boolean true counts; a string "true" leaves isVoid false.
            bool isVoid = ust.ContainsKey("isVoid") && ust["isVoid"] is bool && (bool)ust["isVoid"];

            if (cihazIndex == 1 && (isVoid || (odemeSatirlari != null && odemeSatirlari.Count > 1)))
            {
                List<string> parca = new List<string>();
                if (isVoid)
                {
                    // A void is sent as one payment message rather than as part of the basket.
                    parca.Add("{\"isVoid\":true}");
                }
                else
                {
                    for (int i = 0; i < odemeSatirlari.Count; i++)
                    {
                        Dictionary<string, object> o = odemeSatirlari[i] as Dictionary<string, object>;
                        // A malformed payment line aborts the request before anything is sent to
                        // the device.
                        if (o == null) return "{\"status\":-1,\"message\":\"odeme satiri bozuk\"}";
                        parca.Add(js.Serialize(o));
                    }
                }
                // The basket goes out without payments and with isVoid false; the payments or the
                // void follow as separate messages.
                ust.Remove("paymentItems");
                ust["isVoid"] = false;
                string sepetYalniz = js.Serialize(ust);
                // One 300 s deadline covers every payment and the final sale wait; the basket
                // status has its own 60 s limit.
                DateTime sonZaman = DateTime.Now.AddMilliseconds(300000);
                lock (satisKilit)
                {
                    beklenenSepet = beklenen;
                    // Events and results are cleared before sending, so a signal or payload left
                    // from an earlier sale cannot satisfy these waits.
                    satisHazir.Reset();
                    sepetHazir.Reset();
                    satisJson = "";
                    sepetDurumJson = "";
                    satisTip = -1;
                    int skod = communication.sendBasket(sepetYalniz);
                    Console.WriteLine("300 sendBasket: " + skod);
                    if (skod != 1) return "{\"status\":-1,\"message\":\"sepet yazilmadi\"}";
                    // Index 1 is satisHazir: if a sale result arrives before the basket status, it
                    // is returned directly.
                    int bek = WaitHandle.WaitAny(new WaitHandle[] { sepetHazir, satisHazir }, 60000);
                    if (bek == WaitHandle.WaitTimeout) return "{\"status\":-1,\"message\":\"300 TR sepet cevabi gelmedi\"}";
                    if (bek == 1) return satisJson;
                    // Only a parsed status of 0 counts as acceptance; text that is not a JSON
                    // object, or has no status, counts as -1.
                    Dictionary<string, object> sd = sepetDurumJson.StartsWith("{")
                        ? js.Deserialize<Dictionary<string, object>>(sepetDurumJson) : null;
                    int sOk = (sd != null && sd.ContainsKey("status") && sd["status"] != null)
                        ? Convert.ToInt32(sd["status"]) : -1;
                    if (sOk != 0)
                    {
                        Console.WriteLine("300 sepet red: " + sepetDurumJson);
                        return "{\"status\":-1,\"message\":\"300 TR sepeti kabul etmedi\"}";
                    }
                    for (int i = 0; i < parca.Count; i++)
                    {
                        // Reset for each payment, so the previous payment's status cannot satisfy
                        // this wait.
                        odemeHazir.Reset();
                        odemeDurumJson = "";
                        int pkod = communication.sendPayment(parca[i]);
                        Console.WriteLine("300 sendPayment " + (i + 1) + "/" + parca.Count + ": " + pkod);
                        if (pkod != 1) return "{\"status\":-1,\"message\":\"odeme yazilmadi\"}";
                        // Time left before the shared deadline. Example: 250 s after sonZaman was
                        // set, kalan is about 50000 ms.
                        int kalan = (int)(sonZaman - DateTime.Now).TotalMilliseconds;
                        if (kalan <= 0) return "";
                        int pbek = WaitHandle.WaitAny(new WaitHandle[] { odemeHazir, satisHazir }, kalan);
                        if (pbek == WaitHandle.WaitTimeout) return "";
                        if (pbek == 1) return satisJson;
                        Dictionary<string, object> od = odemeDurumJson.StartsWith("{")
                            ? js.Deserialize<Dictionary<string, object>>(odemeDurumJson) : null;
                        int oOk = (od != null && od.ContainsKey("status") && od["status"] != null)
                            ? Convert.ToInt32(od["status"]) : -1;
                        if (oOk != 0)
                        {
                            Console.WriteLine("300 odeme red: " + odemeDurumJson);
                            return "{\"status\":-1,\"message\":\"300 TR odemeyi kabul etmedi (" + (i + 1) + ". odeme)\"}";
                        }
                    }
                    // After every payment is accepted, the sale result is awaited for whatever
                    // time remains; an empty string becomes 504.
                    int son = (int)(sonZaman - DateTime.Now).TotalMilliseconds;
                    if (son <= 0 || !satisHazir.WaitOne(son)) return "";
                    Console.WriteLine("300 satis tip: " + satisTip);
                    return satisJson;
                }
            }

            lock (satisKilit)
            {
                beklenenSepet = beklenen;
                satisHazir.Reset();
                satisJson = "";
                satisTip = -1;
                // The whole basket, payments included, goes out in one call, followed by a single
                // wait of olusum milliseconds.
                int kod = communication.sendBasket(sepet);
                Console.WriteLine("sendBasket: " + kod);
                if (kod != 1) return "{\"message\":\"sepet yazilmadi\"}";
                if (!satisHazir.WaitOne(olusum)) return "";
                Console.WriteLine("satis tip: " + satisTip);
                return satisJson;
            }
        }

        /// <summary>
        /// Appends one timestamped line to beko.log in a logs folder under the user's local
        /// application data. The folder is created on each call if missing, and the text is written
        /// as UTF-8 without a BOM.
        /// </summary>
        private static void bekoLog(string satir)
        {
            string klasor = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenvirelOne", "logs");
            Directory.CreateDirectory(klasor);
            string dosya = Path.Combine(klasor, "beko.log");
            string kayit = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + satir + Environment.NewLine;
            File.AppendAllText(dosya, kayit, new UTF8Encoding(false));
        }

        /// <summary>
        /// When connected to index 0 or 1, this leaves either a new section list in fiscalJson with
        /// fiscalMesaj cleared, or a non-empty fiscalMesaj. In the second case any earlier
        /// fiscalJson is kept.
        /// </summary>
        private static void fiscalCek()
        {
            if (bagli != 1 || (cihazIndex != 0 && cihazIndex != 1)) return;
            // A null reply is treated as empty, so the checks below always have a string.
            string yeni = communication.getFiscalInfo() ?? "";
            Console.WriteLine("fiscal uzunluk: " + yeni.Length);
            if (yeni.IndexOf("\"sections\"") >= 0)
            {
                fiscalJson = yeni;
                fiscalMesaj = "";
                bekoLog("kisim alindi index=" + cihazIndex + " mali=" + maliNo
                    + " uzunluk=" + yeni.Length);
            }
            else
            {
                fiscalMesaj = "";
                // The reply is parsed only when it mentions "message"; otherwise the fixed
                // fallback text below is used.
                if (yeni.Length > 0 && yeni.IndexOf("\"message\"") >= 0)
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<string, object> r = js.Deserialize<Dictionary<string, object>>(yeni);
                    if (r != null && r.ContainsKey("message") && r["message"] != null)
                        fiscalMesaj = Convert.ToString(r["message"]);
                }
                if (fiscalMesaj.Length == 0)
                    fiscalMesaj = "Beko kısım listesi alınamadı.";
                Console.WriteLine("fiscal sections yok");
                // The full device reply is written to the log alongside the message.
                bekoLog("kisim yok index=" + cihazIndex + " mali=" + maliNo
                    + " mesaj=" + fiscalMesaj + " govde=" + yeni);
            }
        }

        private static void callbackKur()
        {
            // Both callbacks later run on threads other than the request loop and write the shared
            // static fields.
            communication.setDeviceStateCallback(cihazDurumu);
            communication.setSerialInCallback(seriGeldi);
        }

        /// <summary>
        /// A disconnect clears the connection flag and the fiscal cache but keeps maliNo and
        /// cihazIndex. A connect refreshes the device details and fetches sections before setting
        /// fiscalHazir, so Main sees the fetch result once released.
        /// </summary>
        private static void cihazDurumu(bool isConnected, string id)
        {
            if (!isConnected)
            {
                bagli = 0;
                fiscalJson = "";
                fiscalMesaj = "";
                Console.WriteLine("cihaz koptu");
                bekoLog("cihaz koptu");
                return;
            }
            maliNo = id ?? "";
            cihazIndex = communication.getActiveDeviceIndex();
            bagli = 1;
            // Clearing the cache first keeps a section list from an earlier connection from being
            // reused.
            fiscalJson = "";
            fiscalCek();
            fiscalHazir.Set();
        }

        /// <summary>
        /// Routes serial payloads by type to the field and event that sepetGonder waits on; any
        /// other type is only printed.
        /// </summary>
        private static void seriGeldi(int type, string value)
        {
            string gelen = value ?? "";
            Console.WriteLine("serial tip " + type);
            if (type == 1)
            {
                Console.WriteLine("sepet durumu: " + gelen);
                sepetDurumJson = gelen;
                sepetHazir.Set();
                return;
            }
            if (type == 10)
            {
                Console.WriteLine("odeme durumu: " + gelen);
                odemeDurumJson = gelen;
                odemeHazir.Set();
                return;
            }
            if (type == 9)
            {
                // A type 9 result is accepted without checking the basket ID.
                satisTip = 9;
                satisJson = gelen;
                satisHazir.Set();
                return;
            }
            if (type == 3)
            {
                // Payloads shorter than 20 characters are ignored and leave satisHazir unset.
                if (gelen.Length < 20) return;
                // The basket ID only has to appear somewhere in the payload; with no expected ID,
                // any long enough type 3 payload is accepted.
                if (beklenenSepet.Length > 0 && gelen.IndexOf(beklenenSepet) < 0)
                {
                    Console.WriteLine("baska sepet, bu satis degil");
                    return;
                }
                satisTip = 3;
                satisJson = gelen;
                satisHazir.Set();
            }
        }
    }
}
