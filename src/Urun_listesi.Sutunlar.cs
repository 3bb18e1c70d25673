/*
 * Holds the column tables the product grid is driven by, all matched case-insensitively: columns
 * kept out of view (the HTML description and every per-field lock flag, including resim_1_kilit
 * through resim_10_kilit built by Enumerable.Range), the ten image columns that open a preview,
 * the database-name-to-header map and the five xml_durum filter choices. A single HttpClient is
 * shared by the store list loaders. UygulaSutunFiltre hands a column filter to
 * ApplyHeaderFilterAsync without the caller awaiting it. ImagePreviewForm is a borderless, topmost
 * window around a zoomed PictureBox that opens without taking focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /// <summary>Mağaza listelerini çeken paylaşılan istemci; her yükleyici başlığını kendisi yazar.</summary>
        private readonly HttpClient client = new HttpClient();

        /// <summary>Tabloda gösterilmeyen sütunlar (uzun HTML açıklama ve alan kilitleri).</summary>
        private static readonly HashSet<string> HiddenColumns = new HashSet<string>(
            new[] { "aciklama", "urun_adi_kilit", "aciklama_kilit", "kategori_yolu_kilit", "marka_kilit", "fiyat_kilit",
                    "stok_kilit", "piyasa_fiyati_kilit", "kdv_orani_kilit", "desi_kilit" }
            .Concat(Enumerable.Range(1, 10).Select(i => "resim_" + i + "_kilit")), StringComparer.OrdinalIgnoreCase);

        /// <summary>Üzerine gelindiğinde resim önizlemesi açan sütunlar.</summary>
        private static readonly HashSet<string> ImageColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "resim_1", "resim_2", "resim_3", "resim_4", "resim_5", "resim_6", "resim_7", "resim_8", "resim_9", "resim_10"
        };

        /// <summary>Veritabanı sütun adı → tablo başlığı.</summary>
        private static readonly Dictionary<string, string> ColumnHeaderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["urun_id"] = "Ürün ID", ["kaynak_adi"] = "Tedarikçi", ["urun_kodu"] = "Ürün Kodu", ["kdv_orani"] = "KDV",
            ["urun_adi"] = "Ürün Adı", ["kategori_yolu"] = "Kategori", ["fiyat"] = "Fiyat", ["stok"] = "Stok",
            ["piyasa_fiyati"] = "Piyasa Fiyatı", ["barkod"] = "Barkod", ["desi"] = "Desi", ["renk"] = "Renk",
            ["beden"] = "Beden", ["en"] = "En", ["boy"] = "Boy", ["yukseklik"] = "Yükseklik",
            ["garanti_suresi"] = "Garanti Süresi", ["garanti_tipi"] = "Garanti Tipi",
            ["guncellenme_tarihi"] = "Güncellenme", ["marka"] = "Marka", ["varyant_sayisi"] = "Varyant",
            ["xml_durum"] = "XML Yayını"
        };

        /// <summary>Her XML yayını için xml_durum filtre seçenekleri: {kod, menü metni}.</summary>
        private static readonly string[][] XmlFiltreSecenekleri =
        {
            new[] { "xmlde", "Bu XML'de yayında olanlar" },
            new[] { "xmlde_degil", "Bu XML'de olmayanlar" },
            new[] { "eklendi", "Eklediklerim" },
            new[] { "cikarildi", "Çıkardıklarım" },
            new[] { "otomatik", "Tedarikçiden otomatik gelenler" }
        };

        /// <summary>Bir sütun filtresini uygular (boş değer filtreyi kaldırır) ve listeyi yeniden sayar.</summary>
        private async void UygulaSutunFiltre(string sutun, string deger) => await ApplyHeaderFilterAsync(sutun, deger);
    }

    /// <summary>Resim sütunlarının üzerine gelindiğinde imlecin yanında açılan önizleme.</summary>
    public class ImagePreviewForm : Form
    {
        /// <summary>
        /// Zoom scales the image to fit while keeping its aspect ratio, and the white background
        /// fills the leftover bands.
        /// </summary>
        public PictureBox Picture { get; } = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

        /// <summary>
        /// Sets up a frameless popup whose position and size are left entirely to the caller.
        /// </summary>
        public ImagePreviewForm()
        {
            // No title bar or frame, so the window's whole area is the picture plus its padding.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual start position makes Show use whatever Location the caller assigned instead
            // of centering the window.
            StartPosition = FormStartPosition.Manual;
            // Keeps the preview above the grid form it floats over.
            TopMost = true;
            // The gray back color shows only through the 1-pixel padding, drawing a thin border
            // around the white picture.
            BackColor = Color.Gray;
            Padding = new Padding(1);
            Controls.Add(Picture);
        }

        /// <summary>
        /// Returning true stops Show from activating this window, so the grid form keeps focus and
        /// keeps receiving mouse and keyboard input while the preview is visible.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// With no border, Size equals the client size, so the picture gets 2 pixels less in each
        /// direction; SetSize(300, 200) leaves a 298 by 198 image area.
        /// </summary>
        public void SetSize(int genislik, int yukseklik) => Size = new Size(genislik, yukseklik);
    }
}
