/*
 * Builds vectors for Trendyol leaf categories through MerkeziVektorEsitleyici, then asks
 * TrendyolCategorySuggester for the best category for a product name. A second run against a new
 * data folder checks that the same set is fetched from the central side rather than built again.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class KategoriVektorTests
{
    /// <summary>
    /// Returns the leaf-loading step the synchroniser calls: it loads every category node and maps
    /// each leaf id to its full path, such as "Ayakkabı &gt; Erkek Spor Ayakkabı"; nodes that are
    /// not leaves are left out.
    /// </summary>
    static Func<CancellationToken, Task<Dictionary<string, string>>> Yapraklar(string baglanti) => async ct =>
    {
        var agac = await new TrendyolCategoryPathService(baglanti).LoadAllAsync(ct);
        var yollar = new Dictionary<string, string>();
        foreach (var n in agac) if (n.Value.IsLeaf) yollar[n.Key] = TrendyolCategoryPathService.BuildFullPath(n.Key, agac);
        return yollar;
    };

    [Fact]
    public async Task KategoriAgaciVektorlenirMerkezleEsitlenirVeUrunAdinaKategoriOnerilir()
    {
        VeriKlasoruYardim.GirisYap();
        string platform = "P2Deneme" + DateTime.Now.Ticks;   // a central vector set of its own
        string db = Path.Combine(VeriKlasoruYardim.VeriKlasoru(), "opencartdb.sqlite"), baglanti = "Data Source=" + db;
        using (var c = new SQLiteConnection(baglanti))
        {
            c.Open();
            // Five categories, of which three (ids 2, 3 and 5) are leaves, so three vectors are
            // expected.
            new SQLiteCommand("INSERT INTO kategori_listesi (category_id, category_name, parent_id, is_leaf, platform) VALUES " +
                "('1','Ayakkabı',NULL,'0','Trendyol'),('2','Erkek Spor Ayakkabı','1','1','Trendyol'),('3','Kadın Topuklu Ayakkabı','1','1','Trendyol')," +
                "('4','Elektronik',NULL,'0','Trendyol'),('5','Cep Telefonu Kılıfı','4','1','Trendyol');", c).ExecuteNonQuery();
        }

        var uretim = await new MerkeziVektorEsitleyici(platform, db, "trendyol_category_vectors", null).EsitleAsync(Yapraklar(baglanti), CancellationToken.None);
        Assert.Equal(3, uretim.Uretilen);
        Assert.Equal(3, uretim.YerelToplam);

        // Asks for one suggestion only; the shared words "Erkek Spor Ayakkabı" should rank the
        // men's sports shoe leaf first.
        var oneri = await new TrendyolCategorySuggester(baglanti, null).SuggestAsync("Nike Erkek Spor Ayakkabı Siyah 42", 1, CancellationToken.None);
        Assert.Equal("Ayakkabı > Erkek Spor Ayakkabı", oneri[0].FullPath);

        // another computer of the member: the set comes from the back end instead of being produced again
        string db2 = Path.Combine(VeriKlasoruYardim.VeriKlasoru(), "opencartdb.sqlite");
        var indirme = await new MerkeziVektorEsitleyici(platform, db2, "trendyol_category_vectors", null).EsitleAsync(Yapraklar("Data Source=" + db2), CancellationToken.None);
        Assert.Equal(3, indirme.Indirilen);
        // Indirilen 3 with Uretilen 0 means all three vectors were fetched and none were built
        // locally.
        Assert.Equal(0, indirme.Uretilen);
    }
}
