/*
 * Drives the Trendyol product-based matching window through reflection and checks its results in
 * SQLite. Hazirla builds the schema in a folder, runs the SQL it is given and logs in. Eslestir
 * then points the form's private database paths at that folder, injects a one-store list and runs
 * the pass over unmatched products. The tests either query the target database with Sorgu or click
 * through the match center and filter windows. Bekle, Cagir and Acilinca keep the WinForms message
 * loop turning on the test thread, so async UI work and modal dialogs can finish between checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

/// <summary>
/// Trendyol ürün bazlı eşleştirme. Mağaza listesi abonelik kontrolünden gelir (stand-in hep reddeder);
/// işler kontrolden sonraki adımdan, testin verdiği mağazayla yürür. Kategori ağacı ve özellikler
/// Trendyol stand-in'inden, AI/vektör önerileri AI stand-in'inden gelir. Pencereler veritabanlarını
/// programın klasöründe (Application.StartupPath) aradığı için veri oradadır; tedarikçi ve ürün kodları
/// her koşuda yenidir.
/// </summary>
[Collection("Eslestirme")]
public class UrunBazliEslestirmeTests
{
    /// <summary>
    /// Shared with UrunBazliKategoriTests through using static, so both classes read and write the
    /// same folder.
    /// </summary>
    internal static readonly string Klasor = Application.StartupPath;
    /// <summary>
    /// Month-day-hour-minute-second stamp, for example "0314153007". It is appended to supplier
    /// names and product codes so rows from earlier runs don't match. Two runs in the same second
    /// would share it.
    /// </summary>
    internal static readonly string Kosu = DateTime.Now.ToString("MMddHHmmss");

    internal static object Cagir(object o, string ad, params object[] a)
    {
        // Searches public and non-public, instance and static members by name alone. If the name
        // is missing, m is null and Invoke throws. If the name is overloaded, GetMethod throws.
        var m = o.GetType().GetMethod(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        object r = m.Invoke(o, a);
        // A returned Task is not waited on with Wait. The loop pumps messages until the task
        // completes, so continuations queued to the UI thread can still run. GetResult rethrows
        // the task's exception. Result is read by reflection because the task's generic type is
        // not known here.
        if (r is Task t) { while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } t.GetAwaiter().GetResult(); return t.GetType().GetProperty("Result")?.GetValue(t); }
        return r;
    }

    /// <summary>
    /// GetField with these flags only finds fields declared on the runtime type itself. A wrong
    /// name gives a NullReferenceException, not a clear failure.
    /// </summary>
    internal static object Alan(object o, string ad) => o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    internal static void Bekle(Func<bool> kosul, int saniye = 60)
    {
        var sure = Stopwatch.StartNew();
        // The condition is checked before the timeout, so a condition that is already true returns
        // at once. Otherwise it polls every 20 ms, pumping messages each time, and fails with
        // "zaman aşımı" after saniye seconds (default 60).
        while (!kosul())
        {
            Assert.True(sure.Elapsed.TotalSeconds < saniye, "zaman aşımı");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Türü verilen pencere açık olduğu sürece adımı yineler; adım true dönünce bırakır (modal pencereler için).</summary>
    internal static void Acilinca(string tur, Func<Form, bool> adim)
    {
        // A WinForms Timer only ticks while messages are pumped: by Bekle, by Cagir, or by the
        // nested loop of a modal dialog. This lets the handler act on a window whose ShowDialog
        // call is still blocking the test.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (s, e) =>
        {
            // Windows are matched by type name and visibility, so the handler can also find
            // dialogs whose type the test cannot reference.
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == tur && x.Visible);
            // A step that returns false is retried on the next tick, 100 ms later. If the window
            // never appears, the timer keeps running.
            if (f != null && adim(f)) { t.Stop(); t.Dispose(); }
        };
        t.Start();
    }

    /// <summary>MessageBox'ı olumlu düğmesiyle kapatır.</summary>
    internal static void Onayla() => Acilinca("MessageBoxForm", f =>
    {
        (f.Controls.OfType<Button>().FirstOrDefault(x => x.DialogResult == DialogResult.Yes) ?? f.Controls.OfType<Button>().First()).PerformClick();
        // Returning true after one click stops the timer, so each call answers exactly one message
        // box. It has to be armed before the action that raises the box.
        return true;
    });

    /// <summary>Şema, oturum ve verilen SQL'ler (ürünler, marka eşleştirmeleri) programın klasöründe.</summary>
    internal static void Hazirla(string klasor, params string[] sql)
    {
        // Relative "Data Source" paths in the code under test resolve against the current
        // directory.
        Directory.SetCurrentDirectory(Klasor);
        // Programın klasörü çalışma klasörüdür; bekleme penceresi resmini oradan okur.
        Directory.CreateDirectory(Path.Combine(Klasor, "image"));
        // Overwrite is true so repeated runs into the same folder don't fail on the existing file.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "image", "loading.gif"), Path.Combine(Klasor, "image", "loading.gif"), true);
        // klasor may differ from Klasor; the first test passes a fresh temp folder, while the
        // working directory still points at Klasor.
        VeritabaniSemasi.Olustur(klasor);
        using (var c = new SQLiteConnection("Data Source=" + Path.Combine(klasor, "opencartdb.sqlite")))
        {
            c.Open();
            // Each statement runs on its own, without a transaction. A failing statement throws
            // and leaves the earlier rows in place.
            foreach (string s in sql) using (var cmd = new SQLiteCommand(s, c)) cmd.ExecuteNonQuery();
        }
        // The login call must return null, which the tests take as success; any other value fails
        // setup.
        Assert.Null(Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!").GetAwaiter().GetResult());
    }

    /// <summary>
    /// Builds the description from the name, the lower-cased colour and an origin phrase. For
    /// example, "Beyaz" gives "&lt;ad&gt;, beyaz renkli. Menşei: TR", which the origin check later
    /// expects as "TR". Price 100 and stock 5 are fixed, and the image URL ends with the product
    /// code.
    /// </summary>
    internal static string Urun(string tedarikci, string kod, string ad, string kategori, string renk, string marka) =>
        "INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,aciklama,kategori_yolu,fiyat,stok,renk,marka,resim_1) VALUES('"
        + tedarikci + "','" + kod + "','" + ad + "','" + ad + ", " + renk.ToLowerInvariant() + " renkli. Menşei: TR','" + kategori + "','100','5','" + renk + "','" + marka + "','https://www.ornek.com/" + kod + ".jpg')";

    /// <summary>
    /// The store string must equal the MagazaDisplay value set in Magazalar, or the brand row is
    /// not found for that store.
    /// </summary>
    internal static string Marka(string tedarikci, string marka, string id) =>
        "INSERT INTO marka_eslestirme(platform,magaza,tedarikci,sizin_markaniz,pazaryeri_markasi,pazaryeri_marka_id) VALUES('Trendyol','[Deneme Trendyol, 100201]','" + tedarikci + "','" + marka + "','" + marka + "','" + id + "')";

    /// <summary>Mağazaya gönderim için: tedarikçi mağazaya bağlı, sabit kâr oranı.</summary>
    internal static string[] MagazaAyari(string tedarikci) => new[]
    {
        "INSERT INTO magaza_tedarikci_secimi(platform,magaza,tedarikci) VALUES('Trendyol','[Deneme Trendyol, 100201]','" + tedarikci + "')",
        "INSERT INTO karoranlari(platform,magaza,tedarikci,tip,artis_orani,ek_tutar) VALUES('Trendyol','[Deneme Trendyol, 100201]','" + tedarikci + "','Sabit','20','0')"
    };

    /// <summary>
    /// The nested store type is non-public, so both the item and the List&lt;T&gt; of that type are
    /// built by reflection. The property names below must match the type's properties exactly.
    /// </summary>
    internal static IList Magazalar(Trendyol_urun_bazli_eslestirmecs form)
    {
        var tip = form.GetType().GetNestedType("TrendyolStoreInfo", BindingFlags.NonPublic);
        object m = Activator.CreateInstance(tip, true);
        foreach (var (p, v) in new[] { ("MagazaAdi", "Deneme Trendyol"), ("MagazaId", "100201"), ("ApiKey", "tyKey7Qm2x"), ("ApiSecretKey", "tySecret9Lp4w"), ("MagazaDisplay", "[Deneme Trendyol, 100201]") })
            tip.GetProperty(p).SetValue(m, v);
        var liste = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(tip));
        liste.Add(m);
        return liste;
    }

    /// <summary>Tedarikçinin eşleşmemiş ürünlerini, abonelik kontrolünden sonraki adımdan (mağaza testten) eşleştirir.</summary>
    internal static Trendyol_urun_bazli_eslestirmecs Eslestir(string klasor, string tedarikci)
    {
        // Kategori vektörleri süreç boyunca bellekte kalır; her veri klasörü kendi tablosunu doldursun.
        typeof(Trendyol_urun_bazli_eslestirmecs).GetField("_qwenCategoryVectorCache", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        // A new form is created for each call.
        var form = new Trendyol_urun_bazli_eslestirmecs();
        // Both private database paths are redirected to klasor, so the temp-folder test stays
        // apart from the program folder.
        foreach (var (alan, dosya) in new[] { ("_openCartDbPath", "opencartdb.sqlite"), ("_targetDbPath", Hedef) })
            form.GetType().GetField(alan, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, Path.Combine(klasor, dosya));
        // The target database must exist before the store cache is set and products are processed.
        Cagir(form, "EnsureTargetDatabase");
        var magazalar = Magazalar(form);
        // The same list object goes into the private cache and is also passed as an argument
        // below.
        form.GetType().GetField("_storeCache", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, magazalar);
        // Cagir pumps messages until the whole pass completes, so the caller sees the finished
        // database.
        Cagir(form, "ProcessAllUnmatchedProductsAsync", tedarikci, magazalar);
        return form;
    }

    internal static object Sorgu(string db, string sql)
    {
        // A new connection per call; the caller never holds one open between queries.
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            // ExecuteScalar returns the first column of the first row, or null when there is no
            // row. SQLite integers come back as long, hence the L suffixes in the assertions.
            using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
        }
    }

    const string Hedef = "trendyol_urun_bazli_eslestirme.sqlite";
    /// <summary>
    /// Tests that pass Klasor to Hazirla read their results from this file.
    /// </summary>
    static readonly string ProgramHedef = Path.Combine(Klasor, Hedef);

    [Fact]
    public void Urun_kategori_ve_ozellikleriyle_eslestirilip_kaydedilir()
    {
        // A fresh folder per run means this test's databases start empty.
        string k = Path.Combine(Path.GetTempPath(), "p6_" + Kosu);
        Directory.CreateDirectory(k);
        // Adlar koşuya özgü: merkezi eşleştirme önbelleği (platform + ürün adı) AI yolunu atlatmasın.
        Hazirla(k, Urun("Tedarik61_" + Kosu, "CB-61-" + Kosu, "Beyaz Cam Bardak 6 Adet " + Kosu, "Mutfak > Bardak", "Beyaz", "Paşabahçe"),
            Urun("Tedarik61_" + Kosu, "TS-61-" + Kosu, "Siyah Pamuk Tişört " + Kosu, "Giyim > Tişört", "Siyah", "Deneme Marka"));
        // Only the stored rows are checked, so the form is disposed at once.
        Eslestir(k, "Tedarik61_" + Kosu).Dispose();
        string hedef = Path.Combine(k, Hedef);

        // aktif=1 picks the active version row for each product.
        Assert.Equal(101L, Sorgu(hedef, "SELECT trendyol_kategori_id FROM trendyol_urun_eslestirme WHERE tedarikci='Tedarik61_" + Kosu + "' AND urun_kodu='CB-61-" + Kosu + "' AND aktif=1"));
        Assert.Equal(30L, Sorgu(hedef, "SELECT trendyol_kategori_id FROM trendyol_urun_eslestirme WHERE tedarikci='Tedarik61_" + Kosu + "' AND urun_kodu='TS-61-" + Kosu + "' AND aktif=1"));
        // Detail rows join on eslestirme_id. Colour comes from the renk column and origin from the
        // description built by Urun.
        Assert.Equal("Beyaz", Sorgu(hedef, "SELECT d.attribute_value_name FROM trendyol_urun_eslestirme_detay d JOIN trendyol_urun_eslestirme h ON h.id=d.eslestirme_id WHERE h.tedarikci='Tedarik61_" + Kosu + "' AND h.urun_kodu='CB-61-" + Kosu + "' AND d.attribute_name='Renk'"));
        Assert.Equal("TR", Sorgu(hedef, "SELECT d.attribute_value_name FROM trendyol_urun_eslestirme_detay d JOIN trendyol_urun_eslestirme h ON h.id=d.eslestirme_id WHERE h.tedarikci='Tedarik61_" + Kosu + "' AND h.urun_kodu='CB-61-" + Kosu + "' AND d.attribute_name='Menşei'"));
    }

    [Fact]
    public void Eslestirme_merkezinde_marka_ve_kategori_secilip_elle_duzeltme_kaydedilir()
    {
        // The name has no run stamp here, unlike the first test.
        Hazirla(Klasor, Urun("Tedarik62_" + Kosu, "CB-62-" + Kosu, "Beyaz Cam Bardak 6 Adet", "Mutfak > Bardak", "Beyaz", "Paşabahçe"));
        var motor = Eslestir(Klasor, "Tedarik62_" + Kosu);
        // Kategori listesi (vektör tablosu) eşleştirme ekranının koşusunda hazırlanır.
        Cagir(motor, "EnsureQwenCategoryVectorsAsync");
        // The window must be shown so its buttons can open the match center.
        motor.Show();
        Bekle(() => Application.OpenForms.OfType<Trendyol_urun_bazli_eslestirmecs>().Any());
        ((Button)motor.Controls.Find("btnEslesenler", true).Single()).PerformClick();
        // Single fails if another match center is still open from an earlier test.
        var m = Application.OpenForms.OfType<Ty_eslestirme_merkezi>().Single();
        var cmbTedarikci = (ComboBox)Alan(m, "cmbTedarikci");
        // The supplier list fills asynchronously, so selecting before it is filled would do
        // nothing.
        Bekle(() => cmbTedarikci.Items.Contains("Tedarik62_" + Kosu));
        cmbTedarikci.SelectedItem = "Tedarik62_" + Kosu;
        ((ComboBox)Alan(m, "cmbDurum")).SelectedIndex = 0;
        ((Button)Alan(m, "btnListele")).PerformClick();
        var dgv = (DataGridView)Alan(m, "dgv");
        // Supplier plus status filter should leave exactly this run's one product. Setting
        // CurrentCell loads its attribute grid.
        Bekle(() => dgv.Rows.Count == 1);
        dgv.CurrentCell = dgv.Rows[0].Cells[0];
        Bekle(() => ((DataGridView)Alan(m, "dgvOzellik")).Rows.Count > 0);

        // Marka: MarkaSecici Trendyol'da adla arar; ilk sonuç seçilip onaylanır.
        bool yazildi = false;
        // Runs in stages over several ticks. The first tick types the search text, later ticks
        // wait for results, and the last tick picks the first result. It arms Onayla before
        // pressing accept, because accepting raises a confirmation box.
        Acilinca("MarkaSecici", d =>
        {
            var liste = (ListBox)Alan(d, "_liste");
            if (!yazildi) { ((TextBox)Alan(d, "_ara")).Text = "Paşa"; yazildi = true; return false; }
            if (liste.Items.Count == 0) return false;
            liste.SelectedIndex = 0;
            Onayla();
            d.AcceptButton.PerformClick();
            return true;
        });
        ((Button)Alan(m, "btnMarka")).PerformClick();
        // Polls the program-folder target database until the brand choice row is written, then
        // checks the stored brand id.
        Bekle(() => Sorgu(ProgramHedef, "SELECT brand_id FROM trendyol_urun_marka_secimi WHERE tedarikci='Tedarik62_" + Kosu + "' AND urun_kodu='CB-62-" + Kosu + "'") != null);
        Assert.Equal(1791L, Sorgu(ProgramHedef, "SELECT brand_id FROM trendyol_urun_marka_secimi WHERE tedarikci='Tedarik62_" + Kosu + "' AND urun_kodu='CB-62-" + Kosu + "'"));

        // Kategori: KategoriSecici'de "Kupa" seçilir; eski özellik değerleri aktarılır ve elle düzeltme kaydedilir.
        Acilinca("KategoriSecici", d =>
        {
            ((TextBox)Alan(d, "_ara")).Text = "Kupa";
            // The search text is typed again on every tick. The step waits until exactly one
            // category matches before accepting.
            var liste = (ListBox)Alan(d, "_liste");
            if (liste.Items.Count != 1) return false;
            liste.SelectedIndex = 0;
            d.AcceptButton.PerformClick();
            return true;
        });
        ((Button)Alan(m, "btnKategori")).PerformClick();
        // Kaydet is enabled only after the category change has loaded. Onayla is armed just before
        // the click, for the confirmation box it raises.
        Bekle(() => ((Button)Alan(m, "btnKaydet")).Enabled);
        Onayla();
        ((Button)Alan(m, "btnKaydet")).PerformClick();
        Bekle(() => ((Label)Alan(m, "lblDurum")).Text.Contains("elle düzeltme"));

        // The saved row is a new active version. It carries the chosen category and the
        // manual-correction status, and the Renk value carried over from the old version.
        Assert.Equal(102L, Sorgu(ProgramHedef, "SELECT trendyol_kategori_id FROM trendyol_urun_eslestirme WHERE tedarikci='Tedarik62_" + Kosu + "' AND urun_kodu='CB-62-" + Kosu + "' AND aktif=1"));
        Assert.Equal(Trendyol_urun_bazli_eslestirmecs.ElleDuzeltmeDurumu, Sorgu(ProgramHedef, "SELECT durum FROM trendyol_urun_eslestirme WHERE tedarikci='Tedarik62_" + Kosu + "' AND urun_kodu='CB-62-" + Kosu + "' AND aktif=1"));
        Assert.Equal("Beyaz", Sorgu(ProgramHedef, "SELECT d.attribute_value_name FROM trendyol_urun_eslestirme_detay d JOIN trendyol_urun_eslestirme h ON h.id=d.eslestirme_id WHERE h.tedarikci='Tedarik62_" + Kosu + "' AND h.aktif=1 AND d.attribute_name='Renk'"));
        m.Dispose();
        motor.Dispose();
    }

    [Fact]
    public void Filtre_ayarlari_kaydedilir_ve_gonderimde_uygulanir()
    {
        Hazirla(Klasor, new[] { Urun("Tedarik63_" + Kosu, "CB-63-" + Kosu, "Beyaz Cam Bardak 6 Adet", "Mutfak > Bardak", "Beyaz", "Paşabahçe"),
            Urun("Tedarik63_" + Kosu, "PO-63-" + Kosu, "Kırmızı Peluş Oyuncak Ayı", "Oyuncak > Peluş", "Kırmızı", "Deneme Oyuncak"),
            Marka("Tedarik63_" + Kosu, "Paşabahçe", "1791"), Marka("Tedarik63_" + Kosu, "Deneme Oyuncak", "2033") }.Concat(MagazaAyari("Tedarik63_" + Kosu)).ToArray());
        var motor = Eslestir(Klasor, "Tedarik63_" + Kosu);

        // Filtre penceresi eşleştirme penceresindeki düğmeden açılır.
        motor.Show();
        ((Button)motor.Controls.Find("btnFiltreAyarlari", true).Single()).PerformClick();
        // The filter window is found through the open-forms list, not a returned reference.
        var fa = Application.OpenForms.OfType<Pazaryeri_filtre_ayarlari>().Single();
        var cmbTedarikci = (ComboBox)Alan(fa, "cmbTedarikci");
        Bekle(() => cmbTedarikci.Items.Contains("Tedarik63_" + Kosu));
        // Mağaza listesi abonelik kontrolünden boş döner; mağazayı test verir.
        var cmbMagaza = (ComboBox)Alan(fa, "cmbMagaza");
        // The window's own store refresh leaves the list empty. The test adds a display-text/id
        // pair, whose value "100201" is the store id used in the filter lookups below.
        Assert.Equal(0, cmbMagaza.Items.Count);
        cmbMagaza.Items.Add(new KeyValuePair<string, string>("Deneme Trendyol (100201)", "100201"));
        cmbMagaza.SelectedIndex = 0;
        cmbTedarikci.SelectedItem = "Tedarik63_" + Kosu;
        var clb = (CheckedListBox)Alan(fa, "clbKategoriler");
        // Both supplier categories must appear checked by default before the test unchecks
        // everything that doesn't start with "Mutfak".
        Bekle(() => clb.Items.Count == 2 && clb.CheckedItems.Count == 2);
        for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, clb.Items[i].ToString().StartsWith("Mutfak"));
        Onayla();
        ((Button)Alan(fa, "btnKaydet")).PerformClick();
        // Saving is asynchronous; polling until exactly one category is stored confirms that the
        // unchecked one was left out.
        Bekle(() => PazaryeriSatisFiltreleri.KategorileriGetirAsync("Trendyol", "100201", "Tedarik63_" + Kosu).Result.Count == 1);
        Assert.Contains("Mutfak > Bardak", PazaryeriSatisFiltreleri.KategorileriGetirAsync("Trendyol", "100201", "Tedarik63_" + Kosu).Result);
        fa.Dispose();

        // The plush product's category was filtered out, so nothing is prepared and the reason
        // text names the sales filter. The cup product passes and yields one row.
        var izinsiz = motor.TekUrunuGonderAsync("Deneme Trendyol", "100201", "tyKey7Qm2x", "tySecret9Lp4w", "Tedarik63_" + Kosu, "PO-63-" + Kosu);
        Bekle(() => izinsiz.IsCompleted, 120);
        Assert.Equal(0, izinsiz.Result.HazirlananSatir);
        Assert.Contains("satış filtresinde", izinsiz.Result.HazirlanamamaNedeni);
        var izinli = motor.TekUrunuGonderAsync("Deneme Trendyol", "100201", "tyKey7Qm2x", "tySecret9Lp4w", "Tedarik63_" + Kosu, "CB-63-" + Kosu);
        Bekle(() => izinli.IsCompleted, 120);
        Assert.Equal(1, izinli.Result.HazirlananSatir);
        motor.Dispose();
    }
}
