using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async Task<List<ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem32Async()
        {
            // Bu menüye eklenecek ana öğeleri tutan liste
            List<ToolStripMenuItem> mainItems = new List<ToolStripMenuItem>();

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // 1. Aboneliği bitmemiş mağaza detaylarını çek.
                    var manager = new HepsiburadaMagazaManager(client);
                    string response = await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();
                    dynamic parsed = JsonConvert.DeserializeObject(response);

                    if (parsed.success != true || parsed.magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş mağaza bilgileri alınamadı veya kayıtlı mağaza bulunamadı.");
                        return mainItems; // Boş liste döndür
                    }

                    string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                    // 2. Her mağaza için bir menü öğesi oluşturun
                    foreach (var magaza in parsed.magazalar)
                    {
                        string merchantId = magaza.magaza_id.ToString();
                        string servisAnahtari = magaza.servis_anahtari.ToString();
                        string magazaAdi = magaza.magaza_adi.ToString();

                        ToolStripMenuItem storeMenuItem = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");

                        // Sorgu için kompozit değeri oluştur
                        string compositeValue = $"[{magazaAdi}, {merchantId}]";

                        // Veritabanından bu mağaza için tedarikçileri sorgula
                        List<string> tedarikcilerList = new List<string>();

                        using (var connection = new SQLiteConnection(connectionString))
                        {
                            connection.Open();
                            string query = @"SELECT tedarikci
                                     FROM magaza_tedarikci_secimi
                                     WHERE platform = 'Hepsiburada'
                                       AND magaza = @compositeValue";
                            using (var cmd = new SQLiteCommand(query, connection))
                            {
                                cmd.Parameters.AddWithValue("@compositeValue", compositeValue);

                                using (var reader = cmd.ExecuteReader())
                                {
                                    // Tüm sonuçları okuyup listeye ekle
                                    while (reader.Read())
                                    {
                                        object val = reader["tedarikci"];
                                        if (val != null)
                                        {
                                            tedarikcilerList.Add(val.ToString().Trim());
                                        }
                                    }
                                }
                            }
                        }

                        // 3. Tedarikçi listesini kullanarak alt menü öğelerini oluşturun
                        if (tedarikcilerList.Count == 0)
                        {
                            // Tedarikçi bulunamadığı durumda
                            ToolStripMenuItem noTedarikciItem = new ToolStripMenuItem("Tedarikçi bulunamadı")
                            {
                                Enabled = false
                            };
                            storeMenuItem.DropDownItems.Add(noTedarikciItem);
                        }
                        else
                        {
                            // Her tedarikçi için bir menü öğesi ekleyin
                            foreach (string tedarikci in tedarikcilerList)
                            {
                                ToolStripMenuItem tedarikciItem = new ToolStripMenuItem(tedarikci);

                                // Her tedarikçi menü öğesi için tıklama olayı
                                tedarikciItem.Click += async (s, e) =>
                                {
                                    await HepsiburadaAksiyonBekleyenleriTopluSil(merchantId, servisAnahtari, magazaAdi, tedarikci, false);
                                };

                                storeMenuItem.DropDownItems.Add(tedarikciItem);
                            }
                        }

                        // 4. Oluşturulan mağaza menünü ana listeye ekle
                        mainItems.Add(storeMenuItem);
                    }
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"Hepsiburada mağaza & tedarikçi listesi oluşturulurken hata oluştu: {ex.Message}");
                }
            }

            return mainItems;
        }

    }
}

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Ana pencerenin tasarımcı kısmı: denetimler, menüler ve olay bağlantıları.
    // Diğer bölümlerin denetimleri: alanları "Alanlar" bloğuna, oluşturma/ayar satırları
    // InitializeComponent içindeki "Diğer bölümlerin denetimleri" işaretine eklenir.
    partial class Ana_form
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.ustPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox10 = new System.Windows.Forms.PictureBox();
            this.pictureBox19 = new System.Windows.Forms.PictureBox();
            this.btnPazaryerleri = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.disk_yenile_btn = new System.Windows.Forms.Button();
            this.XmlKontrol_btn = new System.Windows.Forms.Button();
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.label8 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.Timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.trendyolaGönderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ürünGüncelleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem9 = new System.Windows.Forms.ToolStripMenuItem();
            this.arşivleSilToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.trendyolTopluÜrünGönderManuelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tamStokGüncellemeManuelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tamStokFiyatGüncellemeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ürünBazlıEşleştirmeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip4 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem14 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem16 = new System.Windows.Forms.ToolStripMenuItem();
            this.yedeklemeDurumuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.açıkToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.kapalıToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip8 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.trendyolToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hepsiburadaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.n11ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pazaramaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pttAVMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SuspendLayout();
            //
            // ust panel: menü düğmeleri
            //
            System.Drawing.Size dugme = new System.Drawing.Size(48, 48);
            this.pictureBox1.Size = dugme; this.pictureBox1.BackColor = System.Drawing.Color.SteelBlue;
            this.pictureBox2.Size = dugme; this.pictureBox2.BackColor = System.Drawing.Color.DarkOrange;
            this.pictureBox10.Size = dugme; this.pictureBox10.BackColor = System.Drawing.Color.SeaGreen;
            this.pictureBox19.Size = dugme; this.pictureBox19.BackColor = System.Drawing.Color.SlateBlue;
            this.pictureBox1.Cursor = this.pictureBox2.Cursor = this.pictureBox10.Cursor = this.pictureBox19.Cursor = System.Windows.Forms.Cursors.Hand;
            this.toolTip1.SetToolTip(this.pictureBox1, "Ana Menü");
            this.toolTip1.SetToolTip(this.pictureBox2, "Trendyol (sağ tık: menü)");
            this.toolTip1.SetToolTip(this.pictureBox10, "Yedekleme");
            this.toolTip1.SetToolTip(this.pictureBox19, "Siparişler");
            this.pictureBox2.ContextMenuStrip = this.contextMenuStrip2;
            this.pictureBox1.Click += new System.EventHandler(this.PictureBox1_Click);
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            this.pictureBox10.Click += new System.EventHandler(this.pictureBox10_Click);
            this.pictureBox19.Click += new System.EventHandler(this.pictureBox19_Click);
            this.btnPazaryerleri.Text = "Pazaryerleri";
            this.btnPazaryerleri.Size = new System.Drawing.Size(110, 48);
            this.button6.Text = "N11 Siparişleri";
            this.button6.Size = new System.Drawing.Size(110, 48);
            this.button6.Click += new System.EventHandler(this.button6_Click);
            this.disk_yenile_btn.Text = "Disk Yenile";
            this.disk_yenile_btn.Size = new System.Drawing.Size(90, 48);
            this.disk_yenile_btn.Click += new System.EventHandler(this.disk_yenile_btn_Click);
            this.XmlKontrol_btn.Text = "XML Kontrol";
            this.XmlKontrol_btn.Size = new System.Drawing.Size(90, 48);
            this.XmlKontrol_btn.Click += new System.EventHandler(this.XmlKontrol_btn_Click);
            this.ustPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.ustPanel.Height = 110;
            this.ustPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.pictureBox1, this.pictureBox2, this.pictureBox10, this.pictureBox19,
                this.btnPazaryerleri, this.button6, this.disk_yenile_btn, this.XmlKontrol_btn });
            //
            // elementHost1: kayan duyuru yazısı
            //
            this.elementHost1.Dock = System.Windows.Forms.DockStyle.Top;
            this.elementHost1.Height = 28;
            this.elementHost1.Name = "elementHost1";
            //
            // richTextBox1: günlük kutusu
            //
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.BackColor = System.Drawing.Color.White;
            this.richTextBox1.Name = "richTextBox1";
            //
            // tableLayoutPanel2: alt durum satırları (sürüm, yedekleme)
            //
            this.label8.AutoSize = true;
            this.label8.Text = "Versiyon kontrol ediliyor...";
            this.button1.Text = "Güncelle";
            this.button1.AutoSize = true;
            this.button1.Visible = false;
            this.label9.AutoSize = true;
            this.label9.Text = "Yedekleme durumu kontrol ediliyor...";
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tableLayoutPanel2.AutoSize = true;
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel2.Controls.Add(this.label8, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.button1, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.label9, 0, 1);
            //
            // Timer1: periyodik işler (Timer_islemleri); timer2: tam stok/fiyat güncellemesi
            //
            this.Timer1.Interval = 10000;
            this.Timer1.Tick += new System.EventHandler(this.Timer1_Tick);
            //
            // contextMenuStrip1: ana menü
            //
            this.toolStripMenuItem1.Text = "Bağlantı Ayarları";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.ToolStripMenuItem1_Click);
            this.toolStripMenuItem2.Text = "Site Siparişleri";
            this.toolStripMenuItem2.Click += new System.EventHandler(this.ToolStripMenuItem2_Click);
            this.toolStripMenuItem3.Text = "Ürünler";
            this.toolStripMenuItem3.Click += new System.EventHandler(this.ToolStripMenuItem3_Click);
            this.toolStripMenuItem4.Text = "Kategori İşlemleri";
            this.toolStripMenuItem4.Click += new System.EventHandler(this.toolStripMenuItem4_Click);
            this.toolStripMenuItem5.Text = "Markalar";
            this.toolStripMenuItem5.Click += new System.EventHandler(this.toolStripMenuItem5_Click);
            this.toolStripMenuItem7.Text = "Müşteriler";
            this.toolStripMenuItem7.Click += new System.EventHandler(this.toolStripMenuItem7_Click);
            this.toolStripMenuItem8.Text = "Trendyol Mağaza Ekle";
            this.toolStripMenuItem8.Click += new System.EventHandler(this.toolStripMenuItem8_Click);
            this.toolStripMenuItem6.Text = "Log Kayıtları";
            this.toolStripMenuItem6.Click += new System.EventHandler(this.ToolStripMenuItem6_Click);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem1, this.toolStripMenuItem2, this.toolStripMenuItem3, this.toolStripMenuItem4,
                this.toolStripMenuItem5, this.toolStripMenuItem7, this.toolStripMenuItem8, this.toolStripMenuItem6 });
            //
            // contextMenuStrip2: Trendyol
            //
            this.trendyolaGönderToolStripMenuItem.Text = "Trendyol'a Ürün Gönder";
            this.ürünGüncelleToolStripMenuItem.Text = "Ürün Güncelle";
            this.toolStripMenuItem9.Text = "Stok / Fiyat Güncelle";
            this.arşivleSilToolStripMenuItem.Text = "Arşivle / Sil";
            this.trendyolTopluÜrünGönderManuelToolStripMenuItem.Text = "Toplu Ürün Gönder (Manuel)";
            this.trendyolTopluÜrünGönderManuelToolStripMenuItem.Click += new System.EventHandler(this.trendyolTopluÜrünGönderManuelToolStripMenuItem_Click);
            this.tamStokGüncellemeManuelToolStripMenuItem.Text = "Tam Stok Güncelleme (Manuel)";
            this.tamStokGüncellemeManuelToolStripMenuItem.Click += new System.EventHandler(this.tamStokGüncellemeManuelToolStripMenuItem_Click);
            this.tamStokFiyatGüncellemeToolStripMenuItem.Text = "Tam Stok / Fiyat Güncelleme";
            this.tamStokFiyatGüncellemeToolStripMenuItem.Click += new System.EventHandler(this.tamStokFiyatGüncellemeToolStripMenuItem_Click);
            this.ürünBazlıEşleştirmeToolStripMenuItem.Text = "Ürün Bazlı Eşleştirme";
            this.ürünBazlıEşleştirmeToolStripMenuItem.Click += new System.EventHandler(this.ürünBazlıEşleştirmeToolStripMenuItem_Click);
            this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.trendyolaGönderToolStripMenuItem, this.ürünGüncelleToolStripMenuItem, this.toolStripMenuItem9,
                this.arşivleSilToolStripMenuItem, this.trendyolTopluÜrünGönderManuelToolStripMenuItem,
                this.tamStokFiyatGüncellemeToolStripMenuItem,
                this.ürünBazlıEşleştirmeToolStripMenuItem });
            //
            // contextMenuStrip4: yedekleme
            //
            this.toolStripMenuItem14.Text = "Google Hesabına Bağlan";
            this.toolStripMenuItem14.Click += new System.EventHandler(this.toolStripMenuItem14_Click);
            this.toolStripMenuItem16.Text = "Google Drive Yedekleme Hizmeti";
            this.toolStripMenuItem16.Click += new System.EventHandler(this.toolStripMenuItem16_Click);
            this.açıkToolStripMenuItem.Text = "Açık";
            this.açıkToolStripMenuItem.Click += new System.EventHandler(this.açıkToolStripMenuItem_Click);
            this.kapalıToolStripMenuItem.Text = "Kapalı";
            this.kapalıToolStripMenuItem.Click += new System.EventHandler(this.kapalıToolStripMenuItem_Click);
            this.yedeklemeDurumuToolStripMenuItem.Text = "Yedekleme Durumu";
            this.yedeklemeDurumuToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.açıkToolStripMenuItem, this.kapalıToolStripMenuItem });
            this.contextMenuStrip4.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem14, this.toolStripMenuItem16, this.yedeklemeDurumuToolStripMenuItem });
            //
            // contextMenuStrip8: siparişler
            //
            this.trendyolToolStripMenuItem.Text = "Trendyol";
            this.trendyolToolStripMenuItem.Click += new System.EventHandler(this.trendyolToolStripMenuItem_Click);
            this.hepsiburadaToolStripMenuItem.Text = "Hepsiburada";
            this.hepsiburadaToolStripMenuItem.Click += new System.EventHandler(this.hepsiburadaToolStripMenuItem_Click);
            this.n11ToolStripMenuItem.Text = "N11";
            this.n11ToolStripMenuItem.Click += new System.EventHandler(this.n11ToolStripMenuItem_Click);
            this.pazaramaToolStripMenuItem.Text = "Pazarama";
            this.pazaramaToolStripMenuItem.Click += new System.EventHandler(this.pazaramaToolStripMenuItem_Click);
            this.pttAVMToolStripMenuItem.Text = "PttAVM";
            this.pttAVMToolStripMenuItem.Click += new System.EventHandler(this.pttAVMToolStripMenuItem_Click);
            this.contextMenuStrip8.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.trendyolToolStripMenuItem, this.hepsiburadaToolStripMenuItem, this.n11ToolStripMenuItem,
                this.pazaramaToolStripMenuItem, this.pttAVMToolStripMenuItem });
            //
            // ---- Diğer bölümlerin denetimleri: oluşturma, ayar ve olay satırları buraya ----
            //
            // Bölüm 4: PttAVM, N11, Pazarama, İdefix ve ÇiçekSepeti düğmeleri ve menüleri
            // (tıklamada menüler mağaza/tedarikçi listeleriyle yeniden doldurulur; sağ tık menüyü açar)
            //
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            this.pictureBox12 = new System.Windows.Forms.PictureBox();
            this.pictureBox18 = new System.Windows.Forms.PictureBox();
            this.pictureBox15 = new System.Windows.Forms.PictureBox();
            this.btnIdefix = new System.Windows.Forms.Button();
            this.btnCiceksepeti = new System.Windows.Forms.Button();
            this.contextMenuStrip5 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem18 = new System.Windows.Forms.ToolStripMenuItem("Mağazalar ve Tedarikçiler");
            this.toolStripMenuItem19 = new System.Windows.Forms.ToolStripMenuItem("Tüm Mağazalara Ürün Gönder (Kuyruklu)", null, this.toolStripMenuItem19_Click);
            this.tsPttStokFiyatGuncelle = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle");
            this.tsPttTumStokFiyatGuncelle = new System.Windows.Forms.ToolStripMenuItem("Tam Stok / Fiyat Güncelleme", null, this.tsPttTumStokFiyatGuncelle_Click);
            this.toolStripMenuItem17 = new System.Windows.Forms.ToolStripMenuItem("PttAVM Mağaza Ekle", null, this.toolStripMenuItem17_Click);
            this.contextMenuStrip5.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem18, this.toolStripMenuItem19, this.tsPttStokFiyatGuncelle, this.tsPttTumStokFiyatGuncelle, this.toolStripMenuItem17 });
            this.contextMenuStrip6 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem23 = new System.Windows.Forms.ToolStripMenuItem("Ürün Gönder");
            this.toolStripMenuItem26 = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle");
            this.toolStripMenuItem31 = new System.Windows.Forms.ToolStripMenuItem("Ürün Listesi");
            this.toolStripMenuItem28 = new System.Windows.Forms.ToolStripMenuItem("Tam Stok / Fiyat Güncelleme", null, this.toolStripMenuItem28_Click);
            this.toolStripMenuItem22 = new System.Windows.Forms.ToolStripMenuItem("N11 Mağaza Ekle", null, this.toolStripMenuItem22_Click);
            this.contextMenuStrip6.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem23, this.toolStripMenuItem26, this.toolStripMenuItem31, this.toolStripMenuItem28, this.toolStripMenuItem22 });
            this.contextMenuStrip7 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem25 = new System.Windows.Forms.ToolStripMenuItem("Ürün Gönder");
            this.toolStripMenuItem21 = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle (Manuel)");
            this.tamStokFiyatGüncellemeManuelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Tam Stok / Fiyat Güncelleme (Manuel)");
            this.contextMenuStrip7.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem25, this.toolStripMenuItem21, this.tamStokFiyatGüncellemeManuelToolStripMenuItem });
            this.contextMenuStripIdefix = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.idefixUrunGonderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Ürün Gönder");
            this.idefixStokFiyatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle (Manuel)");
            this.idefixMagazaEkleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("İdefix Mağaza Ekle", null, this.idefixMagazaEkleToolStripMenuItem_Click);
            this.contextMenuStripIdefix.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.idefixUrunGonderToolStripMenuItem, this.idefixStokFiyatToolStripMenuItem, this.idefixMagazaEkleToolStripMenuItem });
            this.contextMenuStripCiceksepeti = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ciceksepetiUrunGonderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Ürün Gönder");
            this.ciceksepetiStokFiyatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle (Manuel)");
            this.ciceksepetiMagazaEkleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("ÇiçekSepeti Mağaza Ekle", null, this.ciceksepetiMagazaEkleToolStripMenuItem_Click);
            this.contextMenuStripCiceksepeti.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.ciceksepetiUrunGonderToolStripMenuItem, this.ciceksepetiStokFiyatToolStripMenuItem, this.ciceksepetiMagazaEkleToolStripMenuItem });
            this.pictureBox12.BackColor = System.Drawing.Color.Gold;
            this.pictureBox18.BackColor = System.Drawing.Color.MediumPurple;
            this.pictureBox15.BackColor = System.Drawing.Color.Teal;
            foreach (var (kutu, menu, ipucu) in new[] { (this.pictureBox12, this.contextMenuStrip5, "PttAVM"), (this.pictureBox18, this.contextMenuStrip6, "N11"), (this.pictureBox15, this.contextMenuStrip7, "Pazarama") })
            {
                kutu.Size = dugme;
                kutu.Cursor = System.Windows.Forms.Cursors.Hand;
                kutu.ContextMenuStrip = menu;
                this.toolTip1.SetToolTip(kutu, ipucu + " (sağ tık: menü)");
            }
            this.pictureBox12.Click += new System.EventHandler(this.pictureBox12_Click);
            this.pictureBox18.Click += new System.EventHandler(this.pictureBox18_Click);
            this.pictureBox15.Click += new System.EventHandler(this.pictureBox15_Click);
            this.btnIdefix.Text = "İdefix";
            this.btnIdefix.Size = new System.Drawing.Size(80, 48);
            this.btnIdefix.ContextMenuStrip = this.contextMenuStripIdefix;
            this.btnIdefix.Click += new System.EventHandler(this.btnIdefix_Click);
            this.btnCiceksepeti.Text = "ÇiçekSepeti";
            this.btnCiceksepeti.Size = new System.Drawing.Size(90, 48);
            this.btnCiceksepeti.ContextMenuStrip = this.contextMenuStripCiceksepeti;
            this.btnCiceksepeti.Click += new System.EventHandler(this.btnCiceksepeti_Click);
            this.pictureBox16 = new System.Windows.Forms.PictureBox { Size = dugme, BackColor = System.Drawing.Color.Chocolate, Cursor = System.Windows.Forms.Cursors.Hand };
            this.pictureBox21 = new System.Windows.Forms.PictureBox { Size = dugme, BackColor = System.Drawing.Color.DimGray, Cursor = System.Windows.Forms.Cursors.Hand };
            this.toolTip1.SetToolTip(this.pictureBox16, "Trendyol Arşivle / Sil");
            this.toolTip1.SetToolTip(this.pictureBox21, "Kullanım Kılavuzu");
            this.pictureBox16.Click += new System.EventHandler(this.pictureBox16_Click);
            this.pictureBox21.Click += new System.EventHandler(this.pictureBox21_Click);
            this.ustPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.pictureBox12, this.pictureBox18, this.pictureBox15, this.btnIdefix, this.btnCiceksepeti,
                this.pictureBox16, this.pictureBox21 });
            //
            // Bölüm 3: Hepsiburada düğmesi ve menüsü (tıklamada mağaza/tedarikçi menüleri yeniden
            // doldurulur; sağ tık menüyü açar), ayar pencerelerinin düğmeleri
            //
            this.pictureBox9 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip3 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem11 = new System.Windows.Forms.ToolStripMenuItem("Ürün Gönder");
            this.hepsiburadaTopluÜrünGönderManuelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Toplu Ürün Gönder (Manuel)", null, this.hepsiburadaTopluÜrünGönderManuelToolStripMenuItem_Click);
            this.toolStripMenuItem12 = new System.Windows.Forms.ToolStripMenuItem("Stok / Fiyat Güncelle");
            this.toolStripMenuItem13 = new System.Windows.Forms.ToolStripMenuItem("Kargoya Veriliş Süresi");
            this.satışaKapatSilToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Satışa Kapat / Sil");
            this.toolStripMenuItem32 = new System.Windows.Forms.ToolStripMenuItem("Aksiyon Bekleyenleri Sil");
            this.tamFiyatGüncellemeManuelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Tam Fiyat Güncelleme (Manuel)", null, this.tamFiyatGüncellemeManuelToolStripMenuItem_Click);
            this.toolStripMenuItem10 = new System.Windows.Forms.ToolStripMenuItem("Hepsiburada Mağaza Ekle", null, this.toolStripMenuItem10_Click);
            this.contextMenuStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItem11, this.hepsiburadaTopluÜrünGönderManuelToolStripMenuItem, this.toolStripMenuItem12,
                this.toolStripMenuItem13, this.satışaKapatSilToolStripMenuItem, this.toolStripMenuItem32,
                this.tamStokGüncellemeManuelToolStripMenuItem, this.tamFiyatGüncellemeManuelToolStripMenuItem, this.toolStripMenuItem10 });
            this.pictureBox9.Size = dugme;
            this.pictureBox9.BackColor = System.Drawing.Color.OrangeRed;
            this.pictureBox9.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox9.ContextMenuStrip = this.contextMenuStrip3;
            this.toolTip1.SetToolTip(this.pictureBox9, "Hepsiburada (sağ tık: menü)");
            this.pictureBox9.Click += new System.EventHandler(this.pictureBox9_Click);
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.pictureBox5 = new System.Windows.Forms.PictureBox();
            this.pictureBox6 = new System.Windows.Forms.PictureBox();
            this.pictureBox7 = new System.Windows.Forms.PictureBox();
            this.pictureBox8 = new System.Windows.Forms.PictureBox();
            this.pictureBox11 = new System.Windows.Forms.PictureBox();
            this.pictureBox13 = new System.Windows.Forms.PictureBox();
            this.pictureBox14 = new System.Windows.Forms.PictureBox();
            this.pictureBox20 = new System.Windows.Forms.PictureBox();
            this.pictureBox17 = new System.Windows.Forms.PictureBox();
            this.button3 = new System.Windows.Forms.Button();
            foreach (var (kutu, ipucu, tik) in new (System.Windows.Forms.PictureBox, string, System.EventHandler)[] {
                (this.pictureBox3, "Pazaryeri Ürünleri", this.pictureBox3_Click), (this.pictureBox4, "Mağaza - Tedarikçi Seçimi", this.pictureBox4_Click),
                (this.pictureBox5, "Kâr Oranları", this.pictureBox5_Click), (this.pictureBox6, "Kategori Eşleştirme", this.pictureBox6_Click),
                (this.pictureBox7, "Kod Ekle / Değiştir", this.pictureBox7_Click), (this.pictureBox8, "Marka Eşleştirme", this.pictureBox8_Click),
                (this.pictureBox11, "Kargo Seçimi", this.pictureBox11_Click), (this.pictureBox13, "Varyant Eşleştirme", this.pictureBox13_Click),
                (this.pictureBox14, "Süre Ekle / Uzat", this.pictureBox14_Click), (this.pictureBox20, "Trendyol Müşteri Soruları", this.pictureBox20_Click),
                (this.pictureBox17, "Ürün Listesi", this.pictureBox17_Click) })
            {
                kutu.Size = new System.Drawing.Size(32, 48);
                kutu.BackColor = System.Drawing.Color.LightSlateGray;
                kutu.Cursor = System.Windows.Forms.Cursors.Hand;
                this.toolTip1.SetToolTip(kutu, ipucu);
                kutu.Click += tik;
            }
            this.button3.Text = "Pazaryeri Ürün Listesi";
            this.button3.Size = new System.Drawing.Size(110, 48);
            this.button3.Click += new System.EventHandler(this.button3_Click);
            this.button1.Click += new System.EventHandler(this.button1_Click);
            this.arşivleSilToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.arşivleSilToolStripMenuItem_DropDownItemClicked);
            this.ustPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.pictureBox9, this.pictureBox3, this.pictureBox4, this.pictureBox5, this.pictureBox6, this.pictureBox7,
                this.pictureBox8, this.pictureBox11, this.pictureBox13, this.pictureBox14, this.pictureBox20, this.pictureBox17, this.button3 });
            //
            //
            // Bölüm 5: Pazaryerleri düğmesinin birleşik menüsü (alt menüler EnsureBirlesikPazaryeriMenu'de
            // pazaryerlerinin kendi menülerinden taşınır; Amazon ve Trendruum kodda eklenir)
            //
            this.contextMenuStripPazaryerleri = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.pzTrendyolMenuItem = new System.Windows.Forms.ToolStripMenuItem("Trendyol");
            this.pzHepsiburadaMenuItem = new System.Windows.Forms.ToolStripMenuItem("Hepsiburada");
            this.pzN11MenuItem = new System.Windows.Forms.ToolStripMenuItem("N11");
            this.pzPazaramaMenuItem = new System.Windows.Forms.ToolStripMenuItem("Pazarama");
            this.pzPttavmMenuItem = new System.Windows.Forms.ToolStripMenuItem("PttAVM");
            this.pzIdefixMenuItem = new System.Windows.Forms.ToolStripMenuItem("İdefix");
            this.pzCiceksepetiMenuItem = new System.Windows.Forms.ToolStripMenuItem("ÇiçekSepeti");
            this.contextMenuStripPazaryerleri.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.pzTrendyolMenuItem, this.pzHepsiburadaMenuItem, this.pzN11MenuItem, this.pzPazaramaMenuItem,
                this.pzPttavmMenuItem, this.pzIdefixMenuItem, this.pzCiceksepetiMenuItem });
            this.btnPazaryerleri.Click += new System.EventHandler(this.btnPazaryerleri_Click);
            this.toolStripMenuItem24 = new System.Windows.Forms.ToolStripMenuItem("Pazarama Mağaza Ekle", null, this.toolStripMenuItem24_Click);
            this.contextMenuStrip7.Items.Add(this.toolStripMenuItem24);
            //
            // Ana_form
            //
            this.ClientSize = new System.Drawing.Size(1200, 700);
            this.Name = "Ana_form";
            this.Text = "Opencart Pazaryeri Entegrasyonu";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            // Denetimler: Fill olan önce eklenir, kenara yaslananlar sonra (sonra eklenen önce yerleşir).
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.elementHost1);
            this.Controls.Add(this.ustPanel);
            this.Controls.Add(this.tableLayoutPanel2);
            // ---- Diğer bölümlerin Controls.Add satırları buraya ----
            this.Load += new System.EventHandler(this.Ana_form_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Ana_form_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // ---- Alanlar (tasarımcı denetimleri); diğer bölümler kendi denetim alanlarını buraya ekler ----
        // Bölüm 4
        private System.Windows.Forms.PictureBox pictureBox12;
        private System.Windows.Forms.PictureBox pictureBox18;
        private System.Windows.Forms.PictureBox pictureBox15;
        private System.Windows.Forms.PictureBox pictureBox16;
        private System.Windows.Forms.PictureBox pictureBox21;
        private System.Windows.Forms.Button btnIdefix;
        private System.Windows.Forms.Button btnCiceksepeti;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip5;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem18;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem19;
        private System.Windows.Forms.ToolStripMenuItem tsPttStokFiyatGuncelle;
        private System.Windows.Forms.ToolStripMenuItem tsPttTumStokFiyatGuncelle;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem17;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem23;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem26;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem31;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem28;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem22;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip7;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem25;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem21;
        private System.Windows.Forms.ToolStripMenuItem tamStokFiyatGüncellemeManuelToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripIdefix;
        private System.Windows.Forms.ToolStripMenuItem idefixUrunGonderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem idefixStokFiyatToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem idefixMagazaEkleToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripCiceksepeti;
        private System.Windows.Forms.ToolStripMenuItem ciceksepetiUrunGonderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ciceksepetiStokFiyatToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ciceksepetiMagazaEkleToolStripMenuItem;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.FlowLayoutPanel ustPanel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox10;
        private System.Windows.Forms.PictureBox pictureBox19;
        private System.Windows.Forms.Button btnPazaryerleri;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button disk_yenile_btn;
        private System.Windows.Forms.Button XmlKontrol_btn;
        private System.Windows.Forms.Integration.ElementHost elementHost1;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Timer Timer1;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem7;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem8;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
        private System.Windows.Forms.ToolStripMenuItem trendyolaGönderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ürünGüncelleToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem9;
        private System.Windows.Forms.ToolStripMenuItem arşivleSilToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem trendyolTopluÜrünGönderManuelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tamStokGüncellemeManuelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tamStokFiyatGüncellemeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ürünBazlıEşleştirmeToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip4;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem14;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem16;
        private System.Windows.Forms.ToolStripMenuItem yedeklemeDurumuToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem açıkToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem kapalıToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip8;
        private System.Windows.Forms.ToolStripMenuItem trendyolToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hepsiburadaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem n11ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pazaramaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pttAVMToolStripMenuItem;
        // Bölüm 3
        private System.Windows.Forms.PictureBox pictureBox9;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem11;
        private System.Windows.Forms.ToolStripMenuItem hepsiburadaTopluÜrünGönderManuelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem12;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem13;
        private System.Windows.Forms.ToolStripMenuItem satışaKapatSilToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem32;
        private System.Windows.Forms.ToolStripMenuItem tamFiyatGüncellemeManuelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem10;
        private System.Windows.Forms.PictureBox pictureBox3, pictureBox4, pictureBox5, pictureBox6, pictureBox7, pictureBox8, pictureBox11, pictureBox13, pictureBox14, pictureBox20, pictureBox17;
        private System.Windows.Forms.Button button3;
        // Bölüm 5
        private System.Windows.Forms.ContextMenuStrip contextMenuStripPazaryerleri;
        private System.Windows.Forms.ToolStripMenuItem pzTrendyolMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzHepsiburadaMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzN11MenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzPazaramaMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzPttavmMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzIdefixMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pzCiceksepetiMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem24;
    }
}
