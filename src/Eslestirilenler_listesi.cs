/*
 * Lists the stored marketplace matches of one supplier for a single fixed platform, Trendyol or
 * N11, reading a local SQLite file chosen by that platform. The constructor fixes the platform,
 * and Load fills and hides the platform combo, then selects that platform. The selection raises
 * SelectedIndexChanged, which loads the distinct suppliers on a worker thread. The button then
 * runs a platform-specific query for the chosen supplier and binds the resulting DataTable to the
 * grid. Database path, table names and query all follow the platform combo's selected item, so it
 * must be set before either load runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol ve N11 eşleştirmelerini tedarikçi bazlı listeleyen ekran.
    /// </summary>
    public partial class Eslestirilenler_listesi : Form
    {
        private const string PlatformTrendyol = "Trendyol";
        private const string PlatformN11 = "N11";
        private readonly string _sabitPlatform;

        /// <summary>
        /// Parametresiz kurucu — Trendyol varsayılan.
        /// </summary>
        public Eslestirilenler_listesi() : this(PlatformTrendyol)
        {
        }

        /// <param name="platform">PlatformTrendyol veya PlatformN11 — açılış platformunu sabitler.</param>
        public Eslestirilenler_listesi(string platform)
        {
            // Anything other than exactly "N11" falls back to Trendyol, so "n11" or null both give
            // Trendyol.
            _sabitPlatform = (platform == PlatformN11) ? PlatformN11 : PlatformTrendyol;
            InitializeComponent();
        }

        private void Eslestirilenler_listesi_Load(object sender, EventArgs e)
        {
            grd.AutoGenerateColumns = true;
            grd.AllowUserToAddRows = false;
            grd.AllowUserToDeleteRows = false;
            grd.ReadOnly = true;
            grd.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            // The combo is filled even though it is hidden, because the selection below and both
            // queries read the platform from it.
            cmbPlatform.Items.Clear();
            cmbPlatform.Items.Add(PlatformTrendyol);
            cmbPlatform.Items.Add(PlatformN11);

            // Platform sabit: seçici gizli, başlık hangi platform olduğunu bildirir
            lblPlatform.Visible = false;
            cmbPlatform.Visible = false;
            this.Text = _sabitPlatform + " - Eşleştirilenler Listesi";

            // Moving the index from -1 raises SelectedIndexChanged, which starts the supplier
            // load, so this must stay after the items are added.
            cmbPlatform.SelectedItem = _sabitPlatform;
        }

        private string DbYolu()
        {
            // With no item selected the cast yields null and the Trendyol file is used.
            string f = (cmbPlatform.SelectedItem as string) == PlatformN11
                ? "urun_bazli_kategori_eslestirme.sqlite"
                : "trendyol_urun_bazli_eslestirme.sqlite";
            return Path.Combine(Application.StartupPath, f);
        }

        private string Baglanti()
        {
            // BusyTimeout makes a locked database wait up to 15000 ms before the command fails.
            return "Data Source=" + DbYolu() + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        }

        /// <summary>
        /// Errors from the load are caught inside TedarikcileriYukleAsync, so none escape this
        /// async void handler.
        /// </summary>
        private async void cmbPlatform_SelectedIndexChanged(object sender, EventArgs e)
        {
            await TedarikcileriYukleAsync();
        }

        private async Task TedarikcileriYukleAsync()
        {
            // Old suppliers and grid rows are cleared first, so a failed load leaves nothing stale
            // on screen.
            cmbTedarikci.Items.Clear();
            grd.DataSource = null;
            lblDurum.Text = "";
            // A table name cannot be a SQL parameter, so it is chosen from two fixed literals and
            // concatenated.
            string tablo = (cmbPlatform.SelectedItem as string) == PlatformN11
                ? "urun_bazli_kategori_eslestirme"
                : "trendyol_urun_eslestirme";
            try
            {
                List<string> tedarikciler = await Task.Run(() =>
                {
                    List<string> liste = new List<string>();
                    using (SQLiteConnection cn = new SQLiteConnection(Baglanti()))
                    {
                        cn.Open();
                        // Null suppliers are skipped and the rest come back sorted and without
                        // repeats.
                        using (SQLiteCommand cmd = new SQLiteCommand(
                            "SELECT DISTINCT tedarikci FROM " + tablo + " WHERE tedarikci IS NOT NULL ORDER BY tedarikci;", cn))
                        using (SQLiteDataReader dr = cmd.ExecuteReader())
                            while (dr.Read()) liste.Add(dr[0].ToString());
                    }
                    return liste;
                });

                foreach (string t in tedarikciler)
                    cmbTedarikci.Items.Add(t);
                // Selecting the first supplier lets the button work at once; an empty result
                // leaves nothing selected.
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
                lblDurum.Text = tedarikciler.Count + " tedarikçi bulundu. Tedarikçi seçip \"Çek\"e basın.";
            }
            catch (Exception ex)
            {
                // A missing file or table appears only as this status text, and the supplier list
                // stays empty.
                lblDurum.Text = "Tedarikçiler okunamadı: " + ex.Message + " (bu platformda henüz eşleştirme yapılmamış olabilir)";
            }
        }

        private async void btnCek_Click(object sender, EventArgs e)
        {
            string tedarikci = cmbTedarikci.SelectedItem as string;
            // Without a supplier there is nothing to bind to @t, so the query is not run.
            if (string.IsNullOrWhiteSpace(tedarikci))
            {
                lblDurum.Text = "Önce tedarikçi seçin.";
                return;
            }

            // The platform is read on the UI thread before Task.Run, so the worker uses a plain
            // bool.
            bool n11 = (cmbPlatform.SelectedItem as string) == PlatformN11;
            lblDurum.Text = "Çekiliyor...";
            // Disabling the button stops overlapping fetches, and the finally block turns it back
            // on even after an error.
            btnCek.Enabled = false;
            try
            {
                DataTable dt = await Task.Run(() =>
                {
                    DataTable tbl = new DataTable();
                    using (SQLiteConnection cn = new SQLiteConnection(Baglanti()))
                    {
                        cn.Open();
                        // In the N11 query the LEFT JOIN keeps matches with no detail rows, giving
                        // detay_sayisi 0 and an empty ozellik_ozeti. Each detail adds "name:
                        // custom_value", or its attribute_values_name when the custom value is
                        // blank, and the parts are joined with " | ". For example, Color with
                        // custom "Red" and Size with value "M" give "Color: Red | Size: M". In the
                        // Trendyol query, active rows show 'ANA' in place of their durum.
                        string sql = n11
                            ? @"
SELECT
    e.id, e.tedarikci, e.urun_kodu, e.versiyon, e.urun_adi,
    e.sizin_kategoriniz, e.pazaryeri_kategorisi, e.pazaryeri_kategori_tam_yolu,
    e.pazaryeri_kategori_id, e.kayit_tarihi, e.guncelleme_tarihi,
    COUNT(d.id) AS detay_sayisi,
    IFNULL(GROUP_CONCAT(
        CASE
            WHEN IFNULL(TRIM(d.custom_value), '') <> '' THEN d.attribute_name || ': ' || d.custom_value
            WHEN IFNULL(TRIM(d.attribute_values_name), '') <> '' THEN d.attribute_name || ': ' || d.attribute_values_name
            ELSE NULL
        END, ' | '), '') AS ozellik_ozeti
FROM urun_bazli_kategori_eslestirme e
LEFT JOIN urun_bazli_kategori_eslestirme_detay d ON d.eslestirme_id = e.id
WHERE e.tedarikci = @t
GROUP BY e.id, e.tedarikci, e.urun_kodu, e.versiyon, e.urun_adi,
         e.sizin_kategoriniz, e.pazaryeri_kategorisi, e.pazaryeri_kategori_tam_yolu,
         e.pazaryeri_kategori_id, e.kayit_tarihi, e.guncelleme_tarihi
ORDER BY e.guncelleme_tarihi DESC, e.id DESC;"
                            : @"
SELECT h.id, h.tedarikci, h.urun_kodu, h.versiyon, h.urun_adi,
       h.sizin_kategoriniz, h.trendyol_kategori_yolu, h.trendyol_kategori_id,
       CASE WHEN h.aktif=1 THEN 'ANA' ELSE h.durum END AS durum,
       h.tedavi_magaza_id, h.tedavi_nedeni, h.origin_code,
       (SELECT COUNT(*) FROM trendyol_urun_eslestirme_detay d WHERE d.eslestirme_id=h.id) AS ozellik_sayisi,
       (SELECT COUNT(*) FROM trendyol_urun_varyant_eslestirme v WHERE v.eslestirme_id=h.id) AS varyant_sayisi,
       h.guncelleme_tarihi
FROM trendyol_urun_eslestirme h
WHERE h.tedarikci=@t
ORDER BY h.urun_kodu, h.versiyon DESC;";
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                        {
                            // The supplier is passed as a parameter rather than concatenated into
                            // the SQL.
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                                da.Fill(tbl);
                        }
                    }
                    return tbl;
                });

                grd.DataSource = dt;
                // "N0" adds group separators by culture, so 1234 shows as "1,234" in en-US.
                lblDurum.Text = tedarikci + ": " + dt.Rows.Count.ToString("N0") + " eşleştirme listelendi.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Çekilemedi: " + ex.Message;
            }
            finally
            {
                btnCek.Enabled = true;
            }
        }
    }
}
