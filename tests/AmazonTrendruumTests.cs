/*
 * xUnit tests that drive the program's main window and its Amazon and Trendruum windows, each test
 * in a fresh temporary working directory with a newly created SQLite schema. Seed rows go in
 * through Sql, and private fields and methods of the forms are reached by reflection through Alan
 * and Cagir. Async work is awaited with Sonuc, which keeps pumping window messages so that work
 * posted to the UI thread can still run. Opened windows are found with Acik, and results are
 * checked in the local database, in listings read back through the marketplace clients, and in the
 * log text that Gunluk returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

// Amazon (SP-API stand-in), Trendruum and the all-marketplace menu. The subscription check always
// refuses, so jobs behind it start from their first step with the stand-in's stores
// "Deneme Amazon" (A1DENEME2SELLER) and "Deneme Trendruum" (tr-5120) of uye@example.com.
[Collection("Pencereler")]
public class AmazonTrendruumTests
{
    /// <summary>
    /// Store name and seller id; the tests join them into the "[name, id]" store key that the seed
    /// rows use.
    /// </summary>
    const string AmazonMagaza = "Deneme Amazon", AmazonId = "A1DENEME2SELLER";
    /// <summary>
    /// Trendruum store plus the client key and secret, which go both to TrendruumApiClient and to
    /// the program's send and update methods.
    /// </summary>
    const string RuumMagaza = "Deneme Trendruum", RuumId = "tr-5120", RuumKey = "ruumClient3Jk", RuumSecret = "ruumSecret7Df";
    /// <summary>
    /// Eight hex characters from a new GUID, so the supplier names, product codes and SKUs sent by
    /// one test differ from those of every other test.
    /// </summary>
    readonly string _ek = Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, schema and
    /// login.
    /// </summary>
    public AmazonTrendruumTests()
    {
        // The relative Data Source in Sql, opencartdb.sqlite, resolves against the current
        // directory, so each test writes into a database in its own new folder.
        Environment.CurrentDirectory = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "p5_" + _ek)).FullName;
        // The schema must exist before any Sql insert in the tests.
        VeritabaniSemasi.Olustur();
        // The login runs on a pool thread, so its awaits never need this thread while Result
        // blocks it; the test requires the call to return null.
        Assert.Null(Task.Run(() => Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")).Result);
    }

    static void Sql(string sql, params object[] degerler)
    {
        using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;"))
        using (var cmd = new SQLiteCommand(sql, conn))
        {
            conn.Open();
            for (int i = 0; i < degerler.Length; i++) cmd.Parameters.AddWithValue("@p" + i, degerler[i]);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Looks up an instance field, public or not, by its exact name on the runtime type. A private
    /// field declared in a base class is not found, and a missing name makes GetField return null,
    /// so the call then throws NullReferenceException.
    /// </summary>
    static object Alan(object o, string ad) => o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    /// <summary>
    /// Only non-public instance methods are searched. Invoke returns the result boxed, so for an
    /// async method it returns the Task, which the untyped Sonuc overload then waits for.
    /// </summary>
    static object Cagir(object o, string ad, params object[] args) =>
        o.GetType().GetMethod(ad, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

    // Waits for a task while the window messages are pumped (WinForms tests stay synchronous).
    static T Sonuc<T>(Task<T> is_)
    {
        // DoEvents runs the continuations and control events queued on this thread; without it, a
        // task that needs the UI thread to finish could never complete.
        while (!is_.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        // GetResult rethrows the task's own exception rather than the AggregateException that
        // Result would throw.
        return is_.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Overload for a Task without a result, such as one returned by Cagir. The continuation turns
    /// it into a Task&lt;int&gt; so the loop above can be reused, and it rethrows any fault so that
    /// the test still fails.
    /// </summary>
    static void Sonuc(object is_) => Sonuc(((Task)is_).ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

    // The main window with its log box's handle created (the log flushes only into a live box).
    static Ana_form AnaForm()
    {
        var ana = new Ana_form();
        // Reading Handle creates the box's window handle without showing the form.
        var _ = ((RichTextBox)Alan(ana, "richTextBox1")).Handle;
        return ana;
    }

    static string Gunluk(Ana_form ana)
    {
        // Thirty rounds of message pumping with 20 ms sleeps, about 0.6 s in all, give pending log
        // writes time to land before the text is read.
        for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(20); }
        return ((RichTextBox)Alan(ana, "richTextBox1")).Text;
    }

    /// <summary>
    /// Waits until a form of type T is open and returns the last one in OpenForms, so a window of
    /// the same type that was opened earlier is passed over.
    /// </summary>
    static T Acik<T>() where T : Form
    {
        GirisTests.Bekle(() => Application.OpenForms.OfType<T>().Any());
        return Application.OpenForms.OfType<T>().Last();
    }

    // Closes every message box that opens meanwhile with the given answer.
    static System.Threading.Timer MesajlariYanitla(DialogResult yanit) => new System.Threading.Timer(_ =>
    {
        // The callback runs on a pool thread every 300 ms, starting after 300 ms. Each dialog
        // result is set through BeginInvoke on the box's own thread, and setting it closes the
        // modal box with that answer. If OpenForms changes during the scan, the
        // InvalidOperationException is swallowed and the next tick tries again. The caller owns
        // the timer and stops the answering by disposing it.
        try
        {
            // Boxes are matched by the runtime type name MessageBoxForm, and the list is copied
            // before the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                f.BeginInvoke((Action)(() => f.DialogResult = yanit));
        }
        catch (InvalidOperationException) { }
    }, null, 300, 300);

    /// <summary>
    /// Each call asks AmazonMagazaManager for a token for AmazonId on a pool thread and builds a
    /// client for the same seller.
    /// </summary>
    static AmazonApiClient AmazonIstemci() => new AmazonApiClient(
        Task.Run(() => AmazonMagazaManager.AccessTokenAlAsync(new HttpClient(), AmazonId, true)).Result, AmazonId);

    [Fact]
    public void Amazon_menusu_ayar_panel_inceleme_manuel_ve_ozellik_pencerelerini_acar_ve_kaydeder()
    {
        // The supplier name must appear in comboBox2 of the settings window before it can be
        // selected.
        string ted = "P5A_" + _ek;
        Sql("INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, stok, fiyat) VALUES (@p0, @p1, 'Çelik Termos 500 ml', '5', '100')", ted, "K" + _ek);
        // Answers OK for the whole test, so no box shown by a save or send step can block the UI
        // thread.
        using var mesajlar = MesajlariYanitla(DialogResult.OK);
        var ana = AnaForm();
        // The private menu builder is called through reflection. The Amazon entries are then found
        // by their visible text, and Single fails if a text is missing or appears twice.
        Cagir(ana, "EnsureBirlesikPazaryeriMenu");
        var amazon = ((ContextMenuStrip)Alan(ana, "contextMenuStripPazaryerleri")).Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Amazon");
        Func<string, ToolStripItem> oge = metin => amazon.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == metin);

        // Ayarlar: mağaza + tedarikçi için "yeni kart açma" kaydedilir.
        oge("Ayarlar").PerformClick();
        var ayar = Acik<Amazon_ayarlar>();
        var magazalar = (ComboBox)Alan(ayar, "comboBox1");
        // The store list fills later; its items are KeyValuePair entries whose Value is the seller
        // id.
        GirisTests.Bekle(() => magazalar.Items.Cast<KeyValuePair<string, string>>().Any(m => m.Value == AmazonId));
        magazalar.SelectedItem = magazalar.Items.Cast<KeyValuePair<string, string>>().First(m => m.Value == AmazonId);
        var tedarikciler = (ComboBox)Alan(ayar, "comboBox2");
        GirisTests.Bekle(() => tedarikciler.Items.Contains(ted));
        tedarikciler.SelectedItem = ted;
        ((CheckBox)Alan(ayar, "checkBox1")).Checked = true;
        ((Button)Alan(ayar, "button1")).PerformClick();
        // The save is confirmed in the local Amazon database rather than in the form, by repeating
        // the check until the flag for this seller reads true.
        GirisTests.Bekle(() => Task.Run(() => AmazonYerelDb.YeniKartAcmaGetirAsync(AmazonId)).Result);

        oge("★ Süreç Paneli").PerformClick();
        var panel = Acik<Amazon_surec_paneli>();
        // The first entry is checked only once the list has filled.
        GirisTests.Bekle(() => ((CheckedListBox)Alan(panel, "clbMagazalar")).Items.Count > 0);
        Assert.Contains(AmazonMagaza, ((CheckedListBox)Alan(panel, "clbMagazalar")).Items[0].ToString());

        // Ürün bazlı eşleştirme: inceleme, manuel eşleştirme ve özellik düzenleme buradan açılır.
        oge("Yapay Zeka Destekli Ürün Bazlı Eşleştirme").PerformClick();
        var ub = Acik<Amazon_urun_bazli_eslestirme>();
        ((Button)Alan(ub, "btnIncele")).PerformClick();
        // These windows are only required to open; they are disposed with the other Amazon_
        // windows at the end of the test.
        Acik<Amazon_eslestirme_inceleme>();
        ((Button)Alan(ub, "btnManuel")).PerformClick();
        Acik<Amazon_manuel_eslestirme>();
        // Elle onay: karar yazılır; mağazalar abonelik süzgecinden gelir (stand-in: hiçbiri).
        string sonuc = Sonuc(ub.ElleKararUygulaAsync(ted, "K" + _ek, true, "B0DENEME01", "BOTTLE"));
        // The query below checks the row the call wrote for this supplier: state eslesti with ASIN
        // B0DENEME01.
        Assert.StartsWith("⚠ Karar kaydedildi", sonuc);
        using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
        using (var cmd = new SQLiteCommand("SELECT durum || '/' || asin FROM katalog_eslesme WHERE tedarikci=@t", conn))
        {
            conn.Open();
            cmd.Parameters.AddWithValue("@t", ted);
            Assert.Equal("eslesti/B0DENEME01", cmd.ExecuteScalar());
        }

        // Özellik düzenleme: taslaktaki eksik zorunlu alanlar doldurulup kart açılır.
        Sonuc(AmazonSemaDoldurucu.SemaGetirPublicAsync(AmazonIstemci(), "BOTTLE", CancellationToken.None));
        string sku = "TAS" + _ek;
        var govde = Ana_form.AmazonYeniKartGovdesi("BOTTLE", "Deneme Matara " + _ek, "Deneme", "Paslanmaz çelik matara", "", new List<string> { "https://img.example/m.jpg" }, 120m, 3, null, null);
        // The cast to object selects the untyped Sonuc overload, because this task has no result
        // for Sonuc<T> to infer.
        Sonuc((object)AmazonYerelDb.YeniKartTaslakKaydetAsync(AmazonId, AmazonMagaza, sku, ted, "Deneme Matara " + _ek, "BOTTLE", govde.ToString()));
        ((Button)Alan(ub, "btnOzellik")).PerformClick();
        var ozellik = Acik<Amazon_urun_ozellik_duzenle>();
        var liste = (ListBox)Alan(ozellik, "lstUrunler");
        GirisTests.Bekle(() => liste.Items.Cast<object>().Any(x => x.ToString().Contains(_ek)));
        // The draft is picked out by the run suffix, so drafts left by other tests are never
        // selected.
        liste.SelectedItem = liste.Items.Cast<object>().First(x => x.ToString().Contains(_ek));
        var grd = (DataGridView)Alan(ozellik, "grdAlanlar");
        var durum = (Label)Alan(ozellik, "lblDurum");
        GirisTests.Bekle(() => durum.Text.StartsWith("Kırmızı satırlar eksik"));
        // Each row carries its field name in Tag; only the colDeger cell of the bullet_point row
        // is filled.
        grd.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "bullet_point").Cells["colDeger"].Value = "Çift cidarlı";
        ((Button)Alan(ozellik, "btnGonder")).PerformClick();
        // Kart açılınca listing tipi kaydedilir ve taslak listeden düşer.
        GirisTests.Bekle(() => Sonuc(AmazonYerelDb.ListingTipiGetirAsync(AmazonId, sku)) == "BOTTLE");
        GirisTests.Bekle(() => !liste.Items.Cast<object>().Any(x => x.ToString().Contains(_ek)));
        // The windows are disposed so that they leave Application.OpenForms and a later Acik
        // cannot return them.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.StartsWith("Amazon_")).ToList()) f.Dispose();
        ana.Dispose();
    }

    [Fact]
    public void Amazon_eslesen_urunu_magazaya_teklif_olarak_gonderir_stok_ve_fiyati_feed_ile_gunceller()
    {
        string ted = "P5B_" + _ek, kod = "K" + _ek, magazaDb = "[" + AmazonMagaza + ", " + AmazonId + "]";
        Sql("INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, marka, barkod, kategori_yolu, stok, fiyat) VALUES (@p0, @p1, 'Çelik Termos 500 ml', 'Deneme', '8690000000012', 'Ev', '10', '100')", ted, kod);
        Sql("INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Amazon', @p0, @p1)", magazaDb, ted);
        // Type Sabit with 20 in artis_orani; every expected price below is the source price plus
        // 20%: 100 → 120, 200 → 240, 99.90 → 119.88.
        Sql("INSERT INTO karoranlari (platform, magaza, tedarikci, tip, baslangic_fiyati, bitis_fiyati, artis_orani, ek_tutar) VALUES ('Amazon', @p0, @p1, 'Sabit', '0', '0', '20', '0')", magazaDb, ted);
        var ana = AnaForm();
        var api = AmazonIstemci();

        // Eşleştirme koşusu (abonelik süzgecinden sonraki adım): barkod kataloğa eşleşir.
        var s = Sonuc(new Amazon_urun_bazli_eslestirme().KosuAsync(ana, () => api, ted, CancellationToken.None));
        Assert.Equal(Tuple.Create(1, 0, 0), s);

        // After the send, the listing under SKU kod carries the ASIN matched from the barcode and
        // the price 120, which is 100 plus 20%.
        Sonuc(ana.AmazonPanelGonderAsync(AmazonMagaza, AmazonId, ted));
        var listing = Sonuc(api.ListingGetirAsync(kod, CancellationToken.None, "summaries,offers,fulfillmentAvailability"));
        Assert.Equal("B0DENEME01", listing.SelectToken("summaries[0].asin").ToString());
        Assert.Equal(120m, listing.SelectToken("offers[0].price.amount").Value<decimal>());

        Sql("UPDATE urun_tablosu SET stok='7', fiyat='200' WHERE kaynak_adi=@p0", ted);
        // Called once with true and once with false; after both runs, the listing holds stock 7
        // and price 240, which is 200 plus 20%.
        Sonuc(ana.AmazonPanelStokFiyatAsync(AmazonMagaza, AmazonId, ted, true));
        Sonuc(ana.AmazonPanelStokFiyatAsync(AmazonMagaza, AmazonId, ted, false));
        listing = Sonuc(api.ListingGetirAsync(kod, CancellationToken.None, "summaries,offers,fulfillmentAvailability"));
        Assert.Equal(7, listing.SelectToken("fulfillmentAvailability[0].quantity").Value<int>());
        Assert.Equal(240m, listing.SelectToken("offers[0].price.amount").Value<decimal>());
        Assert.Contains("[AMZ-FIYAT] Tamamlandı. Kabul edilen: 1", Gunluk(ana));

        // Zamanlı güncelleme (mağaza listesinden sonraki adım), Türkçe kültürde: ondalık virgüllü fiyat 99,90 okunur (9990 değil).
        Sql("UPDATE urun_tablosu SET fiyat='99,90' WHERE kaynak_adi=@p0", ted);
        // Queues a price update for this product with the comma-decimal value.
        Sql("INSERT INTO guncelleme_yap (urun_kodu, guncellenecek_alan, guncellenecek_deger, tedarikci) VALUES (@p0, 'Fiyat Güncelleme', '99,90', @p1)", kod, ted);
        var kultur = Thread.CurrentThread.CurrentCulture;
        // Sets both the current thread's culture and the default for new threads, so code that
        // runs on pool threads during the update also parses with tr-TR.
        CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
        // The private method returns a Task, so it goes through Cagir and the untyped Sonuc. The
        // finally restores the culture even if the run throws, so that later tests see the
        // original culture.
        try { Sonuc(Cagir(new AmazonOtomatikStokVeFiyatGuncelleme(), "ProcessSingleStoreAsync", AmazonMagaza, AmazonId)); }
        finally { CultureInfo.DefaultThreadCurrentCulture = null; Thread.CurrentThread.CurrentCulture = kultur; }
        listing = Sonuc(api.ListingGetirAsync(kod, CancellationToken.None, "summaries,offers,fulfillmentAvailability"));
        // Reading 99,90 as 99.90 and adding 20% gives 119.88; reading it as 9990 would give 11988.
        Assert.Equal(119.88m, listing.SelectToken("offers[0].price.amount").Value<decimal>());
        ana.Dispose();
    }

    [Fact]
    public void Trendruum_urunu_gonderir_ve_yalniz_farkli_stok_fiyati_gunceller()
    {
        string ted = "P5T_" + _ek, kod = "TR" + _ek, magazaDb = "[" + RuumMagaza + ", " + RuumId + "]";
        Sql("INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, aciklama, marka, kategori_yolu, stok, fiyat, kdv_orani, resim_1) VALUES (@p0, @p1, 'Çelik Termos', 'Paslanmaz çelik termos', 'Deneme', 'Ev > Termos', '5', '50', '20', 'https://img.example/t.jpg')", ted, kod);
        Sql("INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Trendruum', @p0, @p1)", magazaDb, ted);
        // Ten percent in artis_orani: the seeded price of 50 is expected as 55 on Trendruum.
        Sql("INSERT INTO karoranlari (platform, magaza, tedarikci, tip, baslangic_fiyati, bitis_fiyati, artis_orani, ek_tutar) VALUES ('Trendruum', @p0, @p1, 'Sabit', '0', '0', '10', '0')", magazaDb, ted);
        // The category path and the brand are mapped to the Trendruum ids that the send uses.
        Sql("INSERT INTO kategori_eslestirme (platform, magaza, tedarikci, sizin_kategoriniz, pazaryeri_kategori_id) VALUES ('Trendruum', @p0, @p1, 'Ev > Termos', '64b0c0ffee0000000000a002')", magazaDb, ted);
        Sql("INSERT INTO marka_eslestirme (platform, magaza, tedarikci, sizin_markaniz, pazaryeri_marka_id) VALUES ('Trendruum', @p0, @p1, 'Deneme', '64b0c0ffee0000000000b001')", magazaDb, ted);
        var ana = AnaForm();
        var api = new TrendruumApiClient(RuumKey, RuumSecret);

        // Invoke needs one argument for every parameter, so the three trailing nulls fill the last
        // ones.
        Sonuc(Cagir(ana, "SendTrendruumProductsForTedarikciAsync", RuumMagaza, RuumId, ted, RuumKey, RuumSecret, null, null, null));
        // The product is read back by code kod, and the first entry in data is taken as the match.
        var urun = (JObject)Sonuc(api.UrunListesiAsync(1, 10, kod))["data"][0];
        Assert.Equal(5, urun["stock"].Value<int>());
        Assert.Equal(55m, urun["price"].Value<decimal>());
        Assert.Contains("oluşturulan SKU (Trendruum onayı bekliyor): 1", Gunluk(ana));

        // Only the stock changes, so the log lines below expect one stock difference and no price
        // difference.
        Sql("UPDATE urun_tablosu SET stok='3' WHERE kaynak_adi=@p0", ted);
        Sonuc(Cagir(ana, "TrendruumKarsilastirmaliGuncelleAsync", RuumMagaza, RuumId, RuumKey, RuumSecret, new List<string> { ted }, true, true, "[TRR]"));
        urun = (JObject)Sonuc(api.UrunListesiAsync(1, 10, kod))["data"][0];
        Assert.Equal(3, urun["stock"].Value<int>());
        string gunluk = Gunluk(ana);
        Assert.Contains("[TRR-STOK] " + RuumMagaza + "/" + ted + " tamamlandı. Karşılaştırma: stoğu farklı olan 1", gunluk);
        Assert.Contains("[TRR-FIYAT] " + RuumMagaza + "/" + ted + " tamamlandı. Karşılaştırma: fiyatı farklı olan 0", gunluk);
        ana.Dispose();
    }

    [Fact]
    public void Pazaryerleri_dugmesi_birlesik_menuyu_kurar_tum_pazaryerleri_tam_guncellemesi_hepsini_bitirir()
    {
        var ana = AnaForm();
        Cagir(ana, "EnsureBirlesikPazaryeriMenu");
        var menu = (ContextMenuStrip)Alan(ana, "contextMenuStripPazaryerleri");
        // The first nine top-level items must be these marketplaces, in exactly this order.
        Assert.Equal(new[] { "Trendyol", "Hepsiburada", "N11", "Pazarama", "PttAVM", "İdefix", "ÇiçekSepeti", "Amazon", "Trendruum" },
            menu.Items.OfType<ToolStripMenuItem>().Take(9).Select(i => i.Text));
        // The İdefix submenu, held in a form field, must contain an item with exactly this text.
        Assert.Contains(((ToolStripMenuItem)Alan(ana, "pzIdefixMenuItem")).DropDownItems.Cast<ToolStripItem>(), i => i.Text == "İdefix Mağaza Ekle");
        var tum = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Tüm Pazaryerlerinde Tam Stok + Fiyat Güncelle");

        // Answers Yes only while the full update runs; leaving the using block stops the answering
        // before the log checks.
        using (MesajlariYanitla(DialogResult.Yes))
        {
            tum.PerformClick();
            // Gunluk pumps messages on every check, and 300 is passed to Bekle as its second
            // argument.
            GirisTests.Bekle(() => Gunluk(ana).Contains("TAM STOK + FİYAT GÜNCELLEME BİTTİ"), 300);
        }
        string gunluk = Gunluk(ana);
        foreach (string ad in new[] { "Amazon", "Trendruum" })
            Assert.Matches("   " + ad + ": bitti", gunluk);
        Assert.Contains("[AMZ][TAM][ERR] Mağaza listesi alınamadı", gunluk);
        // The menu item is enabled again once the run has finished.
        Assert.True(tum.Enabled);
        ana.Dispose();
    }
}
