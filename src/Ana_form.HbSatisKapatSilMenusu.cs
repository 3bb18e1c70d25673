/*
 * Builds the submenu items for the HbSatisKapatSilAsync action. It fetches non-expired Hepsiburada
 * store details as JSON over HTTP. For each store it reads the suppliers saved for it in the local
 * SQLite table magaza_tedarikci_secimi and makes one submenu per store, with one item per
 * supplier. Clicking a supplier item logs a start line to richTextBox1 and then awaits
 * HbSatisKapatSilAsync with that store's merchant ID, service key, name and supplier. Problems are
 * written to richTextBox1 rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Never returns null. It returns an empty list when the response is missing, its success
        /// is not true, or it has no stores.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem14Async()
        {
            var mainItems = new List<ToolStripMenuItem>();

            // The client is used only for the store fetch and is disposed before any menu item is
            // clicked.
            using (var client = new HttpClient())
            {
                try
                {
                    var magazaManager = new HepsiburadaMagazaManager(client);
                    var magazalarJsonString = await magazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();

                    // Parsed dynamically, so each field below is looked up by name at runtime.
                    dynamic magazalarJson = JsonConvert.DeserializeObject(magazalarJsonString);

                    if (magazalarJson == null || magazalarJson.success != true
                        || magazalarJson.magazalar == null || magazalarJson.magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş Hepsiburada mağazası bulunamadı.\r\n");
                        return mainItems;
                    }

                    const string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                    foreach (var magaza in magazalarJson.magazalar)
                    {
                        // The ID comes from the first non-null of merchant_id, magaza_id, id and
                        // magazaId. Any exception during that lookup leaves it empty.
                        string localMerchantId = "";

                        try
                        {
                            if (magaza.merchant_id != null)
                            {
                                localMerchantId = magaza.merchant_id.ToString();
                            }
                            else if (magaza.magaza_id != null)
                            {
                                localMerchantId = magaza.magaza_id.ToString();
                            }
                            else if (magaza.id != null)
                            {
                                localMerchantId = magaza.id.ToString();
                            }
                            else if (magaza.magazaId != null)
                            {
                                localMerchantId = magaza.magazaId.ToString();
                            }
                        }
                        catch
                        {
                            localMerchantId = "";
                        }

                        localMerchantId = localMerchantId?.Trim() ?? "";

                        string localServisAnahtari = (magaza.servis_anahtari != null
                            ? magaza.servis_anahtari.ToString()
                            : "").Trim();

                        string localMagazaAdi = (magaza.magaza_adi != null
                            ? magaza.magaza_adi.ToString()
                            : "").Trim();

                        // A store with a blank ID is logged and skipped, so it gets no submenu.
                        if (string.IsNullOrWhiteSpace(localMerchantId))
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"⚠️ {localMagazaAdi} mağazası için Merchant ID bulunamadı. JSON alan adını kontrol edin.\r\n");
                            continue;
                        }

                        var merchantMenu = new ToolStripMenuItem($"{localMagazaAdi} (ID: {localMerchantId})");

                        // Must match the stored magaza value exactly. For example, name "Shop"
                        // with ID "123" gives "[Shop, 123]".
                        string magazaKey = $"[{localMagazaAdi}, {localMerchantId}]";

                        var tedarikciListesi = new List<string>();

                        // A new connection is opened per store. The WAL mode and 15000 ms busy
                        // timeout come from the connection string above.
                        using (var conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();

                            string query = @"SELECT tedarikci 
                                     FROM magaza_tedarikci_secimi 
                                     WHERE platform = 'Hepsiburada' 
                                       AND magaza = @magaza";

                            using (var cmd = new SQLiteCommand(query, conn))
                            {
                                // The key is passed as a parameter, so brackets and commas in
                                // store names need no escaping.
                                cmd.Parameters.AddWithValue("@magaza", magazaKey);

                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var val = reader["tedarikci"];
                                        // A database NULL comes back as DBNull, whose ToString is
                                        // empty, so the whitespace check drops it along with blank
                                        // values.
                                        string ted = val != null ? val.ToString().Trim() : "";
                                        if (!string.IsNullOrWhiteSpace(ted))
                                        {
                                            tedarikciListesi.Add(ted);
                                        }
                                    }
                                }
                            }
                        }

                        // A disabled placeholder keeps stores without suppliers visible in the
                        // menu.
                        if (tedarikciListesi.Count == 0)
                        {
                            var emptyItem = new ToolStripMenuItem("Tedarikçi bulunamadı");
                            emptyItem.Enabled = false;
                            merchantMenu.DropDownItems.Add(emptyItem);
                        }
                        else
                        {
                            foreach (var tedarikci in tedarikciListesi)
                            {
                                // Each item gets its own copies of the store and supplier values,
                                // which its click handler captures.
                                string localTedarikci = tedarikci;

                                var tedarikciItem = new ToolStripMenuItem(localTedarikci);

                                tedarikciItem.Click += async (s, e) =>
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1,
                                        $"\n🔹 İşlem başlıyor: {localMagazaAdi} / {localTedarikci}\n"
                                    );

                                    await HbSatisKapatSilAsync(localMerchantId, localServisAnahtari, localMagazaAdi, localTedarikci);
                                };

                                merchantMenu.DropDownItems.Add(tedarikciItem);
                            }
                        }

                        // The store submenu is added only after its supplier items have been
                        // built.
                        mainItems.Add(merchantMenu);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including SQLite errors, ends the loop. The stores added so
                    // far are still returned below.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "satışa kapat/sil menüsü yüklenirken hata: " + ex.Message + "\r\n");
                }
            }

            return mainItems;
        }
    }
}
