/*
 * Builds a Windows Forms screen that edits, per marketplace store and supplier, which product
 * categories and brands may be sent to the marketplace, and copies those settings to other stores.
 * On load it prepares the filter tables, fetches the stores from a web endpoint and the suppliers
 * from the local SQLite product table, then fills two checked lists with that supplier's
 * categories and brands and their product counts. Saved permissions are read and written through
 * PazaryeriSatisFiltreleri, where an empty permission list means no filter at all. Several flags
 * on the form keep overlapping list loads and copy runs apart, since these run as async event
 * handlers on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Mağaza + tedarikçi başına kategori VE marka izin listesi. Platform parametreli
    // (Trendyol / N11).
    public class Pazaryeri_filtre_ayarlari : Form
    {
        /// <summary>
        /// WAL journaling and a 15000 ms busy timeout let this form read and write the database
        /// while other connections use it; a write that still finds it busy surfaces as the
        /// Busy/Locked error that the copy loop retries.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// First entry of the target combo. It is a plain string, unlike the store entries, and the
        /// copy handler recognises it by comparing the selected item against this constant.
        /// </summary>
        private const string TumMagazalarEtiketi = "Tüm Mağazalar (bu tedarikçiye bağlı olanlar)";

        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// Always either "N11" or "Trendyol"; it picks the store endpoint and is passed to every
        /// filter read and write, so settings of the two platforms never mix.
        /// </summary>
        private readonly string _platform;
        /// <summary>
        /// True while ListeleriYukleAsync is running; a second call seen during that time only sets
        /// _yenidenYukle.
        /// </summary>
        private bool _yukleniyor;
        /// <summary>
        /// Set when a list load is asked for during a running one, so that one more load runs when
        /// the current one finishes.
        /// </summary>
        private bool _yenidenYukle;
        /// <summary>
        /// True from the confirmed start of a copy run until its finally block; while it is set,
        /// the Kopyala button acts as a stop button.
        /// </summary>
        private bool _kopyalamaSuruyor;
        /// <summary>
        /// Stop request for the copy loop, read between targets and between retries; volatile so
        /// every read sees the latest value.
        /// </summary>
        private volatile bool _kopyaIptal;
        /// <summary>
        /// Store id to store name for the stores last loaded; used to rebuild the assignment text
        /// that TedarikciyeAtanmisMagazaIdleri matches.
        /// </summary>
        private readonly Dictionary<string, string> _magazaAdlari = new Dictionary<string, string>();

        private ComboBox cmbHedefMagaza;
        private Button btnKopyala;

        private System.ComponentModel.IContainer components;
        private Label lblMagaza;
        private ComboBox cmbMagaza;
        private Label lblTedarikci;
        private ComboBox cmbTedarikci;
        private Label lblKategoriler;
        private CheckedListBox clbKategoriler;
        private Button btnKatTumu;
        private Button btnKatHicbiri;
        private Label lblMarkalar;
        private CheckedListBox clbMarkalar;
        private Button btnMarkaTumu;
        private Button btnMarkaHicbiri;
        private Button btnKaydet;
        private Label lblAciklama;

        // Parametresiz ctor varsayılan olarak Trendyol ayarlarını açar.
        public Pazaryeri_filtre_ayarlari() : this("Trendyol") { }

        public Pazaryeri_filtre_ayarlari(string platform)
        {
            // Any value other than "N11" (in any letter case), null included, gives the Trendyol
            // form.
            _platform = string.Equals(platform, "N11", StringComparison.OrdinalIgnoreCase) ? "N11" : "Trendyol";
            InitializeComponent();
            Text = _platform + " - Kategori / Marka Filtre Ayarları";
            // Runs after InitializeComponent, because it grows the form that the designer code has
            // already sized.
            KopyalamaBolumunuKur();
        }

        // Formun alt şeridine "hedef mağaza + Kopyala" bölümünü çalışma zamanında ekler.
        // Dock.Bottom panel + TableLayoutPanel.
        private void KopyalamaBolumunuKur()
        {
            // Docked to the bottom, so it takes its 46 pixels from the client area below the
            // designer controls.
            var pnl = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(10, 9, 10, 9),
            };

            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
            };
            // Label and button size to their content; the combo takes the remaining width in the
            // middle column.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var lblHedef = new Label
            {
                Text = "Bu ayarları kopyala →",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 0),
            };
            cmbHedefMagaza = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 8, 3),
            };
            btnKopyala = new Button
            {
                Text = "Kopyala",
                Width = 110,
                Height = 25,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0),
            };
            btnKopyala.Click += btnKopyala_Click;

            row.Controls.Add(lblHedef, 0, 0);
            row.Controls.Add(cmbHedefMagaza, 1, 0);
            row.Controls.Add(btnKopyala, 2, 0);
            pnl.Controls.Add(row);

            // Without the extra height, the docked panel would cover the Kaydet button and the
            // note label near the bottom edge.
            Height += pnl.Height; // üstündeki butonlar aynı yerde kalsın
            Controls.Add(pnl);
        }

        /// <summary>
        /// Order matters: the tables must exist before any filter read, and both combos must be
        /// filled before the lists can be loaded for their selection.
        /// </summary>
        private async void Pazaryeri_filtre_ayarlari_Load(object sender, EventArgs e)
        {
            await PazaryeriSatisFiltreleri.EnsureTablolarAsync(_platform);
            await LoadMagazalarAsync();
            await LoadTedarikcilerAsync();
            // Setting SelectedIndex in the loaders may already have started a list load. If that
            // load is still running, this call returns at once and that load runs once more.
            await ListeleriYukleAsync();
        }

        private async Task LoadMagazalarAsync()
        {
            try
            {
                // Without a session token no store request is made and the store combo keeps its
                // previous contents.
                if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                {
                    MessageBox.Show("Kullanıcı oturumu bulunamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string url = _platform == "N11"
                    ? "https://panel.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php"
                    : "https://panel.example/opencart_pazaryeri_entegrasyonu/trendyol_aboneligi_bitmemis_magazalar.php";

                string response = await OturumServisi.TokenluGetirAsync(url, CancellationToken.None);

                // Cleared before the response checks, so an empty or failed response leaves no
                // stale stores in the source combo.
                cmbMagaza.Items.Clear();
                if (string.IsNullOrWhiteSpace(response)) return;

                var jsonObj = JObject.Parse(response);
                if (jsonObj["success"] == null || !jsonObj["success"].Value<bool>()) return;

                var magazalar = jsonObj["magazalar"] as JArray;
                if (magazalar == null) return;

                // The target combo is rebuilt only once a store array exists, with the all-stores
                // entry always at index 0.
                cmbHedefMagaza.Items.Clear();
                cmbHedefMagaza.Items.Add(TumMagazalarEtiketi);
                _magazaAdlari.Clear();
                foreach (var m in magazalar)
                {
                    string ad = m["magaza_adi"]?.ToString() ?? "";
                    string id = m["magaza_id"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        // Each entry shows "name (id)" and carries the id as Value; SeciliMagazaId
                        // and the copy target list read that Value. A repeated id adds a second
                        // entry, and the later name wins in _magazaAdlari.
                        cmbMagaza.Items.Add(new KeyValuePair<string, string>(ad + " (" + id + ")", id));
                        cmbHedefMagaza.Items.Add(new KeyValuePair<string, string>(ad + " (" + id + ")", id));
                        _magazaAdlari[id] = ad;
                    }
                }

                // Choosing the first store raises SelectedIndexChanged, which starts a list load.
                if (cmbMagaza.Items.Count > 0) cmbMagaza.SelectedIndex = 0;
                if (cmbHedefMagaza.Items.Count > 0) cmbHedefMagaza.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(_platform + " mağazaları yüklenemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Tedarikçi listesi: OpenCart'taki farklı tedarikçiler (DISTINCT kaynak_adi).
        private async Task LoadTedarikcilerAsync()
        {
            try
            {
                cmbTedarikci.Items.Clear();
                // A new connection is opened for each read and closed by using, so the form holds
                // no open connection between actions.
                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT kaynak_adi FROM urun_tablosu WHERE kaynak_adi IS NOT NULL ORDER BY kaynak_adi;", conn))
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string ad = rdr["kaynak_adi"]?.ToString();
                            // Blank supplier names are skipped even though SQL already drops
                            // NULLs.
                            if (!string.IsNullOrWhiteSpace(ad)) cmbTedarikci.Items.Add(ad);
                        }
                    }
                }

                // Like the store combo, this raises SelectedIndexChanged and so a list load for
                // the first supplier.
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
            }
            catch
            {
                // Tedarikçi listesi yüklenemezse liste boş kalır.
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the item is not a store entry, which the
        /// callers treat as a missing selection.
        /// </summary>
        private string SeciliMagazaId()
        {
            if (cmbMagaza.SelectedItem is KeyValuePair<string, string> kv) return kv.Value;
            return null;
        }

        // ---- Kategori / Marka izin listesini başka mağaza(lar)a kopyala ----
        private async void btnKopyala_Click(object sender, EventArgs e)
        {
            // Çalışırken buton "Durdur" olur; tekrar basılırsa kopyalama durdurulur.
            if (_kopyalamaSuruyor) { _kopyaIptal = true; btnKopyala.Text = "Durduruluyor..."; return; }

            // The source is the store and supplier currently shown in the upper combos.
            string kaynakId = SeciliMagazaId();
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(kaynakId) || string.IsNullOrWhiteSpace(tedarikci))
            {
                MessageBox.Show("Önce kaynak mağaza ve tedarikçi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (cmbHedefMagaza.SelectedItem == null)
            {
                MessageBox.Show("Kopyalanacak hedefi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Yukarıdaki listede ŞU AN işaretli olanlar (henüz kaydedilmemiş olabilir).
            var acikKategoriler = clbKategoriler.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();
            // Deger holds the raw key without the count suffix, so these lists compare directly
            // with the saved values.
            var acikMarkalar = clbMarkalar.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();
            // Hepsi işaretliyse boş (= filtre yok) anlamına gelir — Kaydet'teki kuralın aynısı.
            if (acikKategoriler.Count == clbKategoriler.Items.Count) acikKategoriler.Clear();
            // Example: 5 brands listed and all 5 checked gives 5 == 5, so the list becomes empty,
            // the same "no filter" form that Kaydet stores.
            if (acikMarkalar.Count == clbMarkalar.Items.Count) acikMarkalar.Clear();

            // Veritabanındaki KAYITLI (kaydedilmiş) filtre:
            var kayitliKat = await PazaryeriSatisFiltreleri.KategorileriGetirAsync(_platform, kaynakId, tedarikci);
            // A copy always writes these saved values, not the on-screen checks, unless the user
            // chooses to save first below.
            var kayitliMarka = await PazaryeriSatisFiltreleri.MarkalariGetirAsync(_platform, kaynakId, tedarikci);

            // Ekrandaki seçimler kayıtlıdan farklıysa kullanıcıya sor: ya önce kaydet sonra
            // kopyala, ya sadece kayıtlı hali kopyala.
            if (!kayitliKat.SetEquals(acikKategoriler) || !kayitliMarka.SetEquals(acikMarkalar))
            {
                // Yes saves the screen state and then copies it, No copies the saved state
                // unchanged, and Cancel stops.
                var dKopTevr = MessageBox.Show(
                    "Ekrandaki seçimler henüz kaydedilmemiş. Kopyalama KAYITLI ayarları taşır." +
                    Environment.NewLine + Environment.NewLine +
                    "Önce kaydedip öyle kopyalayalım mı?",
                    "Kaydedilmemiş değişiklik",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dKopTevr == DialogResult.Cancel) return;
                if (dKopTevr == DialogResult.Yes)
                {
                    await PazaryeriSatisFiltreleri.KategorileriKaydetAsync(_platform, kaynakId, tedarikci, acikKategoriler);
                    await PazaryeriSatisFiltreleri.MarkalariKaydetAsync(_platform, kaynakId, tedarikci, acikMarkalar);
                    // The saved sets are rebuilt here so the copy below uses exactly what was just
                    // written.
                    kayitliKat = new HashSet<string>(acikKategoriler, StringComparer.OrdinalIgnoreCase);
                    kayitliMarka = new HashSet<string>(acikMarkalar, StringComparer.OrdinalIgnoreCase);
                }
            }

            var hedefler = new List<KeyValuePair<string, string>>();
            // The all-stores entry is the only string item in the target combo; every other item
            // is a store pair.
            if (cmbHedefMagaza.SelectedItem as string == TumMagazalarEtiketi)
            {
                // Yalnızca bu tedarikçinin atandığı mağazalar hedef olur.
                HashSet<string> atanmisIdler;
                try
                {
                    // The assignment query runs on a worker thread; any error stops the copy
                    // before anything is written.
                    atanmisIdler = await System.Threading.Tasks.Task.Run(
                        () => TedarikciyeAtanmisMagazaIdleri(tedarikci));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Mağaza-tedarikçi atamaları okunamadı: " + ex.Message,
                        "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                foreach (var item in cmbHedefMagaza.Items)
                {
                    // Skips the all-stores label itself, which is also in Items.
                    if (!(item is KeyValuePair<string, string> kv)) continue;
                    if (kv.Value == kaynakId) continue;          // kendisine değil
                    if (!atanmisIdler.Contains(kv.Value)) continue; // bu tedarikçiye atanmamış
                    hedefler.Add(kv);
                }

                if (hedefler.Count == 0)
                {
                    MessageBox.Show("\"" + tedarikci + "\" tedarikçisine bağlı başka mağaza bulunamadı." +
                        Environment.NewLine + Environment.NewLine +
                        "Kopyalama yalnızca bu tedarikçinin atandığı mağazalara yapılır; atamaları " +
                        "Mağaza-Tedarikçi Seçimi ekranından yapabilirsiniz.",
                        "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            else
            {
                // Safe because the only non-pair item, the label, is handled in the branch above.
                var kv = (KeyValuePair<string, string>)cmbHedefMagaza.SelectedItem;
                if (kv.Value == kaynakId)
                {
                    MessageBox.Show("Kaynak ve hedef mağaza aynı olamaz.", "Uyarı",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                hedefler.Add(kv);
            }

            // Zero saved values means no filter, so copying it clears the filters for this
            // supplier on each target.
            string kayitDurumu =
                "  • Kategori filtresi: " + (kayitliKat.Count == 0 ? "YOK (tümü gider)" : kayitliKat.Count + " izinli kategori") + Environment.NewLine +
                "  • Marka filtresi: " + (kayitliMarka.Count == 0 ? "YOK (tümü gider)" : kayitliMarka.Count + " izinli marka");

            var onay = MessageBox.Show(
                "Kaynak mağazanın \"" + tedarikci + "\" tedarikçisi için kayıtlı filtreleri " +
                hedefler.Count + " mağazaya kopyalanacak:" + Environment.NewLine + Environment.NewLine +
                kayitDurumu + Environment.NewLine + Environment.NewLine +
                "Hedef mağazalardaki bu tedarikçiye ait mevcut filtreler SİLİNİP yerine bunlar yazılacak." +
                (kayitliKat.Count == 0 && kayitliMarka.Count == 0
                    ? Environment.NewLine + "DİKKAT: Kaynakta filtre yok — hedeflerdeki filtreler TEMİZLENECEK (hepsi gider)."
                    : "") +
                Environment.NewLine + Environment.NewLine + "Devam edilsin mi?",
                "Filtreleri Kopyala", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (onay != DialogResult.Yes) return;

            // From here until the finally block, another press of the button only requests a stop.
            _kopyalamaSuruyor = true;
            _kopyaIptal = false;
            var eskiBaslik = Text;
            var eskiYazi = btnKopyala.Text;
            int basarili = 0;
            var hatalar = new List<string>();
            bool iptal = false;
            try
            {
                btnKopyala.Text = "Durdur";
                btnKaydet.Enabled = false;
                // Targets are written one at a time; each writes its categories, then its brands.
                for (int i = 0; i < hedefler.Count; i++)
                {
                    // A stop request is checked before each target, so targets already written
                    // stay written.
                    if (_kopyaIptal) { iptal = true; break; }
                    var hedef = hedefler[i];
                    Text = eskiBaslik + "  —  kopyalanıyor: " + (i + 1) + "/" + hedefler.Count;
                    bool tamam = false;
                    string sonHata = null;
                    // At most 3 attempts; a stop request also ends the retries.
                    for (int deneme = 1; deneme <= 3 && !tamam && !_kopyaIptal; deneme++)
                    {
                        try
                        {
                            // If the category write succeeds but the brand write fails, the retry
                            // writes the categories again.
                            await PazaryeriSatisFiltreleri.KategorileriKaydetAsync(_platform, hedef.Value, tedarikci, kayitliKat);
                            await PazaryeriSatisFiltreleri.MarkalariKaydetAsync(_platform, hedef.Value, tedarikci, kayitliMarka);
                            tamam = true;
                        }
                        catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Busy || ex.ResultCode == SQLiteErrorCode.Locked)
                        {
                            // Veritabanı meşgul/kilitli: kısa bekleyip tekrar dene.
                            sonHata = ex.Message;
                            // Waits 1000 ms after the first failure and 2000 ms after the second;
                            // after the third there is no wait and the target counts as failed.
                            if (deneme < 3) await Task.Delay(1000 * deneme);
                        }
                        catch (Exception ex)
                        {
                            // Any other error fails this target at once without a retry.
                            sonHata = ex.Message;
                            break;
                        }
                    }
                    if (tamam) basarili++;
                    else if (!_kopyaIptal) hatalar.Add(hedef.Key + " → " + (sonHata ?? "bilinmeyen hata"));
                    // Ardışık yazımlar arasında UI'ye ve veritabanına kısa nefes.
                    await Task.Delay(40);
                }

                var rapor = new System.Text.StringBuilder();
                rapor.AppendLine(iptal ? "Kopyalama DURDURULDU. O ana kadar yazılanlar korundu." : "Kopyalama tamamlandı.");
                rapor.AppendLine();
                // Example: 4 targets, stopped after 2 were written, shows "2 / 4" with the stopped
                // heading.
                rapor.AppendLine("Kopyalanan mağaza: " + basarili + " / " + hedefler.Count);
                if (hatalar.Count > 0)
                {
                    rapor.AppendLine();
                    rapor.AppendLine("Hata alınan mağaza: " + hatalar.Count);
                    // Only the first error text is shown, with the total count above it.
                    rapor.AppendLine("Örnek hata: " + hatalar[0]);
                }
                MessageBox.Show(rapor.ToString(), hatalar.Count > 0 ? "Kısmen tamamlandı" : "Başarılı",
                    MessageBoxButtons.OK, hatalar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            finally
            {
                // Runs on every exit from the loop, including errors, so the title, button text
                // and Kaydet are restored and the next press starts a new copy.
                Text = eskiBaslik;
                btnKopyala.Text = eskiYazi;
                btnKaydet.Enabled = true;
                _kopyalamaSuruyor = false;
                _kopyaIptal = false;
            }
        }

        // Bu tedarikçiye ATANMIŞ (mağaza-tedarikçi seçimi kaydedilmiş) mağazaların
        // pazaryeri ID'leri. Atama kayıtları "[mağaza adı, pazaryeri_id]" biçiminde tutulur.
        private HashSet<string> TedarikciyeAtanmisMagazaIdleri(string tedarikci)
        {
            // Holds the raw assignment texts for this platform and supplier, trimmed and compared
            // without regard to letter case.
            var atananlasik = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT magaza FROM magaza_tedarikci_secimi WHERE platform = @p AND tedarikci = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", _platform);
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string magazaStr = rdr["magaza"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(magazaStr)) atananlasik.Add(magazaStr);
                        }
                    }
                }
            }

            // _magazaAdlari: KEY = pazaryeri_id, VALUE = mağaza adı.
            var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _magazaAdlari)
            {
                string dizge = "[" + kv.Value + ", " + kv.Key + "]";
                if (atananlasik.Contains(dizge))
                    sonuc.Add(kv.Key);
            }
            return sonuc;
        }

        /// <summary>
        /// Both combos route to the same loader; its guard merges changes that arrive while a load
        /// is running.
        /// </summary>
        private async void cmbMagaza_SelectedIndexChanged(object sender, EventArgs e) { await ListeleriYukleAsync(); }
        private async void cmbTedarikci_SelectedIndexChanged(object sender, EventArgs e) { await ListeleriYukleAsync(); }

        // Seçili tedarikçinin OpenCart ürünlerindeki farklı kategori_yolu ve marka
        // değerlerini — ürün sayısıyla — listeler; kaydedilmiş izinler işaretli gelir.
        private async Task ListeleriYukleAsync()
        {
            // A call made while a load is running returns at once and marks one more load to run
            // after the current one finishes.
            if (_yukleniyor) { _yenidenYukle = true; return; }
            // Set before the first await, so a change event raised during the awaits below sees a
            // running load.
            _yukleniyor = true;
            try
            {
                string magazaId = SeciliMagazaId();
                string tedarikci = cmbTedarikci.SelectedItem?.ToString();

                // Cleared before the selection check, so a missing store or supplier leaves both
                // lists empty.
                clbKategoriler.Items.Clear();
                clbMarkalar.Items.Clear();
                if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci))
                    return;

                var izinliKat = await PazaryeriSatisFiltreleri.KategorileriGetirAsync(_platform, magazaId, tedarikci);
                var izinliMarka = await PazaryeriSatisFiltreleri.MarkalariGetirAsync(_platform, magazaId, tedarikci);
                // No saved values means no filter, so every listed category starts checked.
                bool tumKategoriler = izinliKat.Count == 0;
                bool tumMarkalar = izinliMarka.Count == 0;

                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync();

                    // One row per distinct category path of the supplier with its product count;
                    // blank and NULL paths are left out.
                    using (var cmd = new SQLiteCommand(@"
SELECT kategori_yolu, COUNT(*) AS adet FROM urun_tablosu
WHERE kaynak_adi = @t AND kategori_yolu IS NOT NULL AND TRIM(kategori_yolu) <> ''
GROUP BY kategori_yolu ORDER BY kategori_yolu;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            // Batches the additions into one repaint of the list; EndUpdate below
                            // ends the batch.
                            clbKategoriler.BeginUpdate();
                            while (await rdr.ReadAsync())
                            {
                                string yol = rdr["kategori_yolu"]?.ToString();
                                if (string.IsNullOrWhiteSpace(yol)) continue;
                                long adet = rdr["adet"] == DBNull.Value ? 0 : Convert.ToInt64(rdr["adet"]);
                                // Stores the raw path as the key and shows the path with its
                                // count, e.g. "A > B   (12)".
                                int idx = clbKategoriler.Items.Add(new Satir(yol, yol + "   (" + adet + ")"));
                                // Hiç kayıt yoksa tümü izinli varsayılır (kayıt yok = filtre yok).
                                if (tumKategoriler || izinliKat.Contains(yol)) clbKategoriler.SetItemChecked(idx, true);
                            }
                            clbKategoriler.EndUpdate();
                        }
                    }

                    // Same shape as the category query; brand values are also trimmed in code
                    // before use.
                    using (var cmd = new SQLiteCommand(@"
SELECT marka, COUNT(*) AS adet FROM urun_tablosu
WHERE kaynak_adi = @t AND marka IS NOT NULL AND TRIM(marka) <> ''
GROUP BY marka ORDER BY marka;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            clbMarkalar.BeginUpdate();
                            while (await rdr.ReadAsync())
                            {
                                string marka = rdr["marka"]?.ToString()?.Trim();
                                if (string.IsNullOrWhiteSpace(marka)) continue;
                                long adet = rdr["adet"] == DBNull.Value ? 0 : Convert.ToInt64(rdr["adet"]);
                                int idx = clbMarkalar.Items.Add(new Satir(marka, marka + "   (" + adet + ")"));
                                // Brands are checked by their trimmed value, so a saved brand must
                                // match that trimmed text.
                                if (tumMarkalar || izinliMarka.Contains(marka)) clbMarkalar.SetItemChecked(idx, true);
                            }
                            clbMarkalar.EndUpdate();
                        }
                    }
                }
            }
            finally
            {
                // Cleared before the repeat call so that call passes the guard; it reads the
                // selection as it is then.
                _yukleniyor = false;
                if (_yenidenYukle) { _yenidenYukle = false; await ListeleriYukleAsync(); }
            }
        }

        /// <summary>
        /// Checking every item counts as "no filter" when saved.
        /// </summary>
        private void btnKatTumu_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < clbKategoriler.Items.Count; i++) clbKategoriler.SetItemChecked(i, true);
        }

        /// <summary>
        /// Unchecks every category in the list.
        /// </summary>
        private void btnKatHicbiri_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < clbKategoriler.Items.Count; i++) clbKategoriler.SetItemChecked(i, false);
        }

        private void btnMarkaTumu_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < clbMarkalar.Items.Count; i++) clbMarkalar.SetItemChecked(i, true);
        }

        private void btnMarkaHicbiri_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < clbMarkalar.Items.Count; i++) clbMarkalar.SetItemChecked(i, false);
        }

        private async void btnKaydet_Click(object sender, EventArgs e)
        {
            string magazaId = SeciliMagazaId();
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci))
            {
                MessageBox.Show("Mağaza ve tedarikçi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collects the raw keys of the checked rows, not their display text with counts.
            var kategoriler = clbKategoriler.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();
            var markalar = clbMarkalar.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();

            // Hepsi işaretliyse filtre yok demek: boş izin listesi = filtre yok,
            // yeni gelen kategori/marka da filtrelenmez.
            if (kategoriler.Count == clbKategoriler.Items.Count) kategoriler.Clear();
            // When the lists are empty, both counts are 0, so the lists stay empty and the saves
            // clear any filter.
            if (markalar.Count == clbMarkalar.Items.Count) markalar.Clear();

            try
            {
                // Categories are written before brands; if the brand save fails, the new category
                // filter stays saved.
                await PazaryeriSatisFiltreleri.KategorileriKaydetAsync(_platform, magazaId, tedarikci, kategoriler);
                await PazaryeriSatisFiltreleri.MarkalariKaydetAsync(_platform, magazaId, tedarikci, markalar);

                MessageBox.Show(
                    "Kaydedildi.\n" +
                    "Kategori filtresi: " + (kategoriler.Count == 0 ? "YOK (tümü gider)" : kategoriler.Count + " kategori izinli") + "\n" +
                    "Marka filtresi: " + (markalar.Count == 0 ? "YOK (tümü gider)" : markalar.Count + " marka izinli") +
                    "\n\n" +
                    "Bu ayarlar hem eşleştirme koşusundaki gönderimde hem \"Seçili Mağazalara Gönder\"de " +
                    "uygulanır.",
                    _platform + " Filtre Ayarları", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydedilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Releases the designer container when the form is disposed with disposing true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the fixed-size dialog; it also wires the combo change events, the
        /// button clicks and Load.
        /// </summary>
        private void InitializeComponent()
        {
            lblMagaza = new Label();
            cmbMagaza = new ComboBox();
            lblTedarikci = new Label();
            cmbTedarikci = new ComboBox();
            lblKategoriler = new Label();
            clbKategoriler = new CheckedListBox();
            btnKatTumu = new Button();
            btnKatHicbiri = new Button();
            lblMarkalar = new Label();
            clbMarkalar = new CheckedListBox();
            btnMarkaTumu = new Button();
            btnMarkaHicbiri = new Button();
            btnKaydet = new Button();
            lblAciklama = new Label();
            SuspendLayout();
            //
            // lblMagaza
            //
            lblMagaza.AutoSize = true;
            lblMagaza.Location = new Point(12, 15);
            lblMagaza.Name = "lblMagaza";
            lblMagaza.Size = new Size(50, 13);
            lblMagaza.TabIndex = 0;
            lblMagaza.Text = "Mağaza:";
            //
            // cmbMagaza
            //
            cmbMagaza.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMagaza.FormattingEnabled = true;
            cmbMagaza.Location = new Point(75, 12);
            cmbMagaza.Name = "cmbMagaza";
            cmbMagaza.Size = new Size(280, 21);
            cmbMagaza.TabIndex = 1;
            cmbMagaza.SelectedIndexChanged += cmbMagaza_SelectedIndexChanged;
            //
            // lblTedarikci
            //
            lblTedarikci.AutoSize = true;
            lblTedarikci.Location = new Point(410, 15);
            lblTedarikci.Name = "lblTedarikci";
            lblTedarikci.Size = new Size(55, 13);
            lblTedarikci.TabIndex = 2;
            lblTedarikci.Text = "Tedarikçi:";
            //
            // cmbTedarikci
            //
            cmbTedarikci.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTedarikci.FormattingEnabled = true;
            cmbTedarikci.Location = new Point(471, 12);
            cmbTedarikci.Name = "cmbTedarikci";
            cmbTedarikci.Size = new Size(280, 21);
            cmbTedarikci.TabIndex = 3;
            cmbTedarikci.SelectedIndexChanged += cmbTedarikci_SelectedIndexChanged;
            //
            // lblKategoriler
            //
            lblKategoriler.AutoSize = true;
            lblKategoriler.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblKategoriler.Location = new Point(12, 48);
            lblKategoriler.Name = "lblKategoriler";
            lblKategoriler.Size = new Size(120, 13);
            lblKategoriler.TabIndex = 4;
            lblKategoriler.Text = "İzinli Kategoriler:";
            //
            // clbKategoriler
            //
            clbKategoriler.CheckOnClick = true;
            clbKategoriler.FormattingEnabled = true;
            clbKategoriler.HorizontalScrollbar = true;
            clbKategoriler.Location = new Point(12, 67);
            clbKategoriler.Name = "clbKategoriler";
            clbKategoriler.Size = new Size(370, 424);
            clbKategoriler.TabIndex = 5;
            //
            // btnKatTumu
            //
            btnKatTumu.Location = new Point(12, 500);
            btnKatTumu.Name = "btnKatTumu";
            btnKatTumu.Size = new Size(75, 25);
            btnKatTumu.TabIndex = 6;
            btnKatTumu.Text = "Tümü";
            btnKatTumu.UseVisualStyleBackColor = true;
            btnKatTumu.Click += btnKatTumu_Click;
            //
            // btnKatHicbiri
            //
            btnKatHicbiri.Location = new Point(93, 500);
            btnKatHicbiri.Name = "btnKatHicbiri";
            btnKatHicbiri.Size = new Size(75, 25);
            btnKatHicbiri.TabIndex = 7;
            btnKatHicbiri.Text = "Hiçbiri";
            btnKatHicbiri.UseVisualStyleBackColor = true;
            btnKatHicbiri.Click += btnKatHicbiri_Click;
            //
            // lblMarkalar
            //
            lblMarkalar.AutoSize = true;
            lblMarkalar.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblMarkalar.Location = new Point(410, 48);
            lblMarkalar.Name = "lblMarkalar";
            lblMarkalar.Size = new Size(95, 13);
            lblMarkalar.TabIndex = 8;
            lblMarkalar.Text = "İzinli Markalar:";
            //
            // clbMarkalar
            //
            clbMarkalar.CheckOnClick = true;
            clbMarkalar.FormattingEnabled = true;
            clbMarkalar.HorizontalScrollbar = true;
            clbMarkalar.Location = new Point(410, 67);
            clbMarkalar.Name = "clbMarkalar";
            clbMarkalar.Size = new Size(370, 424);
            clbMarkalar.TabIndex = 9;
            //
            // btnMarkaTumu
            //
            btnMarkaTumu.Location = new Point(410, 500);
            btnMarkaTumu.Name = "btnMarkaTumu";
            btnMarkaTumu.Size = new Size(75, 25);
            btnMarkaTumu.TabIndex = 10;
            btnMarkaTumu.Text = "Tümü";
            btnMarkaTumu.UseVisualStyleBackColor = true;
            btnMarkaTumu.Click += btnMarkaTumu_Click;
            //
            // btnMarkaHicbiri
            //
            btnMarkaHicbiri.Location = new Point(491, 500);
            btnMarkaHicbiri.Name = "btnMarkaHicbiri";
            btnMarkaHicbiri.Size = new Size(75, 25);
            btnMarkaHicbiri.TabIndex = 11;
            btnMarkaHicbiri.Text = "Hiçbiri";
            btnMarkaHicbiri.UseVisualStyleBackColor = true;
            btnMarkaHicbiri.Click += btnMarkaHicbiri_Click;
            //
            // btnKaydet
            //
            btnKaydet.BackColor = Color.ForestGreen;
            btnKaydet.FlatStyle = FlatStyle.Flat;
            btnKaydet.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            btnKaydet.ForeColor = Color.White;
            btnKaydet.Location = new Point(680, 497);
            btnKaydet.Name = "btnKaydet";
            btnKaydet.Size = new Size(100, 30);
            btnKaydet.TabIndex = 12;
            btnKaydet.Text = "Kaydet";
            btnKaydet.UseVisualStyleBackColor = false;
            btnKaydet.Click += btnKaydet_Click;
            //
            // lblAciklama
            //
            lblAciklama.AutoSize = true;
            lblAciklama.ForeColor = Color.DimGray;
            lblAciklama.Location = new Point(12, 536);
            lblAciklama.Name = "lblAciklama";
            lblAciklama.Size = new Size(500, 13);
            lblAciklama.TabIndex = 13;
            lblAciklama.Text = "Hepsi işaretliyse filtre yoktur (yeni gelen kategori/marka da gider). İşaret kaldırılan kategori ve markalar bu mağazaya gönderilmez.";
            //
            // Pazaryeri_filtre_ayarlari
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(792, 558);
            Controls.Add(lblMagaza);
            Controls.Add(cmbMagaza);
            Controls.Add(lblTedarikci);
            Controls.Add(cmbTedarikci);
            Controls.Add(lblKategoriler);
            Controls.Add(clbKategoriler);
            Controls.Add(btnKatTumu);
            Controls.Add(btnKatHicbiri);
            Controls.Add(lblMarkalar);
            Controls.Add(clbMarkalar);
            Controls.Add(btnMarkaTumu);
            Controls.Add(btnMarkaHicbiri);
            Controls.Add(btnKaydet);
            Controls.Add(lblAciklama);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "Pazaryeri_filtre_ayarlari";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Kategori / Marka Filtre Ayarları";
            Load += Pazaryeri_filtre_ayarlari_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        // CheckedListBox satırı: görünen metin ürün sayısını da içerir, Deger saklanan anahtardır.
        private sealed class Satir
        {
            /// <summary>
            /// Text shown in the list, returned by ToString, which the CheckedListBox uses for
            /// display.
            /// </summary>
            private readonly string _gorunen;
            /// <summary>
            /// The value compared with and written to the saved filters.
            /// </summary>
            public string Deger { get; }
            public Satir(string deger, string gorunen) { Deger = deger; _gorunen = gorunen; }
            public override string ToString() { return _gorunen; }
        }
    }
}
