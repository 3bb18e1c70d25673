/*
 * Finds Hepsiburada products stuck in the "MISSING_INFO" state that this program sent, plans a fix
 * for each one, deletes it from Hepsiburada and sends it again with the corrected extra fields. A
 * context-menu item offers the job for all stores or for a single store. A click asks for
 * confirmation and then runs the stores one by one on a background task, with an interlocked flag
 * so only one run is active. For each store, the SKUs read from Hepsiburada are matched against
 * the local SQLite SKU maps of the store's suppliers. Decisions per product, category and field
 * are kept in the hb_yz_kararlari table, so a stored value can be reused instead of asked for
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Reads every row of the query into a JArray of objects keyed by column name, with each
        /// non-null value turned into an invariant-culture string. Null parameter values are bound
        /// as DBNull. If anything throws, the rows already read are kept and one extra object with
        /// an "okuma_hatasi" message is appended, so callers never see the exception.
        /// </summary>
        private static async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JArray> HbSatirlariOkuAsync(System.Data.SQLite.SQLiteConnection conn, string sql, Dictionary<string, object> parametreler)
        {
            var sonuc = new Newtonsoft.Json.Linq.JArray();
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                {
                    foreach (var p in parametreler)
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            var o = new Newtonsoft.Json.Linq.JObject();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                var v = rdr.GetValue(i);
                                if (v == null || v == DBNull.Value) { o[rdr.GetName(i)] = null; continue; }
                                string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                                // Long values are cut to their first 600 characters plus an
                                // ellipsis. For example, a 1000-character text is stored as 601
                                // characters.
                                if (s.Length > 600) s = s.Substring(0, 600) + "…";
                                o[rdr.GetName(i)] = s;
                            }
                            sonuc.Add(o);
                        }
                    }
                }
            }
            catch (Exception hata)
            {
                sonuc.Add(new Newtonsoft.Json.Linq.JObject { ["okuma_hatasi"] = hata.Message });
            }
            return sonuc;
        }

        /// <summary>Deneme sırasına göre bekleme süresi (5 sn → 15 sn → 30 sn).</summary>
        private static int HbBeklemeSuresi(int deneme)
        {
            // Deneme 0 gives 5000 ms and 1 gives 15000 ms. Any other value, including negatives
            // and everything from 2 up, gives 30000 ms.
            switch (deneme)
            {
                case 0: return 5000;
                case 1: return 15000;
                default: return 30000;
            }
        }

        /// <summary>
        /// Walks a JSON tree depth-first and collects each object that has a "merchantSku"
        /// property, matched case-insensitively. Once an object matches, its children are not
        /// searched, so product objects nested inside another product are not collected separately.
        /// Primitive tokens are ignored.
        /// </summary>
        private static void HbUrunNesneleriniTopla(Newtonsoft.Json.Linq.JToken tok, List<Newtonsoft.Json.Linq.JObject> hedef)
        {
            if (tok is Newtonsoft.Json.Linq.JObject o)
            {
                if (o.Properties().Any(p => string.Equals(p.Name, "merchantSku", StringComparison.OrdinalIgnoreCase)))
                    hedef.Add(o);
                else
                    foreach (var p in o.Properties())
                        HbUrunNesneleriniTopla(p.Value, hedef);
            }
            else if (tok is Newtonsoft.Json.Linq.JArray a)
                foreach (var t in a)
                    HbUrunNesneleriniTopla(t, hedef);
        }

        /// <summary>
        /// Returns the trimmed value of the first property named "merchantSku" in any casing.
        /// Returns null when the object has no such property.
        /// </summary>
        private static string HbUrunSkusu(Newtonsoft.Json.Linq.JObject u)
            => u.Properties().FirstOrDefault(x => string.Equals(x.Name, "merchantSku", StringComparison.OrdinalIgnoreCase))?.Value?.ToString()?.Trim();

        /// <summary>
        /// "Düzenlenmesi Gerekenleri Kaydet" menüsünden hemen sonra yapay zekâ ile düzeltme menüsünü ekler.
        /// İçerik menüsü yoksa ya da menü zaten eklenmişse bir şey yapmaz.
        /// </summary>
        private void HbYzDuzeltMenusunuKur()
        {
            // The guard makes repeated calls harmless: the item is created only once, and only
            // when the context menu exists.
            if (contextMenuStrip3 == null || _hbYzDuzeltMenu != null) return;
            _hbYzDuzeltMenu = new ToolStripMenuItem("Düzenlenmesi Gerekenleri Yapay Zekâ ile Düzelt ve Gönder");
            // The item goes right after _hbDuzenlenecekKaydetMenu if that exists, otherwise after
            // toolStripMenuItem32. If the anchor is not in the menu (IndexOf returns -1), the item
            // is appended at the end.
            int konum = _hbDuzenlenecekKaydetMenu != null
                ? contextMenuStrip3.Items.IndexOf(_hbDuzenlenecekKaydetMenu)
                : contextMenuStrip3.Items.IndexOf(toolStripMenuItem32);
            if (konum < 0) contextMenuStrip3.Items.Add(_hbYzDuzeltMenu);
            else contextMenuStrip3.Items.Insert(konum + 1, _hbYzDuzeltMenu);
        }

        /// <summary>Kaydedilmiş, süresi geçmemiş Hepsiburada mağazalarını getirir.</summary>
        private async Task<List<string[]>> HbMagazalariAlAsync()
        {
            // Each entry is {magaza_id, servis_anahtari, magaza_adi}; later code reads them by
            // these positions 0, 1 and 2.
            var sonuc = new List<string[]>();
            try
            {
                string json;
                using (var istemci = new HttpClient())
                    json = await new HepsiburadaMagazaManager(istemci).FetchNonExpiredHepsiburadaMagazaDetailsAsync();
                var j = Newtonsoft.Json.Linq.JObject.Parse(json);
                // A missing or false "success" flag gives an empty list. Any exception while
                // fetching or parsing is logged with the message masked, and an empty list is
                // returned as well.
                if (!(j["success"]?.Value<bool>() ?? false)) return sonuc;
                foreach (var t in j["magazalar"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                {
                    string mid = t["magaza_id"]?.ToString();
                    // Stores without an id are skipped. The key and name may still be null here.
                    if (string.IsNullOrWhiteSpace(mid)) continue;
                    sonuc.Add(new[] { mid, t["servis_anahtari"]?.ToString(), t["magaza_adi"]?.ToString() });
                }
            }
            catch (Exception hata)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][YZ DÜZELT] Mağaza listesi alınamadı: " + GunlukMaskesi.Maskele(hata.Message) + "\n");
            }
            return sonuc;
        }

        /// <summary>Tüm mağazalar ve her mağaza için ayrı birer düzeltme menü öğesi üretir.</summary>
        private async Task<List<ToolStripMenuItem>> HbYzMagazaMenuleriAsync()
        {
            // Gives no items when there are no stores. Otherwise it gives one "all stores" item
            // first, then one item per store; with 2 stores that makes 3 items.
            var sonuc = new List<ToolStripMenuItem>();
            var magazalar = await HbMagazalariAlAsync();
            if (magazalar.Count == 0) return sonuc;

            var tumu = new ToolStripMenuItem("Tüm mağazalar (" + magazalar.Count + ")");
            tumu.Click += async (s, e) => await HbYzDuzeltBaslatAsync(magazalar);
            sonuc.Add(tumu);

            foreach (var magaza in magazalar)
            {
                // Copying the store into a local per iteration means each Click handler keeps its
                // own store array.
                string[] mm = magaza;
                var oge = new ToolStripMenuItem(mm[2] + " (ID: " + mm[0] + ")");
                oge.Click += async (s, e) => await HbYzDuzeltBaslatAsync(new List<string[]> { mm });
                sonuc.Add(oge);
            }
            return sonuc;
        }

        /// <summary>Kullanıcı onayından sonra seçilen mağazalarda düzeltmeyi arka planda, aynı anda tek iş olacak şekilde çalıştırır.</summary>
        private async Task HbYzDuzeltBaslatAsync(List<string[]> magazalar)
        {
            if (magazalar == null || magazalar.Count == 0) return;

            // A single store is named in the prompt, while several are shown only by their count.
            string hedef = magazalar.Count == 1 ? "\"" + magazalar[0][2] + "\" mağazasında" : magazalar.Count + " mağazada";
            if (MessageBox.Show(hedef + " Hepsiburada'da \"Eksik bilgi\" durumunda bekleyen NormeRex ürünleri yapay zekâ ile düzeltilecek, Hepsiburada'dan silinip düzeltilmiş hâlleriyle yeniden gönderilecek.\n\n" +
                    "NormeRex'nin göndermediği ürünlere dokunulmaz. Düzeltilemeyen ürünler silinmez.\n" +
                    "Yapay zekâya sorulan her ürün için 1 kuruş kesilir; aynı ürün için kaydedilmiş karar varsa tekrar sorulmaz.\n\nDevam edilsin mi?",
                    "Hepsiburada - Yapay Zekâ ile Düzelt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Sets the flag to 1 and looks at its old value. If a run was already active, this
            // call returns before the try block, so the finally below does not clear the running
            // job's flag.
            if (Interlocked.Exchange(ref _hbYzCalisiyor, 1) == 1)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][YZ DÜZELT] Önceki düzeltme işlemi sürüyor, bitince yeniden deneyin.\n");
                return;
            }
            try
            {
                // Stores are processed one after another off the UI thread. Each store's exception
                // is caught and logged on its own, so one failing store does not stop the rest.
                await Task.Run(async () =>
                {
                    foreach (var m in magazalar)
                    {
                        try
                        {
                            await HbYzDuzeltMagazaAsync(m[0], m[1], m[2]).ConfigureAwait(false);
                        }
                        catch (Exception hata)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][YZ DÜZELT] " + m[2] + ": hata: " + GunlukMaskesi.Maskele(hata.Message) + "\n");
                        }
                    }
                }).ConfigureAwait(false);
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][YZ DÜZELT] Bitti.\n");
            }
            finally
            {
                // Clears the flag even if the background task throws, so later runs are not
                // blocked.
                Interlocked.Exchange(ref _hbYzCalisiyor, 0);
            }
        }

        /// <summary>
        /// Mağazanın Hepsiburada'da "Eksik bilgi" (MISSING_INFO) durumundaki ürünlerinden yalnızca bizim
        /// gönderdiklerimizi ele alır: eksik alanlar düzeltilir, ürün Hepsiburada'dan silinip silme teyit
        /// edildikten sonra düzeltilmiş ek alanlarla yeniden gönderilir. Düzeltilemeyen ürün silinmez.
        /// </summary>
        private async Task HbYzDuzeltMagazaAsync(string merchantId, string servisAnahtari, string magazaAdi)
        {
            // Log lines go through AppendTextSafe because this method runs on a pool thread.
            Action<string> yaz = m => UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][YZ DÜZELT] " + magazaAdi + ": " + m + "\n");

            // Without both an id and a service key the store cannot be queried, so it is logged
            // and skipped.
            if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari))
            {
                yaz("mağaza bilgisi eksik, atlandı.");
                return;
            }
            // Builds the store key used in the local tables, for example name "A" and id " 12 "
            // become "[A, 12]".
            string compositeMagaza = "[" + (magazaAdi ?? string.Empty).Trim() + ", " + merchantId.Trim() + "]";

            yaz("\"Eksik bilgi\" durumundaki ürünler Hepsiburada'dan okunuyor...");
            var hbOkuma = await HbDurumaGoreUrunleriOkuAsync("https://mpop.hepsiburada.com", merchantId, servisAnahtari, "MISSING_INFO",
                false, m => { }).ConfigureAwait(false);
            var hbUrunler = hbOkuma.Item1;
            // Item3 false means only part of the list was read. The run goes on with the products
            // in Item1 rather than stopping.
            if (!hbOkuma.Item3) yaz("UYARI: liste tam okunamadı; okunabilen " + hbUrunler.Count + " ürünle devam ediliyor.");
            if (hbUrunler.Count == 0) { yaz("\"Eksik bilgi\" durumunda ürün yok."); return; }

            string sqliteConnectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            var hbSaticilari = await HbYzMagazaTedarikcileriAsync(sqliteConnectionString, compositeMagaza).ConfigureAwait(false);

            // Maps each SKU, case-insensitively, to its supplier and the value from that
            // supplier's SKU map. When two suppliers share a SKU, the supplier that comes first
            // keeps it.
            var bizim = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string ted in hbSaticilari)
                foreach (var kv in await HbHizliSkuHaritasiAsync(sqliteConnectionString, "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;", compositeMagaza, ted).ConfigureAwait(false))
                    if (!bizim.ContainsKey(kv.Key)) bizim[kv.Key] = Tuple.Create(ted, kv.Value);

            var bizimUrunler = new List<Tuple<JObject, string, Tuple<string, string>>>();
            int bakilmayan = 0;
            foreach (var hu in hbUrunler)
            {
                string s = HbUrunSkusu(hu);
                Tuple<string, string> kayit;
                // Products with a blank SKU, or one not found in the local maps, are counted but
                // never planned, deleted or resent.
                if (string.IsNullOrWhiteSpace(s) || !bizim.TryGetValue(s, out kayit)) { bakilmayan++; continue; }
                bizimUrunler.Add(Tuple.Create(hu, s, kayit));
            }
            yaz(hbUrunler.Count + " ürün okundu; " + bizimUrunler.Count + " tanesi NormeRex'nin" +
                (bakilmayan > 0 ? " (" + bakilmayan + " ürün NormeRex'nin değil, dokunulmayacak)" : "") + ". Ürünler tek tek düzeltilip gönderiliyor...");

            if (bizimUrunler.Count == 0) return;

            // The category cache is shared by every product of this store, so each category's
            // attributes can be reused across products.
            var kategoriOnbellek = new Dictionary<string, Dictionary<string, HbKategoriOzelligi>>(StringComparer.Ordinal);
            var nedenler = new Dictionary<string, int>(StringComparer.Ordinal);
            // Increments a counter in a reason dictionary, starting from 0 for a new key.
            Action<Dictionary<string, int>, string> say = (d, k) => { int x; d.TryGetValue(k, out x); d[k] = x + 1; };

            // Counters for the final summary. silinen can be higher than gonderilen, because
            // deletion happens before the resend.
            int islenen = 0, yzSorulan = 0, duzeltilebilen = 0, silinen = 0, gonderilen = 0, gonderilmeyen = 0;
            using (var conn = new SQLiteConnection(sqliteConnectionString))
            using (var hb = CreateHbClient(merchantId, servisAnahtari))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The decision table must exist before HbYzUrunPlaniAsync can read or write
                // decisions on this connection.
                await HbYzKararTablosunuHazirlaAsync(conn).ConfigureAwait(false);
                foreach (var bk in bizimUrunler)
                {
                    islenen++;
                    string ted = bk.Item2;
                    // Note that ted here holds the Hepsiburada SKU (Item2), not the supplier; the
                    // supplier is bk.Item3.Item1.
                    string sira = "[" + islenen + "/" + bizimUrunler.Count + "] " + ted;

                    HbYzPlan plan;
                    // An exception while planning becomes a plan with a reason, so that product is
                    // skipped and the loop goes on.
                    try { plan = await HbYzUrunPlaniAsync(conn, hb, compositeMagaza, bk.Item3.Item1, bk.Item3.Item2, ted, bk.Item1, kategoriOnbellek, yaz).ConfigureAwait(false); }
                    catch (Exception plHata) { plan = new HbYzPlan { Sku = ted, Neden = "inceleme hatası: " + GunlukMaskesi.Maskele(plHata.Message) }; }
                    // Counts a product as asked of the AI when any change entry starts with "yapay
                    // zekâ".
                    if (plan.Degisiklikler.Any(d => d.StartsWith("yapay zekâ", StringComparison.Ordinal))) yzSorulan++;

                    // A plan with no reason and no extra fields has nothing to send, so it is
                    // turned into a skip. This prevents a delete with nothing to resend.
                    if (plan.Neden == null && plan.Ek.Count == 0) plan.Neden = "düzeltilecek alan çıkmadı";
                    if (plan.Neden != null) { say(nedenler, plan.Neden); yaz(sira + " → düzeltilemedi: " + plan.Neden); continue; }

                    duzeltilebilen++;
                    // Önce Hepsiburada'dan silinir ve silme teyit edilir.
                    bool silindi = false;
                    // Deletion must be confirmed before the product is resent. Polling runs only
                    // when the delete request succeeded and returned a tracking id, and it stops
                    // at the first true result or after 9 attempts.
                    var silme = await DeleteActionPendingProductsByMerchantSkuBatchAsync("https://mpop.hepsiburada.com", merchantId, servisAnahtari,
                        new List<string> { ted },
                        m => { }).ConfigureAwait(false);
                    if (silme.Success && !string.IsNullOrWhiteSpace(silme.TrackingId))
                        for (int deneme = 0; deneme < 9 && !silindi; deneme++)
                            silindi = await WaitDeleteProcessAsync("https://mpop.hepsiburada.com", merchantId, servisAnahtari, silme.TrackingId, m => { }).ConfigureAwait(false);
                    // Without a confirmed delete the product is not resent, so it is left as it is
                    // on Hepsiburada.
                    if (!silindi)
                    {
                        say(nedenler, "Hepsiburada'dan silinemedi ya da silme teyit edilemedi");
                        yaz(sira + " → Hepsiburada'dan silinemedi (yeniden gönderilmedi): " + TrimForLog(silme.Message ?? "teyit gelmedi", 150));
                        continue;
                    }
                    silinen++;

                    // Sonra aynı ürün düzeltilmiş ek alanlarla yeniden gönderilir.
                    var giden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Rejection reasons and sent SKUs arrive through callbacks. The locks guard
                    // these collections in case the callbacks run on several threads.
                    var gonderimNedeni = new List<string>();
                    // Sends only this product's main code and passes plan.Ek as the field
                    // overrides keyed by its SKU.
                    await HepsiburadaUrunGonder(merchantId, servisAnahtari, magazaAdi, plan.Tedarikci,
                        new HashSet<string>(StringComparer.Ordinal) { plan.AnaKod }, new List<string>(), null, false,
                        (kod, neden) => { lock (gonderimNedeni) gonderimNedeni.Add(neden); },
                        (s, ana) => { if (!string.IsNullOrWhiteSpace(s)) lock (giden) giden.Add(s); },
                        new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase) { [plan.Sku] = plan.Ek }).ConfigureAwait(false);

                    // The product counts as resent only if the send callback reported this SKU.
                    if (giden.Contains(plan.Sku))
                    {
                        gonderilen++;
                        yaz(sira + " → " + string.Join("; ", plan.Degisiklikler.Where(d => d != "yapay zekâya soruldu")) + " → silindi, yeniden gönderildi.");
                    }
                    else
                    {
                        gonderilmeyen++;
                        // Uses the last reported rejection reason, or a generic text when none was
                        // reported.
                        string cb = gonderimNedeni.Count > 0 ? gonderimNedeni[gonderimNedeni.Count - 1] : "gönderim sırasında elendi";
                        say(nedenler, "silindi ama yeniden gönderilemedi: " + cb);
                        yaz(sira + " → silindi ama yeniden gönderilemedi: " + cb);
                    }
                }
            }
            yaz("Bitti: " + bizimUrunler.Count + " NormeRex ürününden " + duzeltilebilen + " tanesi düzeltildi, " + silinen + " tanesi silindi, " +
                gonderilen + " tanesi yeniden gönderildi" + (gonderilmeyen > 0 ? ", " + gonderilmeyen + " tanesi silindi ama gönderilemedi" : "") +
                "; yapay zekâya sorulan " + yzSorulan + " ürün. Hepsiburada sonucu birkaç dakika içinde \"Düzenlenmesi Gerekenleri Kaydet\" ile görülebilir.");
            // Lists at most the 15 most frequent failure reasons, largest count first.
            foreach (var kv in nedenler.OrderByDescending(x => x.Value).Take(15))
                yaz("  " + kv.Value + " ürün: " + kv.Key);
        }

        /// <summary>Mağaza için Hepsiburada'ya seçilmiş tedarikçileri (tekrarsız) getirir.</summary>
        private static async Task<List<string>> HbYzMagazaTedarikcileriAsync(string sqliteConnectionString, string compositeMagaza)
        {
            // Supplier names are trimmed and deduplicated with a case-sensitive comparison. If the
            // query fails, the error row has no "tedarikci" value, so the result is just an empty
            // list.
            var sonuc = new List<string>();
            using (var conn = new SQLiteConnection(sqliteConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var satirlar = await HbSatirlariOkuAsync(conn,
                    "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform = 'Hepsiburada' AND magaza = @m",
                    new Dictionary<string, object> { ["@m"] = compositeMagaza }).ConfigureAwait(false);
                foreach (var satir in satirlar)
                {
                    string tedarikci = ((JObject)satir)["tedarikci"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(tedarikci) && !sonuc.Contains(tedarikci))
                        sonuc.Add(tedarikci);
                }
            }
            return sonuc;
        }

        private static async Task HbYzKararTablosunuHazirlaAsync(SQLiteConnection conn)
        {
            // The primary key allows one stored decision per supplier, product code, category and
            // field. INSERT OR REPLACE in HbYzKararYazAsync relies on this to overwrite it.
            using (var cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS hb_yz_kararlari (tedarikci TEXT NOT NULL, urun_kodu TEXT NOT NULL, hb_kategori_id TEXT NOT NULL, alan TEXT NOT NULL, deger TEXT, kaynak TEXT, tarih TEXT, PRIMARY KEY (tedarikci, urun_kodu, hb_kategori_id, alan))", conn))
            {
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Ürün ve alan için kaydedilmiş kararı okur; yoksa ya da boşsa null döner.</summary>
        private static async Task<string> HbYzKararOkuAsync(SQLiteConnection conn, string ted, string kod, string kategori, string alan)
        {
            using (var cmd = new SQLiteCommand("SELECT deger FROM hb_yz_kararlari WHERE tedarikci=@t AND urun_kodu=@k AND hb_kategori_id=@c AND alan=@a LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@t", ted);
                cmd.Parameters.AddWithValue("@k", kod);
                cmd.Parameters.AddWithValue("@c", kategori);
                cmd.Parameters.AddWithValue("@a", alan);
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // Stored values are trimmed, and blank ones are treated as "no decision", the same
                // as a missing row.
                string deger = v == null || v == DBNull.Value ? null : v.ToString().Trim();
                return string.IsNullOrWhiteSpace(deger) ? null : deger;
            }
        }

        /// <summary>
        /// Saves or overwrites the decision for this supplier, code, category and field, along with
        /// its source and a local timestamp in "yyyy-MM-dd HH:mm:ss" form.
        /// </summary>
        private static async Task HbYzKararYazAsync(SQLiteConnection conn, string ted, string kod, string kategori, string alan, string deger, string kaynak)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO hb_yz_kararlari (tedarikci, urun_kodu, hb_kategori_id, alan, deger, kaynak, tarih) VALUES (@t,@k,@c,@a,@d,@y,@z)", conn))
            {
                cmd.Parameters.AddWithValue("@t", ted);
                cmd.Parameters.AddWithValue("@k", kod);
                cmd.Parameters.AddWithValue("@c", kategori);
                cmd.Parameters.AddWithValue("@a", alan);
                cmd.Parameters.AddWithValue("@d", deger);
                cmd.Parameters.AddWithValue("@y", kaynak);
                cmd.Parameters.AddWithValue("@z", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
    }
}
