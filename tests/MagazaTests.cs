/*
 * Covers store maintenance against the central service and the local database. The first test adds
 * a store with a unique id, updates its API key through a private method reached by reflection,
 * checks the store–supplier link lookup, clears the store's local settings in a copy of the
 * database, and finally moves the store away on the central side. The second test edits the
 * store–supplier grid as a user would, with keystrokes, and checks what Save writes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class MagazaTests
{
    const string Merkez = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/";

    /// <summary>
    /// Fetches the whole store list and picks the entry with the given id; null once the store has
    /// been removed.
    /// </summary>
    static JToken Magaza(string id) =>
        VeriKlasoruYardim.Post(Merkez + "fetch_trendyol_magaza.php", new JObject())["magazalar"].FirstOrDefault(m => (string)m["magaza_id"] == id);

    static long Say(string db, string sql)
    {
        // SQLite returns COUNT(*) as a 64-bit integer, so the scalar is unboxed as long.
        using (var c = new SQLiteConnection("Data Source=" + db)) { c.Open(); return (long)new SQLiteCommand(sql, c).ExecuteScalar(); }
    }

    [Fact]
    public async Task ApiAnahtariGuncellenirTedarikciBagiOkunurMagazaSilinir()
    {
        VeriKlasoruYardim.GirisYap();
        string id = "p2-" + DateTime.Now.Ticks, ad = "P2 Deneme";
        VeriKlasoruYardim.Post(Merkez + "add_trendyol_magaza.php", new JObject { ["magaza_id"] = id, ["magaza_adi"] = ad, ["api_key"] = "eski", ["api_secret_key"] = "gizli" });

        // API key update: what the dialog saves once the marketplace accepted the keys
        var kaydet = typeof(MagazaApiGuncelleServisi).GetMethod("MerkezeGuncelleAsync", BindingFlags.NonPublic | BindingFlags.Static);
        // The result pairs a success flag with a message; the message is passed to the assertion
        // so it shows on failure.
        var k = await (Task<Tuple<bool, string>>)kaydet.Invoke(null, new object[] { "Trendyol", ad, id, new Dictionary<string, string> { { "api_key", "yeni" } } });
        Assert.True(k.Item1, k.Item2);
        Assert.Equal("yeni", (string)Magaza(id)["api_key"]);

        // store–supplier link: matched by id even after a rename, supplier without regard to case
        string klasor = VeriKlasoruYardim.VeriKlasoru(), db = Path.Combine(klasor, "opencartdb.sqlite");
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            // The store is stored as "[name, id]"; the product row is there to show that clearing
            // the store's settings leaves products alone.
            new SQLiteCommand("INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Trendyol', '[" + ad + ", " + id + "]', 'Tedarikçi A');" +
                "INSERT INTO urun_tablosu (kaynak_adi, urun_kodu) VALUES ('Tedarikçi A', 'U1');", c).ExecuteNonQuery();
        }
        // True despite the new name and the lower-case supplier, because the match is on store id
        // and ignores the supplier's case.
        Assert.True(await MagazaTedarikciBagi.EkliMiAsync("Trendyol", "Yeni Ad", id, "tedarikçi a"));
        Assert.False(await MagazaTedarikciBagi.EkliMiAsync("Trendyol", ad, id, "Tedarikçi B"));

        // store delete: this computer's settings of the store go (the products stay), then the back end moves it
        string yerel = Path.Combine(System.Windows.Forms.Application.StartupPath, "p2_" + id + ".sqlite");
        File.Copy(db, yerel);
        try
        {
            var temiz = MagazaSilmeServisi.YerelTemizle("Trendyol", ad, id);
            // Item2 is expected to be empty, and afterwards the supplier link is gone while the
            // single product row remains.
            Assert.Empty(temiz.Item2);
            Assert.Equal(0, Say(yerel, "SELECT COUNT(*) FROM magaza_tedarikci_secimi"));
            Assert.Equal(1, Say(yerel, "SELECT COUNT(*) FROM urun_tablosu"));
        }
        finally { SQLiteConnection.ClearAllPools(); File.Delete(yerel); }
        var tasi = await MagazaSilmeServisi.MerkezeTasiAsync("Trendyol", id, ad);
        Assert.True(tasi.Item1, tasi.Item2);
        Assert.Null(Magaza(id));
    }

    [Fact]
    public void Magaza_tedarikci_secimi_yazilan_satirlari_kaydeder()
    {
        string db = Path.Combine(VeriKlasoruYardim.VeriKlasoru(), "opencartdb.sqlite");
        using (var c = new SQLiteConnection("Data Source=" + db))
        {
            c.Open();
            new SQLiteCommand("INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Trendyol', '[Deneme Trendyol, 100201]', 'ELLE')", c).ExecuteNonQuery();
        }
        using (var f = new Opencart_Pazaryeri_Entegrasyonu.Magaza_tedarikci_secimi())
        {
            f.Show();
            // The grid and button are private fields of the base form AyarTablosuFormu; reflection
            // on the derived type does not return a base type's private fields.
            T Alan<T>(string ad) => (T)typeof(Opencart_Pazaryeri_Entegrasyonu.AyarTablosuFormu).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            var g = Alan<DataGridView>("dataGridView1");
            // The user types into the current cell and leaves it with Tab, or with Enter in the last cell.
            void Yaz(string metin, Keys tus)
            {
                g.BeginEdit(true);
                g.EditingControl.Text = metin;
                g.NotifyCurrentCellDirty(true);
                // ProcessDialogKey is protected, so it is invoked by reflection to commit the edit
                // and move to the next cell as a real key press would.
                typeof(DataGridView).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(g, new object[] { tus });
            }
            // The saved row's critical stock, then a new row; Enter in its last cell moves into the grid's empty new row.
            g.CurrentCell = g.Rows[0].Cells["kritik_stok_magaza_tedarikci"];
            Yaz("3", Keys.Tab);
            // The last row is the grid's new row; Tab moves through platform, store, supplier and
            // critical stock in that order.
            g.CurrentCell = g.Rows[g.Rows.Count - 1].Cells["platform"];
            Yaz("Pazarama", Keys.Tab);
            Yaz("[Deneme Pazarama, 7]", Keys.Tab);
            Yaz("ELLE", Keys.Tab);
            Yaz("5", Keys.Enter);
            // Answers the confirmation dialog that Save raises.
            UrunBazliEslestirmeTests.Onayla();
            Alan<Button>("btnKaydet").PerformClick();
            Assert.Equal(2, g.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            Assert.Equal(1, Say(db, "SELECT COUNT(*) FROM magaza_tedarikci_secimi WHERE platform = 'Trendyol' AND kritik_stok_magaza_tedarikci = '3'"));
            // The first row deleted and saved.
            g.Rows.RemoveAt(0);
            UrunBazliEslestirmeTests.Onayla();
            Alan<Button>("btnKaydet").PerformClick();
        }
        // After the Trendyol row is removed and saved, only the Pazarama row with critical stock 5
        // is left.
        Assert.Equal(1, Say(db, "SELECT COUNT(*) FROM magaza_tedarikci_secimi"));
        Assert.Equal(1, Say(db, "SELECT COUNT(*) FROM magaza_tedarikci_secimi WHERE platform = 'Pazarama' AND kritik_stok_magaza_tedarikci = '5'"));
    }
}
