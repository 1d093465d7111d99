// Stand-in for IntegrationHub.dll, the SDK of the Beko X30 TR and 300 TR payment terminals, and for the
// terminal behind it. Not the real SDK: it holds only the members that src/Program.cs calls and acts as a
// plain device so that the program runs where no terminal is. The real IntegrationHub.dll replaces it
// (see README.md).
//
// BEKO_INDEX chooses the model (0 = X30 TR, the default; 1 = 300 TR; any other number is a model the
// program does not support). BEKO_KOPMA_MS, when set, disconnects the device that many ms after it
// connects.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace IntegrationHub
{
    public class POSCommunication
    {
        public delegate void DeviceStateCallback(bool isConnected, string id);
        public delegate void SerialInCallback(int type, string value);

        private const string maliNo = "BK00000001";
        private const string kisimlar =
            "{\"sections\":[{\"no\":1,\"name\":\"GIDA\",\"vat\":1},{\"no\":2,\"name\":\"GENEL\",\"vat\":20}]}";
        private static POSCommunication tek;
        private static readonly object tekKilit = new object();

        private readonly object kilit = new object();
        private readonly BlockingCollection<KeyValuePair<int, string>> kuyruk =
            new BlockingCollection<KeyValuePair<int, string>>();
        private readonly JavaScriptSerializer js = new JavaScriptSerializer();
        private SerialInCallback seri;
        private Dictionary<string, object> acikSepet;
        private ArrayList alinanOdemeler;
        private long sepetToplami;
        private long odenen;

        private POSCommunication()
        {
            // Cihaz seri bildirimlerini kendi is parcaciginda, geldikleri sirayla yollar.
            Thread t = new Thread(dagit);
            t.IsBackground = true;
            t.Start();
        }

        public static POSCommunication getInstance(string name)
        {
            lock (tekKilit)
            {
                if (tek == null) tek = new POSCommunication();
                return tek;
            }
        }

        public void setDeviceStateCallback(DeviceStateCallback callback)
        {
            Thread t = new Thread(() =>
            {
                callback(true, maliNo);
                int kopma;
                if (int.TryParse(Environment.GetEnvironmentVariable("BEKO_KOPMA_MS"), out kopma))
                {
                    Thread.Sleep(kopma);
                    callback(false, maliNo);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void setSerialInCallback(SerialInCallback callback)
        {
            seri = callback;
        }

        public int getActiveDeviceIndex()
        {
            int index;
            return int.TryParse(Environment.GetEnvironmentVariable("BEKO_INDEX"), out index) ? index : 0;
        }

        public string getFiscalInfo()
        {
            return kisimlar;
        }

        public int sendBasket(string json)
        {
            Dictionary<string, object> sepet = js.Deserialize<Dictionary<string, object>>(json);
            lock (kilit)
            {
                ArrayList satirlar = sepet.ContainsKey("items") ? sepet["items"] as ArrayList : null;
                if (satirlar == null || satirlar.Count == 0)
                {
                    bildir(1, "{\"status\":1,\"message\":\"sepette urun yok\"}");
                    return 1;
                }
                acikSepet = sepet;
                alinanOdemeler = new ArrayList();
                odenen = 0;
                sepetToplami = 0;
                foreach (Dictionary<string, object> s in satirlar)
                    sepetToplami += Convert.ToInt64(s["price"]) * Convert.ToInt64(s["quantity"]) / 1000;
                if (iptalMi(sepet))
                {
                    bitir(9);
                    return 1;
                }
                ArrayList odemeler = sepet.ContainsKey("paymentItems") ? sepet["paymentItems"] as ArrayList : null;
                if (odemeler != null)
                    foreach (Dictionary<string, object> o in odemeler) odemeAl(o);
                if (alinanOdemeler.Count > 0 && odenen >= sepetToplami) bitir(3);
                else bildir(1, "{\"status\":0}");
            }
            return 1;
        }

        public int sendPayment(string json)
        {
            Dictionary<string, object> odeme = js.Deserialize<Dictionary<string, object>>(json);
            lock (kilit)
            {
                if (acikSepet == null)
                {
                    bildir(10, "{\"status\":1,\"message\":\"acik sepet yok\"}");
                    return 1;
                }
                if (iptalMi(odeme))
                {
                    bitir(9);
                    return 1;
                }
                odemeAl(odeme);
                bildir(10, "{\"status\":0}");
                if (odenen >= sepetToplami) bitir(3);
            }
            return 1;
        }

        private static bool iptalMi(Dictionary<string, object> d)
        {
            return d.ContainsKey("isVoid") && d["isVoid"] is bool && (bool)d["isVoid"];
        }

        private void odemeAl(Dictionary<string, object> o)
        {
            alinanOdemeler.Add(o);
            odenen += Convert.ToInt64(o["amount"]);
        }

        // Satis (3) ya da iptal (9) sonucu: cihazin aldigi sepet ve odemeler.
        private void bitir(int tip)
        {
            Dictionary<string, object> sonuc = new Dictionary<string, object>();
            sonuc["basketID"] = acikSepet.ContainsKey("basketID") ? acikSepet["basketID"] : null;
            sonuc["isVoid"] = tip == 9;
            sonuc["total"] = sepetToplami;
            sonuc["items"] = acikSepet["items"];
            sonuc["paymentItems"] = alinanOdemeler;
            acikSepet = null;
            bildir(tip, js.Serialize(sonuc));
        }

        private void bildir(int tip, string deger)
        {
            kuyruk.Add(new KeyValuePair<int, string>(tip, deger));
        }

        private void dagit()
        {
            foreach (KeyValuePair<int, string> b in kuyruk.GetConsumingEnumerable())
            {
                SerialInCallback geri = seri;
                if (geri != null) geri(b.Key, b.Value);
            }
        }
    }
}
