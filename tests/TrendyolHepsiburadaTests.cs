/*
 * Builds a fresh temporary SQLite folder per test, drives the Trendyol and Hepsiburada code in
 * Ana_form and its windows through reflection, then checks what reached the marketplace by reading
 * JSON collections back with StandIn and by querying the local databases. Klasor must run first,
 * because it makes the new folder the process's current directory and every relative database name
 * resolves against it. Cagir and Bekle pump the window message queue while tasks run, so awaits
 * inside the forms can continue. Both test classes share one xUnit collection, which keeps them
 * from running in parallel while they switch the current directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

/// <summary>Trendyol and Hepsiburada helpers: a data folder with one supplier product set up for a store, reflection calls, the stand-in's records.</summary>
internal static class TyHbYardim
{
    /// <summary>
    /// The store strings use the bracketed "[name, id]" form that is written into the magaza
    /// columns, so they must match those rows exactly.
    /// </summary>
    internal const string TyId = "100201", TyKey = "tyKey7Qm2x", TySecret = "tySecret9Lp4w", TyMagaza = "[Deneme Trendyol, 100201]";
    /// <summary>
    /// HbMagaza is built from HbId, so changing the id also changes the store key used in every
    /// inserted row.
    /// </summary>
    internal const string HbId = "5f1c2a7e-0b3d-4c55-9e21-7a6b8c9d0e11", HbKey = "hbServis3Kd8", HbMagaza = "[Deneme Hepsiburada, " + HbId + "]";

    /// <summary>New current folder: the schema plus product kod (stock, price) of supplier ted, linked to the store with a 10% margin,
    /// its brand, category (with kategoriId) and cargo matched.</summary>
    internal static void Klasor(string platform, string magaza, string ted, string kod, int stok, decimal fiyat, string kategoriId = "411")
    {
        // A GUID in "N" format gives 32 hex digits with no hyphens, so each call gets a new empty
        // folder.
        string k = Path.Combine(Path.GetTempPath(), "p3_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        // The folder path is passed in explicitly, because it does not become the current
        // directory until the next line.
        VeritabaniSemasi.Olustur(k);
        // This is process-wide state, so later relative names such as opencartdb.sqlite and
        // trendyol_kontrol.sqlite open inside this folder.
        Environment.CurrentDirectory = k;
        // Values are spliced straight into the SQL text, so ted, kod and the store string must
        // contain no single quote. The 10 in karoranlari is the margin that turns a supplier price
        // of 100 into 110 in the assertions.
        Sql("opencartdb.sqlite",
            $"INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,aciklama,kategori_yolu,fiyat,piyasa_fiyati,stok,desi,kdv_orani,marka,resim_1) VALUES('{ted}','{kod}','Deneme Seramik Kupa {kod}','Seramik kupa, 300 ml.','Ev > Mutfak','{fiyat}','{fiyat}','{stok}','1','20','Ornek','https://img.example/{kod}.jpg')",
            $"INSERT INTO magaza_tedarikci_secimi(platform,magaza,tedarikci) VALUES('{platform}','{magaza}','{ted}')",
            $"INSERT INTO karoranlari(platform,magaza,tedarikci,tip,artis_orani,ek_tutar) VALUES('{platform}','{magaza}','{ted}','Sabit','10','0')",
            $"INSERT INTO marka_eslestirme(platform,magaza,tedarikci,sizin_markaniz,pazaryeri_markasi,pazaryeri_marka_id) VALUES('{platform}','{magaza}','{ted}','Ornek','Ornek','1791')",
            $"INSERT INTO kategori_eslestirme(platform,magaza,tedarikci,sizin_kategoriniz,pazaryeri_kategorisi,pazaryeri_kategori_id) VALUES('{platform}','{magaza}','{ted}','Ev > Mutfak','Kupa','{kategoriId}')",
            $"INSERT INTO kargo_secim(platform,magaza,kargo_adi,kargo_id) VALUES('{platform}','{magaza}','Yurtiçi','4')");
    }

    internal static void Sql(string db, params string[] sql)
    {
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            // Each statement runs as its own command on one connection, in the given order and
            // outside any transaction, so a failing statement leaves the earlier ones applied.
            foreach (string s in sql) using (var cmd = new SQLiteCommand(s, c)) cmd.ExecuteNonQuery();
        }
    }

    internal static object Sorgu(string db, string sql)
    {
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            // ExecuteScalar returns the first column of the first row; SQLite hands COUNT(*) back
            // as a long, which is why callers compare against 1L.
            using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// Appending DateTime.Now.Ticks keeps codes from different runs apart in the shared remote
    /// collections.
    /// </summary>
    internal static string Kod(string on) => on + DateTime.Now.Ticks;

    /// <summary>Calls a method by name; a returned task is waited for while the window message queue is pumped
    /// (the forms' awaits continue on it).</summary>
    internal static object Cagir(object o, string ad, params object[] a)
    {
        // Only the method name and the parameter count are matched, so when two overloads have the
        // same count, whichever GetMethods lists first is called. If nothing matches, First
        // throws.
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == ad && x.GetParameters().Length == a.Length);
        object r = m.Invoke(o, a);
        // Non-task results come back unchanged; for a void method, Invoke gives null.
        if (!(r is Task g)) return r;
        // The deadline here is 600 seconds, unlike Bekle's default of 60, because whole
        // marketplace runs are awaited.
        Bekle(() => g.IsCompleted, 600);
        // GetResult rethrows the task's own exception rather than an AggregateException, so test
        // failures show the real error.
        g.GetAwaiter().GetResult();
        // The static type is only Task, so a generic task's value is read through the Result
        // property by reflection.
        return g.GetType().GetProperty("Result")?.GetValue(g);
    }

    internal static void Bekle(Func<bool> kosul, int saniye = 60)
    {
        // The condition is polled every 10 ms until it holds. On each pass, the deadline is
        // checked before the message queue is pumped.
        for (var son = DateTime.Now.AddSeconds(saniye); !kosul(); System.Threading.Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < son, "zaman aşımı");
            // Pumping messages here lets continuations that were posted to the UI thread run while
            // this thread waits.
            Application.DoEvents();
        }
    }

    internal static T Alan<T>(object o, string ad)
    {
        // The search walks up the base types because DeclaredOnly limits each lookup to one type.
        // If no type declares the field, t reaches null and the next lookup throws.
        var t = o.GetType();
        while (t.GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) == null) t = t.BaseType;
        return (T)t.GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).GetValue(o);
    }

    /// <summary>Shows an order window, waits for its store list and sets the date range; returns the order list box.</summary>
    internal static ListBox Siparisler(Form pencere, DateTime bas, DateTime bit)
    {
        // Show raises the form's Load, which starts filling the store list; the wait on the next
        // line covers that asynchronous fill.
        pencere.Show();
        var magazalar = Alan<ComboBox>(pencere, "cmbMagaza");
        Bekle(() => magazalar.Items.Count > 0);
        Alan<DateTimePicker>(pencere, "dtBaslangic").Value = bas;
        Alan<DateTimePicker>(pencere, "dtBitis").Value = bit;
        // The date pickers are set before the caller fetches orders, so the fetch uses this range.
        return Alan<ListBox>(pencere, "lstSiparisler");
    }

    internal static JObject StandIn(string koleksiyon)
    {
        // UTF-8 decoding keeps Turkish characters intact. Keys in the returned object have the
        // form "id/code", and indexing a missing key gives null, which the removal checks rely on.
        using (var w = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            return JObject.Parse(w.DownloadString("https://apigw.trendyol.com/__standin/" + Uri.EscapeDataString(koleksiyon)));
    }
}

/// <summary>
/// Same collection as HepsiburadaTests, so no two of these tests run at once.
/// </summary>
[Collection("TrendyolHepsiburada")]
public class TrendyolTests
{
    [Fact]
    public void Urun_gonderimi_urunu_trendyola_ulastirir_ve_parti_sonucu_okunur()
    {
        string kod = TyHbYardim.Kod("TY-"), ted = "P3TY";
        // Stock 5 and supplier price 100; with the 10% margin, 110 is expected on the marketplace.
        TyHbYardim.Klasor("Trendyol", TyHbYardim.TyMagaza, ted, kod, 5, 100m);
        using (var form = new Ana_form())
        {
            var partiler = new List<string>();
            // The arguments are positional and matched only by count. partiler collects the batch
            // request ids of the send.
            TyHbYardim.Cagir(form, "BuildJsonForTedarikciAsync", "Deneme Trendyol", TyHbYardim.TyId, ted, TyHbYardim.TyKey, TyHbYardim.TySecret, null, partiler, null, null, null, null);
            // Products are keyed by seller id, then "/", then product code.
            var u = TyHbYardim.StandIn("trendyol.urunler")[TyHbYardim.TyId + "/" + kod];
            Assert.Equal(5, (int)u["quantity"]);
            Assert.Equal(110m, (decimal)u["salePrice"]);
            // One product gives exactly one batch.
            Assert.Single(partiler);
            // The batch id must also be recorded locally in urun_gonder_kontrol.
            Assert.Equal(1L, TyHbYardim.Sorgu("trendyol_kontrol.sqlite", "SELECT COUNT(*) FROM urun_gonder_kontrol WHERE batchRequestId='" + partiler[0] + "'"));

            using (var http = (System.Net.Http.HttpClient)TyHbYardim.Cagir(form, "TyHttpIstemcisi", TyHbYardim.TyId, TyHbYardim.TyKey, TyHbYardim.TySecret))
            {
                // Waits for the batch result; each item exposes public Kod and Durum fields that
                // are read by reflection.
                var kalemler = (System.Collections.IEnumerable)TyHbYardim.Cagir(form, "TyTopluPartiSonucuBekleAsync", http, TyHbYardim.TyId, partiler[0], "[TY]", CancellationToken.None);
                var kalem = kalemler.Cast<object>().Single();
                Assert.Equal(kod, kalem.GetType().GetField("Kod").GetValue(kalem));
                Assert.Equal("SUCCESS", kalem.GetType().GetField("Durum").GetValue(kalem));
            }
        }
    }

    [Fact]
    public void Stok_fiyat_elle_ve_zamanli_guncellenir_arsivle_sil_urunu_kaldirir()
    {
        string kod = TyHbYardim.Kod("TYS-"), ted = "P3TYS";
        TyHbYardim.Klasor("Trendyol", TyHbYardim.TyMagaza, ted, kod, 5, 100m);
        using (var form = new Ana_form())
        {
            TyHbYardim.Cagir(form, "BuildJsonForTedarikciAsync", "Deneme Trendyol", TyHbYardim.TyId, ted, TyHbYardim.TyKey, TyHbYardim.TySecret, null, null, null, null, null, null);

            // Elle (karşılaştırmalı): yalnız farklı olan stok ve fiyat gönderilir.
            TyHbYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='3', fiyat='200', piyasa_fiyati='200' WHERE urun_kodu='{kod}'");
            // (The manual menu's later wait for Trendyol's verdict reads the store keys behind the subscription check.)
            Opencart_Pazaryeri_Entegrasyonu.Services.TrendyolEsitlemeDb.TablolariHazirla();
            // false here, unlike the check-only true used further down, lets the changed stock and
            // price be sent.
            TyHbYardim.Cagir(form, "TyMagazayiEsitleYalinAsync", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Deneme Trendyol", TyHbYardim.TyId, TyHbYardim.TyKey, TyHbYardim.TySecret, false, CancellationToken.None, ted);
            var u = TyHbYardim.StandIn("trendyol.urunler")[TyHbYardim.TyId + "/" + kod];
            Assert.Equal(3, (int)u["quantity"]);
            // 200 raised by the 10% margin gives 220.
            Assert.Equal(220m, (decimal)u["salePrice"]);

            // Zamanlı: bekleyen güncelleme kaydı mağazaya gönderilir.
            TyHbYardim.Sql("opencartdb.sqlite", $"INSERT INTO guncelleme_yap(urun_kodu,guncellenecek_alan,guncellenecek_deger,tedarikci) VALUES('{kod}','Stok Güncelleme','7','{ted}')");
            // Passing true allows a non-public constructor; the type is looked up by name in the
            // form's assembly.
            var zamanli = Activator.CreateInstance(typeof(Ana_form).Assembly.GetType("Opencart_Pazaryeri_Entegrasyonu.Trendyol_stok_ve_fiyat_guncelleme"), true);
            // The run is given a fresh text box before the call.
            zamanli.GetType().GetProperty("OutputRichTextBox").SetValue(zamanli, new RichTextBox());
            TyHbYardim.Cagir(zamanli, "ProcessSingleStoreAsync", "Deneme Trendyol", TyHbYardim.TyId, TyHbYardim.TyKey, TyHbYardim.TySecret);
            // 7 comes from the pending guncelleme_yap record, not from the stock of 3 in
            // urun_tablosu.
            Assert.Equal(7, (int)TyHbYardim.StandIn("trendyol.urunler")[TyHbYardim.TyId + "/" + kod]["quantity"]);

            // Tam güncelleme (timer2): the store menu (built after the subscription check; here the test's store) is sent supplier by supplier.
            TyHbYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='9' WHERE urun_kodu='{kod}'");
            // The JArray mimics a member store list with the name, id, key and secret fields; the
            // menu it returns feeds the full update.
            var menu = TyHbYardim.Cagir(form, "MagazaOgeleriniKurAsync", new JArray(new JObject { ["magaza_adi"] = "Deneme Trendyol", ["magaza_id"] = TyHbYardim.TyId, ["api_key"] = TyHbYardim.TyKey, ["api_secret_key"] = TyHbYardim.TySecret }));
            TyHbYardim.Cagir(form, "ProcessAllStoresAndSuppliersUpdatesAsync", menu);
            // 9 shows that the full update read the new table value.
            Assert.Equal(9, (int)TyHbYardim.StandIn("trendyol.urunler")[TyHbYardim.TyId + "/" + kod]["quantity"]);

            TyHbYardim.Cagir(form, "TrendyolArsivleVeSilAsync", "Deneme Trendyol", TyHbYardim.TyId, ted, TyHbYardim.TyKey, TyHbYardim.TySecret);
            // A null lookup means the product is gone from the collection.
            Assert.Null(TyHbYardim.StandIn("trendyol.urunler")[TyHbYardim.TyId + "/" + kod]);
        }
    }

    [Fact]
    public void Arsivle_sil_penceresi_abonelik_denetiminin_reddettigi_magazayi_sunmaz()
    {
        // The member's plain store list holds this store, and it has a supplier here: only the check keeps it out.
        TyHbYardim.Klasor("Trendyol", TyHbYardim.TyMagaza, "P3TYA", TyHbYardim.Kod("TYA-"), 5, 100m);
        // Login runs on the thread pool and is waited on; the assertion expects a null result.
        Assert.Null(Task.Run(() => Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")).Result);
        using (var form = new Ana_form())
        {
            // The click handler gets the form as sender; the window it opens is then read from the
            // field named Trendyol_Arsivle_Sil.
            TyHbYardim.Cagir(form, "pictureBox16_Click", form, EventArgs.Empty);
            using (var pencere = TyHbYardim.Alan<Trendyol_Arsivle_Sil>(form, "Trendyol_Arsivle_Sil"))
            {
                TyHbYardim.Cagir(pencere, "ListeleAsync");
                // The list stays empty even though the store has data and a supplier in this
                // folder.
                Assert.Empty(TyHbYardim.Alan<ListBox>(pencere, "listBox1").Items);
            }
        }
    }

    [Fact]
    public void Esitleme_sonuclari_penceresi_ve_envanterdeki_eksik_urun_listelenir()
    {
        string kod = TyHbYardim.Kod("TYE-"), ted = "P3TYE";
        TyHbYardim.Klasor("Trendyol", TyHbYardim.TyMagaza, ted, kod, 5, 100m);
        using (var form = new Ana_form())
        {
            TyHbYardim.Cagir(form, "BuildJsonForTedarikciAsync", "Deneme Trendyol", TyHbYardim.TyId, ted, TyHbYardim.TyKey, TyHbYardim.TySecret, null, null, null, null, null, null);
            // Stock drops from 5 to 4, and a copy with the -E suffix is added that is never sent,
            // giving one changed and one missing product.
            TyHbYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='4' WHERE urun_kodu='{kod}'",
                $"INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,stok,fiyat,kategori_yolu,marka,resim_1) SELECT kaynak_adi,'{kod}-E',urun_adi,stok,fiyat,kategori_yolu,marka,resim_1 FROM urun_tablosu WHERE urun_kodu='{kod}'");

            // Eşitleme (sadece kontrol): farkı sonuç tablosuna yazar, sonuç penceresi gösterir.
            Opencart_Pazaryeri_Entegrasyonu.Services.TrendyolEsitlemeDb.TablolariHazirla();
            // true selects the check-only run that writes differences to the result table.
            TyHbYardim.Cagir(form, "TyMagazayiEsitleYalinAsync", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Deneme Trendyol", TyHbYardim.TyId, TyHbYardim.TyKey, TyHbYardim.TySecret, true, CancellationToken.None, ted);
            using (var pencere = new Ty_esitleme_sonuclari(form))
            {
                pencere.Show();
                TyHbYardim.Bekle(() => TyHbYardim.Alan<ComboBox>(pencere, "cmbZaman").Items.Count > 0 && TyHbYardim.Alan<ComboBox>(pencere, "cmbMagaza").Items.Count > 0);
                TyHbYardim.Alan<ComboBox>(pencere, "cmbZaman").SelectedIndex = 1;   // bugün
                TyHbYardim.Alan<TextBox>(pencere, "txtAra").Text = kod;
                TyHbYardim.Cagir(pencere, "YenileAsync");
                // Each grid row is flattened to its cell values joined by "|", so neighboring
                // cells can be matched as text.
                var satirlar = TyHbYardim.Alan<DataGridView>(pencere, "dgv").Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
                // The sent 5 and the new 4 must sit in adjacent cells of the row for this code.
                Assert.Contains(satirlar, x => x.Contains("|" + kod + "|") && x.Contains("|5|4|"));
            }

            // Envanter merkezi: mağazada olmayan ürün eksikler panelinde listelenir.
            var m = new Ana_form.TyMagazaKaydi { Adi = "Deneme Trendyol", SellerId = TyHbYardim.TyId };
            // ApiKey and ApiSecret are non-public instance fields, so they are set through
            // reflection.
            foreach (var (alan, deger) in new[] { ("ApiKey", TyHbYardim.TyKey), ("ApiSecret", TyHbYardim.TySecret) })
                typeof(Ana_form.TyMagazaKaydi).GetField(alan, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(m, deger);
            var veri = (Ana_form.TyEnvanterEkranVerisi)TyHbYardim.Cagir(form, "TyEnvanterEkraniIcinOkuAsync", m, new RichTextBox(), null, CancellationToken.None);
            using (var panel = new Eksik_urun_paneli())
            {
                panel.Yukle(new List<string> { ted }, veri.Eksikler, null);
                // Column 1 of the panel grid holds the product code.
                var kodlar = TyHbYardim.Alan<DataGridView>(panel, "dgv").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value?.ToString()).ToList();
                // Only the -E copy is listed, since the original product was sent earlier.
                Assert.Equal(new[] { kod + "-E" }, kodlar);
            }
        }
    }

    [Fact]
    public void Siparisler_penceresi_magazanin_siparislerini_listeler()
    {
        Assert.Null(Task.Run(() => Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")).Result);
        using (var pencere = new TrendyolSiparisler())
        {
            var liste = TyHbYardim.Siparisler(pencere, new DateTime(2025, 6, 5), new DateTime(2025, 6, 15));
            TyHbYardim.Cagir(pencere, "SiparisleriGetirAsync");
            // Assert.Single requires the range to yield exactly one order.
            Assert.Contains("TY-9001", Assert.Single(liste.Items.Cast<object>()).ToString());
            liste.SelectedIndex = 0;
            // Selecting the row is what fills the detail box.
            Assert.Contains("Deneme Kupa", TyHbYardim.Alan<TextBox>(pencere, "txtDetay").Text);
        }
    }
}

[Collection("TrendyolHepsiburada")]
public class HepsiburadaTests
{
    [Fact]
    public void Urun_gonderimi_listelenir_stok_fiyat_termin_guncellenir_kapat_sil_kaldirir()
    {
        string kod = TyHbYardim.Kod("HB-"), ted = "P3HB";
        // The Hepsiburada category id 60001000 is matched to the supplier category.
        TyHbYardim.Klasor("Hepsiburada", TyHbYardim.HbMagaza, ted, kod, 5, 100m, "60001000");
        // Fiyatı 0 olan varyantsız ürün gönderilmez.
        TyHbYardim.Sql("opencartdb.sqlite", $"INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,aciklama,kategori_yolu,fiyat,stok,desi,kdv_orani,marka,resim_1) SELECT kaynak_adi,'{kod}-0',urun_adi,aciklama,kategori_yolu,'0',stok,desi,kdv_orani,marka,resim_1 FROM urun_tablosu WHERE urun_kodu='{kod}'");
        using (var form = new Ana_form())
        {
            var takip = new List<string>();
            // takip collects tracking ids; one is expected even though two products exist, because
            // the zero-priced one is skipped.
            TyHbYardim.Cagir(form, "HepsiburadaUrunGonder", TyHbYardim.HbId, TyHbYardim.HbKey, "Deneme Hepsiburada", ted, null, takip, null, false, null, null, null);
            Assert.Single(takip);
            var ilan = TyHbYardim.StandIn("hepsiburada.ilanlar")[TyHbYardim.HbId + "/" + kod];
            Assert.Equal(5, (int)ilan["availableStock"]);
            Assert.Equal(110m, (decimal)ilan["price"]);
            // The -0 copy, priced 0, must not appear among the products.
            Assert.Null(TyHbYardim.StandIn("hepsiburada.urunler")[TyHbYardim.HbId + "/" + kod + "-0"]);

            TyHbYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='2', fiyat='50' WHERE urun_kodu='{kod}'");
            // The flags are positional; this call carries the stock of 2 and price of 50 to the
            // listing.
            TyHbYardim.Cagir(form, "HbMagazayiEsitleAsync", "Deneme Hepsiburada", TyHbYardim.HbId, TyHbYardim.HbKey, CancellationToken.None, ted, true, true, null, false);
            ilan = TyHbYardim.StandIn("hepsiburada.ilanlar")[TyHbYardim.HbId + "/" + kod];
            Assert.Equal(2, (int)ilan["availableStock"]);
            // 50 raised by the 10% margin gives 55.
            Assert.Equal(55m, (decimal)ilan["price"]);
            using (var sonuclar = new Hb_gonderim_sonuclari(form))
            {
                sonuclar.Show();
                // Index 1 is today's range, as the inline comment says.
                TyHbYardim.Alan<ComboBox>(sonuclar, "cmbZaman").SelectedIndex = 1;   // bugün
                TyHbYardim.Alan<TextBox>(sonuclar, "txtAra").Text = kod;
                TyHbYardim.Cagir(sonuclar, "Yenile");
                // At least one result row must exist for this code.
                Assert.NotEqual(0, TyHbYardim.Alan<DataGridView>(sonuclar, "dgv").Rows.Count);
            }

            // The SKU is read from the listing fetched after the update; it is paired with a
            // dispatch time of 0.
            var termin = (Ana_form.HbTerminSonucu)TyHbYardim.Cagir(form, "HbTerminGonderAsync", "Deneme Hepsiburada", TyHbYardim.HbId, TyHbYardim.HbKey,
                new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>((string)ilan["hepsiburadaSku"], 0) }, null, null, CancellationToken.None);
            Assert.True(termin.Sonuclar.Single().Basarili);
            Assert.Equal(0, (int)TyHbYardim.StandIn("hepsiburada.ilanlar")[TyHbYardim.HbId + "/" + kod]["dispatchTime"]);

            // Satışa kapat / sil: onaydan sonraki adımlar (plan, kapatma ve silme turları).
            var plan = TyHbYardim.Cagir(form, "HbKapatSilHazirlaAsync", TyHbYardim.HbId, TyHbYardim.HbKey, "Deneme Hepsiburada", ted);
            // The plan from the preparation step drives the close and delete rounds; afterwards
            // the listing must be gone.
            TyHbYardim.Cagir(form, "HbKapatSilCalistirAsync", plan);
            Assert.Null(TyHbYardim.StandIn("hepsiburada.ilanlar")[TyHbYardim.HbId + "/" + kod]);
        }
    }

    [Fact]
    public void Eksik_bilgili_urun_yapay_zeka_duzeltmesiyle_yeniden_gonderilir()
    {
        string kod = TyHbYardim.Kod("HBY-"), ted = "P3HBY";
        // This uses a different category id from the other Hepsiburada test; the next assertion
        // expects the product to end up as MISSING_INFO.
        TyHbYardim.Klasor("Hepsiburada", TyHbYardim.HbMagaza, ted, kod, 5, 100m, "60001001");
        using (var form = new Ana_form())
        {
            TyHbYardim.Cagir(form, "HepsiburadaUrunGonder", TyHbYardim.HbId, TyHbYardim.HbKey, "Deneme Hepsiburada", ted, null, null, null, false, null, null, null);
            Assert.Equal("MISSING_INFO", (string)TyHbYardim.StandIn("hepsiburada.urunler")[TyHbYardim.HbId + "/" + kod]["productStatus"]);
            // Login happens before the correction call and must also return null.
            Assert.Null(Task.Run(() => Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")).Result);
            TyHbYardim.Cagir(form, "HbYzDuzeltMagazaAsync", TyHbYardim.HbId, TyHbYardim.HbKey, "Deneme Hepsiburada");
            // After the correction, a listing exists for the product.
            Assert.NotNull(TyHbYardim.StandIn("hepsiburada.ilanlar")[TyHbYardim.HbId + "/" + kod]);
        }
    }

    [Fact]
    public void Siparisler_penceresi_satirlari_siparise_birlestirir()
    {
        Assert.Null(Task.Run(() => Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")).Result);
        using (var pencere = new HepsiburadaSiparisler())
        {
            // A single-day range; Assert.Single below expects the fetched lines to form one order.
            var liste = TyHbYardim.Siparisler(pencere, new DateTime(2025, 6, 10), new DateTime(2025, 6, 10));
            TyHbYardim.Cagir(pencere, "SiparisleriGetirAsync");
            Assert.Contains("HB-4001", Assert.Single(liste.Items.Cast<object>()).ToString());
            liste.SelectedIndex = 0;
            string detay = TyHbYardim.Alan<TextBox>(pencere, "txtDetay").Text;
            Assert.Contains("Yeni Sipariş", detay);
            // The detail text must include both the status and the city / district.
            Assert.Contains("İzmir / Bornova", detay);
        }
    }
}
