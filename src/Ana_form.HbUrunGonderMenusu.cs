/*
 * Builds one Hepsiburada menu entry per store for the main form, each holding a submenu of
 * suppliers that start a product send when clicked. Store details come as JSON from
 * HepsiburadaMagazaManager over a single HttpClient. The suppliers for each store are read from
 * the local SQLite table magaza_tedarikci_secimi. Any failure is written to richTextBox1 instead
 * of being thrown.
 */
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using System.Windows.Interop;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Stores are handled in the order the JSON array gives them. If an exception occurs
        /// partway through, the stores already added are still returned.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerAsync()
        {
            var mainItems = new List<ToolStripMenuItem>();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HepsiburadaMagazaManager hepsiburadaMagazaManager = new HepsiburadaMagazaManager(client);
                    string jsonMagazaDetails = await hepsiburadaMagazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();
                    // The JSON is read dynamically, so a field missing from the response only
                    // fails at the line that touches it, and that error is caught below.
                    dynamic magazaData = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonMagazaDetails);

                    // The success check comes first, so magazalar.Count is not read on a failed
                    // response. Both this case and an empty store list return an empty list.
                    if (magazaData.success != true || magazaData.magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş mağaza bilgileri alınamadı veya kayıtlı mağaza bulunamadı.");
                        return mainItems;
                    }

                    // WAL mode together with the 15000 ms busy timeout lets these reads wait on a
                    // concurrent writer instead of failing at once.
                    string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                    foreach (var magaza in magazaData.magazalar)
                    {
                        string merchantId = magaza.magaza_id.ToString();
                        string servisAnahtari = magaza.servis_anahtari.ToString();
                        string magazaAdi = magaza.magaza_adi.ToString();

                        ToolStripMenuItem magazaMenu = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");
                        // This must match the stored magaza value character for character. For
                        // example, store "Abc" with id 123 gives "[Abc, 123]", and any difference
                        // in spacing or brackets finds no suppliers.
                        string compositeValue = $"[{magazaAdi}, {merchantId}]";
                        List<string> tedarikciListesi = new List<string>();

                        // A new connection is opened and closed for every store.
                        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            string query = @"SELECT tedarikci 
                                             FROM magaza_tedarikci_secimi 
                                             WHERE platform = 'Hepsiburada' 
                                               AND magaza = @compositeValue";
                            using (SQLiteCommand command = new SQLiteCommand(query, conn))
                            {
                                command.Parameters.AddWithValue("@compositeValue", compositeValue);
                                using (SQLiteDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        object tedarikciObj = reader["tedarikci"];
                                        if (tedarikciObj != null)
                                        {
                                            // Values are trimmed but not de-duplicated, so a
                                            // supplier stored twice gives two menu items.
                                            tedarikciListesi.Add(tedarikciObj.ToString().Trim());
                                        }
                                    }
                                }
                            }
                        }

                        if (tedarikciListesi.Count == 0)
                        {
                            // This disabled placeholder keeps the store visible in the menu even
                            // when it has no suppliers.
                            ToolStripMenuItem emptyItem = new ToolStripMenuItem("Tedarikçi bulunamadı");
                            emptyItem.Enabled = false;
                            magazaMenu.DropDownItems.Add(emptyItem);
                        }
                        else
                        {
                            foreach (var tedarikci in tedarikciListesi)
                            {
                                ToolStripMenuItem tedarikciMenu = new ToolStripMenuItem(tedarikci);
                                // The handler captures the loop variables of its own store and
                                // supplier, so each item sends for the pair it shows. It runs
                                // after this method has returned, so the try block here does not
                                // cover it.
                                tedarikciMenu.Click += async (s, e) =>
                                {
                                    // Only store id, service key, store name and supplier are
                                    // passed. The remaining arguments are left null or false.
                                    await HepsiburadaUrunGonder(
                                        merchantId,
                                        servisAnahtari,
                                        magazaAdi,
                                        tedarikci,
                                        null,
                                        null,
                                        null,
                                        false,
                                        null,
                                        null,
                                        null
                                    );
                                };
                                magazaMenu.DropDownItems.Add(tedarikciMenu);
                            }
                        }
                        // Every store is added, whether it has real supplier items or only the
                        // placeholder.
                        mainItems.Add(magazaMenu);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches HTTP, JSON and SQLite errors alike, and only the exception message
                // is shown.
                UIThreadHelper.AppendTextSafe(richTextBox1, $"Hepsiburada mağaza & tedarikçi listesi oluşturulurken hata oluştu: {ex.Message}");
            }
            return mainItems;
        }

    }
}
