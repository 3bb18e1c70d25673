/*
 * OrtakDuzen prepares each UI test. It makes a new temp folder with the program's SQLite schema
 * and makes it the working folder. It sets the tr-TR culture and a WinForms synchronization
 * context, signs in once and keeps the token in GlobalSettings, and starts a 200 ms timer that
 * records and closes message box forms. Tests reach private controls and methods by reflection
 * through Alan and Cagir. They poll with Bekle, which pumps the message loop so async work posted
 * to this thread can finish. The product list test picks marketplace, store and supplier in that
 * order. It checks that only that supplier's rows load and that a header filter narrows them. It
 * then checks that the edit form saves a new name without changing the price, and that it reads
 * dot-decimal values correctly under en-US.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

/// <summary>
/// Ortak düzen: geçici veri klasörü (kod opencartdb.sqlite'ı çalışma klasöründe arar),
/// stand-in sunucuya giriş, Türkçe kültür ve açılan mesaj kutularını kapatıp metnini saklayan sayaç.
/// </summary>
public static class OrtakDuzen
{
    /// <summary>
    /// Static, so it collects dialog text from every test that runs in this process; tests join it
    /// into assertion messages.
    /// </summary>
    public static readonly List<string> Mesajlar = new List<string>();
    static System.Windows.Forms.Timer _kapatici;

    public static string Hazirla()
    {
        // A fresh GUID folder per call means seeded rows from one test never reach another.
        string klasor = Path.Combine(Path.GetTempPath(), "p8_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        // The Sql and Deger helpers use a relative database path, so they only find this database
        // after this line.
        Directory.SetCurrentDirectory(klasor);
        // Program Türkçe Windows için yazılmış (ondalık virgül): kültür tr-TR.
        CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
        // Async UI code continues through this context, and Bekle's DoEvents is what runs those
        // continuations.
        if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        VeritabaniSemasi.Olustur();
        // The null check signs in only once per process; later calls reuse the token, which is why
        // other tests restore it after switching users.
        if (GlobalSettings.Token == null) GlobalSettings.Token = Giris("uye@example.com", "Deneme123!");
        // The timer is created once, on the first thread that calls this, and ticks only while
        // messages are pumped by Bekle or a modal dialog's own loop.
        if (_kapatici == null)
        {
            _kapatici = new System.Windows.Forms.Timer { Interval = 200 };
            _kapatici.Tick += (s, e) =>
            {
                // ToList copies the matches first, because setting DialogResult closes the form
                // and changes Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Mesajlar.Add(string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)) + " " + f.Text);
                    f.DialogResult = DialogResult.Yes; // onay sorularına "Evet"
                }
            };
            _kapatici.Start();
        }
        return klasor;
    }

    public static string Giris(string eposta, string sifre)
    {
        using (var http = new HttpClient())
        {
            var cevap = http.PostAsync("https://www.pazar-giris.example/opencart_pazaryeri_entegrasyonu/login.php",
                new StringContent(new JObject { ["email"] = eposta, ["uye_sifre"] = sifre }.ToString(), Encoding.UTF8, "application/json")).Result;
            // A reply without a token key gives null, so the null check in Hazirla would try to
            // sign in again next time.
            return (string)JObject.Parse(cevap.Content.ReadAsStringAsync().Result)["token"];
        }
    }

    public static void Sql(string sql, string db = "opencartdb.sqlite")
    {
        using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
        {
            c.Open();
            using (var cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the first column of the first row, null when no row matches, so tests can poll for a
    /// row that does not exist yet.
    /// </summary>
    public static object Deger(string sql, string db = "opencartdb.sqlite")
    {
        using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
        {
            c.Open();
            using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
        }
    }

    /// <summary>Arayüz mesajlarını işleyerek koşul sağlanana kadar (en çok süre kadar) bekler.</summary>
    public static bool Bekle(Func<bool> kosul, int ms = 20000)
    {
        var son = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < son)
        {
            Application.DoEvents();
            if (kosul()) return true;
            Thread.Sleep(20);
        }
        // One last check after the deadline, so a condition met during the final sleep still
        // counts.
        return kosul();
    }

    /// <summary>
    /// Only instance fields are searched; an unknown name makes GetField return null and the cast
    /// throws.
    /// </summary>
    public static T Alan<T>(object o, string ad) =>
        (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);

    /// <summary>
    /// Static is included so static methods can be called too; for async methods the returned
    /// object is the Task.
    /// </summary>
    public static object Cagir(object o, string ad, params object[] args) =>
        o.GetType().GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Invoke(o, args);
}

/// <summary>
/// Shared collection name: xUnit runs these classes one after another, since they share the working
/// folder, culture and static state.
/// </summary>
[Collection("Calisma klasoru")]
public class UrunListesiTests
{
    [Fact]
    public void UrunListesiMagazaTedarikciyeGoreListelerFiltrelerVeDuzenlenenUrunuKaydeder()
    {
        OrtakDuzen.Hazirla();
        // The third row belongs to another supplier and its name also contains "Kupa", so both
        // supplier selection and the name filter are tested against it.
        OrtakDuzen.Sql(@"INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES ('ABC Tedarik', 'https://abc.example/x.xml', 'Aktif');
INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Trendyol', '[Deneme Trendyol, 100201]', 'ABC Tedarik');
INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, fiyat, stok, kdv_orani, desi, piyasa_fiyati) VALUES
 ('ABC Tedarik', 'K-100', 'Seramik Kupa', '120.00', '15', '20', '1', '150.00'),
 ('ABC Tedarik', 'L-300', 'Masa Lambası', '12.50', '7', '20', '1.5', '500.00'),
 ('Başka Tedarik', 'Z-1', 'Başka Kupa', '10.00', '1', '20', '1', '10.00');");

        var liste = new Urun_listesi();
        liste.Show();
        var pazaryeri = OrtakDuzen.Alan<ComboBox>(liste, "comboBox1");
        var magaza = OrtakDuzen.Alan<ComboBox>(liste, "comboBox2");
        var tedarikci = OrtakDuzen.Alan<ComboBox>(liste, "comboBox3");
        var tablo = OrtakDuzen.Alan<DataGridView>(liste, "dataGridView1");

        pazaryeri.SelectedItem = "Trendyol";
        // Each combo box fills only after the previous selection, so each choice waits for the
        // next list before going on.
        Assert.True(OrtakDuzen.Bekle(() => magaza.Items.Count > 0), "mağazalar stand-in'den gelmedi");
        magaza.SelectedIndex = 0;
        Assert.True(OrtakDuzen.Bekle(() => tedarikci.Items.Count > 0));
        tedarikci.SelectedItem = "ABC Tedarik";
        Assert.True(OrtakDuzen.Bekle(() => tablo.Rows.Count == 2), "yalnız seçilen tedarikçinin iki ürünü listelenmeli");

        // Filtering urun_adi by "Kupa" leaves K-100 of the two ABC rows; "Masa Lambası" drops, and
        // "Başka Kupa" was never listed.
        OrtakDuzen.Cagir(liste, "ApplyHeaderFilterAsync", "urun_adi", "Kupa");
        Assert.True(OrtakDuzen.Bekle(() => tablo.Rows.Count == 1));
        Assert.Equal("K-100", tablo.Rows[0].Cells["urun_kodu"].Value);
        liste.Close();

        var duzenle = new UrunDuzenle { GelenUrunKodu = "K-100", GelenKaynakAdi = "ABC Tedarik" };
        duzenle.Show();
        var ad = OrtakDuzen.Alan<TextBox>(duzenle, "txtUrunAdi");
        Assert.True(OrtakDuzen.Bekle(() => ad.Text == "Seramik Kupa"));
        ad.Text = "Seramik Kupa 400 ml";
        // The click handler is called with a null sender; the save is checked by polling the
        // database rather than the form.
        OrtakDuzen.Cagir(duzenle, "btnKaydet_Click", null, EventArgs.Empty);
        Assert.True(OrtakDuzen.Bekle(() => (string)OrtakDuzen.Deger("SELECT urun_adi FROM urun_tablosu WHERE urun_kodu = 'K-100'") == "Seramik Kupa 400 ml"));
        // Fiyat Türkçe kültürde okunup geri yazılırken bozulmamalı.
        Assert.Equal(120m, decimal.Parse((string)OrtakDuzen.Deger("SELECT fiyat FROM urun_tablosu WHERE urun_kodu = 'K-100'"), CultureInfo.InvariantCulture));
        duzenle.Close();

        // Noktalı kayıtlı fiyat/desi, ondalığı nokta olan kültürde de aynı değerle yüklenmeli (1250 / 15 değil).
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        // The finally block puts tr-TR back even if an assertion fails, so later tests in the
        // collection keep the expected culture.
        try
        {
            var lamba = new UrunDuzenle { GelenUrunKodu = "L-300", GelenKaynakAdi = "ABC Tedarik" };
            lamba.Show();
            Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Alan<TextBox>(lamba, "txtUrunAdi").Text == "Masa Lambası"));
            Assert.Equal(12.50m, OrtakDuzen.Alan<NumericUpDown>(lamba, "numFiyat").Value);
            Assert.Equal(1.5m, OrtakDuzen.Alan<NumericUpDown>(lamba, "numDesi").Value);
            lamba.Close();
        }
        finally { Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR"); }
    }
}
