/*
 * Drives the customer-question, store-settings, forum and site-order windows, plus the data
 * classes behind them, against a MySQL database and the collections under the StandIn path. Every
 * test first calls Klasor, which creates a new data folder with the schema, makes it current and
 * logs in. Data is put in with MySql, SQLite or Ekle, the windows are driven through private
 * fields read by Alan, and Bekle polls until the window or server shows the result. Onayla answers
 * any message box a window opens, so a test never blocks on a dialog.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

/// <summary>Customer questions, store settings and keys, the forum and site orders (MySQL on MariaDB).</summary>
public class SoruSiparisTests
{
    /// <summary>
    /// Fixed once per test run and shared by every test in the class. The time of day keeps names
    /// and codes from colliding with rows left by earlier runs.
    /// </summary>
    static readonly string Ek = DateTime.Now.ToString("HHmmssfff");

    static object Alan(object o, string ad) => o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    /// <summary>
    /// Accepts a Type as well as an object, so static methods can be called with a null target.
    /// Returned tasks are waited for while messages are pumped, and their Result is returned.
    /// </summary>
    static object Cagir(object o, string ad, params object[] a)
    {
        var m = (o as Type ?? o.GetType()).GetMethod(ad, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        var r = m.Invoke(o is Type ? null : o, a);
        if (r is Task t) { Bekle(() => t.IsCompleted); t.GetAwaiter().GetResult(); return t.GetType().GetProperty("Result")?.GetValue(t); }
        return r;
    }

    static void Bekle(Func<bool> kosul, int saniye = 60) => GirisTests.Bekle(kosul, saniye);

    /// <summary>Every message box that opens meanwhile is answered with its first (Yes / OK) button.</summary>
    internal static System.Windows.Forms.Timer Onayla()
    {
        // A Windows Forms timer ticks on the window thread, so it fires while Bekle pumps messages
        // or while a dialog runs its own message loop.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (s, e) =>
        {
            // Dialogs are found by the type name "MessageBoxForm". ToList copies them first,
            // because clicking a button closes its form and changes OpenForms during the loop.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                (f.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes) ?? f.Controls.OfType<Button>().First()).PerformClick();
        };
        t.Start();
        // The caller disposes the timer through using, which stops it at the end of the test
        // block.
        return t;
    }

    static string Klasor()
    {
        string k = Path.Combine(Path.GetTempPath(), "p10_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        // The schema must be in place before the login and the question tables are prepared in
        // this folder.
        VeritabaniSemasi.Olustur(k);
        Directory.SetCurrentDirectory(k);
        VeriKlasoruYardim.GirisYap();
        // As the customer-questions window does when it opens (its settings and template windows open from it).
        TrendyolSorularDb.TablolariHazirla();
        return k;
    }

    static void MySql(string sql, params object[] p)
    {
        using (var c = DbYardim.MySqlAc())
        using (var cmd = new MySqlCommand(sql, c))
        {
            for (int i = 0; i < p.Length; i++) cmd.Parameters.AddWithValue("@p" + i, p[i]);
            cmd.ExecuteNonQuery();
        }
    }

    const string StandIn = "https://apigw.trendyol.com/__standin/";

    /// <summary>The customers' side of the stand-in: a question (or a Trendyol seller account) is put in.</summary>
    static void Ekle(string koleksiyon, string anahtar, JObject belge) =>
        VeriKlasoruYardim.Http.PostAsync(StandIn + "ekle/" + koleksiyon + "/" + anahtar, new System.Net.Http.StringContent(belge.ToString())).Result.EnsureSuccessStatusCode();

    /// <summary>
    /// Returns the whole collection as a JObject keyed by the same "owner/id" keys that Ekle uses.
    /// </summary>
    static JObject Koleksiyon(string ad) => JObject.Parse(VeriKlasoruYardim.Http.GetStringAsync(StandIn + ad).Result);

    /// <summary>
    /// Gives a six-digit id from 800000 to 899999, so long.Parse always succeeds on it.
    /// </summary>
    static string Id() => (800000 + new Random().Next(100000)).ToString();

    static object MySqlDeger(string sql, params object[] p)
    {
        using (var c = DbYardim.MySqlAc())
        using (var cmd = new MySqlCommand(sql, c))
        {
            for (int i = 0; i < p.Length; i++) cmd.Parameters.AddWithValue("@p" + i, p[i]);
            return cmd.ExecuteScalar();
        }
    }

    [Fact]
    public void Site_siparisleri_listeler_suzer_gosterir_ve_durumu_veritabaninda_degistirir()
    {
        Klasor();
        // A random order number from 500000 to 899999 keeps this order apart from others in the
        // shared database.
        int no = 500000 + new Random().Next(400000);
        MySql("INSERT INTO oc_customer (firstname, lastname, email) VALUES ('Deniz', @p0, 'deniz@example.com')", "Test" + Ek);
        MySql("INSERT INTO oc_order (order_id, customer_id, firstname, lastname, telephone, payment_city, payment_method, shipping_firstname, shipping_lastname, shipping_address_1, shipping_city, shipping_zone, shipping_method, total, order_status_id, date_added, date_modified) " +
              "VALUES (@p0, LAST_INSERT_ID(), 'Deniz', @p1, '05551112233', 'Bursa', 'Kredi Kartı', 'Deniz', @p1, 'Çiçek Sok. 9', 'Bursa', 'Nilüfer', 'Aras Kargo', 315.50, 1, NOW(), NOW())", no, "Test" + Ek);
        MySql("INSERT INTO oc_order_product (order_id, name, model, quantity, price, total) VALUES (@p0, 'Deneme Kupa', 'KUPA-01', 2, 157.75, 315.50)", no);

        using (var onay = Onayla())
        using (var f = new Site_siparisleri())
        {
            f.Show();
            var grid = (DataGridView)Alan(f, "dataGridView1");
            // More than one status item means the status list has loaded, since filtering and the
            // status change below both need it.
            Bekle(() => ((ComboBox)Alan(f, "comboBox3")).Items.Count > 1);
            // filter by order number
            ((TextBox)Alan(f, "textBox1")).Text = no.ToString();
            ((Button)Alan(f, "button3")).PerformClick();
            // The wait lasts until the grid holds only the order searched by number.
            Bekle(() => grid.Rows.Count == 1 && grid.Rows[0].Cells["order_id"].Value?.ToString() == no.ToString());
            // Order status id 1, inserted above, is expected to be shown as "Beklemede".
            Assert.Equal("Beklemede", grid.Rows[0].Cells["order_status_id"].Value);

            // view
            using (var d = new Siparis_detay())
            {
                d.LoadOrderDetails(no.ToString());
                // All text boxes of the detail window are joined so the address can be found
                // whichever box holds it.
                string metin = string.Join("\n", d.Controls.OfType<TextBox>().Select(t => t.Text));
                Assert.Contains("Çiçek Sok. 9", metin);
                Assert.Equal("Deneme Kupa", d.Controls.OfType<DataGridView>().Single().Rows[0].Cells["name"].Value);
            }

            // status change
            grid.Rows[0].Cells["sec"].Value = true;
            ((ComboBox)Alan(f, "comboBox3")).SelectedItem = "Kargoya Verildi";
            ((Button)Alan(f, "button4")).PerformClick();
            // Choosing "Kargoya Verildi" is expected to store status id 3 in MySQL and to change
            // the grid cell as well.
            Assert.Equal(3, Convert.ToInt32(MySqlDeger("SELECT order_status_id FROM oc_order WHERE order_id = @p0", no)));
            Assert.Equal("Kargoya Verildi", grid.Rows[0].Cells["order_status_id"].Value);
            using (var c = new SQLiteConnection("Data Source=opencartdb.sqlite"))
            {
                c.Open();
                // Each status change is also logged locally in siparis_durumu_kayitlari, keyed by
                // order number.
                Assert.Equal("Kargoya Verildi", new SQLiteCommand("SELECT durum FROM siparis_durumu_kayitlari WHERE siparis_no = '" + no + "'", c).ExecuteScalar());
            }
        }
        // The order rows are deleted because the MySQL database outlives the test's temporary
        // folder.
        MySql("DELETE FROM oc_order_product WHERE order_id = @p0", no);
        MySql("DELETE FROM oc_order WHERE order_id = @p0", no);
    }

    [Fact]
    public void Trendyol_sorusu_cekilir_sablon_ve_yapay_zeka_taslagiyla_cevaplanir()
    {
        Klasor();
        string id = Id();
        // The question is keyed "seller/id", and its text holds the id, so the draft check further
        // down can find it.
        Ekle("trendyol.sorular", "100201/" + id, new JObject
        {
            ["saticiId"] = "100201", ["id"] = long.Parse(id), ["text"] = "Kupa " + id + " kaç ml?", ["userName"] = "T*** E***",
            ["productName"] = "Deneme Kupa", ["productMainId"] = "KUPA-01", ["status"] = "WAITING_FOR_ANSWER", ["yasSaat"] = 1
        });
        using (var onay = Onayla())
        using (var f = new Trendyol_musteri_sorulari())
        {
            f.Show();
            // The store list fills after Show, and fetching is only meaningful once at least one
            // store is loaded.
            Bekle(() => ((System.Collections.IList)Alan(f, "_magazalar")).Count > 0);
            foreach (string ad in new[] { "chkSayfa", "chkGorsel", "chkWeb" }) ((CheckBox)Alan(f, ad)).Checked = false;
            var dgv = (DataGridView)Alan(f, "dgv");
            var txt = (TextBox)Alan(f, "txtCevap");
            // Rows are matched by the hidden _soruId column of the bound DataRowView, which stays
            // valid even when the grid is re-sorted or refilled.
            DataGridViewRow Satir() => dgv.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.DataBoundItem as System.Data.DataRowView)?["_soruId"].ToString() == id);
            ((Button)Alan(f, "btnCek")).PerformClick();
            // The fetch button is re-enabled when the fetch ends, so both conditions together mean
            // the new question is shown.
            Bekle(() => Satir() != null && ((Button)Alan(f, "btnCek")).Enabled);
            // CurrentCell must be a visible cell, because the grid rejects an invisible one.
            dgv.CurrentCell = Satir().Cells.Cast<DataGridViewCell>().First(c => c.Visible);

            var sablon = (ComboBox)Alan(f, "cmbSablon");
            sablon.SelectedIndex = 1;
            // Picking template index 1 copies that template's Metin into the answer box unchanged.
            Assert.Equal(((TrendyolSorularDb.Sablon)sablon.Items[1]).Metin, txt.Text);

            ((Button)Alan(f, "btnTaslak")).PerformClick();
            // The draft replaces the template text, and it is expected to contain the question's
            // own wording.
            Bekle(() => txt.Text.Contains("Kupa " + id + " kaç ml?"));
            string taslak = txt.Text;
            ((Button)Alan(f, "btnCevapla")).PerformClick();
            Bekle(() => (string)Koleksiyon("trendyol.sorular")["100201/" + id]["status"] == "ANSWERED");
            Assert.Equal(taslak, (string)Koleksiyon("trendyol.sorular")["100201/" + id]["answer"]["text"]);
            // Index 0 of the local answer record holds its status text, which is expected to read
            // "CEVAP GÖNDERİLDİ".
            Bekle(() => TrendyolSorularDb.CevapKaydiOku("100201", long.Parse(id))[0] == "CEVAP GÖNDERİLDİ");
        }
    }

    [Fact]
    public void Cevap_sablonu_yeni_satira_yazilip_kaydedilir()
    {
        Klasor();
        string baslik = "Teslimat " + Ek;
        using (var onay = Onayla())
        using (var f = new Trendyol_cevap_sablonlari())
        {
            f.Show();
            var dgv = (DataGridView)Alan(f, "dgv");
            // The title and text are typed into the grid's empty new row, which becomes a real row
            // once edited.
            int satir = dgv.NewRowIndex;
            // Typed as a user does: the new row's title, then its text in the next cell.
            foreach (var (sutun, deger) in new[] { (0, baslik), (1, "Siparişiniz aynı gün kargoya verilir.") })
            {
                // Moving CurrentCell to the next column ends the title cell's edit. The text cell
                // is still being edited when Kaydet is clicked.
                dgv.CurrentCell = dgv.Rows[satir].Cells[sutun];
                dgv.BeginEdit(true);
                dgv.EditingControl.Text = deger;
            }
            // Kaydet is found by its text on the window's only button panel.
            f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Kaydet").PerformClick();
        }
        // The check runs after the window is disposed, so it reads what was saved, not what the
        // grid shows.
        Assert.Contains(TrendyolSorularDb.SablonlariOku(), x => x.Baslik == baslik && x.Metin == "Siparişiniz aynı gün kargoya verilir.");
    }

    [Fact]
    public void Diger_pazaryerlerinin_sorulari_kaynaklarindan_cekilir_kaydedilir_ve_cevaplanir()
    {
        Klasor();
        string nid = Id(), pid = "PZQ-" + Id();
        Ekle("n11.sorular", "n11App5Rt7/" + nid, new JObject
        {
            ["satici"] = "n11App5Rt7", ["id"] = nid, ["question"] = "Kupa " + nid + " kaç gram?", ["questionSubject"] = "Ürün",
            ["productId"] = "880011", ["productTitle"] = "Deneme Kupa", ["fullName"] = "Ece T.", ["status"] = "OPEN", ["yasSaat"] = 30
        });
        Ekle("pazarama.sorular", "pzClient4Hy6/" + pid, new JObject
        {
            ["satici"] = "pzClient4Hy6", ["questionId"] = pid, ["question"] = "Kupa el yapımı mı?", ["questionStatus"] = 0,
            ["productName"] = "Deneme Kupa", ["barcode"] = "KUPA-01", ["topicId"] = "urun", ["yasSaat"] = 2
        });
        var ct = CancellationToken.None;
        // Pazarama's store list is the subscription check, which refuses; its store is supplied here.
        var pazarama = PazaryeriSoruKaynaklari.Bul("pazarama");
        // Pazarama's store listing is expected to throw, which is why its store is built by hand
        // just below.
        Assert.ThrowsAny<Exception>(() => pazarama.MagazalariGetirAsync(ct).GetAwaiter().GetResult());
        var magazalar = new Dictionary<string, SoruMagazasi>
        {
            ["pazarama"] = new SoruMagazasi { Pazaryeri = "pazarama", MagazaId = "pz-7781", MagazaAdi = "Deneme Pazarama", Kimlik = "pzClient4Hy6", Gizli = "pzSecret8Nc1" }
        };
        foreach (var k in PazaryeriSoruKaynaklari.Hepsi)
        {
            // Any other source must report exactly one store, because Single fails on none or
            // several.
            if (!magazalar.ContainsKey(k.Pazaryeri)) magazalar[k.Pazaryeri] = k.MagazalariGetirAsync(ct).Result.Single();
            var sonuc = PazaryeriOtomatikSoruCevap.CekVeYazAsync(k, magazalar[k.Pazaryeri], ct, false).Result;
            // Tam must be true for a complete fetch. The failure message names the source and its
            // error.
            Assert.True(sonuc.Tam, k.GorunenAd + ": " + sonuc.Hata);
            Assert.NotEmpty(sonuc.Sorular);
        }
        // Reads up to 5000 stored questions across all marketplaces, enough to include both new
        // ones.
        var liste = PazaryeriSorularDb.Listele(null, true, 5000);
        var n11Sorusu = liste.Single(r => r.Soru.Pazaryeri == "n11" && r.Soru.SoruId == nid).Soru;
        // The n11 subject and question are joined with ": ", so "Ürün" and "Kupa N kaç gram?" are
        // stored as "Ürün: Kupa N kaç gram?".
        Assert.Equal("Ürün: Kupa " + nid + " kaç gram?", n11Sorusu.SoruMetni);
        Assert.Equal("Ece T.", n11Sorusu.Musteri);
        Assert.Contains(liste, r => r.Soru.Pazaryeri == "pazarama" && r.Soru.SoruId == pid);

        foreach (var (pz, soruId) in new[] { ("n11", nid), ("pazarama", pid) })
        {
            var k = PazaryeriSoruKaynaklari.Bul(pz);
            Assert.True(k.SoruDurumuOkuAsync(magazalar[pz], soruId, ct).Result.Acik);
            // A null result means the answer was sent; any other value is the error text.
            Assert.Null(k.CevapGonderAsync(magazalar[pz], soruId, "Yaklaşık 350 gramdır, teşekkürler.", ct).Result);
            var durum = k.SoruDurumuOkuAsync(magazalar[pz], soruId, ct).Result;
            // After answering, each source is expected to report the question as read and no
            // longer open.
            Assert.True(durum.Okundu && !durum.Acik, pz);
        }
        Assert.Equal("Yaklaşık 350 gramdır, teşekkürler.", (string)Koleksiyon("n11.sorular")["n11App5Rt7/" + nid]["answer"]);
    }

    [Fact]
    public void Soru_cevap_forumu_listeler_ve_cevap_gonderir()
    {
        Klasor();
        // The nickname is saved first, so that sending a forum answer has a name to post under.
        VeriKlasoruYardim.Post("https://www.entegrasyon-sunucu.example/opencart_pazaryeri_entegrasyonu/soru_cevap.php", new JObject { ["action"] = "takma_ad_kaydet", ["takma_ad"] = "Deneme10" });
        // Ek makes the answer text unique, so the forum collection can be searched for this run's
        // answer alone.
        string metin = "Bende de 20 dakikada bir çalışıyor (" + Ek + ").";
        using (var onay = Onayla())
        using (var f = new Soru_cevap())
        {
            f.Show();
            var grid = (DataGridView)Alan(f, "grdSorular");
            Bekle(() => grid.Rows.Count > 0 && ((Button)Alan(f, "btnGetir")).Enabled);
            grid.CurrentCell = grid.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            // Selecting a row sets _seciliSoruId, which stays 0 until a question is loaded. The
            // answer is typed only after it changes.
            Bekle(() => (long)Alan(f, "_seciliSoruId") != 0);
            ((TextBox)Alan(f, "txtCevap")).Text = metin;
            ((Button)Alan(f, "btnCevapGonder")).PerformClick();
            Bekle(() => Koleksiyon("forum_cevaplar").Properties().Any(p => (string)p.Value["metin"] == metin));
        }
    }

    [Fact]
    public void Trendyol_magazasi_eklenir_soru_ayari_ve_mobil_anahtari_kaydedilir()
    {
        Klasor();
        string sid = Id();
        // The seller is registered with the key and secret that the add window sends, so the
        // account check can succeed.
        Ekle("trendyol.saticilar", sid, new JObject { ["api_key"] = "k" + sid, ["api_secret"] = "s" + sid });
        using (var onay = Onayla())
        {
            using (var f = new Trendyol_magaza_ekle())
            {
                f.Show();
                var grid = (DataGridView)Alan(f, "dataGridView1");
                Bekle(() => grid.Rows.Count > 0);
                ((TextBox)Alan(f, "textBox1")).Text = sid;
                ((TextBox)Alan(f, "textBox2")).Text = "k" + sid;
                ((TextBox)Alan(f, "textBox3")).Text = "s" + sid;
                ((TextBox)Alan(f, "textBox4")).Text = "Test Mağaza " + sid;
                ((Button)Alan(f, "button1")).PerformClick();
                // A row for this store with api_kontrol "Aktif" shows the check passed and the
                // store was saved.
                Bekle(() => grid.Rows.Cast<DataGridViewRow>().Any(r => r.Cells["magaza_id"].Value?.ToString() == sid && r.Cells["api_kontrol"].Value?.ToString() == "Aktif"));
            }
            using (var f = new Trendyol_magaza_ayarlari())
            {
                f.Show();
                var dgv = (DataGridView)Alan(f, "dgv");
                // Column 1 holds the store name, column 2 one setting's checkbox, and column 5 the
                // mobile key shown after it is created.
                DataGridViewRow Satir() => dgv.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells[1].Value?.ToString() == "Test Mağaza " + sid);
                Bekle(() => Satir() != null);
                Satir().Cells[2].Value = false;
                // Unticking column 2 is saved at once as ListedeYoksaUret false, while
                // OtomatikUret is expected to stay true.
                Assert.False(TrendyolSorularDb.AyarOku(sid).ListedeYoksaUret);
                Assert.True(TrendyolSorularDb.AyarOku(sid).OtomatikUret);

                dgv.CurrentCell = Satir().Cells[1];
                ((Button)Alan(f, "btnAnahtar")).PerformClick();
                // A key counts as created once the mobile key collection has an active entry for
                // this store id.
                Bekle(() => Koleksiyon("mobil.anahtarlar").Properties().Any(p => (string)p.Value["magaza_id"] == sid && (bool)p.Value["aktif"]));
                Bekle(() => Satir().Cells[5].Value?.ToString().StartsWith("mk_") == true);
            }
        }
    }

    [Fact]
    public void Urun_eslesmesinin_kesinligi_ve_tam_cekimde_gelmeyen_sorunun_kapanmasi()
    {
        Klasor();
        using (var c = new SQLiteConnection("Data Source=opencartdb.sqlite"))
        {
            c.Open();
            foreach (string sql in new[]
            {
                "INSERT INTO urun_tablosu (urun_kodu, urun_adi, stok, resim_1) VALUES ('K" + Ek + "', 'Çay Bardağı " + Ek + "', '3', 'https://r.example/1.jpg')",
                "INSERT INTO urun_tablosu (urun_kodu, urun_adi) VALUES ('A" + Ek + "', 'Ortak Ad " + Ek + "'), ('B" + Ek + "', 'Ortak Ad " + Ek + "')",
                "INSERT INTO kod_degistir_ayarlari (platform, on_kod, arka_kod) VALUES ('N11', 'PX-', '')"
            }) new SQLiteCommand(sql, c).ExecuteNonQuery();
        }
        // "PX-K" plus Ek loses its prefix and matches the product code "K" plus Ek: exact, and fit
        // for auto-approval.
        var kod = TrendyolSoruCevapAi.UrunuBulKesin("PX-K" + Ek, null, "N11", null);
        Assert.True(kod.Bulundu && kod.KesinEslesme && kod.OtoOnayaUygunEslesme);
        Assert.Equal(3, kod.Stok);
        Assert.Equal(new[] { "https://r.example/1.jpg" }, kod.Resimler);
        // The lower-case name matches two products, so a product is found but not exactly, and no
        // product is offered for a draft.
        var ikiUrun = TrendyolSoruCevapAi.UrunuBulKesin(null, "ortak ad " + Ek, "N11", null);
        Assert.True(ikiUrun.Bulundu && !ikiUrun.KesinEslesme);
        Assert.Null(TrendyolSoruCevapAi.TaslakIcinUrun(ikiUrun));
        // The code matches nothing, but the name matches one product. The match is exact by name,
        // yet not fit for auto-approval.
        var adla = TrendyolSoruCevapAi.UrunuBulKesin("YOK-" + Ek, "Çay Bardağı " + Ek, "N11", null);
        Assert.True(adla.KesinEslesme && !adla.OtoOnayaUygunEslesme);
        Assert.StartsWith("ürün yalnız adıyla eşleşti", TrendyolOtomatikSoruCevap.OtoOnayEngeli("Bardak 6'lı pakette gelir, teşekkürler.", adla, false));

        var m = new SoruMagazasi { Pazaryeri = "n11", MagazaId = "m" + Ek };
        PazaryeriSorusu S(string id) => new PazaryeriSorusu { Pazaryeri = "n11", MagazaId = m.MagazaId, SoruId = id, SoruMetni = "Soru " + id };
        string Durum(string id) => PazaryeriSorularDb.SoruOku("n11", m.MagazaId, id).Durum;
        // Writes questions 1 and 2, with true marking the write as a complete fetch for the store.
        PazaryeriSorularDb.SorulariYaz(m, new[] { S("1"), S("2") }, true);
        PazaryeriSorularDb.SorulariYaz(m, new[] { S("1") }, false);
        // A write marked false is partial, so question 2 stays open even though it is missing from
        // the list.
        Assert.Equal("BEKLIYOR", Durum("2"));   // a partial fetch closes nothing
        PazaryeriSorularDb.SorulariYaz(m, new[] { S("1") }, true);
        // A complete fetch without question 2 closes it as KAPANDI, while question 1, still
        // present, stays BEKLIYOR.
        Assert.Equal("KAPANDI", Durum("2"));
        Assert.Equal("BEKLIYOR", Durum("1"));
    }
}
