/*
 * Resolves uploads still marked 'Sonuç bekleniyor' in the local SQLite table by polling the
 * Hepsiburada listing API once per distinct store and upload pair. Pending groups are read first,
 * store credentials are fetched in one call, and then each group is re-read for its SKUs, queried
 * over HTTP and, once finished, written back in a single batch. The store string in '[name, id]'
 * form links the DB rows, the credential dictionary and the merchant id used in the request URL.
 * Groups that are still processing or whose query fails stay pending in the table, so a later call
 * retries them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Veritabanındaki "Sonuç bekleniyor" satırları için Hepsiburada'nın asenkron
        /// yükleme sonuçlarını (stock-uploads / price-uploads) sorgular ve çözüldükçe DB'ye yazar.
        /// Sonuçtaki <c>errors</c> ve <c>priceValidations</c> dizileri merchantSku'ya göre
        /// eşleştirilir; eşleşmeyen her SKU, yükleme tümüyle reddedilmediyse hatasız sayılır.
        ///
        /// Akış:
        ///  1) Bekleyen (magaza, upload_id, islem) gruplarını topla.
        ///  2) Mağazaların Hepsiburada anahtarlarını bir kez al.
        ///  3) Her grubu sorgula; tamamlanmışsa yükleme kapısını kapat ve
        ///     satırların sonucunu DB'ye yaz.
        /// </summary>
        /// <returns>(çözülen grup sayısı, hâlâ bekleyen grup sayısı)</returns>
        public async Task<Tuple<int, int>> HbBekleyenleriCozAsync(System.Windows.Forms.RichTextBox log, System.Threading.CancellationToken ct)
        {
            // Table preparation runs before the first query against hb_esitleme_sonuc.
            Services.HepsiburadaEsitlemeDb.TablolariHazirla();
            // DISTINCT makes each (magaza, upload_id, islem) combination one group, so rows
            // sharing an upload collapse into one API query.
            var bekleyenler = new List<Tuple<string, string, string>>(); // (magaza, upload_id, islem)
            using (var c = new System.Data.SQLite.SQLiteConnection(Services.HepsiburadaEsitlemeDb.Baglanti))
            {
                c.Open();
                using (var cm = new System.Data.SQLite.SQLiteCommand(
                    "SELECT DISTINCT magaza, upload_id, islem FROM hb_esitleme_sonuc " +
                    "WHERE durum = 'Sonuç bekleniyor' AND upload_id IS NOT NULL AND upload_id <> '';", c))
                using (var r = cm.ExecuteReader())
                    while (r.Read())
                        bekleyenler.Add(Tuple.Create(
                            r["magaza"]?.ToString() ?? "",
                            r["upload_id"]?.ToString() ?? "",
                            r["islem"]?.ToString() ?? "STOK"));
            }
            // With nothing pending, the method returns (0, 0) without logging or making any
            // network call.
            if (bekleyenler.Count == 0) return Tuple.Create(0, 0);
            EsitlemeLog(log, "[HB] " + bekleyenler.Count + " bekleyen gönderim sorgulanıyor...");

            // 1) Bekleyen mağazaların anahtarlarını tek seferde al
            Dictionary<string, string> anahtarlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cOps = new System.Net.Http.HttpClient())
            {
                var manager = new HepsiburadaMagazaManager(cOps);
                string bilgi = await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync().ConfigureAwait(false);
                // If the response is not a success or has no magazalar list, the dictionary stays
                // empty and every group is then skipped at the key lookup.
                dynamic rs = Newtonsoft.Json.JsonConvert.DeserializeObject(bilgi);
                if (rs != null && rs.success == true && rs.magazalar != null)
                {
                    // Keys are built in the same '[ad, id]' shape as the magaza column so the
                    // lookup below can match them; the comparer ignores case, and a repeated store
                    // overwrites the earlier key.
                    foreach (var m in rs.magazalar)
                        anahtarlar["[" + m.magaza_adi.ToString() + ", " + m.magaza_id.ToString() + "]"] = m.servis_anahtari.ToString();
                }
            }

            int cozulen = 0, halaBekleyen = 0;

            // 2) Her bekleyen grubu sorgula
            foreach (var g in bekleyenler)
            {
                ct.ThrowIfCancellationRequested();
                string magaza = g.Item1, uploadId = g.Item2;
                // Only an exact ordinal match on 'FİYAT' (dotted capital İ) selects price-uploads;
                // 'FIYAT' or any other value goes to stock-uploads.
                string endpoint = g.Item3 == "FİYAT" ? "price-uploads" : "stock-uploads";

                string servis;
                // A store with no key is skipped and counted in neither returned total.
                if (!anahtarlar.TryGetValue(magaza, out servis)) continue;

                // Mağaza "[ad, merchantId]" biçiminde tutuluyor; merchantId'yi ayır
                int p = magaza.LastIndexOf(", ", StringComparison.Ordinal);
                if (p < 0) continue;
                // For '[Mağaza A, 12345]', LastIndexOf finds the final ', ', Substring gives
                // '12345]' and TrimEnd leaves '12345'; using the last separator keeps names that
                // themselves contain ', ' intact.
                string merchantId = magaza.Substring(p + 2).TrimEnd(']').Trim();

                // Bu gruptaki bekleyen satırların sku'larını topla
                var skular = new List<string>();
                using (var c = new System.Data.SQLite.SQLiteConnection(Services.HepsiburadaEsitlemeDb.Baglanti))
                {
                    c.Open();
                    using (var cm = new System.Data.SQLite.SQLiteCommand(
                        "SELECT sku FROM hb_esitleme_sonuc WHERE magaza=@m AND upload_id=@u AND durum='Sonuç bekleniyor';", c))
                    {
                        cm.Parameters.AddWithValue("@m", magaza);
                        cm.Parameters.AddWithValue("@u", uploadId);
                        using (var r = cm.ExecuteReader())
                            while (r.Read())
                            {
                                string sku = r["sku"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(sku)) skular.Add(sku);
                            }
                    }
                }
                // A group with no non-blank SKUs is skipped without being counted.
                if (skular.Count == 0) continue;

                // The Basic credential is the Base64 of 'merchantId:key', with the key trimmed of
                // surrounding whitespace.
                string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(merchantId + ":" + servis.Trim()));
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", token);
                    http.DefaultRequestHeaders.Accept.Clear();
                    http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");

                    string url = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId + "/" + endpoint + "/id/" + uploadId;
                    try
                    {
                        using (var resp = await http.GetAsync(url, ct).ConfigureAwait(false))
                        {
                            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A non-success status leaves the group pending; the continue leaves
                            // the using and try blocks and moves on to the next group.
                            if (!resp.IsSuccessStatusCode) { EsitlemeLog(log, "[HB] " + uploadId + " sorgusu HTTP " + (int)resp.StatusCode + "."); halaBekleyen++; continue; }

                            Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(json);
                            // Both camel and Pascal casing of the field are accepted; a missing
                            // status becomes an empty string and so counts as still processing.
                            string status = ((o["status"] ?? o["Status"])?.ToString()) ?? "";
                            // The match is a case-insensitive substring test, so any status
                            // containing 'Done' or 'Failed' ends polling for this upload.
                            if (status.IndexOf("Done", StringComparison.OrdinalIgnoreCase) < 0 &&
                                status.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                halaBekleyen++;
                                continue; // henüz işleniyor
                            }

                            // İşlem tamamlandı → yükleme kapısına bildir
                            Services.HbYuklemeKapisi.Bitti(merchantId, uploadId);

                            // merchantSku → hata/kilit açıklaması
                            var hatalar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // Either array may be missing or not be an array; the as-cast then
                            // yields null and that pass is skipped.
                            Newtonsoft.Json.Linq.JArray hataDizisi = (o["errors"] ?? o["Errors"]) as Newtonsoft.Json.Linq.JArray;
                            Newtonsoft.Json.Linq.JArray engelliInfoArr = (o["priceValidations"] ?? o["PriceValidations"]) as Newtonsoft.Json.Linq.JArray;

                            if (hataDizisi != null)
                                foreach (var err in hataDizisi)
                                {
                                    // Entries without a merchantSku are ignored; a later entry for
                                    // the same SKU overwrites an earlier one.
                                    string m = (err["merchantSku"] ?? err["MerchantSku"])?.ToString();
                                    if (string.IsNullOrWhiteSpace(m)) continue;
                                    var messages = new List<string>();
                                    var errTok = err["errors"] ?? err["Errors"];
                                    var arr = errTok as Newtonsoft.Json.Linq.JArray;
                                    // An inner errors value may be an array of codes or a single
                                    // token; each one goes through HbHataAciklama and the texts
                                    // are joined with ' | '.
                                    if (arr != null)
                                        foreach (var x in arr)
                                            messages.Add(HbHataAciklama(x?.ToString()));
                                    else if (errTok != null)
                                        messages.Add(HbHataAciklama(errTok.ToString()));
                                    string aciklama = string.Join(" | ", messages);
                                    hatalar[m] = aciklama;
                                }
                            // priceValidations üzerinden fiyat kilidi (MaxLock/MinLock) olanları bul
                            if (engelliInfoArr != null)
                                foreach (var inf in engelliInfoArr)
                                {
                                    // This pass runs after the errors pass, so a SKU listed in
                                    // both ends up with the price-lock text.
                                    string m1 = (inf["merchantSku"] ?? inf["MerchantSku"])?.ToString();
                                    if (string.IsNullOrWhiteSpace(m1)) continue;
                                    string tip = inf["type"]?.ToString() ?? "";
                                    string aciklama = tip == "MaxLock" ? "Yüksek fiyat nedeniyle kilitlendi"
                                        : tip == "MinLock" ? "Düşük fiyat nedeniyle kilitlendi"
                                        : "Fiyat kilidi";
                                    string minP = inf["minPrice"]?.ToString();
                                    string maxP = inf["maxPrice"]?.ToString();
                                    // For type 'MaxLock', minPrice 10 and maxPrice 20 this gives
                                    // 'Yüksek fiyat nedeniyle kilitlendi (izinli aralık: 10 –
                                    // 20)'; missing prices leave empty strings.
                                    aciklama += " (izinli aralık: " + minP + " – " + maxP + ")";
                                    hatalar[m1] = aciklama;
                                }
                            // Her bekleyen sku için sonucu hazırla; eşleşme yoksa (yükleme tümüyle reddedilmediyse) güncellendi sayılır
                            bool basarisiz = status.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0 && (hataDizisi == null || hataDizisi.Count == 0);
                            var dizi = new List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, string>>>(skular.Count);
                            foreach (string sku in skular)
                            {
                                string aciklama;
                                // The match ignores case. A SKU absent from both arrays is
                                // reported as updated, or as an error if the upload failed with no
                                // item errors (the whole batch was rejected).
                                bool bulundu = hatalar.TryGetValue(sku, out aciklama);
                                // A matched description starting with 'KAMPANYADA' becomes
                                // Kampanya; one containing 'kilit', as the MaxLock and MinLock
                                // texts do through 'kilitlendi', becomes Fiyat kilidi; anything
                                // else is Hata. A matched SKU ignores the batch failure flag.
                                string sonucDeger = bulundu
                                    ? (aciklama.StartsWith("KAMPANYADA", StringComparison.OrdinalIgnoreCase)
                                        ? "Kampanya"
                                        : aciklama.IndexOf("kilit", StringComparison.OrdinalIgnoreCase) >= 0
                                            ? "Fiyat kilidi"
                                            : "Hata")
                                    : basarisiz ? "Hata" : "Güncellendi";
                                dizi.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, string>>(
                                    sku, new System.Collections.Generic.KeyValuePair<string, string>(sonucDeger,
                                    bulundu ? aciklama
                                    : basarisiz ? "Hepsiburada işlemi başarısız oldu, güncelleme uygulanmadı."
                                    : "Hepsiburada işlemi tamamladı, güncelleme uygulandı.")));
                            }

                            // Every pending SKU of the group is written in one call, and only
                            // after that is the group counted as resolved.
                            Services.HepsiburadaEsitlemeDb.PartiSonucuYaz(magaza, uploadId, dizi);
                            cozulen++;
                            // hatalar.Count counts every SKU the API reported, including ones not
                            // among this group's pending SKUs, so it can differ from the number of
                            // rows marked as problems.
                            EsitlemeLog(log, "[HB] " + uploadId + " → " + status + "; " + skular.Count + " kayıt güncellendi (" + hatalar.Count + " sorunlu).");
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { EsitlemeLog(log, "[HB] " + uploadId + " sorgulanamadı: " + ex.Message); halaBekleyen++; continue; }
                }
            }
            // Groups skipped for a missing key, a bad store format or no SKUs appear in neither
            // total.
            return Tuple.Create(cozulen, halaBekleyen);
        }
    }
}
