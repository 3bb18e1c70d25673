/*
 * Writes one batch of feed products and their variants for a single source into the product and
 * variant tables of the caller's SQLite database, then assigns generated replacement codes for
 * marketplace listings. Field locks are read first from a separate settings database, and locked
 * values replace feed values before each update-or-insert; all of these writes share one
 * transaction on the main connection. After the upserts, each code-change setting for the source
 * starts a second phase: batch codes, and codes stored for the source that are missing from the
 * batch, get a random new code in yeni_urun_kodlari when they have none. Some platform values send
 * that phase to their own database file, with its own transaction and commit, while any other
 * platform writes through the main transaction, which commits last. Any exception is appended to
 * the log text box and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SQLite;
using Microsoft.Web.WebView2.Core;
using Google.Apis.Drive.v3.Data;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        /// <summary>
        /// Awaiting this runs both phases for one source. kaynakAdi keys every row written to
        /// urun_tablosu and urun_varyantlari, and it also selects the lock rows and the code-change
        /// settings, so the same product code under two source names is stored and mapped as two
        /// separate products. The method returns no status; a failure reaches the caller only as
        /// the rethrown exception, after it has been logged.
        /// </summary>
        private async Task SaveOrUpdateProductsAndVariantsAsync(
    string baglantiCumlesi,
    string kaynakAdi,
    List<ProductDto> products)
        {
            // The outer try covers everything after the lock read's own guard. An exception from
            // any statement leaves the main transaction uncommitted, so disposing it in its using
            // block rolls back this call's writes to the main database; mappings already committed
            // to a platform file stay in that file.
            try
            {
                // ===== 0) ÖNCE ÖZEL AYARLARDAN KİLİTLERİ ÇEK =====
                Dictionary<string, object> tumKilitler = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // This inner try isolates the lock read, and its empty catch swallows every
                // exception. A missing file, table or column therefore leaves tumKilitler holding
                // whatever rows were read before the failure, possibly none, and the save goes on
                // with those locks or with plain feed values.
                try
                {
                    // Locks live in a fixed relative file, not in the database named by
                    // baglantiCumlesi. This connection is closed by its using block before the
                    // main connection opens, so the two files are never open together in this
                    // method.
                    using (SQLiteConnection connKilit = new SQLiteConnection("Data Source=ozel_ayarlar.sqlite;Version=3;"))
                    {
                        // The async open and reads here are awaited, while most reads in the
                        // code-change phase further down use the synchronous calls on the main
                        // connection.
                        await connKilit.OpenAsync();
                        // Only lock rows for the current source are read. SELECT * relies on every
                        // column named in the reader below being present; a missing column throws
                        // inside the swallowed catch and ends the lock read early.
                        string sqlKilit = "SELECT * FROM kilitli_urunler WHERE kaynak_adi = @ka";
                        using (SQLiteCommand cmdKilit = new SQLiteCommand(sqlKilit, connKilit))
                        {
                            // The source name is bound as a parameter, so any text in kaynakAdi is
                            // compared as a plain value.
                            cmdKilit.Parameters.AddWithValue("@ka", kaynakAdi);
                            using (var drK = await cmdKilit.ExecuteReaderAsync())
                            {
                                // Each row becomes one dictionary entry. The dictionary compares
                                // keys case-insensitively, so lock rows for 'ab-1' and 'AB-1'
                                // share one entry and the row read later replaces the earlier one.
                                while (await drK.ReadAsync())
                                {
                                    // ToString on a DBNull value gives an empty string, so a row
                                    // with a NULL code is stored under the key ''. That key is not
                                    // looked up below, because products with a blank code are
                                    // skipped before the lock lookup.
                                    string uKodu = drK["urun_kodu"].ToString();
                                    // An anonymous object keeps each stored value next to its lock
                                    // flag. A flag is true only when the column text is exactly
                                    // '1', so 'true', '01', '1.0' or NULL leave that field
                                    // unlocked. The object is stored as object and read back
                                    // through dynamic in the storage loop.
                                    tumKilitler[uKodu] = new
                                    {
                                        UrunAdi = drK["urun_adi"].ToString(),
                                        UrunAdiK = drK["urun_adi_kilit"].ToString() == "1",
                                        Marka = drK["marka"].ToString(),
                                        MarkaK = drK["marka_kilit"].ToString() == "1",
                                        KategoriYolu = drK["kategori_yolu"].ToString(),
                                        KategoriYoluK = drK["kategori_yolu_kilit"].ToString() == "1",
                                        Aciklama = drK["aciklama"].ToString(),
                                        AciklamaK = drK["aciklama_kilit"].ToString() == "1",
                                        Fiyat = drK["fiyat"].ToString(),
                                        FiyatK = drK["fiyat_kilit"].ToString() == "1",
                                        ListeFiyati = drK["piyasa_fiyati"].ToString(),
                                        ListeFiyatiK = drK["piyasa_fiyati_kilit"].ToString() == "1",
                                        Stok = drK["stok"].ToString(),
                                        StokK = drK["stok_kilit"].ToString() == "1",
                                        KdvOrani = drK["kdv_orani"].ToString(),
                                        KdvOraniK = drK["kdv_orani_kilit"].ToString() == "1",
                                        Desi = drK["desi"].ToString(),
                                        DesiK = drK["desi_kilit"].ToString() == "1",
                                        R1 = drK["resim_1"].ToString(),
                                        R1K = drK["resim_1_kilit"].ToString() == "1",
                                        R2 = drK["resim_2"].ToString(),
                                        R2K = drK["resim_2_kilit"].ToString() == "1",
                                        R3 = drK["resim_3"].ToString(),
                                        R3K = drK["resim_3_kilit"].ToString() == "1",
                                        R4 = drK["resim_4"].ToString(),
                                        R4K = drK["resim_4_kilit"].ToString() == "1",
                                        R5 = drK["resim_5"].ToString(),
                                        R5K = drK["resim_5_kilit"].ToString() == "1",
                                        R6 = drK["resim_6"].ToString(),
                                        R6K = drK["resim_6_kilit"].ToString() == "1",
                                        R7 = drK["resim_7"].ToString(),
                                        R7K = drK["resim_7_kilit"].ToString() == "1",
                                        R8 = drK["resim_8"].ToString(),
                                        R8K = drK["resim_8_kilit"].ToString() == "1",
                                        R9 = drK["resim_9"].ToString(),
                                        R9K = drK["resim_9_kilit"].ToString() == "1",
                                        R10 = drK["resim_10"].ToString(),
                                        R10K = drK["resim_10_kilit"].ToString() == "1"
                                    };
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Kilit ayarları okunamazsa kilitsiz devam edilir
                }

                // ===== 1) ANA TABLOYA (urun_tablosu) KAYIT =====
                using (var connKilit = new SQLiteConnection(baglantiCumlesi))
                {
                    // This second connection, to the caller's database, carries every product and
                    // variant write. When a setting's platform is not one of the dedicated files,
                    // it also carries that setting's code mappings. It reuses the name connKilit
                    // but is a different instance from the closed lock connection.
                    await connKilit.OpenAsync();

                    // Every write on this connection belongs to this one transaction, which
                    // commits only after all code-change settings have been processed. Either all
                    // product rows, variant rows and fallback mappings of the call are kept, or
                    // none are.
                    using (var transaction = connKilit.BeginTransaction())
                    {
                        // Both commands are created once with empty text and reused for every
                        // product and variant. Each use clears the parameters, binds them again,
                        // sets CommandText and then executes. A new statement added to this loop
                        // must follow the same clear, bind, set order.
                        var productCmd = new SQLiteCommand("", connKilit, transaction);
                        // The variant command is bound to the same connection and transaction, so
                        // its writes commit or roll back together with the product rows.
                        var variantCmd = new SQLiteCommand("", connKilit, transaction);
                        // The stamp is taken once, so every product and variant row written in
                        // this call carries the same local time. The fixed-width text format sorts
                        // in time order when the column is compared as text.
                        string currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // Products are processed in list order. A later duplicate of the same code
                        // updates the row that the earlier occurrence inserted, so the values of
                        // the last occurrence remain.
                        foreach (var p in products)
                        {
                            // Products lacking a code or a name are not stored, even when a lock
                            // row could supply the name. Their codes are still added to the batch
                            // code set further down, so a stored row for them is not counted as
                            // missing.
                            if (!string.IsNullOrWhiteSpace(p.UrunKodu) && !string.IsNullOrWhiteSpace(p.UrunAdi))
                            {
                                // The category path joins up to ten levels with ' > ', dropping
                                // null or empty levels but keeping whitespace-only ones. Example:
                                // levels 'Ev', null, 'Mutfak' give 'Ev > Mutfak'; a level of ' '
                                // would add ' >  ' in between; all-empty levels give ''.
                                string kategoriYolu = string.Join(" > ", new[]
                                {
                                    p.Kategori1, p.Kategori2, p.Kategori3, p.Kategori4, p.Kategori5,
                                    p.Kategori6, p.Kategori7, p.Kategori8, p.Kategori9, p.Kategori10
                                }.Where(x => !string.IsNullOrEmpty(x)));

                                // Working copies start as the feed values, so the lock overrides
                                // below can replace single fields without changing the product
                                // object itself.
                                string urunAdi = p.UrunAdi;
                                string marka = p.Marka;
                                string aciklama = p.UrunAciklama;
                                // The category path gets its own copy, so a locked path can
                                // replace the joined one while kategoriYolu keeps the feed's
                                // version.
                                string fKategoriYolu = kategoriYolu;
                                string fiyat = p.Fiyat;
                                string piyasaFiyati = p.PiyasaFiyati;
                                string stok = p.Stok;
                                string kdvOrani = p.KdvOrani;
                                string desi = p.Desi;
                                // Ten image slots are copied one by one because each slot has its
                                // own lock flag.
                                string fR1 = p.Resim1;
                                string fR2 = p.Resim2;
                                string fR3 = p.Resim3;
                                string fR4 = p.Resim4;
                                string fR5 = p.Resim5;
                                string fR6 = p.Resim6;
                                string fR7 = p.Resim7;
                                string fR8 = p.Resim8;
                                string fR9 = p.Resim9;
                                string fR10 = p.Resim10;

                                // Kilitli alanlar özel ayarlardaki değerle değiştirilir
                                object kilitObj;
                                // The lookup uses the feed code as given; the case-insensitive
                                // dictionary lets a feed code 'x1' find a lock stored for 'X1'.
                                if (tumKilitler.TryGetValue(p.UrunKodu, out kilitObj))
                                {
                                    // dynamic resolves the anonymous object's members at run time.
                                    // Renaming a member in the lock object still compiles but
                                    // throws here, and that exception is not inside the swallowed
                                    // lock-read catch, so it aborts the whole save through the
                                    // outer catch.
                                    dynamic kilit = kilitObj;
                                    // A locked field takes the stored lock value even when that
                                    // value is empty, so locking a blank name makes the update
                                    // write an empty urun_adi. Unlocked fields keep the feed
                                    // value.
                                    if (kilit.UrunAdiK) urunAdi = kilit.UrunAdi;
                                    if (kilit.MarkaK) marka = kilit.Marka;
                                    // A locked category path replaces the joined path as a whole,
                                    // and the same final path is also written to every variant row
                                    // of this product.
                                    if (kilit.KategoriYoluK) fKategoriYolu = kilit.KategoriYolu;
                                    if (kilit.AciklamaK) aciklama = kilit.Aciklama;
                                    // Locked prices and stock are stored lock texts, copied as
                                    // they are; nothing here parses or checks them as numbers.
                                    if (kilit.FiyatK) fiyat = kilit.Fiyat;
                                    if (kilit.ListeFiyatiK) piyasaFiyati = kilit.ListeFiyati;
                                    if (kilit.StokK) stok = kilit.Stok;
                                    if (kilit.KdvOraniK) kdvOrani = kilit.KdvOrani;
                                    if (kilit.DesiK) desi = kilit.Desi;
                                    // Image locks work per slot. Locking slot 1 while slot 2 is
                                    // unlocked writes the stored first image next to the feed's
                                    // second image, and that mixed set is also copied into every
                                    // variant below.
                                    if (kilit.R1K) fR1 = kilit.R1;
                                    if (kilit.R2K) fR2 = kilit.R2;
                                    if (kilit.R3K) fR3 = kilit.R3;
                                    if (kilit.R4K) fR4 = kilit.R4;
                                    if (kilit.R5K) fR5 = kilit.R5;
                                    if (kilit.R6K) fR6 = kilit.R6;
                                    if (kilit.R7K) fR7 = kilit.R7;
                                    if (kilit.R8K) fR8 = kilit.R8;
                                    if (kilit.R9K) fR9 = kilit.R9;
                                    if (kilit.R10K) fR10 = kilit.R10;
                                }

                                // The command is reused for every product, so the previous
                                // product's bindings are cleared first; without this they would
                                // remain next to the new ones.
                                productCmd.Parameters.Clear();
                                // Source and code are bound unchanged; these two values form the
                                // row key in both the UPDATE and the INSERT below.
                                productCmd.Parameters.AddWithValue("@kaynak_adi", kaynakAdi);
                                productCmd.Parameters.AddWithValue("@urun_kodu", p.UrunKodu);
                                // Null text values become empty strings. The four numeric-looking
                                // fields fiyat, stok, piyasa_fiyati and desi default to '0'
                                // instead. Values are bound as text without parsing, so a feed
                                // price like '12,50' is stored exactly as that text.
                                productCmd.Parameters.AddWithValue("@kdv_orani", kdvOrani ?? "");
                                productCmd.Parameters.AddWithValue("@urun_adi", urunAdi ?? "");
                                productCmd.Parameters.AddWithValue("@aciklama", aciklama ?? "");
                                productCmd.Parameters.AddWithValue("@kategori_yolu", fKategoriYolu ?? "");
                                // A missing price becomes '0', not empty, unlike the variant price
                                // further down, which becomes ''.
                                productCmd.Parameters.AddWithValue("@fiyat", fiyat ?? "0");
                                productCmd.Parameters.AddWithValue("@stok", stok ?? "0");
                                productCmd.Parameters.AddWithValue("@resim_1", fR1 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_2", fR2 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_3", fR3 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_4", fR4 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_5", fR5 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_6", fR6 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_7", fR7 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_8", fR8 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_9", fR9 ?? "");
                                productCmd.Parameters.AddWithValue("@resim_10", fR10 ?? "");
                                // The list price follows the same rule as the price: null becomes
                                // '0'.
                                productCmd.Parameters.AddWithValue("@piyasa_fiyati", piyasaFiyati ?? "0");
                                // Barcode, color, size, dimensions and warranty fields come
                                // straight from the feed; they have no lock flag, so every run
                                // overwrites them with the feed values.
                                productCmd.Parameters.AddWithValue("@barkod", p.Barkod ?? "");
                                productCmd.Parameters.AddWithValue("@desi", desi ?? "0");
                                productCmd.Parameters.AddWithValue("@renk", p.Renk ?? "");
                                productCmd.Parameters.AddWithValue("@beden", p.Beden ?? "");
                                productCmd.Parameters.AddWithValue("@en", p.En ?? "");
                                productCmd.Parameters.AddWithValue("@boy", p.Boy ?? "");
                                productCmd.Parameters.AddWithValue("@yukseklik", p.Yukseklik ?? "");
                                productCmd.Parameters.AddWithValue("@garanti_suresi", p.GarantiSuresi ?? "");
                                productCmd.Parameters.AddWithValue("@garanti_tipi", p.GarantiTipi ?? "");
                                // Every row updated or inserted for this product gets the batch
                                // stamp, so rows not touched by this call keep an older
                                // guncellenme_tarihi.
                                productCmd.Parameters.AddWithValue("@guncellenme_tarihi", currentTime);
                                // Brand is bound last but may be a lock value; parameter order
                                // does not matter because each one is matched by name.
                                productCmd.Parameters.AddWithValue("@marka", marka ?? "");

                                // The UPDATE finds the row by urun_kodu and kaynak_adi and
                                // rewrites every other column. The two key columns are not in the
                                // SET list, so an existing row keeps the code spelling that was
                                // stored first.
                                productCmd.CommandText = @"UPDATE urun_tablosu SET 
                                kdv_orani=@kdv_orani, urun_adi=@urun_adi, aciklama=@aciklama, kategori_yolu=@kategori_yolu, 
                                fiyat=@fiyat, stok=@stok, resim_1=@resim_1, resim_2=@resim_2, resim_3=@resim_3, resim_4=@resim_4, 
                                resim_5=@resim_5, resim_6=@resim_6, resim_7=@resim_7, resim_8=@resim_8, resim_9=@resim_9, resim_10=@resim_10, 
                                piyasa_fiyati=@piyasa_fiyati, barkod=@barkod, desi=@desi, renk=@renk, beden=@beden, en=@en, boy=@boy, 
                                yukseklik=@yukseklik, garanti_suresi=@garanti_suresi, garanti_tipi=@garanti_tipi, 
                                guncellenme_tarihi=@guncellenme_tarihi, marka=@marka 
                                WHERE urun_kodu=@urun_kodu AND kaynak_adi=@kaynak_adi";

                                // Update-then-insert: zero affected rows means no row exists for
                                // this code and source, so the same bound parameters are reused
                                // with the INSERT text. If several rows share the pair, the UPDATE
                                // changes all of them and no insert follows.
                                if (await productCmd.ExecuteNonQueryAsync() == 0)
                                {
                                    // The INSERT uses the same parameters as the UPDATE, including
                                    // the two keys that are already bound. A column added to one
                                    // statement must be bound once above and added to both
                                    // statements.
                                    productCmd.CommandText = @"INSERT INTO urun_tablosu (
                                    kaynak_adi, urun_kodu, kdv_orani, urun_adi, aciklama, kategori_yolu, fiyat, stok, 
                                    resim_1, resim_2, resim_3, resim_4, resim_5, resim_6, resim_7, resim_8, resim_9, resim_10, 
                                    piyasa_fiyati, barkod, desi, renk, beden, en, boy, yukseklik, garanti_suresi, garanti_tipi, guncellenme_tarihi, marka) 
                                    VALUES (@kaynak_adi, @urun_kodu, @kdv_orani, @urun_adi, @aciklama, @kategori_yolu, @fiyat, @stok, 
                                    @resim_1, @resim_2, @resim_3, @resim_4, @resim_5, @resim_6, @resim_7, @resim_8, @resim_9, @resim_10, 
                                    @piyasa_fiyati, @barkod, @desi, @renk, @beden, @en, @boy, @yukseklik, @garanti_suresi, @garanti_tipi, @guncellenme_tarihi, @marka)";
                                    // This runs only after a zero-row update, so each call adds at
                                    // most one row per product code and source.
                                    await productCmd.ExecuteNonQueryAsync();
                                }

                                // Varyantlar
                                if (p.Varyants != null)
                                {
                                    // Variants are stored only for products that passed the code
                                    // and name check. A null variant list stores nothing and
                                    // leaves any existing variant rows for the product unchanged.
                                    foreach (var varyant in p.Varyants)
                                    {
                                        // A variant without a barcode cannot be addressed by the
                                        // three-part key used below, so it is skipped entirely.
                                        if (string.IsNullOrWhiteSpace(varyant.VaryantBarkod))
                                            continue;

                                        // The variant command follows the same clear, bind, set
                                        // order as the product command.
                                        variantCmd.Parameters.Clear();
                                        // The parent's feed code, not a lock value, ties the
                                        // variant row to its product, which matches the key used
                                        // in urun_tablosu.
                                        variantCmd.Parameters.AddWithValue("@urun_kodu", p.UrunKodu);
                                        variantCmd.Parameters.AddWithValue("@kaynak_adi", kaynakAdi);
                                        variantCmd.Parameters.AddWithValue("@varyant_barkod", varyant.VaryantBarkod);
                                        // A null variant stock or price becomes empty text, not
                                        // '0' as for the parent product.
                                        variantCmd.Parameters.AddWithValue("@varyant_stok", varyant.VaryantStok ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_fiyat", varyant.VaryantFiyat ?? "");
                                        // Variant image columns receive the parent's final images
                                        // after lock overrides, not images of the variant itself.
                                        // Example: a lock on slot 3 of the product changes slot 3
                                        // of every variant of that product.
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_1", fR1 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_2", fR2 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_3", fR3 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_4", fR4 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_5", fR5 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_6", fR6 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_7", fR7 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_8", fR8 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_9", fR9 ?? "");
                                        variantCmd.Parameters.AddWithValue("@varyant_resim_10", fR10 ?? "");
                                        // Variants also receive the parent's final category path,
                                        // lock included.
                                        variantCmd.Parameters.AddWithValue("@kategori_yolu", fKategoriYolu ?? "");
                                        // Uses the same batch stamp as the product rows.
                                        variantCmd.Parameters.AddWithValue("@guncellenme_tarihi", currentTime);

                                        // Only the first option entry is stored, as two title and
                                        // value pairs; any further entries in Secenekler are
                                        // ignored. A null or empty list binds four empty strings,
                                        // so both statements still find every parameter they name.
                                        if (varyant.Secenekler != null && varyant.Secenekler.Count > 0)
                                        {
                                            // Index 0 is safe here because the count was checked
                                            // just above.
                                            var secenek = varyant.Secenekler[0];
                                            variantCmd.Parameters.AddWithValue("@varyant_basligi_1", secenek.Baslik1 ?? "");
                                            variantCmd.Parameters.AddWithValue("@varyant_degeri_1", secenek.Deger1 ?? "");
                                            variantCmd.Parameters.AddWithValue("@varyant_basligi_2", secenek.Baslik2 ?? "");
                                            variantCmd.Parameters.AddWithValue("@varyant_degeri_2", secenek.Deger2 ?? "");
                                        }
                                        else
                                        {
                                            // These empty bindings keep the parameter set
                                            // complete; leaving them out would make the statements
                                            // fail on the missing names.
                                            variantCmd.Parameters.AddWithValue("@varyant_basligi_1", "");
                                            variantCmd.Parameters.AddWithValue("@varyant_degeri_1", "");
                                            variantCmd.Parameters.AddWithValue("@varyant_basligi_2", "");
                                            variantCmd.Parameters.AddWithValue("@varyant_degeri_2", "");
                                        }

                                        // The variant key is urun_kodu, kaynak_adi and
                                        // varyant_barkod together, so the same barcode under
                                        // another product code is a separate row.
                                        variantCmd.CommandText = @"UPDATE urun_varyantlari SET 
                                        varyant_stok=@varyant_stok, varyant_fiyat=@varyant_fiyat, 
                                        varyant_resim_1=@varyant_resim_1, varyant_resim_2=@varyant_resim_2, varyant_resim_3=@varyant_resim_3, 
                                        varyant_resim_4=@varyant_resim_4, varyant_resim_5=@varyant_resim_5, varyant_resim_6=@varyant_resim_6, 
                                        varyant_resim_7=@varyant_resim_7, varyant_resim_8=@varyant_resim_8, varyant_resim_9=@varyant_resim_9, varyant_resim_10=@varyant_resim_10, 
                                        varyant_basligi_1=@varyant_basligi_1, varyant_degeri_1=@varyant_degeri_1, varyant_basligi_2=@varyant_basligi_2, varyant_degeri_2=@varyant_degeri_2, 
                                        guncellenme_tarihi=@guncellenme_tarihi, kategori_yolu=@kategori_yolu 
                                        WHERE urun_kodu=@urun_kodu AND kaynak_adi=@kaynak_adi AND varyant_barkod=@varyant_barkod";

                                        // As for products, zero updated rows leads to an insert
                                        // that reuses the values already bound.
                                        if (await variantCmd.ExecuteNonQueryAsync() == 0)
                                        {
                                            // The INSERT lists exactly the parameters bound above,
                                            // including the three key values.
                                            variantCmd.CommandText = @"INSERT INTO urun_varyantlari (
                                            urun_kodu, kaynak_adi, varyant_barkod, varyant_stok, varyant_fiyat, 
                                            varyant_resim_1, varyant_resim_2, varyant_resim_3, varyant_resim_4, varyant_resim_5, 
                                            varyant_resim_6, varyant_resim_7, varyant_resim_8, varyant_resim_9, varyant_resim_10, 
                                            varyant_basligi_1, varyant_degeri_1, varyant_basligi_2, varyant_degeri_2, guncellenme_tarihi, kategori_yolu) 
                                            VALUES (@urun_kodu, @kaynak_adi, @varyant_barkod, @varyant_stok, @varyant_fiyat, 
                                            @varyant_resim_1, @varyant_resim_2, @varyant_resim_3, @varyant_resim_4, @varyant_resim_5, 
                                            @varyant_resim_6, @varyant_resim_7, @varyant_resim_8, @varyant_resim_9, @varyant_resim_10, 
                                            @varyant_basligi_1, @varyant_degeri_1, @varyant_basligi_2, @varyant_degeri_2, @guncellenme_tarihi, @kategori_yolu)";
                                            // At most one variant row is inserted per product
                                            // code, source and barcode in this call.
                                            await variantCmd.ExecuteNonQueryAsync();
                                        }
                                    }
                                }
                            }
                        }

                                        // KodDegistir ayarlarını oku
                        var kodDegiskenAyarlari = new List<(
                            string platform,
                            string magaza,
                            string tedarikci,
                            string onKod,
                            string arkaKod,
                            string barkodTip,
                            bool varyantDegistir
                        )>();

                        // Code-change settings are read for rows whose tedarikci equals the source
                        // name, through the main connection and transaction. Each row read here
                        // starts one pass of the mapping phase below, in read order; no rows means
                        // that phase is skipped.
                        using (var cmdRead = new SQLiteCommand(@"
                SELECT
                    platform,
                    magaza,
                    tedarikci,
                    on_kod,
                    arka_kod,
                    rastgele_barkod_tipi,
                    varyant_barkod_degistir
                FROM kod_degistir_ayarlari
                WHERE tedarikci = @kaynakAdi", connKilit, transaction))
                        {
                            // Only the source name filters the settings, so several platforms or
                            // stores for the same source each produce their own pass.
                            cmdRead.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);

                            // This reader is synchronous inside an async method, like most of the
                            // lookups and inserts below, so the calling thread blocks while it
                            // runs.
                            using (var rdr = cmdRead.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // The variant mapping flag is true only for the text 'Evet' in
                                    // any letter case; NULL, empty or any other text leaves it
                                    // false.
                                    bool vb = false;
                                    string vbStr = rdr["varyant_barkod_degistir"] == DBNull.Value
                                        ? ""
                                        : rdr["varyant_barkod_degistir"].ToString();

                                    // The empty check before Equals is redundant with the
                                    // comparison, since an empty string never equals 'Evet'.
                                    if (!string.IsNullOrEmpty(vbStr) && vbStr.Equals("Evet", StringComparison.OrdinalIgnoreCase))
                                        vb = true;

                                    // Every NULL column becomes empty text, so later comparisons
                                    // and bindings never see DBNull. An empty platform matches
                                    // none of the dedicated branches and uses the main-database
                                    // fallback.
                                    kodDegiskenAyarlari.Add((
                                        rdr["platform"] == DBNull.Value ? "" : rdr["platform"].ToString(),
                                        rdr["magaza"] == DBNull.Value ? "" : rdr["magaza"].ToString(),
                                        rdr["tedarikci"] == DBNull.Value ? "" : rdr["tedarikci"].ToString(),
                                        rdr["on_kod"] == DBNull.Value ? "" : rdr["on_kod"].ToString(),
                                        rdr["arka_kod"] == DBNull.Value ? "" : rdr["arka_kod"].ToString(),
                                        rdr["rastgele_barkod_tipi"] == DBNull.Value ? "" : rdr["rastgele_barkod_tipi"].ToString(),
                                        vb
                                    ));
                                }
                            }
                        }

                        // XML tarafındaki urun_kodu ve varyant (barkod) hashset'leri
                        var xmlProductCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Both batch sets compare case-insensitively, in the same way as the
                        // database sets they are checked against.
                        var xmlVariantCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // XML'den gelen tüm ProductDto + Varyantlardan topla
                        foreach (var p in products)
                        {
                            // Unlike the storage loop, this loop skips null products and collects
                            // codes without looking at the name, so a product that was not stored
                            // because of a blank name still counts as present.
                            if (p != null && !string.IsNullOrWhiteSpace(p.UrunKodu))
                                xmlProductCodes.Add(p.UrunKodu);

                            // Variant barcodes are collected from every product in the batch, even
                            // when the product itself was not stored.
                            if (p != null && p.Varyants != null)
                            {
                                foreach (var v in p.Varyants)
                                {
                                    // Null variants and blank barcodes are left out, the same rule
                                    // the variant storage loop uses.
                                    if (v != null && !string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                        xmlVariantCodes.Add(v.VaryantBarkod);
                                }
                            }
                        }

                        // DB'den tipine gore ayiriyoruz
                        // urun_tablosu: SADECE urun_kodu
                        var dbProductCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // This query runs in the same transaction after the upserts, so its result
                        // includes rows inserted a moment ago. Those codes are in the batch set
                        // too, so only stored codes absent from the feed remain after the
                        // comparison.
                        using (var cmdProd = new SQLiteCommand(
                            "SELECT DISTINCT urun_kodu FROM urun_tablosu WHERE kaynak_adi = @k AND IFNULL(urun_kodu,'')<>'';",
                            connKilit, transaction))
                        {
                            // Filtering by source keeps codes stored for other sources out of the
                            // missing list.
                            cmdProd.Parameters.AddWithValue("@k", kaynakAdi);
                            using (var r1 = cmdProd.ExecuteReader())
                            {
                                while (r1.Read())
                                {
                                    // These null and empty checks repeat the SQL filter on the
                                    // same column.
                                    var val = r1.IsDBNull(0) ? "" : r1.GetString(0);
                                    // The case-insensitive set merges stored codes that differ
                                    // only in case, so 'a1' and 'A1' under one source count once.
                                    if (!string.IsNullOrEmpty(val)) dbProductCodes.Add(val);
                                }
                            }
                        }

                        // urun_varyantlari: SADECE varyant_barkod
                        var dbVariantCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Variant barcodes for this source are collected across all products, so a
                        // stored barcode counts as missing only if no product in the batch carries
                        // it.
                        using (var cmdVar = new SQLiteCommand(
                            "SELECT DISTINCT varyant_barkod FROM urun_varyantlari WHERE kaynak_adi = @k AND IFNULL(varyant_barkod,'')<>'';",
                            connKilit, transaction))
                        {
                            // The same source filter as for products applies.
                            cmdVar.Parameters.AddWithValue("@k", kaynakAdi);
                            using (var r2 = cmdVar.ExecuteReader())
                            {
                                while (r2.Read())
                                {
                                    var val = r2.IsDBNull(0) ? "" : r2.GetString(0);
                                    // As with product codes, barcodes that differ only in case
                                    // collapse into one entry.
                                    if (!string.IsNullOrEmpty(val)) dbVariantCodes.Add(val);
                                }
                            }
                        }

                        // XML'de olmayıp sadece DB'de olan kayıtlar
                        var missingProductCodes = new List<string>();
                        // Set difference of database minus batch, compared case-insensitively.
                        // Example: stored {'A1','B2','C3'} and batch {'a1','B2'} give missing
                        // ['C3']. With an empty batch every stored code of the source is missing,
                        // so a random-type setting would map all of them. The list follows the
                        // set's unsorted order.
                        foreach (var dbCode in dbProductCodes)
                            if (!xmlProductCodes.Contains(dbCode))
                                missingProductCodes.Add(dbCode);

                        // The missing variant list is built the same way and is used only when a
                        // setting also has its variant flag on.
                        var missingVariantCodes = new List<string>();
                        foreach (var dbCode in dbVariantCodes)
                            if (!xmlVariantCodes.Contains(dbCode))
                                missingVariantCodes.Add(dbCode);

                        // Yardımcı: barkod tipi RASTGELE mi?
                        Func<string, bool> IsRandom = (tip) =>
                        {
                            // Only three type names, compared case-insensitively, count as random.
                            // Any other text, including empty, makes every insert below skip, so a
                            // pass with such a setting only runs lookups and writes no mapping.
                            return !string.IsNullOrEmpty(tip) &&
                                   (tip.Equals("Sadece Rakam", StringComparison.OrdinalIgnoreCase) ||
                                    tip.Equals("Sadece Harf", StringComparison.OrdinalIgnoreCase) ||
                                    tip.Equals("Harf ve Rakam", StringComparison.OrdinalIgnoreCase));
                        };

                        // Kod değiştirme ayarı varsa “eksik kodlar” + normal kayıt
                        if (kodDegiskenAyarlari.Count > 0)
                        {
                            // The lookup and insert commands on the main connection are created
                            // once for all settings, even when every setting goes to a dedicated
                            // file; only the fallback branch at the end uses them.
                            using (var cmdCheckYkod = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p
  AND magaza   = @m
  AND tedarikci= @t
  AND urun_kodu= @u
LIMIT 1", connKilit, transaction))
                            using (var cmdInsertYkod = new SQLiteCommand(@"
INSERT INTO yeni_urun_kodlari
    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
VALUES
    (@p, @m, @t, @u, @yeni)", connKilit, transaction))
                            foreach (var ayar in kodDegiskenAyarlari)
                            {
                                // The reader already turned NULL into empty text, so these copies
                                // are non-null either way; the allocator closure below captures
                                // them.
                                string platformVal = ayar.platform ?? "";
                                string magazaVal = ayar.magaza ?? "";
                                string tedarikciVal = ayar.tedarikci ?? "";
                                string onKodVal = ayar.onKod ?? "";
                                string arkaKodVal = ayar.arkaKod ?? "";
                                string barkodTipVal = ayar.barkodTip ?? "";
                                // When this flag is false, variant barcodes are neither looked up
                                // nor mapped in any branch, whether they come from the batch or
                                // are missing from it.
                                bool varyantDegistir = ayar.varyantDegistir;

                                // Yeni kod üretme işlevi (13 hane)
                                Func<SQLiteConnection, SQLiteTransaction, string> AllocateNewCode =
                                    (c, t) =>
                                    {
                                        // The allocator is a closure over this setting's prefix,
                                        // suffix, type and key values and is rebuilt for each
                                        // setting. It takes the connection and transaction as
                                        // arguments, so its uniqueness check runs against
                                        // whichever database the branch writes to, inside that
                                        // branch's open transaction, where codes inserted earlier
                                        // in the same pass are visible.
                                        string result = "";
                                        // 'Sadece Rakam' passes the flags (true, false) and
                                        // 'Sadece Harf' passes (false, true); every other type
                                        // takes the mixed (true, true) path. Each call to the
                                        // allocator is guarded by IsRandom, so in practice the
                                        // mixed path serves 'Harf ve Rakam'.
                                        if (barkodTipVal.Equals("Sadece Rakam", StringComparison.OrdinalIgnoreCase))
                                        {
                                            do
                                            {
                                                // 13 is the first argument to the generator. The
                                                // candidate is prefix + generated part + suffix; for
                                                // example, prefix 'AB' and suffix 'Z' around a
                                                // generated part G give 'AB' + G + 'Z', so the final
                                                // length also depends on both settings.
                                                string randomPart = GenerateRandomCodeRange(13, true, false);
                                                // The do-while draws a new candidate whenever
                                                // ProductCodeExists reports it for this platform,
                                                // store and supplier. There is no attempt counter,
                                                // so the loop repeats until a candidate is reported
                                                // free.
                                                result = onKodVal + randomPart + arkaKodVal;
                                            } while (ProductCodeExists(c, t, platformVal, magazaVal, tedarikciVal, result));
                                        }
                                        else if (barkodTipVal.Equals("Sadece Harf", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The letter-only path builds and checks candidates
                                            // the same way; only the generator flags differ.
                                            do
                                            {
                                                string randomPart = GenerateRandomCodeRange(13, false, true);
                                                result = onKodVal + randomPart + arkaKodVal;
                                            } while (ProductCodeExists(c, t, platformVal, magazaVal, tedarikciVal, result));
                                        }
                                        else
                                        {
                                            // This path also handles any unexpected type text, but
                                            // the IsRandom guards mean it runs only for the mixed
                                            // type.
                                            do
                                            {
                                                string randomPart = GenerateRandomCodeRange(13, true, true);
                                                result = onKodVal + randomPart + arkaKodVal;
                                            } while (ProductCodeExists(c, t, platformVal, magazaVal, tedarikciVal, result));
                                        }

                                        // result is always set by one of the three do-while loops
                                        // before it is returned.
                                        return result;
                                    };

                                // =====================================================
                                //                   HEPSIBURADA (ÖZEL MODE)
                                // =====================================================
                                if (platformVal.Equals("Hepsiburada", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This platform keeps its mappings in its own fixed file,
                                    // opened with WAL journaling and a BusyTimeout of 60000, so a
                                    // lock held by another connection is waited on instead of
                                    // failing at once. The platform match is case-insensitive. The
                                    // file is opened again for each setting row that names this
                                    // platform. This branch runs no CREATE statement, so the file
                                    // must already contain yeni_urun_kodlari.
                                    using (var cnHB = new SQLiteConnection("Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        // The synchronous Open blocks the calling thread; the
                                        // dedicated branches use synchronous calls throughout.
                                        cnHB.Open();
                                        // A separate transaction on this file. The lookup and
                                        // insert commands are bound to it, so each lookup sees
                                        // mappings inserted earlier in this pass, and nothing here
                                        // touches the main transaction.
                                        using (var txHB = cnHB.BeginTransaction())
                                        using (var cmdCheckYkodHB = new SQLiteCommand(@"
                SELECT yeni_urun_kodu
                FROM yeni_urun_kodlari
                WHERE platform = @p
                  AND magaza   = @m
                  AND tedarikci= @t
                  AND urun_kodu= @u
                LIMIT 1", cnHB, txHB))
                                        using (var cmdInsertYkodHB = new SQLiteCommand(@"
                INSERT INTO yeni_urun_kodlari
                    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
                VALUES
                    (@p, @m, @t, @u, @yeni)", cnHB, txHB))
                                        {
                                            // The random-type decision is made once per setting
                                            // and gates every insert in this branch.
                                            bool isRandomTypeHB = IsRandom(barkodTipVal);

                                            // 1) Ürün barkodu (As-Is / Rastgele)
                                            foreach (var product in products)
                                            {
                                                // Batch product codes are looked up first. A null
                                                // code is looked up as '', but it cannot receive a
                                                // mapping because the insert also requires a
                                                // non-blank code.
                                                cmdCheckYkodHB.Parameters.Clear();
                                                cmdCheckYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckYkodHB.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // ExecuteScalar gives null when no row matches and
                                                // DBNull when the stored column is NULL; either of
                                                // these, or empty text, means no usable mapping yet.
                                                // This method never updates a stored mapping, so a
                                                // code keeps the first value generated for it.
                                                object existingYkodHB = cmdCheckYkodHB.ExecuteScalar();
                                                if ((existingYkodHB == null || existingYkodHB == DBNull.Value || string.IsNullOrEmpty(existingYkodHB.ToString()))
                                                    && isRandomTypeHB
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // A code repeated in the batch is mapped once per
                                                    // pass: its second lookup finds the row that this
                                                    // insert added in the same transaction.
                                                    string newCodeHB = AllocateNewCode(cnHB, txHB);
                                                    cmdInsertYkodHB.Parameters.Clear();
                                                    cmdInsertYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertYkodHB.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertYkodHB.Parameters.AddWithValue("@yeni", newCodeHB);
                                                    // Mappings are keyed by platform, store, supplier
                                                    // and original code; the new code goes into
                                                    // yeni_urun_kodu.
                                                    cmdInsertYkodHB.ExecuteNonQuery();
                                                }

                                                // Varyantlar: SADECE varyant_barkod
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    // Variant barcodes share the urun_kodu column of the
                                                    // mapping table with product codes under the same
                                                    // platform, store and supplier. A barcode equal to
                                                    // an already mapped product code finds that mapping
                                                    // and gets none of its own.
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        // Blank barcodes are skipped before the lookup, so
                                                        // the variant insert needs no separate blank check.
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckYkodHB.Parameters.Clear();
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // Same null, DBNull and empty test as for product
                                                        // codes.
                                                        object exVarBarHB = cmdCheckYkodHB.ExecuteScalar();
                                                        if ((exVarBarHB == null || exVarBarHB == DBNull.Value || string.IsNullOrEmpty(exVarBarHB.ToString()))
                                                            && isRandomTypeHB)
                                                        {
                                                            // Variant allocations use the same prefix, suffix
                                                            // and type as product codes, so both kinds are drawn
                                                            // from one pool and checked by the same existence
                                                            // test.
                                                            string newCodeHB = AllocateNewCode(cnHB, txHB);
                                                            cmdInsertYkodHB.Parameters.Clear();
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@yeni", newCodeHB);
                                                            cmdInsertYkodHB.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // 2) DB'den gelen eksik ürün kodları
                                            if (isRandomTypeHB)
                                            {
                                                // Codes stored for this source but absent from the
                                                // feed also get a mapping when they have none, so a
                                                // product dropped from the feed still has a
                                                // generated code. This step and the next run only
                                                // for a random type.
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckYkodHB.Parameters.Clear();
                                                    cmdCheckYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkodHB.Parameters.AddWithValue("@u", missingCode);

                                                    // A stored code that already has a mapping is left
                                                    // as it is; only unmapped codes reach the insert.
                                                    object ex = cmdCheckYkodHB.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodeHB = AllocateNewCode(cnHB, txHB);
                                                        cmdInsertYkodHB.Parameters.Clear();
                                                        cmdInsertYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkodHB.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertYkodHB.Parameters.AddWithValue("@yeni", newCodeHB);
                                                        cmdInsertYkodHB.ExecuteNonQuery();
                                                    }
                                                }

                                                // 3) DB'den gelen eksik varyant barkodları
                                                if (varyantDegistir)
                                                {
                                                    // Missing variant barcodes are mapped only when the
                                                    // variant flag is also on, matching the batch
                                                    // variant step above.
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckYkodHB.Parameters.Clear();
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodHB.Parameters.AddWithValue("@u", missingCode);

                                                        object ex = cmdCheckYkodHB.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeHB = AllocateNewCode(cnHB, txHB);
                                                            cmdInsertYkodHB.Parameters.Clear();
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertYkodHB.Parameters.AddWithValue("@yeni", newCodeHB);
                                                            cmdInsertYkodHB.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // This commits the file's mappings independently of
                                            // the main transaction, so they persist even if a
                                            // later step throws and the main writes are rolled
                                            // back. An exception before this line disposes txHB
                                            // uncommitted, which discards this pass's mappings in
                                            // this file.
                                            txHB.Commit();
                                        }
                                    }
                                }
                                // =====================================================
                                //                   PTT AVM (ÖZEL MODE)
                                // =====================================================
                                else if (platformVal.Equals("Ptt Avm", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This branch follows the same pattern with its own fixed
                                    // file, again matched case-insensitively and again without
                                    // creating the mapping table. Two setting rows for this
                                    // platform with different stores use the same file but
                                    // different keys, so each store gets its own mappings.
                                    using (var cnPtt = new SQLiteConnection("Data Source=pttavm.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        // The file is opened and closed for each matching setting,
                                        // so no connection to it stays open between passes.
                                        cnPtt.Open();
                                        // The transaction, lookup and insert commands are bound
                                        // together as in the previous branch, so lookups see this
                                        // pass's inserts.
                                        using (var txPtt = cnPtt.BeginTransaction())
                                        using (var cmdCheckYkodPtt = new SQLiteCommand(@"
                SELECT yeni_urun_kodu
                FROM yeni_urun_kodlari
                WHERE platform = @p
                  AND magaza   = @m
                  AND tedarikci= @t
                  AND urun_kodu= @u
                LIMIT 1", cnPtt, txPtt))
                                        using (var cmdInsertYkodPtt = new SQLiteCommand(@"
                INSERT INTO yeni_urun_kodlari
                    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
                VALUES
                    (@p, @m, @t, @u, @yeni)", cnPtt, txPtt))
                                        {
                                            // Example: type 'Sadece Rakam' with the variant flag
                                            // off maps batch codes and missing product codes but
                                            // no variant barcodes.
                                            bool isRandomTypePtt = IsRandom(barkodTipVal);

                                            // In this loop each product's code is handled before
                                            // that product's variants, so allocations alternate
                                            // between product codes and barcodes in batch order.
                                            foreach (var product in products)
                                            {
                                                cmdCheckYkodPtt.Parameters.Clear();
                                                cmdCheckYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckYkodPtt.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // A stored mapping found here stops allocation for
                                                // this product code in this pass.
                                                object existingYkodPtt = cmdCheckYkodPtt.ExecuteScalar();
                                                if ((existingYkodPtt == null || existingYkodPtt == DBNull.Value || string.IsNullOrEmpty(existingYkodPtt.ToString()))
                                                    && isRandomTypePtt
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // The allocator receives this file's connection and
                                                    // transaction, so the uniqueness check asks about
                                                    // this file, not the main database.
                                                    string newCodePtt = AllocateNewCode(cnPtt, txPtt);
                                                    cmdInsertYkodPtt.Parameters.Clear();
                                                    cmdInsertYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertYkodPtt.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertYkodPtt.Parameters.AddWithValue("@yeni", newCodePtt);
                                                    cmdInsertYkodPtt.ExecuteNonQuery();
                                                }

                                                // With the flag on, every non-blank barcode is
                                                // looked up, even for a non-random type, but only a
                                                // random type inserts.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckYkodPtt.Parameters.Clear();
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // A barcode that already has a stored mapping keeps
                                                        // it; the lookup alone decides whether a new one is
                                                        // needed.
                                                        object exVarBarPtt = cmdCheckYkodPtt.ExecuteScalar();
                                                        if ((exVarBarPtt == null || exVarBarPtt == DBNull.Value || string.IsNullOrEmpty(exVarBarPtt.ToString()))
                                                            && isRandomTypePtt)
                                                        {
                                                            string newCodePtt = AllocateNewCode(cnPtt, txPtt);
                                                            cmdInsertYkodPtt.Parameters.Clear();
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@yeni", newCodePtt);
                                                            cmdInsertYkodPtt.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Example: two stored codes missing from the feed, one
                                            // already mapped and one not, lead to exactly one
                                            // insert here.
                                            if (isRandomTypePtt)
                                            {
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckYkodPtt.Parameters.Clear();
                                                    cmdCheckYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkodPtt.Parameters.AddWithValue("@u", missingCode);

                                                    // This lookup uses the missing code exactly as the
                                                    // database returned it, which can differ in case
                                                    // from a similar batch code.
                                                    object ex = cmdCheckYkodPtt.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodePtt = AllocateNewCode(cnPtt, txPtt);
                                                        cmdInsertYkodPtt.Parameters.Clear();
                                                        cmdInsertYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkodPtt.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertYkodPtt.Parameters.AddWithValue("@yeni", newCodePtt);
                                                        cmdInsertYkodPtt.ExecuteNonQuery();
                                                    }
                                                }

                                                // Nested inside the random-type check, so both
                                                // conditions are needed, as in the main-database
                                                // fallback.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckYkodPtt.Parameters.Clear();
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodPtt.Parameters.AddWithValue("@u", missingCode);

                                                        // Same lookup-before-insert rule for missing
                                                        // barcodes.
                                                        object ex = cmdCheckYkodPtt.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodePtt = AllocateNewCode(cnPtt, txPtt);
                                                            cmdInsertYkodPtt.Parameters.Clear();
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertYkodPtt.Parameters.AddWithValue("@yeni", newCodePtt);
                                                            cmdInsertYkodPtt.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Each platform file commits before the next setting
                                            // is processed, and the main database commits only
                                            // after all settings. A failure in a later setting
                                            // therefore leaves earlier platform commits in place.
                                            txPtt.Commit();
                                        }
                                    }
                                }
                                // =====================================================
                                //                   PAZARAMA (ÖZEL MODE)
                                // =====================================================
                                else if (platformVal.Equals("Pazarama", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Another fixed file with the same routing and the same
                                    // case-insensitive match; like the two branches above, it
                                    // relies on the mapping table already existing in the file.
                                    using (var cnPz = new SQLiteConnection("Data Source=pazarama.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        // Opened synchronously inside the async method, as in the
                                        // other dedicated branches.
                                        cnPz.Open();
                                        // The transaction and its two commands share one using
                                        // chain, so they are disposed in reverse order when the
                                        // block ends, after the commit or during an exception.
                                        using (var txPz = cnPz.BeginTransaction())
                                        using (var cmdCheckYkodPz = new SQLiteCommand(@"
                SELECT yeni_urun_kodu
                FROM yeni_urun_kodlari
                WHERE platform = @p
                  AND magaza   = @m
                  AND tedarikci= @t
                  AND urun_kodu= @u
                LIMIT 1", cnPz, txPz))
                                        using (var cmdInsertYkodPz = new SQLiteCommand(@"
                INSERT INTO yeni_urun_kodlari
                    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
                VALUES
                    (@p, @m, @t, @u, @yeni)", cnPz, txPz))
                                        {
                                            // With a non-random type, this whole branch runs
                                            // lookups only and commits an empty transaction.
                                            bool isRandomTypePz = IsRandom(barkodTipVal);

                                            // Products are visited in batch order, so allocation
                                            // order follows the feed.
                                            foreach (var product in products)
                                            {
                                                cmdCheckYkodPz.Parameters.Clear();
                                                cmdCheckYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckYkodPz.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // Store (magaza) is part of every lookup key, so the
                                                // same code mapped for another store does not count
                                                // as mapped here.
                                                object existingYkodPz = cmdCheckYkodPz.ExecuteScalar();
                                                if ((existingYkodPz == null || existingYkodPz == DBNull.Value || string.IsNullOrEmpty(existingYkodPz.ToString()))
                                                    && isRandomTypePz
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // Example: a batch of three products, one with a
                                                    // stored mapping and one with a blank code, leads to
                                                    // one allocation and one insert.
                                                    string newCodePz = AllocateNewCode(cnPz, txPz);
                                                    cmdInsertYkodPz.Parameters.Clear();
                                                    cmdInsertYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertYkodPz.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertYkodPz.Parameters.AddWithValue("@yeni", newCodePz);
                                                    cmdInsertYkodPz.ExecuteNonQuery();
                                                }

                                                // Variant lookups run only when the flag is on and
                                                // the product has a variant list.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckYkodPz.Parameters.Clear();
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // For a barcode, the only difference from the
                                                        // product check is the missing blank test, since
                                                        // blank barcodes were skipped above.
                                                        object exVarBarPz = cmdCheckYkodPz.ExecuteScalar();
                                                        if ((exVarBarPz == null || exVarBarPz == DBNull.Value || string.IsNullOrEmpty(exVarBarPz.ToString()))
                                                            && isRandomTypePz)
                                                        {
                                                            string newCodePz = AllocateNewCode(cnPz, txPz);
                                                            cmdInsertYkodPz.Parameters.Clear();
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@yeni", newCodePz);
                                                            cmdInsertYkodPz.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Missing stored codes get mappings only for a random
                                            // type, matching the batch steps of this branch.
                                            if (isRandomTypePz)
                                            {
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckYkodPz.Parameters.Clear();
                                                    cmdCheckYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkodPz.Parameters.AddWithValue("@u", missingCode);

                                                    // Any stored mapping, even one created by an earlier
                                                    // run, counts as present.
                                                    object ex = cmdCheckYkodPz.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodePz = AllocateNewCode(cnPz, txPz);
                                                        cmdInsertYkodPz.Parameters.Clear();
                                                        cmdInsertYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkodPz.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertYkodPz.Parameters.AddWithValue("@yeni", newCodePz);
                                                        cmdInsertYkodPz.ExecuteNonQuery();
                                                    }
                                                }

                                                // Barcodes stored for the source but missing from
                                                // the feed are mapped only with the variant flag on.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckYkodPz.Parameters.Clear();
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodPz.Parameters.AddWithValue("@u", missingCode);

                                                        // The mapping table key is the same for barcodes and
                                                        // codes, so a missing barcode equal to a code mapped
                                                        // earlier in this pass is skipped.
                                                        object ex = cmdCheckYkodPz.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodePz = AllocateNewCode(cnPz, txPz);
                                                            cmdInsertYkodPz.Parameters.Clear();
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertYkodPz.Parameters.AddWithValue("@yeni", newCodePz);
                                                            cmdInsertYkodPz.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Commits this file's pass separately; the main
                                            // transaction is still open at this point.
                                            txPz.Commit();
                                        }
                                    }
                                }
                                // =====================================================
                                //                   N11 (ÖZEL MODE)
                                // =====================================================
                                else if (platformVal.Equals("N11", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Another fixed file, matched case-insensitively, with the
                                    // same steps; the table is not created here either.
                                    using (var cnN11 = new SQLiteConnection("Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        // A new connection for each matching setting, so
                                        // consecutive settings for this platform see each other's
                                        // committed mappings.
                                        cnN11.Open();
                                        // Lookups and inserts share this transaction, so a
                                        // candidate accepted earlier in the pass is visible to
                                        // later uniqueness checks in the same file.
                                        using (var txN11 = cnN11.BeginTransaction())
                                        using (var cmdCheckYkodN = new SQLiteCommand(@"
                SELECT yeni_urun_kodu
                FROM yeni_urun_kodlari
                WHERE platform = @p
                  AND magaza   = @m
                  AND tedarikci= @t
                  AND urun_kodu= @u
                LIMIT 1", cnN11, txN11))
                                        using (var cmdInsertYkodN = new SQLiteCommand(@"
                INSERT INTO yeni_urun_kodlari
                    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
                VALUES
                    (@p, @m, @t, @u, @yeni)", cnN11, txN11))
                                        {
                                            // Type comparison uses the setting's type text after
                                            // NULL was turned into ''.
                                            bool isRandomTypeN = IsRandom(barkodTipVal);

                                            // Each product with a non-blank code is looked up once
                                            // per setting.
                                            foreach (var product in products)
                                            {
                                                cmdCheckYkodN.Parameters.Clear();
                                                cmdCheckYkodN.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckYkodN.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // A NULL or empty stored value counts the same as no
                                                // row.
                                                object existingYkodN = cmdCheckYkodN.ExecuteScalar();
                                                if ((existingYkodN == null || existingYkodN == DBNull.Value || string.IsNullOrEmpty(existingYkodN.ToString()))
                                                    && isRandomTypeN
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // Example: prefix '' and suffix '' store the
                                                    // generated part alone as the new code.
                                                    string newCodeN = AllocateNewCode(cnN11, txN11);
                                                    cmdInsertYkodN.Parameters.Clear();
                                                    cmdInsertYkodN.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertYkodN.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertYkodN.Parameters.AddWithValue("@yeni", newCodeN);
                                                    cmdInsertYkodN.ExecuteNonQuery();
                                                }

                                                // Variants are visited right after their product,
                                                // inside the same batch loop.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckYkodN.Parameters.Clear();
                                                        cmdCheckYkodN.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // The result of this lookup decides on its own
                                                        // whether a barcode needs a mapping.
                                                        object exVarBarN = cmdCheckYkodN.ExecuteScalar();
                                                        if ((exVarBarN == null || exVarBarN == DBNull.Value || string.IsNullOrEmpty(exVarBarN.ToString()))
                                                            && isRandomTypeN)
                                                        {
                                                            // Barcode allocations go through the same existence
                                                            // check as product codes.
                                                            string newCodeN = AllocateNewCode(cnN11, txN11);
                                                            cmdInsertYkodN.Parameters.Clear();
                                                            cmdInsertYkodN.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@yeni", newCodeN);
                                                            cmdInsertYkodN.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Missing codes come from the main database sets built
                                            // earlier, so this file is only written to, never
                                            // searched, for them.
                                            if (isRandomTypeN)
                                            {
                                                // Each missing code is handled at most once, since
                                                // the list came from a set.
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckYkodN.Parameters.Clear();
                                                    cmdCheckYkodN.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkodN.Parameters.AddWithValue("@u", missingCode);

                                                    // A missing code that was mapped in an earlier run
                                                    // keeps that mapping.
                                                    object ex = cmdCheckYkodN.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        // Example: missing ['C3'] with no stored mapping
                                                        // adds one row for 'C3' with a fresh code.
                                                        string newCodeN = AllocateNewCode(cnN11, txN11);
                                                        cmdInsertYkodN.Parameters.Clear();
                                                        cmdInsertYkodN.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkodN.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertYkodN.Parameters.AddWithValue("@yeni", newCodeN);
                                                        cmdInsertYkodN.ExecuteNonQuery();
                                                    }
                                                }

                                                // Both the random type and the variant flag are
                                                // needed for this step.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckYkodN.Parameters.Clear();
                                                        cmdCheckYkodN.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodN.Parameters.AddWithValue("@u", missingCode);

                                                        // Same empty-or-absent test as in every other lookup
                                                        // of this branch.
                                                        object ex = cmdCheckYkodN.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeN = AllocateNewCode(cnN11, txN11);
                                                            cmdInsertYkodN.Parameters.Clear();
                                                            cmdInsertYkodN.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertYkodN.Parameters.AddWithValue("@yeni", newCodeN);
                                                            cmdInsertYkodN.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // This commit is separate from the main transaction
                                            // and from every other platform file.
                                            txN11.Commit();
                                        }
                                    }
                                }
                                // =====================================================
                                //                   IDEFIX (ÖZEL MODE)
                                // =====================================================
                                else if (platformVal.Equals("İdefix", StringComparison.Ordinal))
                                {
                                    using (var cnIdx = new SQLiteConnection("Data Source=idefix.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        // The file is opened before the table check, so a missing
                                        // file is created by SQLite at this path.
                                        cnIdx.Open();

                                        // From this branch on, the mapping table is created if
                                        // absent, with a primary key on platform, magaza,
                                        // tedarikci and urun_kodu. That key rejects a second row
                                        // for the same four values, which is why each insert below
                                        // is preceded by a lookup of the same values.
                                        using (var cmdTbl = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", cnIdx))
                                        {
                                            // The table statement runs outside the transaction, as
                                            // its own statement, before BeginTransaction.
                                            cmdTbl.ExecuteNonQuery();
                                        }

                                        // The transaction starts only after the table exists, so
                                        // the lookups below cannot fail on a missing table.
                                        using (var txIdx = cnIdx.BeginTransaction())
                                        using (var cmdCheckYkodIdx = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p
  AND magaza   = @m
  AND tedarikci= @t
  AND urun_kodu= @u
LIMIT 1", cnIdx, txIdx))
                                        using (var cmdInsertYkodIdx = new SQLiteCommand(@"
INSERT INTO yeni_urun_kodlari
    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
VALUES
    (@p, @m, @t, @u, @yeni)", cnIdx, txIdx))
                                        {
                                            // The random-type flag for this branch is evaluated
                                            // once, as in the others.
                                            bool isRandomTypeIdx = IsRandom(barkodTipVal);

                                            // XML ürün kodları + varyant barkodları
                                            foreach (var product in products)
                                            {
                                                // Trace: with a random type and the variant flag on,
                                                // a product 'P1' with barcodes 'B1' and 'B2' and no
                                                // stored mappings gets three inserts in the order
                                                // P1, B1, B2.
                                                cmdCheckYkodIdx.Parameters.Clear();
                                                cmdCheckYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckYkodIdx.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // A product code already mapped in this file is left
                                                // unchanged.
                                                object existingYkodIdx = cmdCheckYkodIdx.ExecuteScalar();
                                                if ((existingYkodIdx == null || existingYkodIdx == DBNull.Value || string.IsNullOrEmpty(existingYkodIdx.ToString()))
                                                    && isRandomTypeIdx
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // The uniqueness check runs against this file inside
                                                    // txIdx.
                                                    string newCodeIdx = AllocateNewCode(cnIdx, txIdx);
                                                    cmdInsertYkodIdx.Parameters.Clear();
                                                    cmdInsertYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertYkodIdx.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertYkodIdx.Parameters.AddWithValue("@yeni", newCodeIdx);
                                                    cmdInsertYkodIdx.ExecuteNonQuery();
                                                }

                                                // Variants are handled inside the product loop, as
                                                // in the other dedicated branches.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckYkodIdx.Parameters.Clear();
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // Same lookup rule for barcodes.
                                                        object exVar = cmdCheckYkodIdx.ExecuteScalar();
                                                        if ((exVar == null || exVar == DBNull.Value || string.IsNullOrEmpty(exVar.ToString()))
                                                            && isRandomTypeIdx)
                                                        {
                                                            string newCodeIdx = AllocateNewCode(cnIdx, txIdx);
                                                            cmdInsertYkodIdx.Parameters.Clear();
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@yeni", newCodeIdx);
                                                            cmdInsertYkodIdx.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // DB'den gelen eksik ürün kodları
                                            if (isRandomTypeIdx)
                                            {
                                                // Missing product codes are mapped only for a random
                                                // type.
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckYkodIdx.Parameters.Clear();
                                                    cmdCheckYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkodIdx.Parameters.AddWithValue("@u", missingCode);

                                                    // A stored mapping found here stops allocation for
                                                    // this code.
                                                    object ex = cmdCheckYkodIdx.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodeIdx = AllocateNewCode(cnIdx, txIdx);
                                                        cmdInsertYkodIdx.Parameters.Clear();
                                                        cmdInsertYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkodIdx.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertYkodIdx.Parameters.AddWithValue("@yeni", newCodeIdx);
                                                        cmdInsertYkodIdx.ExecuteNonQuery();
                                                    }
                                                }

                                                // DB'den gelen eksik varyant barkodları
                                                if (varyantDegistir)
                                                {
                                                    // Missing barcodes also need the variant flag.
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckYkodIdx.Parameters.Clear();
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckYkodIdx.Parameters.AddWithValue("@u", missingCode);

                                                        object ex = cmdCheckYkodIdx.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeIdx = AllocateNewCode(cnIdx, txIdx);
                                                            cmdInsertYkodIdx.Parameters.Clear();
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertYkodIdx.Parameters.AddWithValue("@yeni", newCodeIdx);
                                                            cmdInsertYkodIdx.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Commits this file's mappings; the rows persist even
                                            // if the main transaction is later rolled back.
                                            txIdx.Commit();
                                        }
                                    }
                                }
                                else if (platformVal.Equals("ÇiçekSepeti", StringComparison.Ordinal))
                                {
                                    // Ordinal match again: only the exact spelling and letter case
                                    // of the literal, including its non-ASCII letters, route here.
                                    // The file gets the same table creation and the same steps.
                                    using (var cnCs = new SQLiteConnection("Data Source=ciceksepeti.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        cnCs.Open();

                                        // The same primary key as in the previous branch guards
                                        // against duplicate keys.
                                        using (var cmdTbl = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", cnCs))
                                        {
                                            cmdTbl.ExecuteNonQuery();
                                        }

                                        // The transaction begins after the table statement has
                                        // run.
                                        using (var txCs = cnCs.BeginTransaction())
                                        using (var cmdCheckCs = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p
  AND magaza   = @m
  AND tedarikci= @t
  AND urun_kodu= @u
LIMIT 1", cnCs, txCs))
                                        using (var cmdInsertCs = new SQLiteCommand(@"
INSERT INTO yeni_urun_kodlari
    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
VALUES
    (@p, @m, @t, @u, @yeni)", cnCs, txCs))
                                        {
                                            // A non-random type turns this branch into lookups
                                            // only.
                                            bool isRandomTypeCs = IsRandom(barkodTipVal);

                                            // Products are handled in batch order, each followed
                                            // by its variants.
                                            foreach (var product in products)
                                            {
                                                cmdCheckCs.Parameters.Clear();
                                                cmdCheckCs.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckCs.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckCs.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // The stored mapping for this code, if present and
                                                // non-empty, is kept.
                                                object existingYkodCs = cmdCheckCs.ExecuteScalar();
                                                if ((existingYkodCs == null || existingYkodCs == DBNull.Value || string.IsNullOrEmpty(existingYkodCs.ToString()))
                                                    && isRandomTypeCs
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    string newCodeCs = AllocateNewCode(cnCs, txCs);
                                                    cmdInsertCs.Parameters.Clear();
                                                    cmdInsertCs.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertCs.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertCs.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertCs.Parameters.AddWithValue("@yeni", newCodeCs);
                                                    cmdInsertCs.ExecuteNonQuery();
                                                }

                                                // Variant barcodes are mapped only with the flag on
                                                // and a non-null list.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckCs.Parameters.Clear();
                                                        cmdCheckCs.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // Same rule for barcodes as for product codes.
                                                        object exVarCs = cmdCheckCs.ExecuteScalar();
                                                        if ((exVarCs == null || exVarCs == DBNull.Value || string.IsNullOrEmpty(exVarCs.ToString()))
                                                            && isRandomTypeCs)
                                                        {
                                                            string newCodeCs = AllocateNewCode(cnCs, txCs);
                                                            cmdInsertCs.Parameters.Clear();
                                                            cmdInsertCs.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertCs.Parameters.AddWithValue("@yeni", newCodeCs);
                                                            cmdInsertCs.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // The missing-code steps need a random type.
                                            if (isRandomTypeCs)
                                            {
                                                // Codes present in the main database but missing
                                                // from the feed get a mapping here if they have
                                                // none.
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckCs.Parameters.Clear();
                                                    cmdCheckCs.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckCs.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckCs.Parameters.AddWithValue("@u", missingCode);

                                                    object ex = cmdCheckCs.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodeCs = AllocateNewCode(cnCs, txCs);
                                                        cmdInsertCs.Parameters.Clear();
                                                        cmdInsertCs.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertCs.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertCs.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertCs.Parameters.AddWithValue("@yeni", newCodeCs);
                                                        cmdInsertCs.ExecuteNonQuery();
                                                    }
                                                }

                                                // Missing barcodes also require the variant flag.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckCs.Parameters.Clear();
                                                        cmdCheckCs.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckCs.Parameters.AddWithValue("@u", missingCode);

                                                        object ex = cmdCheckCs.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeCs = AllocateNewCode(cnCs, txCs);
                                                            cmdInsertCs.Parameters.Clear();
                                                            cmdInsertCs.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertCs.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertCs.Parameters.AddWithValue("@yeni", newCodeCs);
                                                            cmdInsertCs.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Separate commit for this file.
                                            txCs.Commit();
                                        }
                                    }
                                }
                                else if (platformVal.Equals("Amazon", StringComparison.Ordinal))
                                {
                                    // Ordinal, case-sensitive match on the exact literal; same
                                    // table creation and steps as the two branches above.
                                    using (var cnAmz = new SQLiteConnection("Data Source=amazon.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        cnAmz.Open();

                                        // The table statement is idempotent, so running it on
                                        // every pass is harmless.
                                        using (var cmdTbl = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", cnAmz))
                                        {
                                            cmdTbl.ExecuteNonQuery();
                                        }

                                        // Lookups and inserts of this pass share one transaction
                                        // on this file.
                                        using (var txAmz = cnAmz.BeginTransaction())
                                        using (var cmdCheckAmz = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p
  AND magaza   = @m
  AND tedarikci= @t
  AND urun_kodu= @u
LIMIT 1", cnAmz, txAmz))
                                        using (var cmdInsertAmz = new SQLiteCommand(@"
INSERT INTO yeni_urun_kodlari
    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
VALUES
    (@p, @m, @t, @u, @yeni)", cnAmz, txAmz))
                                        {
                                            // The type decides on its own whether any mapping is
                                            // written in this branch.
                                            bool isRandomTypeAmz = IsRandom(barkodTipVal);

                                            // Each batch product is looked up for this platform,
                                            // store and supplier.
                                            foreach (var product in products)
                                            {
                                                cmdCheckAmz.Parameters.Clear();
                                                cmdCheckAmz.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckAmz.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckAmz.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // A NULL or empty stored value is treated as
                                                // missing.
                                                object existingYkodAmz = cmdCheckAmz.ExecuteScalar();
                                                if ((existingYkodAmz == null || existingYkodAmz == DBNull.Value || string.IsNullOrEmpty(existingYkodAmz.ToString()))
                                                    && isRandomTypeAmz
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    // Allocation checks uniqueness in this file.
                                                    string newCodeAmz = AllocateNewCode(cnAmz, txAmz);
                                                    cmdInsertAmz.Parameters.Clear();
                                                    cmdInsertAmz.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertAmz.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertAmz.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertAmz.Parameters.AddWithValue("@yeni", newCodeAmz);
                                                    cmdInsertAmz.ExecuteNonQuery();
                                                }

                                                // Barcode mapping needs the flag and a variant list.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckAmz.Parameters.Clear();
                                                        cmdCheckAmz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // A stored mapping for a barcode is reused as it is.
                                                        object exVarAmz = cmdCheckAmz.ExecuteScalar();
                                                        if ((exVarAmz == null || exVarAmz == DBNull.Value || string.IsNullOrEmpty(exVarAmz.ToString()))
                                                            && isRandomTypeAmz)
                                                        {
                                                            string newCodeAmz = AllocateNewCode(cnAmz, txAmz);
                                                            cmdInsertAmz.Parameters.Clear();
                                                            cmdInsertAmz.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertAmz.Parameters.AddWithValue("@yeni", newCodeAmz);
                                                            cmdInsertAmz.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Missing codes are handled only for a random type.
                                            if (isRandomTypeAmz)
                                            {
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckAmz.Parameters.Clear();
                                                    cmdCheckAmz.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckAmz.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckAmz.Parameters.AddWithValue("@u", missingCode);

                                                    object ex = cmdCheckAmz.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodeAmz = AllocateNewCode(cnAmz, txAmz);
                                                        cmdInsertAmz.Parameters.Clear();
                                                        cmdInsertAmz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertAmz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertAmz.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertAmz.Parameters.AddWithValue("@yeni", newCodeAmz);
                                                        cmdInsertAmz.ExecuteNonQuery();
                                                    }
                                                }

                                                // Missing barcodes also need the variant flag.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckAmz.Parameters.Clear();
                                                        cmdCheckAmz.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckAmz.Parameters.AddWithValue("@u", missingCode);

                                                        object ex = cmdCheckAmz.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeAmz = AllocateNewCode(cnAmz, txAmz);
                                                            cmdInsertAmz.Parameters.Clear();
                                                            cmdInsertAmz.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertAmz.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertAmz.Parameters.AddWithValue("@yeni", newCodeAmz);
                                                            cmdInsertAmz.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Separate commit for this file.
                                            txAmz.Commit();
                                        }
                                    }
                                }
                                else if (platformVal.Equals("Trendruum", StringComparison.Ordinal))
                                {
                                    // Last dedicated branch: ordinal, case-sensitive match on the
                                    // exact literal, with the same table creation and steps.
                                    using (var cnTr = new SQLiteConnection("Data Source=trendruum.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                                    {
                                        cnTr.Open();

                                        // The table is created if absent, with the same
                                        // four-column primary key.
                                        using (var cmdTbl = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", cnTr))
                                        {
                                            cmdTbl.ExecuteNonQuery();
                                        }

                                        // The transaction begins after the table statement.
                                        using (var txTr = cnTr.BeginTransaction())
                                        using (var cmdCheckTr = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p
  AND magaza   = @m
  AND tedarikci= @t
  AND urun_kodu= @u
LIMIT 1", cnTr, txTr))
                                        using (var cmdInsertTr = new SQLiteCommand(@"
INSERT INTO yeni_urun_kodlari
    (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu)
VALUES
    (@p, @m, @t, @u, @yeni)", cnTr, txTr))
                                        {
                                            // A non-random type writes nothing in this branch.
                                            bool isRandomTypeTr = IsRandom(barkodTipVal);

                                            // Batch products first, each followed by its variants.
                                            foreach (var product in products)
                                            {
                                                cmdCheckTr.Parameters.Clear();
                                                cmdCheckTr.Parameters.AddWithValue("@p", platformVal);
                                                cmdCheckTr.Parameters.AddWithValue("@m", magazaVal);
                                                cmdCheckTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdCheckTr.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                                // The stored mapping, if present and non-empty, is
                                                // kept.
                                                object existingYkodTr = cmdCheckTr.ExecuteScalar();
                                                if ((existingYkodTr == null || existingYkodTr == DBNull.Value || string.IsNullOrEmpty(existingYkodTr.ToString()))
                                                    && isRandomTypeTr
                                                    && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                                {
                                                    string newCodeTr = AllocateNewCode(cnTr, txTr);
                                                    cmdInsertTr.Parameters.Clear();
                                                    cmdInsertTr.Parameters.AddWithValue("@p", platformVal);
                                                    cmdInsertTr.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdInsertTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdInsertTr.Parameters.AddWithValue("@u", product.UrunKodu);
                                                    cmdInsertTr.Parameters.AddWithValue("@yeni", newCodeTr);
                                                    cmdInsertTr.ExecuteNonQuery();
                                                }

                                                // Variant barcodes are mapped only with the flag on.
                                                if (varyantDegistir && product.Varyants != null)
                                                {
                                                    foreach (var v in product.Varyants)
                                                    {
                                                        if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                            continue;

                                                        cmdCheckTr.Parameters.Clear();
                                                        cmdCheckTr.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                        // Same lookup rule for barcodes.
                                                        object exVarTr = cmdCheckTr.ExecuteScalar();
                                                        if ((exVarTr == null || exVarTr == DBNull.Value || string.IsNullOrEmpty(exVarTr.ToString()))
                                                            && isRandomTypeTr)
                                                        {
                                                            string newCodeTr = AllocateNewCode(cnTr, txTr);
                                                            cmdInsertTr.Parameters.Clear();
                                                            cmdInsertTr.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                            cmdInsertTr.Parameters.AddWithValue("@yeni", newCodeTr);
                                                            cmdInsertTr.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Missing codes are handled only for a random type.
                                            if (isRandomTypeTr)
                                            {
                                                foreach (var missingCode in missingProductCodes)
                                                {
                                                    cmdCheckTr.Parameters.Clear();
                                                    cmdCheckTr.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckTr.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckTr.Parameters.AddWithValue("@u", missingCode);

                                                    object ex = cmdCheckTr.ExecuteScalar();
                                                    if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                    {
                                                        string newCodeTr = AllocateNewCode(cnTr, txTr);
                                                        cmdInsertTr.Parameters.Clear();
                                                        cmdInsertTr.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertTr.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertTr.Parameters.AddWithValue("@u", missingCode);
                                                        cmdInsertTr.Parameters.AddWithValue("@yeni", newCodeTr);
                                                        cmdInsertTr.ExecuteNonQuery();
                                                    }
                                                }

                                                // Missing barcodes also need the variant flag.
                                                if (varyantDegistir)
                                                {
                                                    foreach (var missingCode in missingVariantCodes)
                                                    {
                                                        cmdCheckTr.Parameters.Clear();
                                                        cmdCheckTr.Parameters.AddWithValue("@p", platformVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdCheckTr.Parameters.AddWithValue("@u", missingCode);

                                                        object ex = cmdCheckTr.ExecuteScalar();
                                                        if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                                        {
                                                            string newCodeTr = AllocateNewCode(cnTr, txTr);
                                                            cmdInsertTr.Parameters.Clear();
                                                            cmdInsertTr.Parameters.AddWithValue("@p", platformVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@m", magazaVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@t", tedarikciVal);
                                                            cmdInsertTr.Parameters.AddWithValue("@u", missingCode);
                                                            cmdInsertTr.Parameters.AddWithValue("@yeni", newCodeTr);
                                                            cmdInsertTr.ExecuteNonQuery();
                                                        }
                                                    }
                                                }
                                            }

                                            // Separate commit for this file; the main transaction
                                            // commits after the settings loop.
                                            txTr.Commit();
                                        }
                                    }
                                }
                                else
                                {
                                    // Any platform not matched above, including an empty one or a
                                    // dedicated name in a different case where the match is
                                    // ordinal, keeps its mappings in the main database through the
                                    // main connection and transaction, so they commit or roll back
                                    // with the product rows.
                                    bool isRandomType = IsRandom(barkodTipVal);

                                    // 1) Ürün barkodu (Eski davranış: tek tabloya / ana bağlantıya)
                                    foreach (var product in products)
                                    {
                                        // Unlike the dedicated branches, all batch product codes
                                        // are handled in this loop and the variant barcodes in a
                                        // second loop; the set of keys that end up with a mapping
                                        // is the same, because each insert is preceded by its own
                                        // lookup.
                                        cmdCheckYkod.Parameters.Clear();
                                        cmdCheckYkod.Parameters.AddWithValue("@p", platformVal);
                                        cmdCheckYkod.Parameters.AddWithValue("@m", magazaVal);
                                        cmdCheckYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                        cmdCheckYkod.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                                        // This lookup runs against the main database's
                                        // yeni_urun_kodlari inside the main transaction, so it
                                        // sees mappings inserted earlier in this call.
                                        object existingYkod = cmdCheckYkod.ExecuteScalar();
                                        if ((existingYkod == null || existingYkod == DBNull.Value || string.IsNullOrEmpty(existingYkod.ToString()))
                                            && isRandomType
                                            && !string.IsNullOrWhiteSpace(product.UrunKodu))
                                        {
                                            // Allocation checks uniqueness against the main
                                            // database within the main transaction.
                                            string newCode = AllocateNewCode(connKilit, transaction);
                                            cmdInsertYkod.Parameters.Clear();
                                            cmdInsertYkod.Parameters.AddWithValue("@p", platformVal);
                                            cmdInsertYkod.Parameters.AddWithValue("@m", magazaVal);
                                            cmdInsertYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                            cmdInsertYkod.Parameters.AddWithValue("@u", product.UrunKodu);
                                            cmdInsertYkod.Parameters.AddWithValue("@yeni", newCode);
                                            // Each insert is awaited before the next lookup, so
                                            // the lookup-then-insert order holds for a code
                                            // repeated in the batch.
                                            await cmdInsertYkod.ExecuteNonQueryAsync();
                                        }
                                    }

                                    // 2) Varyantlar
                                    if (varyantDegistir)
                                    {
                                        // The whole variant pass is skipped when the flag is off.
                                        foreach (var product in products)
                                        {
                                            // Products with a null variant list contribute no
                                            // barcodes.
                                            if (product.Varyants != null)
                                            {
                                                foreach (var v in product.Varyants)
                                                {
                                                    // Null variants and blank barcodes are skipped
                                                    // before the lookup.
                                                    if (v == null || string.IsNullOrWhiteSpace(v.VaryantBarkod))
                                                        continue;

                                                    cmdCheckYkod.Parameters.Clear();
                                                    cmdCheckYkod.Parameters.AddWithValue("@p", platformVal);
                                                    cmdCheckYkod.Parameters.AddWithValue("@m", magazaVal);
                                                    cmdCheckYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                                    cmdCheckYkod.Parameters.AddWithValue("@u", v.VaryantBarkod);

                                                    // A barcode with a stored mapping keeps it; only a
                                                    // random type inserts.
                                                    object exVarBar = cmdCheckYkod.ExecuteScalar();
                                                    if ((exVarBar == null || exVarBar == DBNull.Value || string.IsNullOrEmpty(exVarBar.ToString()))
                                                        && isRandomType)
                                                    {
                                                        // Barcode allocations use the same prefix, suffix
                                                        // and type as product codes.
                                                        string newCode = AllocateNewCode(connKilit, transaction);
                                                        cmdInsertYkod.Parameters.Clear();
                                                        cmdInsertYkod.Parameters.AddWithValue("@p", platformVal);
                                                        cmdInsertYkod.Parameters.AddWithValue("@m", magazaVal);
                                                        cmdInsertYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                                        cmdInsertYkod.Parameters.AddWithValue("@u", v.VaryantBarkod);
                                                        cmdInsertYkod.Parameters.AddWithValue("@yeni", newCode);
                                                        await cmdInsertYkod.ExecuteNonQueryAsync();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // 3) DB'den gelen eksik ürün kodları
                                    if (isRandomType)
                                    {
                                        // Missing product codes are mapped only for a random type.
                                        foreach (var missingCode in missingProductCodes)
                                        {
                                            cmdCheckYkod.Parameters.Clear();
                                            cmdCheckYkod.Parameters.AddWithValue("@p", platformVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@m", magazaVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@u", missingCode);

                                            // A stored, non-empty mapping stops allocation for
                                            // this code.
                                            object ex = cmdCheckYkod.ExecuteScalar();
                                            if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                            {
                                                string newCode = AllocateNewCode(connKilit, transaction);
                                                cmdInsertYkod.Parameters.Clear();
                                                cmdInsertYkod.Parameters.AddWithValue("@p", platformVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@m", magazaVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@u", missingCode);
                                                cmdInsertYkod.Parameters.AddWithValue("@yeni", newCode);
                                                // Mappings for missing codes share the main
                                                // transaction, so they are discarded together with
                                                // everything else if the commit is not reached.
                                                await cmdInsertYkod.ExecuteNonQueryAsync();
                                            }
                                        }
                                    }

                                    // 4) DB'den gelen eksik varyant barkodları
                                    if (isRandomType && varyantDegistir)
                                    {
                                        // Requires both a random type and the variant flag, the
                                        // same condition the dedicated branches express with
                                        // nested ifs.
                                        foreach (var missingCode in missingVariantCodes)
                                        {
                                            cmdCheckYkod.Parameters.Clear();
                                            cmdCheckYkod.Parameters.AddWithValue("@p", platformVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@m", magazaVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                            cmdCheckYkod.Parameters.AddWithValue("@u", missingCode);

                                            // Same empty-or-absent test as the other lookups.
                                            object ex = cmdCheckYkod.ExecuteScalar();
                                            if (ex == null || ex == DBNull.Value || string.IsNullOrEmpty(ex.ToString()))
                                            {
                                                string newCode = AllocateNewCode(connKilit, transaction);
                                                cmdInsertYkod.Parameters.Clear();
                                                cmdInsertYkod.Parameters.AddWithValue("@p", platformVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@m", magazaVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@t", tedarikciVal);
                                                cmdInsertYkod.Parameters.AddWithValue("@u", missingCode);
                                                cmdInsertYkod.Parameters.AddWithValue("@yeni", newCode);
                                                // The last write of the fallback pass; the main
                                                // transaction commits only after every setting has
                                                // been processed.
                                                await cmdInsertYkod.ExecuteNonQueryAsync();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Transaction commit
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // The message goes to _richTextBox through UIThreadHelper.AppendTextSafe; only
                // ex.Message is logged, without the stack trace.
                UIThreadHelper.AppendTextSafe(_richTextBox,
                    "[SaveOrUpdate] Kayıt/Güncelleme sırasında bir hata oluştu:\n" + ex.Message + "\n");
                // throw; rethrows the same exception with its stack intact, so the caller still
                // sees the failure after logging. By this point the main transaction has already
                // been disposed without a commit.
                throw;
            }
        }



    }
}
