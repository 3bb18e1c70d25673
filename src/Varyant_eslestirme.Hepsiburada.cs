/*
 * Builds the Hepsiburada variant-mapping grid for one store, supplier and local category. It looks
 * up the mapped Hepsiburada category in SQLite and fetches non-expired store credentials. It then
 * asks the category attributes endpoint for variant attributes and fetches each attribute's
 * allowed values through FetchAllEnumValuesForAttributeAsync. The attribute list feeds comboBox5
 * and comboBox6. The grid gets two fixed category columns, one column per variant attribute and
 * three local variant columns filled from urun_varyantlari. _platformSurumu is captured at the
 * start and checked again after the network awaits, so a newer load or a closed form makes this
 * run stop before it touches the UI.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FuzzySharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {

        /// <summary>
        /// Returns early with a message box when there is no category mapping, no store credentials
        /// or a store lookup error. Failures of the attribute or value requests only show a
        /// message, and the grid is still built with fewer or no attribute columns.
        /// </summary>
        private async Task PopulateHepsiburadaDataGridAsync(
            string platform,
            string magaza,
            string tedarikci,
            string sizinKategori)
        {
            // WAL journal mode and a 15-second busy timeout let this connection wait while another
            // connection writes to the same database file, instead of failing at once with a
            // locked error.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // ---------------------------------------------------------
            // 1) Eşleştirme tablosundan Hepsiburada Kategori ID / Adı 
            // ---------------------------------------------------------
            string kategoriId = null;
            string kategoriAdi = null;

            // Snapshot of the load counter. Each later comparison with _platformSurumu finds out
            // whether the field changed while this run was awaiting; if it did, this stale run
            // returns without showing anything.
            int surum = _platformSurumu;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Because of LIMIT 1, if several mapping rows match all four keys, only the first
                // row SQLite returns is used.
                string catSql = @"
            SELECT pazaryeri_kategori_id,
                   pazaryeri_kategorisi
            FROM kategori_eslestirme
            WHERE platform         = @platform
              AND magaza           = @magaza
              AND tedarikci        = @tedarikci
              AND sizin_kategoriniz= @sizinKategori
            LIMIT 1
        ";
                using (var cmd = new SQLiteCommand(catSql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            var idVal = reader["pazaryeri_kategori_id"];
                            // The DBNull checks keep NULL columns as null rather than turning them
                            // into strings. kategoriAdi can stay null while kategoriId is set, and
                            // the name cells are then left empty.
                            if (idVal != null && idVal != DBNull.Value)
                            {
                                kategoriId = idVal.ToString();
                            }

                            var nameVal = reader["pazaryeri_kategorisi"];
                            if (nameVal != null && nameVal != DBNull.Value)
                            {
                                kategoriAdi = nameVal.ToString();
                            }
                        }
                    }
                }
            }

            // Eğer kategoriId bulunamadıysa (yani kullanıcı henüz Hepsiburada kategori eşleştirmesi yapmadıysa) uyarı verip devam edemeyiz
            if (string.IsNullOrEmpty(kategoriId))
            {
                // A missing or empty category id stops the load here, before any network call, and
                // the grid keeps what it showed before.
                MessageBox.Show("Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // ---------------------------------------------------------
            // 2) Hepsiburada Mağaza Bilgileri
            // ---------------------------------------------------------
            string merchantId = null;
            string apiKey = null;
            try
            {
                using (var tempClient = new HttpClient())
                {
                    var manager = new HepsiburadaMagazaManager(tempClient);
                    // The returned JSON text is parsed below, where magazalar may be either an
                    // array or a single object.
                    var hbMagazalarJson = await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();

                    // This is the first staleness check after a network await; a superseded or
                    // closed form stops here silently.
                    if (surum != _platformSurumu || this.IsDisposed)
                        return;

                    dynamic hbMagazalarObj = JsonConvert.DeserializeObject(hbMagazalarJson);

                    // "magazalar" bir array ise ilk elemanı al, 
                    // object ise direkt oku
                    if (hbMagazalarObj.magazalar is JArray && hbMagazalarObj.magazalar.Count > 0)
                    {
                        // Only the first store in the array is used; credentials of any further
                        // stores are not read.
                        dynamic firstMagaza = hbMagazalarObj.magazalar[0];
                        merchantId = (string)firstMagaza.magaza_id;
                        apiKey = (string)firstMagaza.servis_anahtari;
                    }
                    else if (hbMagazalarObj.magazalar is JObject)
                    {
                        // If magazalar is an empty array, is missing or is some other JSON type,
                        // both values stay null and the check after the try stops the load.
                        merchantId = (string)hbMagazalarObj.magazalar.magaza_id;
                        apiKey = (string)hbMagazalarObj.magazalar.servis_anahtari;
                    }
                }
            }
            catch (Exception ex)
            {
                // The staleness check comes before the message so that a superseded load or a
                // closed form shows no error box.
                if (surum != _platformSurumu || this.IsDisposed) return;
                MessageBox.Show("Mağaza bilgileri alınırken hata oluştu: " + ex.Message);
                return;
            }

            if (string.IsNullOrEmpty(merchantId) || string.IsNullOrEmpty(apiKey))
            {
                MessageBox.Show("Hepsiburada Merchant bilgisi veya API anahtarı eksik.");
                return;
            }

            // ---------------------------------------------------------
            // 3) Kategori Attributes isteği (/attributes)
            //    Artık enum hesabı yok, sadece variantAttributes alıyoruz.
            // ---------------------------------------------------------
            Dictionary<string, string> variantAttrDict = new Dictionary<string, string>();
            Dictionary<string, string> variantAttrTypeDict = new Dictionary<string, string>();

            string userAgent = "YOUR_HEPSIBURADA_USERNAME"; // Sabit

            try
            {
                using (var tempClient = new HttpClient())
                {
                    tempClient.DefaultRequestHeaders.Clear();
                    // Basic auth value: merchant id and service key joined by a colon, UTF-8
                    // encoded, then Base64. For example, "m1:k1" becomes "bTE6azE=".
                    string credsRaw = merchantId + ":" + apiKey;
                    string opsBasicAuthCreds = Convert.ToBase64String(Encoding.UTF8.GetBytes(credsRaw));

                    tempClient.DefaultRequestHeaders.Add("Authorization", "Basic " + opsBasicAuthCreds);
                    tempClient.DefaultRequestHeaders.Add("User-Agent", userAgent);

                    // kategoriId is placed into the URL path exactly as read from the mapping
                    // table.
                    string attributeUrl = "https://mpop.hepsiburada.com/product/api/categories/" + kategoriId + "/attributes";
                    HttpResponseMessage attrResp = await tempClient.GetAsync(attributeUrl);
                    if (surum != _platformSurumu || this.IsDisposed) return;

                    // A non-success status only shows a message. Both dictionaries stay empty, so
                    // the combos get no source and the grid gets no attribute columns.
                    if (attrResp.IsSuccessStatusCode)
                    {
                        string attrBody = await attrResp.Content.ReadAsStringAsync();
                        if (surum != _platformSurumu || this.IsDisposed) return;

                        dynamic attrJson = JsonConvert.DeserializeObject(attrBody);
                        // success must be the JSON value true. A missing data or variantAttributes
                        // node counts as an unusable response.
                        if (attrJson.success == true && attrJson.data != null && attrJson.data.variantAttributes != null)
                        {
                            // variantAttributes dizisi dolaşılıyor
                            foreach (var variant in attrJson.data.variantAttributes)
                            {
                                string attrName = variant.name != null ? variant.name.ToString() : "";
                                string attrId = variant.id != null ? variant.id.ToString() : "";

                                // Entries without a name or id are skipped. A repeated id
                                // overwrites the earlier name and type.
                                if (!string.IsNullOrEmpty(attrName) && !string.IsNullOrEmpty(attrId))
                                {
                                    variantAttrDict[attrId] = attrName;
                                    // type may be null here. A null type, like any type other than
                                    // "string", later produces a combo column.
                                    variantAttrTypeDict[attrId] = variant.type?.ToString();
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Hepsiburada attributes isteğinde beklenen veri yok.");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Kategori attribute isteği başarısız. HTTP Status: " + attrResp.StatusCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (surum != _platformSurumu || this.IsDisposed) return;
                MessageBox.Show("Hepsiburada kategori attribute isteği sırasında hata: " + ex.Message);
            }

            // This final check covers the path where the catch above ran on a stale run.
            if (surum != _platformSurumu || this.IsDisposed) return;


            // ---------------------------------------------------------
            // 4) dataGridView1 kolonlarını oluştur
            //    - Sabit 2 kolon: "Hepsiburada Kategori ID", "Hepsiburada Kategori Adı"
            //    - Dinamik attribute kolonları:  
            //         Renk => hepsiburada_renk
            //         Beden => hepsiburada_beden
            //         Diğerleri => hepsiburada_{attrName} (küçük harf, boşluk '_')
            // ---------------------------------------------------------

            hepsiburadaAttributes = variantAttrDict.Select(x => new AttributeItem
            {
                Id = x.Key,  // GUID
                Name = x.Value  // Örn. "Renk", "Beden"
            }).ToList();

            // Both data sources are cleared first, so a previous load's list disappears even when
            // this load found no attributes.
            comboBox5.DataSource = null;
            comboBox6.DataSource = null;

            if (hepsiburadaAttributes.Count > 0)
            {
                // Each combo gets its own BindingContext so that, although both bind the same
                // list, they don't share one currency manager. Without this, picking an item in
                // one combo would move the other.
                comboBox5.BindingContext = new BindingContext();
                comboBox5.DataSource = hepsiburadaAttributes;
                comboBox5.DisplayMember = "Name";
                comboBox5.ValueMember = "Id";
                // Binding a list selects its first item. Setting SelectedIndex to -1 and the text
                // to empty leaves the combo with nothing chosen.
                comboBox5.SelectedIndex = -1;
                comboBox5.Text = ""; // hiçbir yazı yok

                comboBox6.BindingContext = new BindingContext();
                comboBox6.DataSource = hepsiburadaAttributes;
                comboBox6.DisplayMember = "Name";
                comboBox6.ValueMember = "Id";
                comboBox6.SelectedIndex = -1;
                comboBox6.Text = "";
            }

            // Enum değerlerini toplamak için basit bir sözlük
            // attributeId -> List<HepsiburadaEnumItem> (value listesi)
            var allAttributeValuesDict = new Dictionary<string, List<HepsiburadaEnumItem>>();
            // Şimdi her attribute için enum değerlerini çekin:
            try
            {
                // One client with the same credentials serves every value request. The requests
                // are awaited one after another, in dictionary order.
                using (var tempClient = new HttpClient())
                {
                    tempClient.DefaultRequestHeaders.Clear();
                    string credsRaw = merchantId + ":" + apiKey;
                    string opsBasicAuthCreds = Convert.ToBase64String(Encoding.UTF8.GetBytes(credsRaw));

                    tempClient.DefaultRequestHeaders.Add("Authorization", "Basic " + opsBasicAuthCreds);
                    tempClient.DefaultRequestHeaders.Add("User-Agent", userAgent);

                    foreach (var kvp in variantAttrDict)
                    {
                        string attributeId = kvp.Key;
                        // The method gets the category id as well as the attribute id, because
                        // values are requested per category and attribute.
                        var allValues = await FetchAllEnumValuesForAttributeAsync(tempClient, kategoriId, attributeId);

                        if (surum != _platformSurumu || this.IsDisposed) return;
                        // A null result is stored as an empty list, so every attribute that
                        // completed has an entry.
                        allAttributeValuesDict[attributeId] = allValues ?? new List<HepsiburadaEnumItem>();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole loop. Attributes fetched before it keep their
                // values; later ones have no entry and get an empty list when their column is
                // built.
                if (surum != _platformSurumu || this.IsDisposed) return;
                MessageBox.Show("Attribute values isteği sırasında hata: " + ex.Message);
            }

            if (surum != _platformSurumu || this.IsDisposed) return;

            // Columns are built by hand below. Clearing the columns and rows removes everything
            // from the previous load.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            // Sabit iki kolon
            DataGridViewTextBoxColumn colCatId = new DataGridViewTextBoxColumn
            {
                Name = "CategoryId",
                HeaderText = "Hepsiburada Kategori ID",
                ReadOnly = true
            };
            dataGridView1.Columns.Add(colCatId);

            DataGridViewTextBoxColumn colCatName = new DataGridViewTextBoxColumn
            {
                Name = "CategoryName",
                HeaderText = "Hepsiburada Kategori Adı",
                ReadOnly = true
            };
            dataGridView1.Columns.Add(colCatName);

            // Attribûte dinamik kolonlar
            foreach (var kvp in variantAttrDict)
            {
                string attrId = kvp.Key;     // GUID
                string attrName = kvp.Value;   // Örn: "Renk", "Beden", "Cinsiyet"

                // Kolun name'i
                string colName;
                // Renk and Beden get fixed names in any letter case, so "RENK" also maps to
                // hepsiburada_renk. Other names are lowercased with spaces turned into
                // underscores: "Ana Malzeme" becomes hepsiburada_ana_malzeme.
                if (attrName.Equals("Renk", StringComparison.OrdinalIgnoreCase))
                {
                    colName = "hepsiburada_renk";
                }
                else if (attrName.Equals("Beden", StringComparison.OrdinalIgnoreCase))
                {
                    colName = "hepsiburada_beden";
                }
                else
                {
                    colName = "hepsiburada_" + attrName.ToLower().Replace(" ", "_");
                }

                // Combo için, allAttributeValuesDict içinden gelen gerçek liste.
                // Eğer sözlükte yoksa boş liste olsun.
                var comboValues = allAttributeValuesDict.ContainsKey(attrId)
                    ? allAttributeValuesDict[attrId]
                    : new List<HepsiburadaEnumItem>();

                // Only attributes whose type is "string" (any case) get a free-text column. Enum,
                // other or null types get a combo column.
                if (variantAttrTypeDict.ContainsKey(attrId) &&
                    string.Equals(variantAttrTypeDict[attrId], "string", StringComparison.OrdinalIgnoreCase))
                {
                    // Combobox değil, serbest metin girilecek kolon
                    DataGridViewTextBoxColumn stringCol = new DataGridViewTextBoxColumn()
                    {
                        Name = colName,
                        HeaderText = attrName
                    };
                    dataGridView1.Columns.Add(stringCol);
                }
                else
                {
                    // Enum tipi ise (veya başka) comboBox
                    var comboCol = new DataGridViewComboBoxColumn
                    {
                        Name = colName,
                        HeaderText = attrName,
                        DisplayMember = "value", // object'in "value" özelliği
                        ValueMember = "id",
                        DataSource = comboValues
                    };
                    // Items are bound by the member names "value" (shown text) and "id" (stored
                    // cell value), so a chosen cell holds the value's id. With an empty list the
                    // combo offers no choices.
                    dataGridView1.Columns.Add(comboCol);
                }
            }

            // The three local variant columns come after all attribute columns, so their position
            // depends on how many attributes were found.
            var colBarkod = new DataGridViewTextBoxColumn() { Name = "varyant_barkod", HeaderText = "Varyant Barkodu" };
            dataGridView1.Columns.Add(colBarkod);
            var colDegeri1 = new DataGridViewTextBoxColumn() { Name = "varyant_degeri_1", HeaderText = "1. Varyant" };
            dataGridView1.Columns.Add(colDegeri1);
            var colDegeri2 = new DataGridViewTextBoxColumn() { Name = "varyant_degeri_2", HeaderText = "2. Varyant" };
            dataGridView1.Columns.Add(colDegeri2);

            // Ürünleri, ekranda gösterilen kategoride olan varyantlı ürünlerden çekelim.
            using (var conn = new SQLiteConnection(connStr))
            {
                // This open and the query below run synchronously, and no staleness check follows
                // them.
                conn.Open();
                string selectSql = @"
            SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
            FROM urun_varyantlari
            WHERE kaynak_adi   = @kaynak
              AND kategori_yolu= @katYolu
            ORDER BY varyant_barkod
        ";
                using (var cmd = new SQLiteCommand(selectSql, conn))
                {
                    // tedarikci is matched against kaynak_adi and sizinKategori against
                    // kategori_yolu, the same two values used in the category mapping lookup.
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci); // Ekranda seçilen kaynak
                    cmd.Parameters.AddWithValue("@katYolu", sizinKategori); // Ekranda seçilen kategori yolu

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Each product row repeats the category id and name. Its attribute
                            // cells are left empty for the user to fill.
                            int rowIndex = dataGridView1.Rows.Add();
                            var row = dataGridView1.Rows[rowIndex];

                            // 1) Sabit kolon: Hepsiburada Kategori ID
                            row.Cells["CategoryId"].Value = kategoriId;
                            // 2) Sabit kolon: Hepsiburada Kategori Adı
                            row.Cells["CategoryName"].Value = kategoriAdi;

                            // Barkod, Degeri_1, Degeri_2
                            if (rdr["varyant_barkod"] != DBNull.Value)
                                row.Cells["varyant_barkod"].Value = rdr["varyant_barkod"].ToString();
                            // NULL variant columns leave their cells empty instead of writing an
                            // empty string.
                            if (rdr["varyant_degeri_1"] != DBNull.Value)
                                row.Cells["varyant_degeri_1"].Value = rdr["varyant_degeri_1"].ToString();
                            if (rdr["varyant_degeri_2"] != DBNull.Value)
                                row.Cells["varyant_degeri_2"].Value = rdr["varyant_degeri_2"].ToString();
                        }
                    }
                }
            }
        }
    }
}
