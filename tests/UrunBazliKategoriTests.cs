/*
 * Drives the N11 product-based category matching window, the N11 match center and the product
 * sending card, using the helpers from UrunBazliEslestirmeTests. N11Eslestir clears N11 category
 * data and the pending-task table, opens the window, injects a one-store list and presses Başlat.
 * That run fetches the category tree and stops at store lookup. The helper then re-injects the
 * list and processes each loaded product through private methods. The tests check the target
 * database, or click through the center and the sending card until a result text appears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;
using static UrunBazliEslestirmeTests;

/// <summary>
/// Ürün bazlı kategori eşleştirme (N11), N11 eşleştirme merkezi ve ürün gönderim kartı. Mağazalar ve
/// anahtarları abonelik kontrolünden gelir (stand-in hep reddeder); işler kontrolden sonraki adımdan,
/// testin verdiği mağazayla yürür. Kategoriler, özellikler ve katalog N11 stand-in'inden gelir.
/// </summary>
[Collection("Eslestirme")]
public class UrunBazliKategoriTests
{
    /// <summary>
    /// A relative name, always combined with Klasor before use.
    /// </summary>
    const string N11Hedef = "urun_bazli_kategori_eslestirme.sqlite";

    /// <summary>
    /// Same reflection pattern as Magazalar, with this type's key property names. MagazaDisplay
    /// must equal the store string in N11MagazaAyari and in the supplier selection rows.
    /// </summary>
    static IList N11Magazalar(Urun_bazli_kategori_eslestirme form)
    {
        var tip = form.GetType().GetNestedType("N11StoreInfo", BindingFlags.NonPublic);
        object m = Activator.CreateInstance(tip, true);
        foreach (var (p, v) in new[] { ("MagazaAdi", "Deneme N11"), ("MagazaId", "n11deneme"), ("AppKey", "n11App5Rt7"), ("AppSecret", "n11Secret2Wq9"), ("MagazaDisplay", "[Deneme N11, n11deneme]") })
            tip.GetProperty(p).SetValue(m, v);
        var liste = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(tip));
        liste.Add(m);
        return liste;
    }

    /// <summary>
    /// Yeni kurulum (n11.sqlite'ta kategori, vektör, çekim damgası yok; bekleyen task tablosu yok). Pencere
    /// açılır, mağaza listesine testin mağazası verilir, tedarikçi işaretlenip Başlat'a basılır: kategori
    /// ağacı N11 stand-in'inden çekilir, vektörler merkezle eşitlenir, koşu mağaza listesinde (abonelik)
    /// durur. Sonra her ürün testin mağazasıyla işlenir.
    /// </summary>
    static Urun_bazli_kategori_eslestirme N11Eslestir(string tedarikci)
    {
        string n11 = System.IO.Path.Combine(Klasor, "n11.sqlite");
        // These statements go through Sorgu; ExecuteScalar runs them and simply returns null.
        foreach (string s in new[] { "DELETE FROM categories", "DELETE FROM n11_category_vectors", "DROP TABLE IF EXISTS kategori_cek_kontrol" })
            Sorgu(n11, s);
        Sorgu(System.IO.Path.Combine(Klasor, N11Hedef), "DROP TABLE IF EXISTS n11_bekleyen_tasklar");
        var f = new Urun_bazli_kategori_eslestirme();
        // Show comes first, because the supplier checklist fills after the window loads.
        f.Show();
        var chk = (CheckedListBox)f.Controls.Find("chkTedarikciler", true).Single();
        Bekle(() => chk.Items.Cast<object>().Any(x => x.ToString().StartsWith(tedarikci)));
        var magazalar = N11Magazalar(f);
        var storeCache = f.GetType().GetField("_storeCache", BindingFlags.Instance | BindingFlags.NonPublic);
        // The cache is set before Başlat and set again after the run, before the products are
        // processed by hand.
        storeCache.SetValue(f, magazalar);
        // Writes an empty value under this general brand key before any product is processed.
        N11MarkaAyarDeposu.GenelYaz("Ürünün Orijinal Markası Gitsin", "");
        // Matching uses StartsWith because checklist entries can carry text after the supplier
        // name. Bekle has already guaranteed that FindIndex finds the entry.
        chk.SetItemChecked(chk.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith(tedarikci)), true);
        var grdLog = (DataGridView)f.Controls.Find("grdLog", true).Single();
        ((Button)f.Controls.Find("button4", true).Single()).PerformClick();
        // Waits up to 120 s for the third log column to report the missing store. By then the
        // category tree has been written, as the next assertion checks.
        Bekle(() => grdLog.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells[2].Value).Contains("mağazası bulunamadı")), 120);
        Assert.Equal("Bardak", Sorgu(n11, "SELECT name FROM categories WHERE category_id=1002 AND is_leaf=1"));

        storeCache.SetValue(f, magazalar);
        // Loads up to 1000 of the supplier's products, passing an empty case-insensitive set. Each
        // product is then processed with the injected store list.
        var urunler = (IEnumerable)Cagir(f, "LoadNextProductBatchAsync", tedarikci, 1000, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        foreach (object u in urunler)
            Cagir(f, "ProcessSingleProductAsync", magazalar, u, false, true);
        return f;
    }

    /// <summary>
    /// Each supplier the tests look for in the supplier checklist gets one such active source row.
    /// </summary>
    static string Kaynak(string t) => "INSERT INTO urun_kaynaklari(kaynak_adi,kaynak_linki,aktif_pasif) VALUES('" + t + "','https://www.ornek.com/xml','Aktif')";

    /// <summary>Mağazaya gönderim için: tedarikçi N11 mağazasına bağlı, sabit kâr oranı, kargo.</summary>
    static string[] N11MagazaAyari(string t) => new[]
    {
        "INSERT INTO magaza_tedarikci_secimi(platform,magaza,tedarikci) VALUES('N11','[Deneme N11, n11deneme]','" + t + "')",
        "INSERT INTO karoranlari(platform,magaza,tedarikci,tip,artis_orani,ek_tutar) VALUES('N11','[Deneme N11, n11deneme]','" + t + "','Sabit','20','0')",
        "INSERT INTO kargo_secim(platform,magaza,kargo_adi,kargo_id) VALUES('N11','[Deneme N11, n11deneme]','Aras Kargo','3')"
    };

    [Fact]
    public void Urunler_N11_kategorisi_ve_ozellikleriyle_eslestirilip_kaydedilir()
    {
        // t2 has a source row but no products; it is used only in the two-supplier Başlat runs
        // below.
        string t = "Tedarik71_" + Kosu, t2 = "Tedarik74_" + Kosu;
        Hazirla(Klasor, new[] { Urun(t, "CB-71-" + Kosu, "Beyaz Cam Bardak 6 Adet", "Mutfak > Bardak", "Beyaz", "Paşabahçe"),
            Urun(t, "TS-71-" + Kosu, "Siyah Pamuk Tişört", "Giyim > Tişört", "Siyah", "Deneme Marka"), Kaynak(t), Kaynak(t2) }.Concat(N11MagazaAyari(t)).ToArray());
        var f = N11Eslestir(t);
        // Koşunun sonunda dolmamış paket de gönderilir; N11'in task'ı sonra sorgulanmak üzere saklanır.
        Cagir(f, "FlushAllPendingPbN11BatchesAsync");
        f.Dispose();

        string db = System.IO.Path.Combine(Klasor, N11Hedef);
        // The stored payload for the test store must contain the cup's product code.
        Assert.Contains("CB-71-" + Kosu, (string)Sorgu(db, "SELECT json_payload FROM n11_bekleyen_tasklar WHERE magaza_id='n11deneme'"));
        Assert.Equal("1002", Sorgu(db, "SELECT pazaryeri_kategori_id FROM urun_bazli_kategori_eslestirme WHERE tedarikci='" + t + "' AND urun_kodu='CB-71-" + Kosu + "'"));
        Assert.Equal("3001", Sorgu(db, "SELECT pazaryeri_kategori_id FROM urun_bazli_kategori_eslestirme WHERE tedarikci='" + t + "' AND urun_kodu='TS-71-" + Kosu + "'"));
        // N11 details store the value in attribute_values_name, unlike the Trendyol detail table.
        Assert.Equal("Beyaz", Sorgu(db, "SELECT d.attribute_values_name FROM urun_bazli_kategori_eslestirme_detay d JOIN urun_bazli_kategori_eslestirme h ON h.id=d.eslestirme_id WHERE h.urun_kodu='CB-71-" + Kosu + "' AND d.attribute_name='Renk'"));

        // İki tedarikçi işaretli: Başlat ikisi bitene dek kapalı kalır; ilkinde basılan Durdur ikincisini atlatır.
        foreach (bool durdur in new[] { false, true })
            using (var g = new Urun_bazli_kategori_eslestirme())
            {
                g.Show();
                var chk = (CheckedListBox)g.Controls.Find("chkTedarikciler", true).Single();
                Bekle(() => chk.Items.Cast<object>().Any(x => x.ToString().StartsWith(t2)));
                foreach (string s in new[] { t, t2 })
                    chk.SetItemChecked(chk.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith(s)), true);
                var baslat = (Button)g.Controls.Find("button4", true).Single();
                var grdLog = (DataGridView)g.Controls.Find("grdLog", true).Single();
                // Counts log rows whose third cell contains the given text.
                Func<string, int> say = m => grdLog.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells[2].Value).Contains(m));
                baslat.PerformClick();
                // With durdur, Durdur is pressed right after Başlat, while the first supplier is
                // still running.
                if (durdur) ((Button)g.Controls.Find("button5", true).Single()).PerformClick();
                bool acikGoruldu = false;
                // Waits until the two suppliers have two entries in total, "atlandı" or
                // "bulunamadı". acikGoruldu records whether Başlat was ever enabled before the
                // expected "bulunamadı" count was reached: two without stopping, one with it.
                Bekle(() => { acikGoruldu |= baslat.Enabled && say("bulunamadı") < (durdur ? 1 : 2); return say("atlandı") + say("bulunamadı") == 2; }, 120);
                Assert.False(acikGoruldu);
                // A stopped run reports only the first supplier as not found; the second is
                // skipped.
                Assert.Equal(durdur ? 1 : 2, say("bulunamadı"));
            }
    }

    [Fact]
    public void Eslestirme_merkezinde_ozellik_duzeltilir_ve_katalog_urunune_baglanir()
    {
        // This test's supplier has no margin or shipping rows, only the store assignment.
        string t = "Tedarik72_" + Kosu, kod = "CB-72-" + Kosu, db = System.IO.Path.Combine(Klasor, N11Hedef);
        // Tedarikçi bir mağazaya atanmış, mağazaya henüz hiç gönderilmemiş.
        Hazirla(Klasor, Urun(t, kod, "Beyaz Cam Bardak 6 Adet", "Mutfak > Bardak", "Beyaz", "Paşabahçe"), Kaynak(t),
            "INSERT INTO magaza_tedarikci_secimi(platform,magaza,tedarikci) VALUES('N11','[Deneme N11, n11deneme]','" + t + "')");
        var motor = N11Eslestir(t);
        ((Button)motor.Controls.Find("btnEslesenler", true).Single()).PerformClick();
        // Single fails if another N11 match center is still open.
        var m = Application.OpenForms.OfType<N11_eslestirme_merkezi>().Single();
        var cmbTedarikci = (ComboBox)Alan(m, "cmbTedarikci");
        Bekle(() => cmbTedarikci.Items.Contains(t));
        cmbTedarikci.SelectedItem = t;
        ((ComboBox)Alan(m, "cmbDurum")).SelectedIndex = 0;
        ((Button)Alan(m, "btnListele")).PerformClick();
        var dgv = (DataGridView)Alan(m, "dgv");
        Bekle(() => dgv.Rows.Count == 1);
        dgv.CurrentCell = dgv.Rows[0].Cells[0];
        // The catalog button enables only after the selected row's details have loaded.
        Bekle(() => ((Button)Alan(m, "btnKatalog")).Enabled);

        // Zorunlu Marka elle değiştirilip yeni (elle düzeltme) sürüm olarak kaydedilir.
        var marka = ((DataGridView)Alan(m, "dgvOzellik")).Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "Marka");
        // cDeger is the editable value column of the attribute grid.
        marka.Cells["cDeger"].Value = "Paşabahçe";
        Onayla();
        ((Button)Alan(m, "btnKaydet")).PerformClick();
        // Saving creates version 2, which the status text and the query below both check.
        Bekle(() => ((Label)Alan(m, "lblDurum")).Text.Contains("V2 elle düzeltme"));
        Assert.Equal("Paşabahçe", Sorgu(db, "SELECT d.custom_value FROM urun_bazli_kategori_eslestirme_detay d JOIN urun_bazli_kategori_eslestirme h ON h.id=d.eslestirme_id WHERE h.tedarikci='" + t + "' AND h.versiyon=2 AND d.attribute_name='Marka'"));

        // Katalog: anahtarlar abonelik kontrolünden gelir; testin mağazasınınki verilir, adla aranıp 88001 bağlanır.
        ((List<Tuple<string, string>>)Alan(m, "_magazaAnahtarlari")).Add(Tuple.Create("n11App5Rt7", "n11Secret2Wq9"));
        // The first tick clears the barcode box and starts a name search. Later ticks wait for the
        // 88001 row, select it, arm Onayla and press Bağla, which sits inside a FlowLayoutPanel.
        bool arandi = false;
        Acilinca("KatalogSecici", d =>
        {
            var liste = (ListView)Alan(d, "_liste");
            if (!arandi) { ((TextBox)Alan(d, "_barkod")).Text = ""; ((Button)Alan(d, "_ara")).PerformClick(); arandi = true; return false; }
            var satir = liste.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == "88001");
            if (satir == null) return false;
            satir.Selected = true;
            Onayla();
            d.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Bağla").PerformClick();
            return true;
        });
        ((Button)Alan(m, "btnKatalog")).PerformClick();
        Bekle(() => ((Label)Alan(m, "lblDurum")).Text.Contains("bağlandı"));
        // Binding also writes another manual-correction version, so the version count moves from 2
        // to 3.
        Assert.Equal(88001L, Sorgu(db, "SELECT catalog_id FROM n11_katalog_baglama WHERE tedarikci='" + t + "' AND kod='" + kod + "'"));
        Assert.Equal(3L, Sorgu(db, "SELECT versiyon FROM n11_elle_duzeltme WHERE tedarikci='" + t + "' AND urun_kodu='" + kod + "'"));
        m.Dispose();
        motor.Dispose();
    }

    [Fact]
    public void Urun_gonderim_kartindan_N11_magazasina_gonderilir()
    {
        string t = "Tedarik73_" + Kosu, kod = "CB-73-" + Kosu;
        Hazirla(Klasor, new[] { Urun(t, kod, "Beyaz Cam Bardak 6 Adet", "Mutfak > Bardak", "Beyaz", "Paşabahçe"), Kaynak(t) }.Concat(N11MagazaAyari(t)).ToArray());
        // Matching runs first so the product has a stored category before it is sent.
        N11Eslestir(t).Dispose();
        var ana = new Ana_form();
        ana.Show();
        var kart = new Urun_gonderim_karti(kod, t);
        kart.Show();
        var cmbPlatform = (ComboBox)Alan(kart, "cmbPlatform");
        // The platform list is filled and its first item selected before the test switches to the
        // N11 entry.
        Bekle(() => cmbPlatform.SelectedIndex == 0);
        cmbPlatform.SelectedItem = cmbPlatform.Items.Cast<object>().Single(p => p.ToString().StartsWith("N11"));
        // Mağaza listesi abonelik kontrolünden boş döner; mağazayı test verir.
        var cmbMagaza = (ComboBox)Alan(kart, "cmbMagaza");
        // Refresh enabled with an empty list means the store refresh has finished and found no
        // stores.
        Bekle(() => ((Button)Alan(kart, "btnMagazaYenile")).Enabled && cmbMagaza.Items.Count == 0);
        // MagazaSatiri exposes fields, not properties, so GetField is used here, unlike the store
        // info types.
        var tip = kart.GetType().GetNestedType("MagazaSatiri", BindingFlags.NonPublic);
        object ms = Activator.CreateInstance(tip, true);
        foreach (var (a, v) in new[] { ("Adi", "Deneme N11"), ("Id", "n11deneme"), ("K1", "n11App5Rt7"), ("K2", "n11Secret2Wq9") })
            tip.GetField(a).SetValue(ms, v);
        cmbMagaza.Items.Add(ms);
        cmbMagaza.SelectedIndex = 0;
        var btnGonder = (Button)Alan(kart, "btnGonder");
        // Send is pressed only after the product-based option is selected and the button is
        // enabled.
        Bekle(() => ((RadioButton)Alan(kart, "rbUrunBazli")).Checked && btnGonder.Enabled);
        btnGonder.PerformClick();
        // The log line naming the N11 task appears once sending has finished.
        Bekle(() => ((RichTextBox)Alan(kart, "rtbLog")).Text.Contains("[SONUÇ] N11 task"), 120);
        using (var http = new System.Net.Http.HttpClient())
            Assert.Contains(kod, http.GetStringAsync("https://api.n11.com/__standin/n11.urunler").Result);
        kart.Dispose();
        ana.Dispose();
    }
}
