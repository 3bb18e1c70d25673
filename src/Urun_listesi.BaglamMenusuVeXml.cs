/*
 * Handles the product grid's right-click actions and its XML publication column.
 * XmlFiltreMenusuGoster offers filter codes such as "12:eklendi" or "*:xmlde" and passes the
 * chosen one to UygulaSutunFiltre. XmlFiltreSql turns that code into an SQL fragment, using a
 * snapshot of per-publication selections and automatic supplier lists read by XmlBilgisiOku.
 * XmlDurumMetni builds each row's summary text for XmlDurumSutunuDoldur and XmlSecimYazAsync. The
 * remaining handlers blacklist, edit, send or delete products, identifying each product by a
 * "kaynak_adi|urun_kodu" key, the same form used in _seciliUrunKodlari.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /// <summary>
        /// Shows a dropdown under the header cell of the given column; the item matching the
        /// current xml_durum filter is shown checked.
        /// </summary>
        private void XmlFiltreMenusuGoster(int sutunIndeksi)
        {
            // With no filter set, mevcut comes back null; turning it into "" checks the "Tümü"
            // item and keeps the StartsWith calls below from failing.
            _columnFilters.TryGetValue("xml_durum", out var mevcut);
            mevcut = mevcut ?? "";
            var menu = new ContextMenuStrip();

            // Clicking an item only stores its filter code in menu.Tag; the filter is applied once
            // the menu closes.
            ToolStripMenuItem XmlMenuOge(string metin, string deger)
            {
                var oge = new ToolStripMenuItem(metin) { Checked = mevcut == deger };
                oge.Click += (s, e) => menu.Tag = deger;
                return oge;
            }

            menu.Items.Add(XmlMenuOge("Tümü (filtre yok)", ""));
            menu.Items.Add(XmlMenuOge("Herhangi bir XML'de olanlar", "*:xmlde"));
            menu.Items.Add(XmlMenuOge("Hiçbir XML'de olmayanlar", "*:xmlde_degil"));

            // Bir şirkette birkaç yayın olabilir → her biri için ayrı alt menü
            // (Eklediklerim / Çıkardıklarım / Eklediklerim+oto / …)
            System.Collections.Generic.List<Services.XmlYayinServisi.YayinOzeti> yayinlar;
            // If the publication list cannot be read, the menu still opens with just the three
            // summary items.
            try { yayinlar = Services.XmlYayinServisi.KayitliListe(); } catch { yayinlar = new System.Collections.Generic.List<Services.XmlYayinServisi.YayinOzeti>(); }
            if (yayinlar.Count > 0) menu.Items.Add(new ToolStripSeparator());
            foreach (var y in yayinlar)
            {
                // The parent item is checked when the current code starts with this publication's
                // id, so "12:otomatik" checks publication 12; an ordinal comparison keeps "12:"
                // from matching on culture rules.
                var alt = new ToolStripMenuItem(y.Ad) { Checked = mevcut.StartsWith(y.Id + ":", StringComparison.Ordinal) };
                // Each option pair supplies the code suffix in sec[0] and the label in sec[1],
                // giving codes like "12:" + sec[0].
                foreach (var sec in XmlFiltreSecenekleri)
                    alt.DropDownItems.Add(XmlMenuOge(sec[1], y.Id + ":" + sec[0]));
                menu.Items.Add(alt);
            }

            // BeginInvoke puts off applying the filter until the menu has finished closing; if the
            // menu closes without a click, Tag stays null and the filter is left unchanged.
            menu.Closed += (s, e) => BeginInvoke(new Action(() =>
            {
                if (menu.Tag is string deger)
                    UygulaSutunFiltre("xml_durum", deger);
            }));

            // Row index -1 gives the header cell, so the menu opens at that header's lower-left
            // corner.
            var sinir = dataGridView1.GetCellDisplayRectangle(sutunIndeksi, -1, true);
            menu.Show(dataGridView1, new Point(sinir.Left, sinir.Bottom));
        }

        /// <summary>Tek tırnak kaçışlı SQL string literali.</summary>
        private static string SqlMetin(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Çift seçimlerden ("kaynak_adi|urun_kodu") durum kodlu çiftler için
        /// SQL koşulu üretir; boşsa "0".
        /// </summary>
        private static string XmlCiftKosulu(Dictionary<string, int> secim, int durum)
        {
            // Groups the codes by source name, ignoring case, so each source gets one IN list. For
            // example, {"A|1":1, "A|2":1, "B|7":0} with durum 1 yields "((kaynak_adi = 'A' AND
            // urun_kodu IN ('1','2')))".
            var kaynaga = new Dictionary<string, System.Collections.Generic.List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in secim)
            {
                if (kv.Value != durum) continue;
                int ayrac = kv.Key.IndexOf('|');
                // Skips keys that have no '|' or start with it (empty source); everything after
                // the first '|' is taken as the product code.
                if (ayrac <= 0) continue;
                string kaynak = kv.Key.Substring(0, ayrac), kod = kv.Key.Substring(ayrac + 1);
                if (!kaynaga.TryGetValue(kaynak, out var kodlar)) kaynaga[kaynak] = kodlar = new System.Collections.Generic.List<string>();
                kodlar.Add(kod);
            }
            // "0" is false in SQLite, so an empty set matches no row and can still be combined
            // with AND, OR and NOT.
            if (kaynaga.Count == 0) return "0";
            return "(" + string.Join(" OR ", kaynaga.Select(g =>
                   "(kaynak_adi = " + SqlMetin(g.Key) + " AND urun_kodu IN (" + string.Join(",", g.Value.Select(SqlMetin)) + "))")) + ")";
        }

        /// <summary>
        /// A snapshot of XML publication data: the publication list, per-publication selections
        /// where value 1 means added and 0 means removed, and per-publication automatic supplier
        /// names compared without case. The two readers return a new empty collection for an
        /// unknown id, so callers need not check for null.
        /// </summary>
        private sealed class XmlBilgisi
        {
            public System.Collections.Generic.List<Services.XmlYayinServisi.YayinOzeti> Liste;
            public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, int>> Secim;
            public System.Collections.Generic.Dictionary<int, HashSet<string>> Otomatik = new System.Collections.Generic.Dictionary<int, HashSet<string>>();
            public HashSet<string> OtomatikOku(int id) => Otomatik.TryGetValue(id, out var h) ? h : new HashSet<string>();
            public System.Collections.Generic.Dictionary<string, int> SecimOku(int id) => Secim != null && Secim.TryGetValue(id, out var s) && s != null ? s : new System.Collections.Generic.Dictionary<string, int>();
        }

        /// <summary>XML seçimleri/oto-listeleri tek okunur (okunamazsa null).</summary>
        private static XmlBilgisi XmlBilgisiOku()
        {
            try
            {
                // Reads the publication file once and uses it for both the list and the supplier
                // sets; any exception makes the method return null, which callers treat as having
                // no XML information.
                var dosya = Services.XmlYayinServisi.DosyaOku();
                var liste = dosya.Liste;
                var bilgi = new XmlBilgisi { Liste = liste, Secim = Services.XmlYayinServisi.SecimTumu() };
                // A publication with no entry or a null supplier list gets an empty automatic set.
                foreach (var y in liste)
                    bilgi.Otomatik[y.Id] = new HashSet<string>(dosya.Yayinlar.TryGetValue(y.Id, out var v) && v != null && v.Tedarikciler != null ? v.Tedarikciler : new System.Collections.Generic.List<string>(), StringComparer.OrdinalIgnoreCase);
                return bilgi;
            }
            catch { return null; }
        }

        /// <summary>Ürünün bir yayında "Mevcut XML'de yayında" sayılma koşulu (SQL).</summary>
        private static string XmlYayindaKosulu(XmlBilgisi b, int id)
        {
            // A product counts as published when it was added explicitly, or when its source is an
            // automatic supplier and it was not removed explicitly. With automatic {A} and "A|5"
            // removed, A|5 is excluded, A|6 is included, and B|9 is included only if added.
            var oto = b.OtomatikOku(id);
            var secim = b.SecimOku(id);
            string ekli = XmlCiftKosulu(secim, 1), cikarilmis = XmlCiftKosulu(secim, 0);
            string otoKosulu = oto.Count == 0 ? "0" : "(kaynak_adi IN (" + string.Join(",", oto.Select(SqlMetin)) + "))";
            return "(" + ekli + " OR (" + otoKosulu + " AND NOT " + cikarilmis + "))";
        }

        /// <summary>
        /// Tablo filtresinden (xml_durum) gelen kodu SQL koşulu olarak çözer.
        /// Şirketin birden çok XML yayını olabilir; kod "id:secenek" biçimindedir,
        /// tüm yayınlara bakan özet kodları "*:xmlde" / "*:xmlde_degil" tir.
        /// Ör. "12:eklendi", "12:otomatik", "*:xmlde_degil".
        /// </summary>
        private static string XmlFiltreSql(string kod)
        {
            // An empty return adds no condition; non-empty fragments start with " AND " so they
            // can be appended to an existing WHERE clause.
            var b = XmlBilgisiOku();
            if (b == null) return "";
            // The split is capped at two parts, so only the first colon separates id from option;
            // a code with no colon yields no filter.
            var parcalar = (kod ?? "").Split(new[] { ':' }, 2);
            if (parcalar.Length != 2) return "";
            var secenek = parcalar[1].ToLowerInvariant();

            // With no publications the condition is "0", so "xmlde" matches nothing and
            // "xmlde_degil" matches every row.
            if (parcalar[0] == "*")
            {
                // Şirketteki tüm yayınlardan birinde (veya hiçbirinde) olanlar
                string kosul = b.Liste.Count == 0 ? "0"
                    : "(" + string.Join(" OR ", b.Liste.Select(y => XmlYayindaKosulu(b, y.Id))) + ")";
                if (secenek == "xmlde") return " AND " + kosul;
                if (secenek == "xmlde_degil") return " AND NOT " + kosul;
                return "";
            }

            // A non-numeric id, or one that is not in the current list, yields no filter.
            if (!int.TryParse(parcalar[0], out var id) || !b.Liste.Any(y => y.Id == id)) return "";
            var oto = b.OtomatikOku(id);
            var secim = b.SecimOku(id);
            string ekli = XmlCiftKosulu(secim, 1), cikarilmis = XmlCiftKosulu(secim, 0);
            var otoKosulu = oto.Count == 0 ? "0" : "(kaynak_adi IN (" + string.Join(",", oto.Select(SqlMetin)) + "))";
            string yayinda = XmlYayindaKosulu(b, id);
            switch (secenek)
            {
                case "eklendi": return " AND " + ekli;
                case "cikarildi": return " AND " + cikarilmis;
                // "otomatik" keeps products that are present only through an automatic supplier,
                // with no explicit add or remove.
                case "otomatik": return " AND (" + otoKosulu + " AND NOT " + cikarilmis + " AND NOT " + ekli + ")";
                case "xmlde": return " AND " + yayinda;
                case "xmlde_degil": return " AND NOT " + yayinda;
                default: return "";
            }
        }

        /// <summary>Bir ürüne ait, tüm yayınlar için özetlenmiş XML yayın metni.</summary>
        private static string XmlDurumMetni(XmlBilgisi b, string kaynak, string kod)
        {
            // Builds the same "kaynak|kod" form as the selection keys so the lookup can match
            // them.
            string ciftAnahtari = kaynak + "|" + kod;
            var parcalar = new System.Collections.Generic.List<string>();
            foreach (var y in b.Liste)
            {
                // An explicit selection takes precedence over the automatic list: ✓ for added, ✗
                // for removed, otherwise "(oto)" if the source is automatic. Publications that
                // match neither are left out, so a result could read "Pub1 (oto), ✗ Pub2", or be
                // empty.
                if (b.SecimOku(y.Id).TryGetValue(ciftAnahtari, out var durum))
                    parcalar.Add((durum == 1 ? "✓ " : "✗ ") + y.Ad);
                else if (b.OtomatikOku(y.Id).Contains(kaynak))
                    parcalar.Add(y.Ad + " (oto)");
            }
            return string.Join(", ", parcalar);
        }

        /// <summary>Ürün tablosuna xml_durum sütununu (yoksa) ekler ve doldurur.</summary>
        private static void XmlDurumSutunuDoldur(System.Data.DataTable tablo)
        {
            // The column is added even when the XML data cannot be read; its cells then stay
            // empty.
            if (!tablo.Columns.Contains("xml_durum"))
                tablo.Columns.Add("xml_durum", typeof(string));

            var b = XmlBilgisiOku();
            if (b == null) return;
            // Source and code are trimmed so they match the stored keys.
            foreach (System.Data.DataRow satir in tablo.Rows)
                satir["xml_durum"] = XmlDurumMetni(b,
                    (satir["kaynak_adi"]?.ToString() ?? "").Trim(),
                    (satir["urun_kodu"]?.ToString() ?? "").Trim());
        }

        /// <summary>
        /// Seçili ürünleri (yoksa sağ tıklanan ürünü) verilen yayına ekler ya da
        /// yayından çıkarır; seçim XmlYayinServisi.SecimYaz ile yazılır.
        /// </summary>
        private async Task XmlSecimYazAsync(int yayinId, string yayinAdi, bool ekle)
        {
            // Copies the selection so the background write works on a fixed list; when nothing is
            // checked, it falls back to the right-clicked product.
            var anahtarlar = _seciliUrunKodlari.ToList();
            if (anahtarlar.Count == 0 && !string.IsNullOrWhiteSpace(_rightClickedUrunKodu)
                && !string.IsNullOrWhiteSpace(_rightClickedKaynakAdi))
                anahtarlar.Add(_rightClickedKaynakAdi + "|" + _rightClickedUrunKodu);
            if (anahtarlar.Count == 0)
            {
                MessageBox.Show(this, "Önce ürün seçin ya da bir ürünün üzerine sağ tıklayın.",
                    "XML Yayını", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var tr = new System.Globalization.CultureInfo("tr-TR");
            // Asks for confirmation only when more than one product is affected; the count is
            // formatted with Turkish digit grouping.
            if (anahtarlar.Count > 1 && MessageBox.Show(this,
                    anahtarlar.Count.ToString("N0", tr) + " ürün «" + yayinAdi + "» " +
                    (ekle ? "XML'ine eklenecek" : "XML'inden çıkarılacak") + ". Devam edilsin mi?",
                    "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int etkilenen;
            try
            {
                // SecimYaz runs off the UI thread, and its return value is the count shown in the
                // final message; on failure nothing in the grid is changed.
                etkilenen = await DbYardim.ArkaPlanda(() => Services.XmlYayinServisi.SecimYaz(yayinId, anahtarlar, ekle));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "XML seçimi kaydedilemedi: " + ex.Message,
                    "XML Yayını", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Grid'deki sanal XML sütunundaki özeti anında güncelle
            var b = XmlBilgisiOku();
            if (b != null && dataGridView1.Columns.Contains("xml_durum"))
            {
                // Keys are trimmed and compared without case, matching the trimmed cell values
                // built below.
                var anahtarKumesi = new HashSet<string>(anahtarlar.Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                foreach (DataGridViewRow satir in dataGridView1.Rows)
                {
                    if (satir.IsNewRow) continue;
                    string ks = (satir.Cells["kaynak_adi"].Value?.ToString() ?? "").Trim();
                    string uk = (satir.Cells["urun_kodu"].Value?.ToString() ?? "").Trim();
                    if (anahtarKumesi.Contains(ks + "|" + uk))
                        satir.Cells["xml_durum"].Value = XmlDurumMetni(b, ks, uk);
                }
            }

            // The publication's Otomatik setting decides which hint text the message shows.
            var ayar = Services.XmlYayinServisi.AyarOku(yayinId);
            MessageBox.Show(this,
                etkilenen.ToString("N0", tr) + " ürün «" + yayinAdi + "» " +
                (ekle ? "XML'ine eklendi" : "XML'inden çıkarıldı") + ".\n\n" +
                (ayar.Otomatik
                    ? "Otomatik güncelleme açık; değişiklik en geç " + 60.ToString() + " dakika içinde XML'e yansır. Hemen yansıması için XML Yayını penceresinde «Yayınla / Güncelle»ye basın."
                    : "XML'e yansıması için XML Yayını penceresinde «Yayınla / Güncelle»ye basın."),
                "XML Yayını", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void MenuPazaryerineGonder_Click(object sender, EventArgs e)
        {
            // Needs a right-clicked product row; the send card opens modeless and is owned by this
            // form.
            if (string.IsNullOrWhiteSpace(_rightClickedUrunKodu) || string.IsNullOrWhiteSpace(_rightClickedKaynakAdi))
            {
                MessageBox.Show("Ürün satırı seçilemedi. Lütfen ürünün üzerine sağ tıklayın.",
                    "Ürün Gönderim Kartı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var gonderim = new Urun_gonderim_karti(_rightClickedUrunKodu, _rightClickedKaynakAdi);
            gonderim.Show(this);
        }

        private async void MenuKaraListe_Click(object sender, EventArgs e)
        {
            // All three selections are required because each one is written into every blacklist
            // row.
            string platform = comboBox1.SelectedItem?.ToString();
            string magaza = comboBox2.GetItemText(comboBox2.SelectedItem);
            string tedarikci = comboBox3.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(magaza) || string.IsNullOrEmpty(tedarikci))
            {
                MessageBox.Show("Lütfen önce Platform, Mağaza ve Tedarikçi seçimlerini yapınız.",
                    "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_seciliUrunKodlari.Count == 0)
            {
                MessageBox.Show("Lütfen kara listeye eklemek için ürün seçiniz.",
                    "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The database file name is relative, so it is found through the process's working
            // directory.
            string karaListeConnStr = "Data Source=kara_liste.sqlite;Version=3;";
            int eklenenSayisi = 0;
            int zatenVarSayisi = 0;
            if (MessageBox.Show(string.Format("{0} ürün kara listeye eklenecek. Onaylıyor musunuz?", _seciliUrunKodlari.Count),
                    "Onay", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            try
            {
                // Copies the selection before the background work, since the set is cleared
                // afterwards.
                var secilenler = _seciliUrunKodlari.ToList();
                await DbYardim.ArkaPlanda(() =>
                {
                    using (var karaBaglanti = new SQLiteConnection(karaListeConnStr))
                    {
                        karaBaglanti.Open();
                        using (var urunBaglanti = new SQLiteConnection(connectionString))
                        {
                            urunBaglanti.Open();
                            // The transaction covers only the blacklist connection; product
                            // details are read through a separate connection.
                            using (var islem = karaBaglanti.BeginTransaction())
                            {
                                foreach (var anahtar in secilenler)
                                {
                                    var parcalar = anahtar.Split('|');
                                    // Keys without a '|' are skipped and counted neither as added
                                    // nor as already present.
                                    if (parcalar.Length < 2) continue;
                                    string kaynak = parcalar[0];
                                    string kod = parcalar[1];
                                    // If the product row is not found, name, category and brand
                                    // stay empty, but the blacklist row is still inserted.
                                    string urunAdi = "";
                                    string kategori = "";
                                    string marka = "";

                                    using (var oku = urunBaglanti.CreateCommand())
                                    {
                                        oku.CommandText = "SELECT [urun_adi], [kategori_yolu], [marka] FROM urun_tablosu WHERE urun_kodu = @uk AND kaynak_adi = @ka LIMIT 1";
                                        oku.Parameters.AddWithValue("@uk", kod);
                                        oku.Parameters.AddWithValue("@ka", kaynak);
                                        using (var okuyucu = oku.ExecuteReader())
                                        {
                                            if (okuyucu.Read())
                                            {
                                                urunAdi = okuyucu["urun_adi"]?.ToString() ?? "";
                                                kategori = okuyucu["kategori_yolu"]?.ToString() ?? "";
                                                marka = okuyucu["marka"]?.ToString() ?? "";
                                            }
                                        }
                                    }

                                    using (var ekleKomut = karaBaglanti.CreateCommand())
                                    {
                                        ekleKomut.CommandText = @"INSERT OR IGNORE INTO kara_liste
                                    (platform, magaza, tedarikci, urun_kodu, urun_adi, kategori, marka)
                                    VALUES (@p, @m, @t, @uk, @ua, @kat, @mar)";
                                        ekleKomut.Parameters.AddWithValue("@p", platform);
                                        ekleKomut.Parameters.AddWithValue("@m", magaza);
                                        ekleKomut.Parameters.AddWithValue("@t", tedarikci);
                                        ekleKomut.Parameters.AddWithValue("@uk", kod);
                                        ekleKomut.Parameters.AddWithValue("@ua", urunAdi);
                                        ekleKomut.Parameters.AddWithValue("@kat", kategori);
                                        ekleKomut.Parameters.AddWithValue("@mar", marka);
                                        // INSERT OR IGNORE affects 0 rows when the new row
                                        // conflicts with an existing one, and that case is counted
                                        // as already listed.
                                        if (ekleKomut.ExecuteNonQuery() > 0)
                                            eklenenSayisi++;
                                        else
                                            zatenVarSayisi++;
                                    }
                                }
                                islem.Commit();
                            }
                        }
                    }
                });

                // After a successful write, the selection is cleared, the page's checkboxes are
                // synced and the blacklist row colouring is refreshed.
                _seciliUrunKodlari.Clear();
                _headerCheckBox.Checked = false;
                ApplySelectionsToCurrentPage();
                await ColorBlacklistedRows();
                MessageBox.Show(string.Format("{0} ürün eklendi, {1} ürün zaten listedeydi.", eklenenSayisi, zatenVarSayisi), "İşlem Özeti");
            }
            catch (Exception ex)
            {
                // Any error, including one inside the transaction (which is rolled back when it is
                // disposed without commit), is shown and the summary is skipped.
                MessageBox.Show("Hata: " + ex.Message);
            }
        }

        private async void MenuDuzenle_Click(object sender, EventArgs e)
        {
            // Does nothing without a right-clicked product; the page is reloaded only when the
            // edit dialog returns OK.
            if (string.IsNullOrEmpty(_rightClickedUrunKodu)) return;

            using (var frm = new UrunDuzenle())
            {
                frm.GelenUrunKodu = _rightClickedUrunKodu;
                frm.GelenKaynakAdi = _rightClickedKaynakAdi;
                if (frm.ShowDialog() == DialogResult.OK)
                    await LoadPageAsync();
            }
        }

        private async void MenuSil_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_rightClickedUrunKodu) || string.IsNullOrWhiteSpace(_rightClickedKaynakAdi))
                return;

            // The warning includes the variant count kept for the right-clicked row; "No" is the
            // default button so that Enter does not delete.
            if (MessageBox.Show("[" + _rightClickedUrunKodu + "] barkodlu ürün (" + _rightClickedKaynakAdi + ") ve bu ürüne ait " + _rightClickedVaryantSayisi + " varyant veritabanından silinecektir.\n\nLütfen aşağıdaki uyarıları dikkate alınız:\n• Bu işlem kalıcıdır ve geri alınamaz.\n• Eğer bu ürün XML dosyanızda hala mevcutsa, bir sonraki güncellemede veritabanına otomatik olarak tekrar eklenecektir.\n• Silme işleminden sonra ürün XML ile tekrar gelmezse; bağlı mağazalarınızdaki (pazaryeri vb.) mevcut ilanlar stok veya fiyat güncellemesi almayacaktır.\n\nBu riskleri kabul ederek silme işlemini onaylıyor musunuz?",
                    "Kalıcı Silme Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Copies the right-click fields to locals so a later right-click cannot change which
            // product the background delete targets.
            string silKod = _rightClickedUrunKodu;
            string silKaynak = _rightClickedKaynakAdi;
            await DbYardim.ArkaPlanda(() =>
            {
                using (var baglanti = new SQLiteConnection(connectionString))
                {
                    baglanti.Open();
                    using (var islem = baglanti.BeginTransaction())
                    using (var komut = baglanti.CreateCommand())
                    {
                        // Both deletes share one transaction, so the product and its variants are
                        // removed together or not at all.
                        komut.Transaction = islem;
                        komut.Parameters.AddWithValue("@kod", silKod);
                        komut.Parameters.AddWithValue("@kaynak", silKaynak);
                        komut.CommandText = "DELETE FROM urun_tablosu WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                        komut.ExecuteNonQuery();
                        komut.CommandText = "DELETE FROM urun_varyantlari WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                        komut.ExecuteNonQuery();
                        islem.Commit();
                    }
                }
            });

            // Removes the deleted product's key so the selection does not keep a row that no
            // longer exists.
            _seciliUrunKodlari.Remove(silKaynak + "|" + silKod);
            await RefreshPagingAsync();
        }

        private async void MenuSeciliSil_Click(object sender, EventArgs e)
        {
            if (_seciliUrunKodlari.Count == 0) return;

            int seciliUrunSayisi = _seciliUrunKodlari.Count;
            var silinecekSecililer = _seciliUrunKodlari.ToList();

            // Counts the variants first so the confirmation can show them; the parameters are
            // created once and rebound for each key, and keys that do not split into exactly two
            // parts are skipped here and in the delete below.
            int varyantSayisi = await DbYardim.ArkaPlanda<int>(() =>
            {
                int toplam = 0;
                using (var baglanti = new SQLiteConnection(connectionString))
                {
                    baglanti.Open();
                    using (var komut = baglanti.CreateCommand())
                    {
                        komut.CommandText = "SELECT COUNT(*) FROM urun_varyantlari WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                        komut.Parameters.AddWithValue("@kod", "");
                        komut.Parameters.AddWithValue("@kaynak", "");
                        foreach (var anahtar in silinecekSecililer)
                        {
                            var parcalar = anahtar.Split('|');
                            if (parcalar.Length != 2) continue;
                            komut.Parameters["@kaynak"].Value = parcalar[0];
                            komut.Parameters["@kod"].Value = parcalar[1];
                            object sonuc = komut.ExecuteScalar();
                            // COUNT(*) always returns one value; the null check only guards the
                            // conversion.
                            toplam += Convert.ToInt32(sonuc ?? 0);
                        }
                    }
                }
                return toplam;
            });

            if (MessageBox.Show(string.Format("Seçmiş olduğunuz toplam {0} ürün ve bu ürünlere ait {1} varyant veritabanından silinecektir.\n\nLütfen aşağıdaki uyarıları dikkate alınız:\n• Bu işlem kalıcıdır ve geri alınamaz.\n• Eğer bu ürünler XML dosyanızda hala mevcutsa, bir sonraki güncellemede veritabanına otomatik olarak tekrar eklenecektir.\n• Silme işleminden sonra ürünler XML ile tekrar gelmezse; bağlı mağazalarınızdaki (pazaryeri vb.) mevcut ilanlar stok veya fiyat güncellemesi almayacaktır.\n\nBu riskleri kabul ederek toplu silme işlemini onaylıyor musunuz?", seciliUrunSayisi, varyantSayisi),
                    "Kalıcı Toplu Silme Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Every selected product and its variants are deleted in one transaction, so a failure
            // part-way leaves the database unchanged.
            await DbYardim.ArkaPlanda(() =>
            {
                using (var baglanti = new SQLiteConnection(connectionString))
                {
                    baglanti.Open();
                    using (var islem = baglanti.BeginTransaction())
                    using (var komut = baglanti.CreateCommand())
                    {
                        komut.Transaction = islem;
                        komut.Parameters.AddWithValue("@kod", "");
                        komut.Parameters.AddWithValue("@kaynak", "");
                        foreach (var anahtar in silinecekSecililer)
                        {
                            var parcalar = anahtar.Split('|');
                            if (parcalar.Length != 2) continue;
                            komut.Parameters["@kaynak"].Value = parcalar[0];
                            komut.Parameters["@kod"].Value = parcalar[1];
                            komut.CommandText = "DELETE FROM urun_tablosu WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                            komut.ExecuteNonQuery();
                            komut.CommandText = "DELETE FROM urun_varyantlari WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                            komut.ExecuteNonQuery();
                        }
                        islem.Commit();
                    }
                }
            });

            // Clears the selection and the header checkbox before the paging refresh reloads the
            // grid.
            _seciliUrunKodlari.Clear();
            _headerCheckBox.Checked = false;
            await RefreshPagingAsync();
        }
    }
}
