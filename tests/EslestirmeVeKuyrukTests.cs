/*
 * Drives the variant and brand matching windows and the task queue's XML update through their real
 * forms, each test in a new temp folder that becomes the working folder. Klasor builds the schema
 * there, seeds opencartdb.sqlite with the test's rows and signs the member in; Sorgu then reads
 * results back from the same relative database files. Bekle pumps WinForms messages while it
 * polls, so forms shown on the test thread keep loading, while Bul and Sec reach into the forms'
 * private controls and MesajlariKapat answers message boxes in the background. Klasor has to run
 * before any form or queue is created.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

/// <summary>
/// Varyant ve marka eşleştirme pencereleri (Trendyol stand-in'i, Deneme Trendyol mağazası) ile
/// görev kuyruğunun XML güncelleme görevi. Kod göreli yollar kullandığından her test kendi veri
/// klasörünü çalışma klasörü yapar.
/// </summary>
[Collection("EslestirmeVeKuyruk")]
public class EslestirmeVeKuyrukTests
{
    /// <summary>
    /// The store as its combo box lists it; the same text is seeded into kategori_eslestirme and
    /// looked up in marka_eslestirme, so all three must agree.
    /// </summary>
    const string Magaza = "[Deneme Trendyol, 100201]";

    static string Klasor(params string[] sql)
    {
        string k = Path.Combine(Path.GetTempPath(), "p9_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        VeritabaniSemasi.Olustur(k);
        // The working folder changes before the seed SQL runs, so the relative name
        // opencartdb.sqlite below opens the file in k.
        Directory.SetCurrentDirectory(k);
        foreach (string s in sql) Sorgu("opencartdb.sqlite", s);
        // The sign-in is awaited synchronously and must give null, or the test stops here before
        // any form opens.
        Assert.Null(Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!").GetAwaiter().GetResult());
        return k;
    }

    /// <summary>
    /// Opens a new connection for each statement and returns ExecuteScalar's first cell: null for
    /// an INSERT, a long for COUNT(*), hence the comparisons with 0L and Convert.ToInt64.
    /// </summary>
    static object Sorgu(string db, string sql)
    {
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
        }
    }

    static void Bekle(Func<bool> kosul, int saniye = 60)
    {
        var sure = Stopwatch.StartNew();
        while (!kosul())
        {
            Assert.True(sure.Elapsed.TotalSeconds < saniye, "zaman aşımı");
            // DoEvents lets forms shown on this thread handle their pending messages between
            // checks; without it a condition that waits on a form's loading would never turn true
            // before the saniye limit (60 by default).
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// A misspelled field name makes GetField return null and this call fail with a
    /// NullReferenceException.
    /// </summary>
    static T Bul<T>(Form f, string ad) => (T)f.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);

    // Açılan her mesaj kutusunu "Tamam" ile kapatır.
    static System.Threading.Timer MesajlariKapat() => new System.Threading.Timer(_ =>
    {
        // Runs on a pool thread every 300 ms; each message box form gets DialogResult OK set on
        // its own thread through BeginInvoke, which closes it. An InvalidOperationException, as
        // when OpenForms changes during the walk, is dropped and the next tick tries again;
        // disposing the timer stops it.
        try
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                f.BeginInvoke((Action)(() => f.DialogResult = DialogResult.OK));
        }
        catch (InvalidOperationException) { }
    }, null, 300, 300);

    static void Sec(ComboBox kutu, string metin)
    {
        // Items can arrive after the form has loaded, so the text is awaited first; setting
        // SelectedIndex then raises the same change event a user's pick would.
        Bekle(() => kutu.Items.Cast<object>().Any(i => kutu.GetItemText(i) == metin));
        kutu.SelectedIndex = kutu.Items.Cast<object>().ToList().FindIndex(i => kutu.GetItemText(i) == metin);
    }

    [Fact]
    public void Varyantlar_Trendyol_ozellikleriyle_eslesip_kaydedilir()
    {
        // One supplier, two variants of T1 in one category, and that category matched to Trendyol
        // category 30 for the store.
        Klasor("INSERT INTO urun_kaynaklari(kaynak_adi,kaynak_linki,aktif_pasif) VALUES('Tedarik9','http://x','Aktif')",
            "INSERT INTO urun_varyantlari(urun_kodu,kaynak_adi,varyant_barkod,varyant_degeri_1,varyant_degeri_2,kategori_yolu) VALUES"
            + "('T1','Tedarik9','T1-K-M','Kırmızı','M','Giyim > Tişört'),('T1','Tedarik9','T1-S-L','Siyah','L','Giyim > Tişört')",
            $"INSERT INTO kategori_eslestirme(platform,magaza,tedarikci,sizin_kategoriniz,pazaryeri_kategori_id) VALUES('Trendyol','{Magaza}','Tedarik9','Giyim > Tişört','30')");
        using (MesajlariKapat())
        using (var form = new Varyant_eslestirme())
        {
            form.Show();
            Sec(Bul<ComboBox>(form, "comboBox1"), "Trendyol");
            Sec(Bul<ComboBox>(form, "comboBox2"), Magaza);
            Sec(Bul<ComboBox>(form, "comboBox3"), "Tedarik9");
            Sec(Bul<ComboBox>(form, "comboBox4"), "Giyim > Tişört");
            Bekle(() => "Trendyol".Equals(Bul<string>(form, "_izgaraPlatformu")));
            Sec(Bul<ComboBox>(form, "comboBox5"), "Renk");
            Sec(Bul<ComboBox>(form, "comboBox6"), "Beden");
            Bul<Button>(form, "button1").PerformClick();
            // button1 saves; the wait is for both variant rows to be written.
            Bekle(() => Convert.ToInt64(Sorgu("opencartdb.sqlite", "SELECT COUNT(*) FROM varyant_eslestirme")) == 2);
            // Süzgeç, yeni satır yer tutucusu dururken de uygulanır.
            Sec(Bul<ComboBox>(form, "comboBoxFilter"), "Eşleştirilmiş");
            Assert.Equal(2, Bul<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow && r.Visible));
        }
        string satir = "FROM varyant_eslestirme WHERE varyant_barkod='T1-S-L' AND platform='Trendyol' AND kategori_yolu='Giyim > Tişört'";
        // The expected text joins, for T1-S-L, variant value 1, variant value 2, the id stored for
        // value 2 and the platform's name id for variant 2, separated by '|'.
        Assert.Equal("Siyah|L|3003|338", Sorgu("opencartdb.sqlite", "SELECT eslestirilen_varyant_1||'|'||eslestirilen_varyant_2||'|'||eslestirilen_varyant_2_id||'|'||platform_varyant_2_name_id " + satir));
    }

    [Fact]
    public void Tedarikci_markasi_Trendyol_markasiyla_eslesip_kaydedilir()
    {
        Klasor("INSERT INTO urun_kaynaklari(kaynak_adi,kaynak_linki,aktif_pasif) VALUES('Tedarik9','http://x','Aktif')",
            "INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,marka) VALUES('Tedarik9','B1','Bardak','Pasabahce'),('Tedarik9','O1','Ayı','Oyuncakçı')");
        using (MesajlariKapat())
        using (var form = new Marka_eslestirme())
        {
            form.Show();
            Sec(Bul<ComboBox>(form, "comboBox1"), "Trendyol");
            // The store box is filled and selected by the form itself once the platform is picked.
            Bekle(() => Bul<ComboBox>(form, "comboBox2").SelectedItem != null);
            Sec(Bul<ComboBox>(form, "comboBox3"), "Tedarik9");
            var markalar = Bul<ListBox>(form, "listBox1");
            Bekle(() => markalar.Items.Contains("Pasabahce"));
            markalar.SelectedItem = "Pasabahce";
            // In this test the search text in textBox1 is what brings Paşabahçe into listBox2.
            Bul<TextBox>(form, "textBox1").Text = "paşa";
            var pazaryeri = Bul<ListBox>(form, "listBox2");
            Bekle(() => pazaryeri.Items.Contains("Paşabahçe"));
            pazaryeri.SelectedItem = "Paşabahçe";
            // ListBox offers no public way to raise DoubleClick, so the protected OnDoubleClick is
            // invoked by reflection; that handler writes the match into the grid and the database,
            // as the two asserts check.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pazaryeri, new object[] { EventArgs.Empty });
            Assert.Equal("Paşabahçe", Bul<DataGridView>(form, "dataGridView1").Rows[0].Cells["eslestirilen_marka"].Value);
        }
        Assert.Equal("Paşabahçe|1791", Sorgu("opencartdb.sqlite", $"SELECT pazaryeri_markasi||'|'||pazaryeri_marka_id FROM marka_eslestirme WHERE platform='Trendyol' AND magaza='{Magaza}' AND tedarikci='Tedarik9' AND sizin_markaniz='Pasabahce'"));
    }

    [Fact]
    public void Kuyruktaki_xml_guncelleme_gorevi_urunleri_kaydeder_ve_gunluge_yazar()
    {
        var dinleyici = new HttpListener();
        // Random.Next's upper bound is exclusive, so the port is 20000 to 39999; a port already in
        // use makes Start throw.
        int port = new Random().Next(20000, 40000);
        string url = $"http://localhost:{port}/tedarik9.xml";
        dinleyici.Prefixes.Add($"http://localhost:{port}/");
        dinleyici.Start();
        // K-1 has a comma decimal price and one variant; K-2's market price is "-".
        byte[] xml = Encoding.UTF8.GetBytes("<urunler><urun><kod>K-1</kod><ad>Pamuklu Tişört</ad><fiyat>150,50</fiyat><stok>7</stok><marka>Deneme</marka><kategori>Giyim</kategori><piyasa>180</piyasa>"
            + "<varyantlar><varyant><barkod>K-1-M</barkod><vstok>3</vstok><baslik>Renk</baslik><renk>Mavi</renk></varyant></varyantlar></urun>"
            + "<urun><kod>K-2</kod><ad>Keten Gömlek</ad><fiyat>80</fiyat><stok>2</stok><piyasa>-</piyasa></urun></urunler>");
        new Thread(() =>
        {
            // Serves the same XML to every request until Stop makes GetContext throw, which ends
            // the loop quietly.
            try { while (true) { var c = dinleyici.GetContext(); c.Response.ContentLength64 = xml.Length; c.Response.OutputStream.Write(xml, 0, xml.Length); c.Response.Close(); } }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        // The update list entry points at the listener, and xml_alan_eslestirme tells the import
        // which tag fills which column, with prices marked as VAT-inclusive at 20.
        string k = Klasor($"INSERT INTO guncelleme_listesi(kaynak_adi,kaynak_linki) VALUES('Tedarik9','{url}')",
            "INSERT INTO xml_alan_eslestirme(kaynak_adi,urun_dugum,urun_kodu,urun_adi,fiyat,piyasa_fiyati,stok,marka,kategori_1,varyant_dugum,varyant_barkod,varyant_stok,varyant_basligi_1,varyant_degeri_1,kdv_dahil_mi,kdv_orani_elle)"
            + " VALUES('Tedarik9','urun','kod','ad','fiyat','piyasa','stok','marka','kategori','varyant','barkod','vstok','baslik','renk','Evet','20')");
        // A queued XmlGuncelleme task with an empty Payload is what the queue picks up.
        Sorgu("gorevler.sqlite", "INSERT INTO TaskQueue(TaskType,Payload,Status) VALUES('XmlGuncelleme','','Sıraya Alındı')");
        using (var form = new Form())
        {
            var gunluk = new RichTextBox();
            form.Controls.Add(gunluk);
            form.Show();
            // The queue writes its log into the RichTextBox, which belongs to a shown form; it
            // gets the absolute path of gorevler.sqlite.
            var kuyruk = new GorevKuyruguYoneticisi(Path.Combine(k, "gorevler.sqlite"), gunluk);
            kuyruk.GorevIslemeyiBaslat();
            // The update may take a while, so up to 120 seconds for the log line, then the queue
            // must be empty.
            Bekle(() => gunluk.Text.Contains("[Tedarik9] => Tamamlandı."), 120);
            Bekle(() => Convert.ToInt64(Sorgu("gorevler.sqlite", "SELECT COUNT(*) FROM TaskQueue")) == 0);
            kuyruk.GorevIslemeyiDurdur();
        }
        dinleyici.Stop();
        Assert.Equal("Pamuklu Tişört|7|Giyim|180.00", Sorgu("opencartdb.sqlite", "SELECT urun_adi||'|'||stok||'|'||kategori_yolu||'|'||piyasa_fiyati FROM urun_tablosu WHERE kaynak_adi='Tedarik9' AND urun_kodu='K-1'"));
        // KDV dahil fiyatlarda piyasa fiyatına KDV yeniden eklenmez; "-" satış fiyatına döner.
        Assert.Equal("80.00", Sorgu("opencartdb.sqlite", "SELECT piyasa_fiyati FROM urun_tablosu WHERE kaynak_adi='Tedarik9' AND urun_kodu='K-2'"));
        Assert.Equal("Renk|Mavi|3", Sorgu("opencartdb.sqlite", "SELECT varyant_basligi_1||'|'||varyant_degeri_1||'|'||varyant_stok FROM urun_varyantlari WHERE varyant_barkod='K-1-M'"));
        // After the update the guncelleme_listesi entry is gone.
        Assert.Equal(0L, Sorgu("opencartdb.sqlite", "SELECT COUNT(*) FROM guncelleme_listesi"));
    }
}
