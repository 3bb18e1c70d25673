/*
 * Runs the N11 marketplace jobs of the main program end to end, with PazaryeriYardim as the shared
 * toolkit that the Pazarama tests use too. Every test starts from a new data folder made by
 * PazaryeriYardim.Klasor, which creates the schema, makes the folder current and inserts the
 * product, store, margin and mapping rows. Most of the program's job methods are private, so Cagir
 * finds and invokes them by reflection. When a call returns a task, Bitir waits for it while Bekle
 * pumps window messages. Results are read back from the collections StandIn returns, from the
 * program's stores, or from private window fields through Alan.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

// The marketplace jobs read and write the data files of the current folder, so these tests run
// one at a time, each in a data folder of its own.
[CollectionDefinition("Pazaryeri", DisableParallelization = true)]
public class PazaryeriKoleksiyonu { }

/// <summary>
/// Helpers shared by every test in the "Pazaryeri" collection. Klasor changes
/// Environment.CurrentDirectory, which is global to the process, so these helpers rely on that
/// collection's non-parallel setting.
/// </summary>
internal static class PazaryeriYardim
{
    /// <summary>New data folder (schema + the given rows in opencartdb.sqlite) made the current folder.</summary>
    internal static string Klasor(params string[] sql)
    {
        // A GUID in the name gives each call an empty folder of its own, so rows left by an
        // earlier test or run can never be seen.
        string k = Path.Combine(Path.GetTempPath(), "p4_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        // The schema has to exist before any rows are inserted, because Sql only runs INSERTs and
        // creates no tables.
        VeritabaniSemasi.Olustur(k);
        // The jobs open their data files by relative name, so from here on "opencartdb.sqlite"
        // resolves inside this new folder.
        Environment.CurrentDirectory = k;
        // With no arguments this runs no statements and leaves only the empty schema, which is
        // what TekSiparisDetayi relies on.
        Sql("opencartdb.sqlite", sql);
        return k;
    }

    /// <summary>
    /// Runs each statement in order on one connection. A relative db name is resolved against the
    /// current folder set by Klasor.
    /// </summary>
    internal static void Sql(string db, params string[] sql)
    {
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            // Each statement is executed separately, so a failing INSERT throws and stops the rest
            // of the list.
            foreach (string s in sql) using (var cmd = new SQLiteCommand(s, c)) cmd.ExecuteNonQuery();
        }
    }

    /// <summary>A supplier product with one https image, sent by the store through the supplier.</summary>
    internal static string[] Urun(string platform, string magaza, string tedarikci, string kod, int stok, decimal fiyat) => new[]
    {
        $"INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,aciklama,kategori_yolu,fiyat,piyasa_fiyati,stok,desi,kdv_orani,marka,resim_1) VALUES('{tedarikci}','{kod}','Deneme Seramik Kupa {kod}','Seramik kupa, 300 ml.','Ev > Mutfak','{fiyat}','{fiyat}','{stok}','1','20','Ornek','https://img.example/{kod}.jpg')",
        $"INSERT INTO magaza_tedarikci_secimi(platform,magaza,tedarikci) VALUES('{platform}','{magaza}','{tedarikci}')",
        $"INSERT INTO karoranlari(platform,magaza,tedarikci,tip,artis_orani,ek_tutar) VALUES('{platform}','{magaza}','{tedarikci}','Sabit','10','0')"
    };

    /// <summary>
    /// Appending the clock ticks makes each product code unique across runs, so server records
    /// keyed by code do not collide with earlier ones.
    /// </summary>
    internal static string Kod(string on) => on + DateTime.Now.Ticks;

    /// <summary>Calls a (private) method; a task is waited for while the window messages are pumped.</summary>
    internal static object Cagir(object o, string ad, params object[] a)
    {
        // The name must match exactly one method: overloads make GetMethod throw, and a missing
        // name leaves m null.
        var m = o.GetType().GetMethod(ad, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        // MethodInfo.Invoke does not fill optional parameters, so callers pass every argument
        // explicitly, as the trailing nulls in the tests do.
        object r = m.Invoke(o, a);
        // Any returned Task is waited for here, so callers get either the task's result or the
        // exception the job threw.
        return r is Task t ? Bitir(t) : r;
    }

    /// <summary>
    /// Returns the task's result. A Task&lt;T&gt; gives its T through the Result property read by
    /// reflection, and a task type without that property gives null.
    /// </summary>
    internal static object Bitir(Task t)
    {
        // The 600-second limit covers long job runs. Polling with message pumping lets
        // continuations posted to the window thread complete, where a plain blocking wait could
        // hang.
        Bekle(() => t.IsCompleted, 600);
        // GetResult rethrows the task's own exception unwrapped, so a failed job fails the test
        // with its real error.
        t.GetAwaiter().GetResult();
        return t.GetType().GetProperty("Result")?.GetValue(t);
    }

    /// <summary>
    /// Reads instance fields only, which is where designer controls and private state live. The
    /// name must match the field exactly.
    /// </summary>
    internal static T Alan<T>(object o, string ad) =>
        (T)o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    /// <summary>What the stand-in server keeps in a collection.</summary>
    internal static JObject StandIn(string koleksiyon)
    {
        // The collection is returned as one JObject keyed by "key/code". Its indexer yields null
        // for a missing key, which is how the delete check in N11Tests works.
        using (var w = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            return JObject.Parse(w.DownloadString("https://api.n11.com/__standin/" + Uri.EscapeDataString(koleksiyon)));
    }

    /// <summary>Orders window: the store list loads, June 2025 is fetched; the one order's summary text.</summary>
    internal static string TekSiparisDetayi(PazaryeriSiparisleriFormu pencere)
    {
        // A folder with the schema only: orders come from the server, not from local rows.
        Klasor();
        // The login is expected to return null when it succeeds. Any other value is treated as the
        // error text and fails the assertion.
        Assert.Null(Bitir(Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")));
        pencere.Show();
        var magazalar = Alan<ComboBox>(pencere, "cmbMagaza");
        // The store combo is filled asynchronously after Show, so the fetch must wait for at least
        // one store to appear.
        Bekle(() => magazalar.Items.Count > 0);
        Alan<DateTimePicker>(pencere, "dtBaslangic").Value = new DateTime(2025, 6, 1);
        Alan<DateTimePicker>(pencere, "dtBitis").Value = new DateTime(2025, 6, 30);
        // Fetches orders for the date range set on the two pickers just above.
        Bitir(pencere.SiparisleriGetirAsync());
        var liste = Alan<ListBox>(pencere, "lstSiparisler");
        // Exactly one order is expected in that range. None or several fail here before the detail
        // is read.
        Assert.Single(liste.Items);
        liste.SelectedIndex = 0;
        // The text is read right after the selection, so the window must fill it synchronously
        // when the index changes.
        return Alan<TextBox>(pencere, "txtDetay").Text;
    }

    /// <summary>
    /// Polls the condition every 20 ms until it holds. Once the deadline passes, the next false
    /// result fails the test with "zaman aşımı".
    /// </summary>
    internal static void Bekle(Func<bool> kosul, int saniye = 60)
    {
        var bitis = DateTime.Now.AddSeconds(saniye);
        while (!kosul())
        {
            Assert.True(DateTime.Now < bitis, "zaman aşımı");
            // Pumping messages lets timers, event handlers and awaited continuations on this
            // thread run while the loop waits.
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }
}

[Collection("Pazaryeri")]
public class N11Tests
{
    /// <summary>
    /// Magaza is the "[name, id]" form in which the tables key a store. The job methods instead
    /// take the name "Deneme N11" and the id "n11deneme" as separate arguments.
    /// </summary>
    const string Magaza = "[Deneme N11, n11deneme]", Ted = "P4N11", Key = "n11App5Rt7", Secret = "n11Secret2Wq9";

    /// <summary>
    /// Adds the N11 rows that sending needs on top of the shared product rows: a category mapping
    /// for the product's path "Ev &gt; Mutfak" and one cargo choice for the store.
    /// </summary>
    static string Klasor(string kod, int stok, decimal fiyat) => PazaryeriYardim.Klasor(PazaryeriYardim.Urun("N11", Magaza, Ted, kod, stok, fiyat).Concat(new[]
    {
        $"INSERT INTO kategori_eslestirme(platform,magaza,tedarikci,sizin_kategoriniz,pazaryeri_kategori_id) VALUES('N11','{Magaza}','{Ted}','Ev > Mutfak','1001')",
        $"INSERT INTO kargo_secim(platform,magaza,kargo_adi,kargo_id) VALUES('N11','{Magaza}','Standart','3')"
    }).ToArray());

    [Fact]
    public void Urun_gonderilir_stok_fiyat_karsilastirmayla_guncellenir()
    {
        string kod = PazaryeriYardim.Kod("N11-");
        Klasor(kod, 5, 100m);
        using (var form = new Ana_form())
        {
            // The three trailing nulls fill the method's remaining parameters, since reflection
            // passes no defaults.
            PazaryeriYardim.Cagir(form, "SendN11ProductsForSupplierAsync", "Deneme N11", "n11deneme", Ted, Key, Secret, null, null, null);
            var u = PazaryeriYardim.StandIn("n11.urunler")[Key + "/" + kod];
            // The Urun rows give fiyat 100 with artis_orani 10 and ek_tutar 0, and the expected
            // sale price is 100 + 10% = 110.
            Assert.Equal(110m, (decimal)u["salePrice"]);   // %10 kâr oranı
            Assert.Equal(5, (int)u["quantity"]);

            // Changing the local row is what the comparison run must notice and push to the
            // server.
            PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='2', fiyat='200' WHERE urun_kodu='{kod}'");
            PazaryeriYardim.Cagir(form, "N11MagazayiKarsilastirmaliGuncelleAsync", "Deneme N11", "n11deneme", Key, Secret, new System.Collections.Generic.List<string> { Ted });
            u = PazaryeriYardim.StandIn("n11.urunler")[Key + "/" + kod];
            Assert.Equal(2, (int)u["quantity"]);
            // The new price of 200 with the same 10% margin is expected to give 220.
            Assert.Equal(220m, (decimal)u["salePrice"]);

            // Ürün listesi penceresi: seçilen durumdaki ilanlar N11'den okunur; ilan silinir.
            using (var liste = new N11_urun_listesi { SelectedMagazaAdi = "Deneme N11", SelectedMagazaId = "n11deneme", SelectedAppKey = Key, SelectedAppSecret = Secret })
            {
                liste.Show();
                liste.BeginLoadProducts();
                var durum = PazaryeriYardim.Alan<ComboBox>(liste, "comboBox1");
                durum.SelectedIndex = 1;   // Satışta
                // Waiting for the combo to be re-enabled and for the label to begin with "Toplam"
                // marks the end of the listing load started by the index change.
                PazaryeriYardim.Bekle(() => durum.Enabled && PazaryeriYardim.Alan<Label>(liste, "label1").Text.StartsWith("Toplam"));
                // _allProducts is read by reflection, and each row's properties are read the same
                // way because the row type is not reachable from here.
                var urunler = PazaryeriYardim.Alan<System.Collections.IList>(liste, "_allProducts").Cast<object>();
                // Single fails if the listing holds this code twice or not at all.
                var satir = urunler.Single(r => (string)r.GetType().GetProperty("StockCode").GetValue(r) == kod);
                string n11Id = (string)satir.GetType().GetProperty("N11ProductId").GetValue(satir);
                PazaryeriYardim.Cagir(liste, "DeleteProductByIdAsync", Key, Secret, n11Id);
                // A null entry after the delete call means the server no longer holds the record
                // under this key.
                Assert.Null(PazaryeriYardim.StandIn("n11.urunler")[Key + "/" + kod]);
            }
        }
    }

    [Fact]
    public void Zamanli_guncelleme_bekleyen_stok_ve_fiyat_kayitlarini_gonderir()
    {
        string kod = PazaryeriYardim.Kod("N11T-");
        Klasor(kod, 5, 100m);
        // The form is disposed right after sending, so the scheduled job below runs without any
        // main window.
        using (var form = new Ana_form())
            PazaryeriYardim.Cagir(form, "SendN11ProductsForSupplierAsync", "Deneme N11", "n11deneme", Ted, Key, Secret, null, null, null);
        // Each queued row in guncelleme_yap names a field and a value for the product. The product
        // row is changed to match the queued values.
        PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='7', fiyat='150' WHERE urun_kodu='{kod}'",
            $"INSERT INTO guncelleme_yap(urun_kodu,guncellenecek_alan,guncellenecek_deger,tedarikci) VALUES('{kod}','Stok Güncelleme','7','{Ted}')",
            $"INSERT INTO guncelleme_yap(urun_kodu,guncellenecek_alan,guncellenecek_deger,tedarikci) VALUES('{kod}','Fiyat Güncelleme','150','{Ted}')");

        // A new updater instance processes the queue for this one store.
        PazaryeriYardim.Cagir(new N11_stok_ve_fiyat_guncelleme(), "ProcessSingleStoreAsync", "Deneme N11", "n11deneme", Key, Secret);

        var u = PazaryeriYardim.StandIn("n11.urunler")[Key + "/" + kod];
        Assert.Equal(7, (int)u["quantity"]);
        // The queued price of 150 with the 10% margin is expected to give 165.
        Assert.Equal(165m, (decimal)u["salePrice"]);
    }

    [Fact]
    public void Siparisler_penceresi_magazanin_paketlerini_listeler()
    {
        using (var pencere = new N11Siparisler())
        {
            string detay = PazaryeriYardim.TekSiparisDetayi(pencere);
            // These are the package number and product name that the server holds for the store in
            // the chosen range.
            Assert.Contains("205512345", detay);
            Assert.Contains("Deneme Kupa", detay);
        }
    }

    [Fact]
    public void Marka_ayarlari_penceresi_genel_ve_magaza_tedarikci_ayarini_kaydeder()
    {
        // A product row is inserted only so that the supplier and the store-supplier selection
        // exist for the window to list.
        PazaryeriYardim.Klasor(PazaryeriYardim.Urun("N11", Magaza, Ted, PazaryeriYardim.Kod("N11M-"), 1, 1m));
        // Pazaryerleri menüsü › N11 › Marka Ayarları pencereyi açar.
        using (var ana = new Ana_form())
        {
            // The menu is built on demand, so the N11 item and its sub-items exist only after this
            // call.
            PazaryeriYardim.Cagir(ana, "EnsureBirlesikPazaryeriMenu");
            // The item is found by its exact visible text. Renaming the menu entry breaks this
            // lookup.
            PazaryeriYardim.Alan<ToolStripMenuItem>(ana, "pzN11MenuItem").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Marka Ayarları (Mağaza Bazlı)").PerformClick();
        }
        // The settings window stays open after the main form is disposed, and Single requires
        // exactly one such window.
        using (var pencere = Application.OpenForms.OfType<N11_marka_ayarlari>().Single())
        {
            // The status label ends with "yükleniyor..." while settings load, and editing before
            // the load ends could be overwritten.
            PazaryeriYardim.Bekle(() => !PazaryeriYardim.Alan<Label>(pencere, "lblDurum").Text.EndsWith("yükleniyor..."));
            var genel = PazaryeriYardim.Alan<ComboBox>(pencere, "cmbGenelMod");
            genel.SelectedIndex = 1;   // Kendi Markamı Yazacağım
            PazaryeriYardim.Alan<TextBox>(pencere, "txtGenelMarka").Text = "Genel Marka";
            PazaryeriYardim.Alan<Button>(pencere, "btnGenelKaydet").PerformClick();
            // Item2 of the general setting holds the brand text saved from txtGenelMarka.
            Assert.Equal("Genel Marka", N11MarkaAyarDeposu.GenelOku().Item2);

            // Mağaza listesi abonelik kontrolünden gelir (hep reddeder): mağaza testten verilir.
            var magazalar = PazaryeriYardim.Alan<ComboBox>(pencere, "cmbMagaza");
            // MagazaSatiri is a private nested type, so it is created with nonPublic true and
            // filled through its public fields.
            var satir = Activator.CreateInstance(typeof(N11_marka_ayarlari).GetNestedType("MagazaSatiri", BindingFlags.NonPublic), true);
            satir.GetType().GetField("MagazaAdi").SetValue(satir, "Deneme N11");
            satir.GetType().GetField("MagazaId").SetValue(satir, "n11deneme");
            magazalar.Items.Add(satir);
            magazalar.SelectedIndex = 0;
            // Setting SelectedItem to a value that is not among the items leaves the selection
            // unchanged, so Ted must already be listed for this store.
            PazaryeriYardim.Alan<ComboBox>(pencere, "cmbTedarikci").SelectedItem = Ted;
            PazaryeriYardim.Alan<ComboBox>(pencere, "cmbMod").SelectedIndex = 2;   // Diğer Olarak Gitsin
            PazaryeriYardim.Alan<Button>(pencere, "btnKaydet").PerformClick();
            // Item1 of the full store-supplier read is the mode text chosen in cmbMod.
            Assert.Equal("Diğer Olarak Gitsin", N11MarkaAyarDeposu.OkuTam("n11deneme", Ted).Item1);
        }
    }
}
