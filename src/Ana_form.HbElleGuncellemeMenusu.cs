/*
 * Builds the dropdown menu entries for manual Hepsiburada updates, one item per store returned by
 * HepsiburadaMagazaManager's non-expired store query. Each store's suppliers are read from the
 * local SQLite table magaza_tedarikci_secimi. Each supplier gets a "Stok Güncelleme" and a "Fiyat
 * Güncelleme" entry, and both call HbElleKarsilastirmaliGuncelleAsync with the store's id, service
 * key, name and supplier, passing true for stock and false for price. Errors go to richTextBox1,
 * and the list built so far is still returned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Opencart_Pazaryeri_Entegrasyonu
{
	public partial class Ana_form : System.Windows.Forms.Form
	{
		private async Task<List<System.Windows.Forms.ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem12Async()
		{
			List<ToolStripMenuItem> mainItems = new List<ToolStripMenuItem>();

			using (HttpClient client = new HttpClient())
			{
				try
				{
					// 1) Mağaza bilgilerini al
					var magazaManager = new HepsiburadaMagazaManager(client);
					string apiResponse = await magazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();

					var jsonData = JsonConvert.DeserializeObject<dynamic>(apiResponse);
					// An empty list is returned when the response's success flag is not true or
					// the magazalar array is empty.
					if (jsonData.success != true || jsonData.magazalar.Count == 0)
					{
						UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş mağaza bilgileri alınamadı veya kayıtlı mağaza bulunamadı.");
						return mainItems;
					}

					string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

					foreach (var magaza in jsonData.magazalar)
					{
						string merchantId = magaza.magaza_id.ToString();
						string servisAnahtari = magaza.servis_anahtari.ToString();
						string magazaAdi = magaza.magaza_adi.ToString();

						var mainItem = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");

						// Eşleştirilmiş tedarikçileri al
						string compositeValue = $"[{magazaAdi}, {merchantId}]";
						// Suppliers are matched by an exact composite string, so store "Abc" with
						// id 123 looks up magaza = "[Abc, 123]" under platform 'Hepsiburada'.
						List<string> eslestirilenTedarikcilerList = new List<string>();

						// SQLite'dan tedarikçileri çek
						using (var conn = new SQLiteConnection(connectionString))
						{
							// A separate connection is opened and disposed for each store.
							conn.Open();
							using (var cmd = new SQLiteCommand(
								@"SELECT tedarikci 
                                     FROM magaza_tedarikci_secimi 
                                     WHERE platform = 'Hepsiburada' 
                                       AND magaza = @compositeValue", conn))
							{
								cmd.Parameters.AddWithValue("@compositeValue", compositeValue);
								using (var reader = cmd.ExecuteReader())
								{
									while (reader.Read())
									{
										var val = reader["tedarikci"];
										if (val != null)
										{
											// Values are trimmed, and duplicates are kept.
											eslestirilenTedarikcilerList.Add(val.ToString().Trim());
										}
									}
								}
							}
						}

						// A disabled placeholder keeps stores with no matched supplier visible in
						// the menu.
						if (eslestirilenTedarikcilerList.Count == 0)
						{
							ToolStripMenuItem disabledItem = new ToolStripMenuItem("Tedarikçi bulunamadı");
							disabledItem.Enabled = false;
							mainItem.DropDownItems.Add(disabledItem);
						}
						else
						{
							// Her tedarikçi için alt menü: stok ve fiyat güncelleme
							foreach (string tedarikci in eslestirilenTedarikcilerList)
							{
								var tedarikciItem = new ToolStripMenuItem(tedarikci);

								// 1) Stok güncelleme
								var stockUpdateItem = new ToolStripMenuItem("Stok Güncelleme");
								stockUpdateItem.Click += async (s, e) =>
								{
									// The handler captures per-iteration variables, so each click
									// uses its own store and supplier.
									await HbElleKarsilastirmaliGuncelleAsync(merchantId, servisAnahtari, magazaAdi, tedarikci, true);
								};

								// 2) Fiyat güncelleme
								var priceUpdateItem = new ToolStripMenuItem("Fiyat Güncelleme");
								priceUpdateItem.Click += async (s, e) =>
								{
									await HbElleKarsilastirmaliGuncelleAsync(merchantId, servisAnahtari, magazaAdi, tedarikci, false);

								};
								// Alt menüye ekle
								tedarikciItem.DropDownItems.Add(new ToolStripSeparator());
								// The separator is added first, so it sits above the two actions.
								tedarikciItem.DropDownItems.Add(stockUpdateItem);
								tedarikciItem.DropDownItems.Add(priceUpdateItem);

								// Mağaza altına ekle
								mainItem.DropDownItems.Add(tedarikciItem);
							}
						}

						// mainItems'e doldur
						mainItems.Add(mainItem);
					}
				}
				catch (Exception ex)
				{
					// The HTTP call, JSON parsing and SQLite reads all land here, and stores added
					// before the failure stay in the list.
					UIThreadHelper.AppendTextSafe(richTextBox1,
						$"toolStripMenuItem12 için mağaza & tedarikçi listesi oluşturulurken hata oluştu: {ex.Message}");
				}
			}

			// The caller receives the list, which may be empty, and attaches the items itself.
			return mainItems;
		}
	}
}
