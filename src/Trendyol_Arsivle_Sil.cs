/*
 * Lists store/supplier pairs when the window loads. Stores come from the session's store list and
 * suppliers from the local SQLite table magaza_tedarikci_secimi. Picking a pair and confirming
 * hands its store name, id, supplier and API keys to the ArsivleVeSil delegate, which does the
 * work.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol arşivle/sil penceresi: mağaza (menüdeki gibi aboneliği bitmemiş mağazalardan) ve tedarikçi
    /// seçilir, seçilen tedarikçinin ürünleri ana penceredeki arşivle/sil işiyle Trendyol'da arşivlenip silinir.
    /// </summary>
    public class Trendyol_Arsivle_Sil : Form
    {
        // (magazaAdi, magazaId, tedarikci, apiKey, apiSecret): Ana_form.TrendyolArsivleVeSilAsync.
        public Func<string, string, string, string, string, Task> ArsivleVeSil { get; set; }

        private readonly ListBox listBox1 = new ListBox { Dock = DockStyle.Fill };
        private readonly Button button1 = new Button { Text = "Seçileni Arşivle / Sil", Dock = DockStyle.Bottom, Height = 32 };

        public Trendyol_Arsivle_Sil()
        {
            Text = "Trendyol Arşivle / Sil";
            Size = new Size(520, 420);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(listBox1);
            Controls.Add(button1);
            // The listing runs once, when the form loads.
            Load += async (s, e) => await ListeleAsync();
            button1.Click += async (s, e) =>
            {
                // With no selection, or with the delegate unset, the click does nothing.
                if (!(listBox1.SelectedItem is Secim secim) || ArsivleVeSil == null) return;
                if (MessageBox.Show(secim + " ürünleri Trendyol'da arşivlenip silinecek. Devam edilsin mi?", "Onay",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Disabling the button blocks a second start while the delegate runs; finally
                // re-enables it even when the delegate throws.
                button1.Enabled = false;
                try { await ArsivleVeSil(secim.MagazaAdi, secim.MagazaId, secim.Tedarikci, secim.ApiKey, secim.ApiSecret); }
                finally { button1.Enabled = true; }
            };
        }

        private sealed class Secim
        {
            public string MagazaAdi, MagazaId, Tedarikci, ApiKey, ApiSecret;
            /// <summary>
            /// This text is what the list shows, for example "Mağaza (ID=123) / Tedarikçi".
            /// </summary>
            public override string ToString() => MagazaAdi + " (ID=" + MagazaId + ") / " + Tedarikci;
        }

        private async Task ListeleAsync()
        {
            try
            {
                // A reply without a "magazalar" array gives an empty list instead of an error.
                JArray magazalar = JObject.Parse(await Services.OturumServisi.TokenluPostAsync(Ana_form.TyMagazaListesiUrl))["magazalar"] as JArray ?? new JArray();
                // The relative path is resolved against the working directory.
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;"))
                {
                    conn.Open();
                    foreach (JToken m in magazalar)
                    {
                        string adi = m["magaza_adi"]?.ToString(), id = m["magaza_id"]?.ToString();
                        using (var cmd = new SQLiteCommand("SELECT tedarikci FROM magaza_tedarikci_secimi WHERE platform = 'Trendyol' AND magaza = @m", conn))
                        {
                            // The stored key has the form "[name, id]", for example "[Mağaza,
                            // 123]"; it must match exactly, or that store lists nothing.
                            cmd.Parameters.AddWithValue("@m", "[" + adi + ", " + id + "]");
                            // Each supplier row becomes one list entry, so a store with several
                            // suppliers appears several times.
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                    listBox1.Items.Add(new Secim { MagazaAdi = adi, MagazaId = id, Tedarikci = rdr.GetString(0),
                                        ApiKey = m["api_key"]?.ToString(), ApiSecret = m["api_secret_key"]?.ToString() });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the listing, and entries added before the error stay in the
                // list.
                MessageBox.Show("Mağaza bilgileri alınamadı: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
