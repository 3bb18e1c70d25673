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
