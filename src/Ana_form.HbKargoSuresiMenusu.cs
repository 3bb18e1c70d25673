/*
 * Builds a three-level menu for setting Hepsiburada shipping days. A remote JSON reply lists the
 * non-expired stores, and each store becomes one item. Under each store are the suppliers linked
 * to it in the local SQLite table magaza_tedarikci_secimi. Under each supplier are three items,
 * for 0, 1 and 2 days, and clicking one calls HepsiburadaDispatchGuncellemeKonfigi with the store
 * name, merchant id, supplier, day count and service key. Problems are written to richTextBox1
 * through UIThreadHelper, and the stores built so far are returned.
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
        /// Returns an empty list when the fetch fails or finds no stores. If an exception stops the
        /// loop partway, the list holds only the stores added before it.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem13Async()
        {
            var mainItems = new List<ToolStripMenuItem>();

            // The client is disposed when this block ends, and none of the click handlers capture
            // it.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HepsiburadaMagazaManager hepsiburadaMagazaManager = new HepsiburadaMagazaManager(client);
                    // The reply is expected to carry a success flag and a magazalar array whose
                    // entries have magaza_id, servis_anahtari and magaza_adi.
                    string jsonResponse = await hepsiburadaMagazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();

                    // Parse the JSON
                    dynamic data = JsonConvert.DeserializeObject(jsonResponse);

                    // The || stops at the first true test, so Count is read only when success is
                    // true. If success is true but magazalar is absent, reading Count throws and
                    // the catch below logs it.
                    if (data.success != true || data.magazalar.Count == 0)
                    {
                        // This path logs the message and returns an empty list, without raising an
                        // exception.
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş mağaza bilgileri alınamadı veya kayıtlı mağaza bulunamadı.");
                        return mainItems;
                    }

                    // SQLite database connection setup
                    string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                    // Her bir mağaza için menü item oluşturma
                    foreach (var magaza in data.magazalar)
                    {
                        // ToString on a missing field throws, which ends the loop for this store
                        // and every later one. Stores already added stay in mainItems.
                        string merchantId = magaza.magaza_id.ToString();
                        // The service key is captured by the click handlers below, so it is sent
                        // later without being looked up again.
                        string servisAnahtari = magaza.servis_anahtari.ToString();
                        string magazaAdi = magaza.magaza_adi.ToString();

                        // Top-level menü item: "Mağaza Adı (ID: merchantId)"
                        ToolStripMenuItem magazaItem = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");

                        // Composite key bileşimini oluştur: "[magazaAdi, merchantId]"
                        string compositeValue = $"[{magazaAdi}, {merchantId}]";

                        // magaza_tedarikci_secimi tablosundan, platform 'Hepsiburada'
                        // ve magaza sütunu composite key ile eşleşen kayıtları çek
                        List<string> tedarikciListesi = new List<string>();
                        // A new connection is opened and closed for each store. The magaza column
                        // must hold exactly the bracketed text built above; for store "Abc" with
                        // id 123 that text is "[Abc, 123]".
                        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            string queryTedarikciMagaza = @"SELECT tedarikci 
                                     FROM magaza_tedarikci_secimi
                                     WHERE platform = 'Hepsiburada'
                                       AND magaza = @compositeValue";
                            using (SQLiteCommand cmd = new SQLiteCommand(queryTedarikciMagaza, conn))
                            {
                                // The store text is passed as a parameter instead of being joined
                                // into the SQL string.
                                cmd.Parameters.AddWithValue("@compositeValue", compositeValue);

                                using (SQLiteDataReader reader = cmd.ExecuteReader())
                                {
                                    // Every matching row becomes a supplier entry. Duplicate rows
                                    // give duplicate submenus, because the list is not
                                    // de-duplicated.
                                    while (reader.Read())
                                    {
                                        var tedarikciObj = reader["tedarikci"];
                                        if (tedarikciObj != null)
                                        {
                                            // Trim removes surrounding spaces, so the stored text
                                            // with spaces, such as " X ", shows and is sent as
                                            // "X".
                                            tedarikciListesi.Add(tedarikciObj.ToString().Trim());
                                        }
                                    }
                                }
                            }
                        }

                        // Eğer tedarikçi bulunmadıysa, boş bir alt menü ekleyelim
                        if (tedarikciListesi.Count == 0)
                        {
                            ToolStripMenuItem noTedarikciItem = new ToolStripMenuItem("Tedarikçi bulunamadı");
                            // The placeholder is disabled, so the store item still opens a submenu
                            // but offers nothing to click.
                            noTedarikciItem.Enabled = false;
                            magazaItem.DropDownItems.Add(noTedarikciItem);
                        }
                        else
                        {
                            // Tedarikçi listesi var ise her birini alt menü item olarak ekle
                            foreach (string tedarikci in tedarikciListesi)
                            {
                                ToolStripMenuItem tedarikciMenuItem = new ToolStripMenuItem(tedarikci);

                                // Hepsiburada Kargo 0 gün
                                ToolStripMenuItem menuItem0 = new ToolStripMenuItem("0 (Aynı Gün Kargo)");
                                // Each handler also captures the foreach variable tedarikci, which
                                // is a fresh variable per iteration in C# 5 and later, so every
                                // item updates its own supplier.
                                // HepsiburadaDispatchGuncellemeKonfigi logs its own send errors.
                                menuItem0.Click += async (s, e) =>
                                {
                                    // The day count is fixed when the item is built; this item
                                    // always sends 0.
                                    await HepsiburadaDispatchGuncellemeKonfigi(
                                        magazaAdi,
                                        merchantId,
                                        tedarikci,
                                        0,
                                        servisAnahtari
                                    );
                                };

                                // Hepsiburada Kargo 1 gün
                                ToolStripMenuItem menuItem1 = new ToolStripMenuItem("1 Gün");
                                menuItem1.Click += async (s, e) =>
                                {
                                    // Same call as above, with one day.
                                    await HepsiburadaDispatchGuncellemeKonfigi(
                                        magazaAdi,
                                        merchantId,
                                        tedarikci,
                                        1,
                                        servisAnahtari
                                    );
                                };

                                // Hepsiburada Kargo 2 gün
                                ToolStripMenuItem menuItem2 = new ToolStripMenuItem("2 Gün");
                                menuItem2.Click += async (s, e) =>
                                {
                                    // Same call as above, with two days.
                                    await HepsiburadaDispatchGuncellemeKonfigi(
                                        magazaAdi,
                                        merchantId,
                                        tedarikci,
                                        2,
                                        servisAnahtari
                                    );
                                };

                                // Items are added in ascending day order, which sets their order
                                // in the submenu.
                                tedarikciMenuItem.DropDownItems.Add(menuItem0);
                                tedarikciMenuItem.DropDownItems.Add(menuItem1);
                                tedarikciMenuItem.DropDownItems.Add(menuItem2);

                                // Alt menüyü mağaza item'ına ekle
                                magazaItem.DropDownItems.Add(tedarikciMenuItem);
                            }
                        }

                        // Top-level mağaza menü item'ını ana listeye ekle
                        mainItems.Add(magazaItem);
                    }
                }
                catch (Exception ex) 
                {
                    // Only ex.Message is logged. The method then falls through and returns
                    // whatever stores were built.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "toolStripMenuItem13 için mağaza & tedarikçi listesi oluşturulurken hata oluştu: " + ex.Message);
                }
            }

            // Callers get a list in every case, possibly empty, and no exception escapes from this
            // method.
            return mainItems;
        }
    }
}
