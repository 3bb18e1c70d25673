/*
 * Exercises four list windows of the main program in one test inside a shared working folder
 * prepared by OrtakDuzen: the marketplace product list, the store blacklist, the product name
 * condition rules, and the matched-products list. Data is put in through the program's database
 * files or an HTTP call, each window is driven by setting private controls and calling its
 * handlers by reflection, and the outcome is checked in the grids or the SQLite files. The steps
 * run in sequence, and each closes its window before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class PazaryeriTests
{
    [Fact]
    public void PazaryeriListesiKaraListeAdKosuluVeEslestirilenlerCalisir()
    {
        string klasor = OrtakDuzen.Hazirla();

        // Pazaryeri ürün listesi: mağazaya gönderilmiş ürün Trendyol'dan okunup tabloya gelir.
        string barkod = "869" + DateTime.Now.Ticks % 10000000000;
        using (var http = new HttpClient())
        {
            // Basic authentication is built from the key and secret joined by a colon and
            // Base64-encoded. These are the same credentials the fetch call uses below.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("tyKey7Qm2x:tySecret9Lp4w")));
            // The product is created directly on the server first, so the fetch that follows has a
            // known barcode to find.
            Assert.True(http.PostAsync("https://apigw.trendyol.com/integration/product/sellers/100201/v2/products",
                new StringContent("{\"items\":[{\"barcode\":\"" + barkod + "\",\"title\":\"Seramik Kupa\",\"brand\":\"Kupaci\",\"quantity\":4,\"salePrice\":120}]}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
        }
        var pazaryeri = new UrunListesiPazaryeri();
        pazaryeri.Show();
        // This Cagir returns the task itself rather than waiting on it, so the test polls the task
        // and reads Result on its own.
        var gorev = (Task)OrtakDuzen.Cagir(pazaryeri, "FetchAllTrendyolProductsAsync", "100201", "tyKey7Qm2x", "tySecret9Lp4w");
        Assert.True(OrtakDuzen.Bekle(() => gorev.IsCompleted));
        var satirlar = gorev.GetType().GetProperty("Result").GetValue(gorev);
        // The fetched rows are passed straight to the grid method, as the window does once its
        // fetch completes.
        OrtakDuzen.Cagir(pazaryeri, "ShowRowsOnGrid", satirlar);
        var tablo = OrtakDuzen.Alan<DataGridView>(pazaryeri, "dataGridView1");
        Assert.Contains(barkod, ToStrings(tablo, "Barcode"));
        pazaryeri.Close();

        // Kara liste: ürün listesinde seçilen ürün mağazanın kara listesine girer ve satırı kırmızı boyanır; kaldırılınca çıkar.
        OrtakDuzen.Sql(@"INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES ('ABC Tedarik', 'https://abc.example/x.xml', 'Aktif');
INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Trendyol', '[Deneme Trendyol, 100201]', 'ABC Tedarik');
INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, kategori_yolu, marka, fiyat, stok) VALUES ('ABC Tedarik', 'K-100', 'Seramik Kupa', 'Ev', 'Kupaci', '120.00', '15');");
        var liste = new Urun_listesi();
        liste.Show();
        // Each combo is filled only after the one before it is chosen: platform, then store, then
        // supplier.
        OrtakDuzen.Alan<ComboBox>(liste, "comboBox1").SelectedItem = "Trendyol";
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Alan<ComboBox>(liste, "comboBox2").Items.Count > 0));
        OrtakDuzen.Alan<ComboBox>(liste, "comboBox2").SelectedIndex = 0;
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Alan<ComboBox>(liste, "comboBox3").Items.Count > 0));
        OrtakDuzen.Alan<ComboBox>(liste, "comboBox3").SelectedItem = "ABC Tedarik";
        var urunler = OrtakDuzen.Alan<DataGridView>(liste, "dataGridView1");
        Assert.True(OrtakDuzen.Bekle(() => urunler.Rows.Count == 1));
        // Selected products are kept as "supplier|code" keys in a private set, so the selection is
        // made by adding the key directly.
        OrtakDuzen.Alan<HashSet<string>>(liste, "_seciliUrunKodlari").Add("ABC Tedarik|K-100");
        OrtakDuzen.Cagir(liste, "MenuKaraListe_Click", null, EventArgs.Empty);
        // A MistyRose back colour marks a blacklisted row. If the wait times out, the messages
        // collected by OrtakDuzen are shown with the failure.
        Assert.True(OrtakDuzen.Bekle(() => urunler.Rows[0].DefaultCellStyle.BackColor == System.Drawing.Color.MistyRose), string.Join(" | ", OrtakDuzen.Mesajlar));
        Assert.Equal("Seramik Kupa", OrtakDuzen.Deger("SELECT urun_adi FROM kara_liste WHERE urun_kodu = 'K-100' AND magaza = '[Deneme Trendyol, 100201]'", "kara_liste.sqlite"));
        // The key is added again, so the removal does not depend on the selection surviving the
        // previous action.
        OrtakDuzen.Alan<HashSet<string>>(liste, "_seciliUrunKodlari").Add("ABC Tedarik|K-100");
        OrtakDuzen.Cagir(liste, "MenuKaraListeKaldir_Click", null, EventArgs.Empty);
        // SQLite returns COUNT(*) as a boxed long, so the comparison uses 0L; an int 0 would never
        // be equal.
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Deger("SELECT COUNT(*) FROM kara_liste", "kara_liste.sqlite").Equals(0L)));
        liste.Close();

        // Ad koşulu penceresinin verdiği koşulla kaydedilen kelime kuralı yalnız koşula uyan ada uygulanır.
        var pencere = new UrunAdiKosulPenceresi(null, new List<UrunAdiKelimeKurali.OnizlemeUrunu>(), "Koşul");
        pencere.Show();
        OrtakDuzen.Alan<TextBox>(pencere, "_txtIcerir").Text = "Kupa";
        // Tamamla turns the "contains Kupa" text into the condition in Sonuc and sets DialogResult
        // to OK.
        OrtakDuzen.Cagir(pencere, "Tamamla");
        Assert.Equal(DialogResult.OK, pencere.DialogResult);
        // A GUID store name keeps this rule apart from rules saved by earlier runs.
        string magaza = "Mağaza " + Guid.NewGuid().ToString("N");
        UrunAdiKelimeKurali.Kaydet("Trendyol", magaza, "ABC Tedarik",
            new[] { new UrunAdiKelimeKurali.Kural { Kelime = "Seramik", Yerine = "Porselen", Kosul = pencere.Sonuc } });
        // "Seramik Kupa" contains "Kupa", so the rule applies and "Seramik" becomes "Porselen".
        Assert.Equal("Porselen Kupa", UrunAdiKelimeKurali.Uygula("Trendyol", magaza, "ABC Tedarik", "Seramik Kupa", "K-100"));
        // "Seramik Tabak" fails the condition, so the name comes back unchanged.
        Assert.Equal("Seramik Tabak", UrunAdiKelimeKurali.Uygula("Trendyol", magaza, "ABC Tedarik", "Seramik Tabak", "T-1"));

        // Eşleştirilenler listesi: tedarikçinin Trendyol eşleştirmeleri tabloya çekilir (dosya programın klasöründe, başka testlerle ortak: tedarikçi adı bu koşuya özgü).
        string tedarikci = "ABC Tedarik " + Guid.NewGuid().ToString("N"), esDb = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
        using (var ty = new Trendyol_urun_bazli_eslestirmecs()) OrtakDuzen.Cagir(ty, "EnsureTargetDatabase"); // tabloları programın kendi şemasıyla kurar
        OrtakDuzen.Sql(@"INSERT INTO trendyol_urun_eslestirme (tedarikci, urun_kodu, versiyon, urun_adi, trendyol_kategori_id, aktif) VALUES ('" + tedarikci + "', 'K-100', 1, 'Seramik Kupa', 411, 1);", esDb);
        var eslesen = new Eslestirilenler_listesi();
        eslesen.Show();
        // The supplier combo loads after Show, so the wait lasts until this run's supplier is
        // among its items.
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Alan<ComboBox>(eslesen, "cmbTedarikci").Items.Contains(tedarikci)));
        OrtakDuzen.Alan<ComboBox>(eslesen, "cmbTedarikci").SelectedItem = tedarikci;
        OrtakDuzen.Cagir(eslesen, "btnCek_Click", null, EventArgs.Empty);
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Alan<DataGridView>(eslesen, "grd").Rows.Count == 1));
        Assert.Contains("K-100", ToStrings(OrtakDuzen.Alan<DataGridView>(eslesen, "grd"), "urun_kodu"));
        eslesen.Close();
        // The inserted row is deleted at the end because the shared file outlives this test.
        OrtakDuzen.Sql("DELETE FROM trendyol_urun_eslestirme WHERE tedarikci = '" + tedarikci + "'", esDb);
    }

    /// <summary>
    /// Collects one column's values as text. The grid's new-row placeholder is skipped, and a null
    /// cell becomes an empty string through Convert.ToString.
    /// </summary>
    static List<string> ToStrings(DataGridView g, string sutun)
    {
        var l = new List<string>();
        foreach (DataGridViewRow r in g.Rows) if (!r.IsNewRow) l.Add(Convert.ToString(r.Cells[sutun].Value));
        return l;
    }
}
