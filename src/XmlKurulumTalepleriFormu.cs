/*
 * Shows XML setup requests in a grid, filtered by a status code, and lets an operator match each
 * request to a saved ready-made setup in the local SQLite database, write a local source for it,
 * send a setup to the customer, cancel the request, or open a WhatsApp chat. Loading starts when
 * the form is shown, the filter changes or Refresh is clicked. YukleAsync fetches the requests,
 * rereads ready setups into the shared hazirlar list, fills the grid with each request kept in its
 * row Tag, then restores the selection. SecimDegisti fills the detail boxes from the selected
 * request, and DugmeleriAyarla enables controls. The yukleniyor and mesgul flags keep operations
 * from overlapping and mute handlers while rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    internal sealed class XmlKurulumTalepleriFormu : Form
    {
        /// <summary>
        /// Display names for the filter box, paired by index with FiltreKodlari; YukleAsync sends
        /// the code at the selected index, so both arrays must keep the same order and the same
        /// length of eight.
        /// </summary>
        private static readonly string[] FiltreAdlari = {
            "Açık talepler", "Tümü", "Bekliyor", "Gönderildi, müşteri alacak",
            "Müşteriye yüklendi", "Atlandı", "Müşteri kendisi kurdu", "İptal"
        };
        private static readonly string[] FiltreKodlari = {
            "acik", "hepsi", "bekliyor", "hazir", "yuklendi",
            "atlandi", "musteri_kurdu", "iptal"
        };

        /// <summary>
        /// WAL mode lets reads run while another connection writes, and BusyTimeout makes a locked
        /// database wait up to 15000 ms before the command fails.
        /// </summary>
        private const string Baglanti = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        /// <summary>
        /// Receives a local source name and opens that setup elsewhere; KurAsync and
        /// HazirKurulumuAc call it, and it may be null because both use ?.Invoke.
        /// </summary>
        private readonly Action<string> kurulumuAc;
        /// <summary>
        /// yukleniyor is true only while YukleAsync runs; mesgul is true while any operation runs.
        /// Together they stop re-entry, suppress the Activated refresh and skip hint updates
        /// mid-load.
        /// </summary>
        private bool yukleniyor, mesgul;
        /// <summary>
        /// Status text saved by Mesgul(true) so it can be put back once the "İşleniyor..."
        /// placeholder is no longer needed.
        /// </summary>
        private string oncekiDurum = "";

        private readonly ComboBox filtreKutusu = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        private readonly Button yenileDugmesi = new Button { Text = "Yenile", AutoSize = true, UseVisualStyleBackColor = true };
        private readonly Label durumEtiketi = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 8, 3, 3) };
        private readonly DataGridView tablo = new DataGridView();

        private readonly TextBox linkKutusu = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox notKutusu = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000, AcceptsReturn = true };
        private readonly Button kurDugmesi = new Button { Text = "Kur (Xml Ayarlarında Aç)", AutoSize = true, UseVisualStyleBackColor = true };
        private readonly Button gonderDugmesi = new Button { Text = "Müşteriye Gönder", AutoSize = true, UseVisualStyleBackColor = true };
        private readonly Button whatsappDugmesi = new Button { Text = "WhatsApp'tan Yaz", AutoSize = true, UseVisualStyleBackColor = true };
        private readonly Button iptalDugmesi = new Button { Text = "Talebi İptal Et", AutoSize = true, UseVisualStyleBackColor = true };
        private readonly TextBox musteriNotuKutusu = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Editable combo: the operator may type a name that is not in the list, so every use of
        /// its Text checks it again against hazirlar or the request's own local name.
        /// </summary>
        private readonly ComboBox hazirKutusu = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
            MaxDropDownItems = 20
        };
        private readonly Button hazirAcDugmesi = new Button { Text = "Kurulumu Aç", AutoSize = true, UseVisualStyleBackColor = true, Margin = new Padding(6, 0, 0, 0) };
        private readonly Label hazirIpucu = new Label { AutoSize = true, ForeColor = Color.DimGray, Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 6) };

        /// <summary>
        /// Builds the layout, wires the events and leaves the first data load to the Shown event,
        /// so the window appears before the service call starts.
        /// </summary>
        public XmlKurulumTalepleriFormu(Action<string> kurulumuAc)
        {
            this.kurulumuAc = kurulumuAc;

            Text = "XML Kurulum Talepleri";
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            Size = new Size(1200, 760);
            MinimumSize = new Size(820, 560);
            BackColor = Color.White;

            filtreKutusu.Items.AddRange(FiltreAdlari);
            // Index 0 is set before SelectedIndexChanged is wired further down, so no load is
            // triggered from inside the constructor.
            filtreKutusu.SelectedIndex = 0;

            var ustSatir = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            ustSatir.Controls.Add(new Label { Text = "Göster:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            ustSatir.Controls.Add(filtreKutusu);
            ustSatir.Controls.Add(yenileDugmesi);
            ustSatir.Controls.Add(durumEtiketi);

            TabloyuKur();

            // Not kutuları en az üç satır yüksekliğinde kalsın.
            int yazi = Font.Height;
            musteriNotuKutusu.MinimumSize = new Size(0, yazi * 3 + 8);
            notKutusu.MinimumSize = new Size(0, yazi * 3 + 8);

            // Local factories for the two label styles: field captions on the left and grey hint
            // lines under a field.
            Label Etiket(string metin) => new Label
            {
                Text = metin,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(3, 6, 8, 3)
            };
            Label Ipucu(string metin) => new Label
            {
                Text = metin,
                AutoSize = true,
                ForeColor = Color.DimGray,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 0, 3, 6)
            };

            var araPaket = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                WrapContents = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            araPaket.Controls.AddRange(new Control[] { kurDugmesi, gonderDugmesi, whatsappDugmesi, iptalDugmesi });

            var altPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Margin = new Padding(0, 8, 0, 0)
            };
            altPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            altPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var hazirPaket = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Margin = new Padding(0)
            };
            hazirPaket.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            hazirPaket.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hazirPaket.Controls.Add(hazirKutusu, 0, 0);
            hazirPaket.Controls.Add(hazirAcDugmesi, 1, 0);

            // Detail grid rows: 0 customer note, 1 ready setup picker, 2 its hint, 3 link, 4 link
            // hint, 5 our note, 6 buttons; hint rows sit only in the second column.
            altPanel.Controls.Add(Etiket("Müşteri notu:"), 0, 0);
            altPanel.Controls.Add(musteriNotuKutusu, 1, 0);
            altPanel.Controls.Add(Etiket("Hazır kurulum:"), 0, 1);
            altPanel.Controls.Add(hazirPaket, 1, 1);
            altPanel.Controls.Add(hazirIpucu, 1, 2);
            altPanel.Controls.Add(Etiket("Kurulacak link:"), 0, 3);
            altPanel.Controls.Add(linkKutusu, 1, 3);
            altPanel.Controls.Add(Ipucu("Müşterinin linki uyumsuzsa uyumlu linki buraya yazın. Gönderdiğinizde müşterinin linki de bununla değişir; değiştirmezseniz müşterinin linki aynen kalır."), 1, 4);
            altPanel.Controls.Add(Etiket("Müşteriye not:"), 0, 5);
            altPanel.Controls.Add(notKutusu, 1, 5);
            altPanel.Controls.Add(araPaket, 0, 6);
            // The button row spans both columns so it starts at the left edge under the captions.
            altPanel.SetColumnSpan(araPaket, 2);

            // Only the middle row is percent-sized, so the grid takes all height left over after
            // the auto-sized filter row and detail panel.
            var kok = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10) };
            kok.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.Controls.Add(ustSatir, 0, 0);
            kok.Controls.Add(tablo, 0, 1);
            kok.Controls.Add(altPanel, 0, 2);
            Controls.Add(kok);

            filtreKutusu.SelectedIndexChanged += async (s, e) => await YukleAsync();
            yenileDugmesi.Click += async (s, e) => await YukleAsync();
            tablo.SelectionChanged += (s, e) => SecimDegisti();
            kurDugmesi.Click += async (s, e) => await KurAsync();
            gonderDugmesi.Click += async (s, e) => await GonderAsync();
            whatsappDugmesi.Click += (s, e) => WhatsappAc();
            iptalDugmesi.Click += async (s, e) => await IptalAsync();
            hazirAcDugmesi.Click += (s, e) => HazirKurulumuAc();
            // Typing into the picker changes whether Kurulumu Aç is allowed and which hint is
            // shown, so button state is recomputed on each change.
            hazirKutusu.TextChanged += (s, e) => DugmeleriAyarla();
            // Rereads ready setups whenever the window regains focus, so a setup saved in the
            // window opened through kurulumuAc shows up here; skipped during a load or operation
            // to avoid rebuilding the list underneath it.
            Activated += (s, e) => { if (!yukleniyor && !mesgul) HazirlariYenile(); };
            Shown += async (s, e) => await YukleAsync();
            // With no rows yet this clears the detail boxes and disables the request buttons.
            SecimDegisti();
        }

        /// <summary>
        /// Defines 13 columns whose order must match the 13 values passed to Rows.Add in
        /// YukleAsync; a column added here needs a value there at the same position.
        /// </summary>
        private void TabloyuKur()
        {
            // FillWeight is a relative share of width because the grid uses Fill sizing; sorting
            // is off so rows stay in the order the service returned them.
            void Kolon(string ad, string baslik, float agirlik, int enAz)
            {
                int i = tablo.Columns.Add(ad, baslik);
                tablo.Columns[i].FillWeight = agirlik;
                tablo.Columns[i].MinimumWidth = enAz;
                tablo.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            tablo.Dock = DockStyle.Fill;
            tablo.ReadOnly = true;
            tablo.AllowUserToAddRows = false;
            tablo.AllowUserToDeleteRows = false;
            tablo.AllowUserToResizeRows = false;
            tablo.RowHeadersVisible = false;
            tablo.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            tablo.MultiSelect = false;
            tablo.BackgroundColor = Color.White;
            tablo.BorderStyle = BorderStyle.FixedSingle;
            tablo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            tablo.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 248, 252);
            tablo.ShowCellToolTips = true;
            Kolon("no", "No", 35F, 40);
            Kolon("tarih", "Tarih", 95F, 120);
            Kolon("email", "E-posta", 110F, 90);
            Kolon("telefon", "Telefon", 90F, 120);
            Kolon("tedarikci", "Tedarikçi", 90F, 80);
            Kolon("link", "Müşterinin linki", 150F, 100);
            Kolon("hazir", "Hazır kurulum", 100F, 90);
            Kolon("fiyat", "Fiyat alanı", 75F, 70);
            Kolon("kdv", "KDV dahil", 55F, 75);
            Kolon("mnot", "Müşteri notu", 110F, 80);
            Kolon("durum", "Durum", 95F, 90);
            Kolon("yenilink", "Gönderilen link", 110F, 80);
            Kolon("not", "Bizim not", 90F, 70);
        }

        private XmlKurulumTalebi Secili()
        {
            // MultiSelect is off, so at most one row is selected; returns null when nothing is
            // selected or the Tag holds no request.
            return tablo.SelectedRows.Count > 0 ? tablo.SelectedRows[0].Tag as XmlKurulumTalebi : null;
        }

        private static bool Acik(XmlKurulumTalebi t)
        {
            // Only requests with status bekliyor or hazir count as open, and only open requests
            // enable Kur, Gönder and İptal.
            return t != null && (t.Durum == "bekliyor" || t.Durum == "hazir");
        }

        private static string YerelAd(XmlKurulumTalebi t)
        {
            // Local source name that ties a request to its own copy: Id 42 with supplier "  Abc "
            // gives "Talep 42 - Abc", and a blank supplier gives "Talep 42 - XML".
            string tedarikci = (t.KaynakAdi ?? "").Trim();
            return "Talep " + t.Id + " - " + (tedarikci.Length > 0 ? tedarikci : "XML");
        }

        private static string Norm(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return "";
            string s = link.Trim();
            if (!Uri.TryCreate(s, UriKind.Absolute, out Uri u) || string.IsNullOrEmpty(u.Host))
                return s.ToLowerInvariant();
            string host = u.Host.ToLowerInvariant();
            if (host.StartsWith("www.")) host = host.Substring(4);
            return host + u.AbsolutePath.TrimEnd('/') + u.Query;
        }

        private static string Host(string link)
        {
            // Same host rule as Norm, but returns "" for anything that is not an absolute URL, so
            // such links never join a "same site" count.
            if (!Uri.TryCreate((link ?? "").Trim(), UriKind.Absolute, out Uri u) || string.IsNullOrEmpty(u.Host)) return "";
            string h = u.Host.ToLowerInvariant();
            return h.StartsWith("www.") ? h.Substring(4) : h;
        }

        /// <summary>
        /// One ready setup, with the Norm and Host keys computed once at read time so matching does
        /// not reparse links for every row.
        /// </summary>
        private sealed class HazirKurulum
        {
            public string Ad, Link, Norm, Host;
        }

        /// <summary>
        /// Replaced as a whole by HazirlariOku results; when a read fails the previous list stays
        /// in use.
        /// </summary>
        private List<HazirKurulum> hazirlar = new List<HazirKurulum>();

        // Alan eşleştirmesi kaydedilmiş, manuel olmayan kaynaklar.
        private static List<HazirKurulum> HazirlariOku()
        {
            var liste = new List<HazirKurulum>();
            using (var baglanti = new SQLiteConnection(Baglanti))
            {
                baglanti.Open();
                using (var sorgu = new SQLiteCommand(@"SELECT k.kaynak_adi, k.kaynak_linki FROM urun_kaynaklari k
                                                       JOIN xml_alan_eslestirme x ON x.kaynak_adi = k.kaynak_adi
                                                       WHERE IFNULL(x.urun_dugum, '') <> ''
                                                         AND IFNULL(k.kaynak_linki, '') NOT LIKE 'manuel://%'
                                                       ORDER BY k.kaynak_adi", baglanti))
                using (var okuyucu = sorgu.ExecuteReader())
                {
                    while (okuyucu.Read())
                    {
                        // A NULL link becomes "", which yields empty Norm and Host keys; Eslesen
                        // and the host counts both skip empty keys, so such a setup matches only
                        // by name.
                        string link = okuyucu.IsDBNull(1) ? "" : okuyucu.GetString(1);
                        liste.Add(new HazirKurulum { Ad = okuyucu.GetString(0), Link = link, Norm = Norm(link), Host = Host(link) });
                    }
                }
            }
            return liste;
        }

        private void HazirlariYenile()
        {
            // On a read error the method leaves both the cached list and the picker unchanged.
            try { hazirlar = HazirlariOku(); }
            catch { return; }
            // Clearing Items can reset the combo text, so the typed name is saved first and put
            // back afterwards.
            string onceki = hazirKutusu.Text;
            hazirKutusu.BeginUpdate();
            hazirKutusu.Items.Clear();
            hazirKutusu.Items.AddRange(hazirlar.Select(h => (object)h.Ad).ToArray());
            hazirKutusu.EndUpdate();
            hazirKutusu.Text = onceki;
            HazirIpucunuGuncelle();
        }

        // Aynı isim (Talep N) ya da aynı link için hazır kurulum.
        private HazirKurulum Eslesen(XmlKurulumTalebi t)
        {
            // A match by the request's own name wins over any link match. Links are compared with
            // Norm against the customer's link and, when not blank, the link already sent; the
            // Length check keeps linkless setups from matching a request whose link is blank.
            if (t == null) return null;
            string kopya = YerelAd(t);
            HazirKurulum ayniAd = hazirlar.FirstOrDefault(x => x.Ad == kopya);
            if (ayniAd != null) return ayniAd;
            string n1 = Norm(t.KaynakLinki), n2 = Norm(t.YeniLink);
            return hazirlar.FirstOrDefault(x => x.Norm.Length > 0 && (x.Norm == n1 || (n2.Length > 0 && x.Norm == n2)));
        }

        private string HazirOzeti(XmlKurulumTalebi t)
        {
            // Grid cell text: "✓ name" for an exact match, otherwise "aynı siteden N" when N ready
            // setups share the customer's host, otherwise empty.
            HazirKurulum birebir = Eslesen(t);
            if (birebir != null) return "✓ " + birebir.Ad;
            string host = Host(t.KaynakLinki);
            int ayni = host.Length == 0 ? 0 : hazirlar.Count(x => x.Host == host);
            return ayni > 0 ? "aynı siteden " + ayni : "";
        }

        private void HazirIpucunuGuncelle()
        {
            // Picks one of four hints: an unknown typed name, a known setup compared by link, or
            // with nothing typed, same-host suggestions or a prompt to use Kur.
            XmlKurulumTalebi t = Secili();
            if (t == null) { hazirIpucu.Text = ""; return; }
            string secilen = hazirKutusu.Text.Trim();
            HazirKurulum secildi = hazirlar.FirstOrDefault(x => x.Ad == secilen);
            // The request's own name can be typed yet missing from hazirlar when Kur created the
            // source but no mapping was saved, since HazirlariOku lists only mapped sources; that
            // case gets its own message.
            if (secilen.Length > 0 && secildi == null)
            {
                hazirIpucu.Text = secilen == YerelAd(t)
                    ? "Bu talep için açılan kurulum henüz kaydedilmemiş. Xml Ayarları'nda eşleştirmeleri kaydedin."
                    : "Bu adla kaydedilmiş bir kurulum yok.";
                return;
            }
            if (secildi != null)
            {
                // Compares with the customer's original link, not the link box, so the hint tells
                // whether the setup was built for this customer's feed.
                hazirIpucu.Text = Norm(secildi.Link) == Norm(t.KaynakLinki)
                    ? "Bu link için hazır kurulum: " + secildi.Ad + ". Kontrol edip gönderebilirsiniz."
                    : "Seçilen kurulum başka bir link için hazırlandı (" + secildi.Link + "). Müşterinin XML'i aynı yapıdaysa gönderilebilir.";
                return;
            }
            string host = Host(t.KaynakLinki);
            List<HazirKurulum> ayni = host.Length == 0 ? new List<HazirKurulum>() : hazirlar.Where(x => x.Host == host).ToList();
            // Lists at most three names; with five same-host setups it shows the first three
            // followed by ", …".
            hazirIpucu.Text = ayni.Count > 0
                ? "Bu linkin birebir kurulumu yok. Aynı siteden " + ayni.Count + " hazır kurulum var (" + string.Join(", ", ayni.Take(3).Select(x => x.Ad)) + (ayni.Count > 3 ? ", …" : "") + "). Yapı aynıysa listeden seçin; değilse \"Kur\" ile yeni kurulum yapın."
                : "Bu link için hazır kurulum yok. \"Kur\" ile yeni kurulum yapın.";
        }

        private void HazirKurulumuAc()
        {
            string secilen = hazirKutusu.Text.Trim();
            // Applies the same rule that enables this button in DugmeleriAyarla: a known ready
            // name, or the request's own name even before its mapping is saved.
            if (hazirlar.Any(x => x.Ad == secilen) || (Secili() != null && secilen == YerelAd(Secili())))
                kurulumuAc?.Invoke(secilen);
        }

        /// <summary>
        /// Returns the stored link for a local source name, or null when no row exists or the link
        /// is NULL. It opens its own connection, so it can run on a worker thread.
        /// </summary>
        private static string YerelLink(string yerelAd)
        {
            using (var baglanti = new SQLiteConnection(Baglanti))
            {
                baglanti.Open();
                using (var sorgu = new SQLiteCommand("SELECT kaynak_linki FROM urun_kaynaklari WHERE kaynak_adi = @ad LIMIT 1", baglanti))
                {
                    sorgu.Parameters.AddWithValue("@ad", yerelAd);
                    object sonuc = sorgu.ExecuteScalar();
                    return sonuc == null || sonuc == DBNull.Value ? null : sonuc.ToString();
                }
            }
        }

        // Kaynak varsa link kaynakta, cron'da ve güncelleme listesinde birlikte güncellenir; yoksa eklenir.
        private static void YerelKaynagiYaz(string yerelAd, string link)
        {
            using (var baglanti = new SQLiteConnection(Baglanti))
            {
                baglanti.Open();
                // The existence check and all writes share one transaction; if any statement
                // throws, Commit is never reached and disposing the transaction rolls everything
                // back.
                using (var islem = baglanti.BeginTransaction())
                {
                    // var holds the number of sources with this name; any count above zero takes
                    // the update path.
                    long var;
                    using (var varSor = new SQLiteCommand("SELECT COUNT(*) FROM urun_kaynaklari WHERE kaynak_adi = @ad", baglanti, islem))
                    {
                        varSor.Parameters.AddWithValue("@ad", yerelAd);
                        var = Convert.ToInt64(varSor.ExecuteScalar());
                    }
                    if (var > 0)
                    {
                        string[] tablolar = { "urun_kaynaklari", "cron_job", "guncelleme_listesi" };
                        foreach (string tablo in tablolar)
                        {
                            // Table names come only from the fixed array above; the name and link
                            // are passed as parameters.
                            using (var guncelle = new SQLiteCommand("UPDATE " + tablo + " SET kaynak_linki = @link WHERE kaynak_adi = @ad", baglanti, islem))
                            {
                                guncelle.Parameters.AddWithValue("@link", link);
                                guncelle.Parameters.AddWithValue("@ad", yerelAd);
                                guncelle.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // A new source is added as Aktif; cron_job and guncelleme_listesi are
                        // changed only for an existing source.
                        using (var ekle = new SQLiteCommand("INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES (@ad, @link, 'Aktif')", baglanti, islem))
                        {
                            ekle.Parameters.AddWithValue("@ad", yerelAd);
                            ekle.Parameters.AddWithValue("@link", link);
                            ekle.ExecuteNonQuery();
                        }
                    }
                    islem.Commit();
                }
            }
        }

        // wa.me numarayı yalnız rakam ve ülke kodu ile ister.
        private static string WhatsappNumarasi(string tel)
        {
            // Keeps digits only and drops a "00" international prefix. An 11-digit number starting
            // with 0 gets "9" in front and a 10-digit number starting with 5 gets "90", so "0500
            // 000 00 00" becomes "905000000000". Results outside 11 to 15 digits return null.
            string s = new string((tel ?? "").Where(c => c >= '0' && c <= '9').ToArray());
            if (s.StartsWith("00")) s = s.Substring(2);
            if (s.Length == 11 && s[0] == '0') s = "9" + s;
            else if (s.Length == 10 && s[0] == '5') s = "90" + s;
            return s.Length >= 11 && s.Length <= 15 ? s : null;
        }

        private void Mesgul(bool deger)
        {
            // Sets the shared busy flag and locks the filter and refresh controls so no load can
            // start during an operation.
            mesgul = deger;
            filtreKutusu.Enabled = !deger;
            yenileDugmesi.Enabled = !deger;
            if (deger)
            {
                // During a load YukleAsync writes its own status, so the placeholder is only used
                // for other operations.
                if (!yukleniyor) { oncekiDurum = durumEtiketi.Text; durumEtiketi.Text = "İşleniyor..."; }
            }
            else if (durumEtiketi.Text == "İşleniyor...")
            {
                durumEtiketi.Text = oncekiDurum;
            }
            DugmeleriAyarla();
        }

        private void DugmeleriAyarla()
        {
            XmlKurulumTalebi t = Secili();
            // Kur, Gönder and İptal need an open request and no running operation; the picker only
            // needs a selected row.
            bool acik = !mesgul && Acik(t);
            kurDugmesi.Enabled = acik;
            gonderDugmesi.Enabled = acik;
            iptalDugmesi.Enabled = acik;
            hazirKutusu.Enabled = !mesgul && t != null;
            string secilen = hazirKutusu.Text.Trim();
            hazirAcDugmesi.Enabled = !mesgul && secilen.Length > 0 &&
                                     (hazirlar.Any(x => x.Ad == secilen) || (t != null && secilen == YerelAd(t)));
            // The WhatsApp button is enabled only when the phone number normalizes to a valid chat
            // number.
            whatsappDugmesi.Enabled = !mesgul && t != null && WhatsappNumarasi(t.Telefon) != null;
            // The hint reads hazirlar and the selection, which a running load is replacing, so it
            // waits until YukleAsync calls SecimDegisti at the end.
            if (!yukleniyor) HazirIpucunuGuncelle();
        }

        private void SecimDegisti()
        {
            // Rebuilding rows fires SelectionChanged many times; during a load only the buttons
            // are refreshed, and the details are filled once when the load finishes.
            if (yukleniyor) { DugmeleriAyarla(); return; }
            XmlKurulumTalebi t = Secili();
            musteriNotuKutusu.Text = t?.MusteriNotu ?? "";
            notKutusu.Text = t?.Not ?? "";
            if (t == null)
            {
                linkKutusu.Text = "";
                hazirKutusu.Text = "";
                DugmeleriAyarla();
                return;
            }
            string yerelLink = null;
            // A database error here is ignored and treated as having no local copy.
            try { yerelLink = YerelLink(YerelAd(t)); } catch { }
            // The link box prefers the stored link of the request's local copy, then the link
            // already sent, then the customer's own link.
            linkKutusu.Text = yerelLink ?? (string.IsNullOrWhiteSpace(t.YeniLink) ? t.KaynakLinki : t.YeniLink);
            HazirKurulum birebir = Eslesen(t);
            // The picker shows the matched ready setup, else the request's own name when a local
            // copy exists, else stays empty.
            hazirKutusu.Text = birebir != null ? birebir.Ad : yerelLink != null ? YerelAd(t) : "";
            DugmeleriAyarla();
        }

        private async Task YukleAsync()
        {
            // Remembers the selected request's Id so the same request can be selected again after
            // the rows are rebuilt.
            if (yukleniyor || IsDisposed) return;
            long? seciliNo = Secili()?.Id;
            yukleniyor = true;
            Mesgul(true);
            durumEtiketi.Text = "Yükleniyor...";
            try
            {
                // Math.Max turns a missing selection (-1) into index 0, the open-requests filter.
                List<XmlKurulumTalebi> liste = await XmlKurulumServisi.TalepleriListeleAsync(FiltreKodlari[Math.Max(0, filtreKutusu.SelectedIndex)]);
                // The form may be closed while awaiting, so every await is followed by an
                // IsDisposed check before touching controls.
                if (IsDisposed) return;
                try
                {
                    // Ready setups are read on a worker thread and must be loaded before the rows
                    // are filled, because HazirOzeti uses them; a failed read keeps the previous
                    // list.
                    List<HazirKurulum> diskten = await Task.Run(() => HazirlariOku());
                    hazirlar = diskten;
                }
                catch { }
                hazirKutusu.BeginUpdate();
                hazirKutusu.Items.Clear();
                hazirKutusu.Items.AddRange(hazirlar.Select(h => (object)h.Ad).ToArray());
                hazirKutusu.EndUpdate();

                tablo.Rows.Clear();
                foreach (XmlKurulumTalebi t in liste)
                {
                    int satir = tablo.Rows.Add(
                        t.Id, t.Olusturma, t.Email, t.Telefon, t.KaynakAdi, t.KaynakLinki,
                        HazirOzeti(t),
                        t.FiyatAlani, t.KdvDahil, t.MusteriNotu,
                        XmlKurulumServisi.DurumAdi(t.Durum), t.YeniLink, t.Not);
                    tablo.Rows[satir].Tag = t;
                }
                // Adding rows can select the first one, so the selection is cleared before the
                // remembered Id is searched for; when it is gone, the first row is chosen.
                tablo.ClearSelection();
                foreach (DataGridViewRow satir in tablo.Rows)
                {
                    if (seciliNo.HasValue && (satir.Tag as XmlKurulumTalebi)?.Id == seciliNo.Value)
                    {
                        satir.Selected = true;
                        tablo.CurrentCell = satir.Cells[0];
                        break;
                    }
                }
                if (tablo.SelectedRows.Count == 0 && tablo.Rows.Count > 0)
                {
                    tablo.Rows[0].Selected = true;
                    tablo.CurrentCell = tablo.Rows[0].Cells[0];
                }
                // For example "12 talep · 4 hazır kurulum".
                durumEtiketi.Text = liste.Count + " talep · " + hazirlar.Count + " hazır kurulum";
            }
            catch (Exception hata)
            {
                if (IsDisposed) return;
                durumEtiketi.Text = "";
                MessageBox.Show(this, "Talepler alınamadı: " + hata.Message, "XML Kurulum Talepleri",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success and failure: the flags are reset first, then the details are
                // filled once for the final selection.
                yukleniyor = false;
                if (!IsDisposed)
                {
                    Mesgul(false);
                    SecimDegisti();
                }
            }
        }

        private async Task KurAsync()
        {
            // Needs an open request and a non-empty link. It writes or updates the request's local
            // source with that link on a worker thread, then opens it through the callback.
            XmlKurulumTalebi t = Secili();
            if (!Acik(t)) return;
            string link = linkKutusu.Text.Trim();
            if (link.Length == 0)
            {
                MessageBox.Show(this, "Kurulacak linki yazın.", "XML Kurulum Talepleri", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string yerelAd = YerelAd(t);
            Mesgul(true);
            try
            {
                await Task.Run(() => YerelKaynagiYaz(yerelAd, link));
            }
            catch (Exception hata)
            {
                MessageBox.Show(this, "Kaynak hazırlanamadı: " + hata.Message, "XML Kurulum Talepleri", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failed write the method returns here, so the callback is never invoked;
                // the finally block still clears the busy state.
                return;
            }
            finally
            {
                if (!IsDisposed) Mesgul(false);
            }
            // Setting the picker to the local name makes a later Gönder use this copy.
            hazirKutusu.Text = yerelAd;
            kurulumuAc?.Invoke(yerelAd);
        }

        /// <summary>
        /// Sends a saved setup for the selected open request. An empty picker means the request's
        /// own copy, and an empty link box falls back to the customer's link. Early returns and a
        /// "No" answer skip the reload at the end.
        /// </summary>
        private async Task GonderAsync()
        {
            XmlKurulumTalebi t = Secili();
            if (!Acik(t)) return;
            string secilen = hazirKutusu.Text.Trim();
            if (secilen.Length == 0) secilen = YerelAd(t);
            bool kopya = secilen == YerelAd(t);
            string yazilanLink = linkKutusu.Text.Trim();
            if (yazilanLink.Length == 0) yazilanLink = t.KaynakLinki;
            string not = notKutusu.Text.Trim();

            Mesgul(true);
            try
            {
                // A null link means no local source with that name exists, so reading the setup is
                // skipped and the missing-setup message is shown.
                string kurulumLinki = await Task.Run(() => YerelLink(secilen));
                JObject kurulum = kurulumLinki == null
                    ? null
                    : await Task.Run(() => XmlKurulumServisi.YerelKurulumuOku(secilen));
                // A setup counts only when its alanlar section has a non-empty urun_dugum,
                // matching the rule HazirlariOku uses for ready setups.
                if (kurulum == null || string.IsNullOrWhiteSpace(kurulum["alanlar"]?["urun_dugum"]?.ToString()))
                {
                    MessageBox.Show(this, kopya
                        ? "Bu talep için kaydedilmiş bir kurulum yok.\n\nListeden hazır bir kurulum seçin ya da \"Kur\" ile açıp eşleştirmeleri kaydedin."
                        : "\"" + secilen + "\" adında kaydedilmiş bir kurulum yok.",
                        "XML Kurulum Talepleri", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // For the request's own copy the typed link must equal the saved link exactly, so
                // the mapping being sent was saved with that link.
                if (kopya && !string.Equals(yazilanLink, kurulumLinki, StringComparison.Ordinal))
                {
                    MessageBox.Show(this, "Kurulacak link, kurulumu kaydettiğiniz linkten farklı.\n\nÖnce \"Kur\"a basıp eşleştirmeleri bu linkle kaydedin.",
                        "XML Kurulum Talepleri", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string yeniLink = Norm(yazilanLink) == Norm(t.KaynakLinki) ? "" : yazilanLink;
                string soru = "Talep " + t.Id + " için \"" + secilen + "\" kurulumu " + t.Email + " hesabına gönderilsin mi?";
                soru += yeniLink.Length > 0 ? "\n\nMüşterinin linki şununla değişecek:\n" + yeniLink : "\n\nMüşterinin linki değişmeyecek.";
                // Warns when the chosen setup was saved for a different link than the one being
                // sent.
                if (Norm(kurulumLinki) != Norm(yazilanLink))
                    soru += "\n\nDikkat: Bu kurulum başka bir link için hazırlandı:\n" + kurulumLinki + "\nMüşterinin XML'i aynı yapıdaysa sorun olmaz.";
                soru += "\n\nMüşterinin kendi eşleştirmesi varsa kurulum yazılmaz.";
                if (MessageBox.Show(this, soru, "Müşteriye Gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                await XmlKurulumServisi.KurulumGonderAsync(t.Id, kurulum, yeniLink, not);
                if (IsDisposed) return;
                MessageBox.Show(this, "Kurulum gönderildi. Müşterinin NormeRex'si açıksa en geç 15 dakika içinde yüklenir.",
                    "Müşteriye Gönder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception hata)
            {
                if (!IsDisposed) MessageBox.Show(this, "Kurulum gönderilemedi: " + hata.Message, "Müşteriye Gönder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                if (!IsDisposed) Mesgul(false);
            }
            // Reloads only after a successful send so the grid shows the new status.
            await YukleAsync();
        }

        private async Task IptalAsync()
        {
            // Asks for confirmation and sends the text in the note box with the cancellation; the
            // list reloads only after success.
            XmlKurulumTalebi t = Secili();
            if (!Acik(t)) return;
            DialogResult cevap = MessageBox.Show(this,
                "Talep " + t.Id + " (" + t.KaynakAdi + ") iptal edilsin mi?\n\n\"Müşteriye not\" alanındaki yazı talebe kaydedilir.",
                "Talebi İptal Et", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (cevap != DialogResult.Yes) return;
            Mesgul(true);
            try
            {
                await XmlKurulumServisi.TalepIptalAsync(t.Id, notKutusu.Text.Trim());
            }
            catch (Exception hata)
            {
                if (!IsDisposed) MessageBox.Show(this, "Talep iptal edilemedi: " + hata.Message, "Talebi İptal Et", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                if (!IsDisposed) Mesgul(false);
            }
            await YukleAsync();
        }

        private void WhatsappAc()
        {
            XmlKurulumTalebi t = Secili();
            // Checks the number again even though the button is disabled for invalid numbers; the
            // message is URL-escaped and any failure to open the chat link is shown in a dialog.
            string numara = WhatsappNumarasi(t?.Telefon);
            if (numara == null) return;
            string mesaj = "Merhaba, NormeRex XML kurulum talebiniz (" + t.KaynakAdi + ") hakkında yazıyoruz.";
            try
            {
                Process.Start("https://wa.me/" + numara + "?text=" + Uri.EscapeDataString(mesaj));
            }
            catch (Exception hata)
            {
                MessageBox.Show(this, "WhatsApp açılamadı: " + hata.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
