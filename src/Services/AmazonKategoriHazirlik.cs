using System;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // AMAZON ÜRÜN TİPLERİ OTOMATİK ÇEKME YARDIMCISI
    // Amazon'da kategori hiyerarşisi yerine ürün tipi (product type) listesi kullanılır.
    // Son çekimin üzerinden 7 gün geçtiyse (kategori_cek_kontrol tablosu, Amazon satırı)
    // ürün tipleri çekilip kategori_listesi'ne yazılır.
    public static class AmazonKategoriHazirlik
    {
        // Son 7 günde bir çekilmiş miydi? (kategori_cek_kontrol tablosu, Amazon satırı)
        public static async Task<bool> CekmeGerekliMiAsync()
        {
            await AmazonYerelDb.EnsureDatabaseAsync();
            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                using (var c = new SQLiteCommand("SELECT tarih FROM kategori_cek_kontrol WHERE platform='Amazon' LIMIT 1;", conn))
                {
                    object d = c.ExecuteScalar();
                    DateTime t;
                    // The stored date is local time written as "yyyy-MM-dd HH:mm:ss". If the row
                    // is missing or the date cannot be parsed, the method falls through and asks
                    // for a fetch.
                    if (d != null && d != DBNull.Value && DateTime.TryParse(d.ToString(), out t)) return (DateTime.Now - t).TotalDays > 7.0;
                }
            }
            return true;
        }

        // Amazon'dan tüm ürün tiplerini çek, AmazonYerelDb.TipIdUret ile sayısal ID üret,
        // kategori_listesi'ne boş üst id'li yaprak olarak ekle/güncelle; kayıt silinmez.
        // Tetiklendiğini kategori_cek_kontrol tablosuna kaydet (Amazon satırı). Eklenen/güncellenen ürün tipi sayısını döndürür.
        public static async Task<int> UrunTipleriniCekVeKaydetAsync(AmazonApiClient api, CancellationToken ct)
        {
            if (api == null) throw new Exception("Bağlı Amazon mağazası bulunamadı.");
            await AmazonYerelDb.EnsureDatabaseAsync();
            JObject liste = await api.UrunTipleriniListeleAsync(ct);
            JArray items = liste == null ? null : liste["productTypes"] as JArray;
            // An empty or missing list throws before the database is touched, so existing rows and
            // the last fetch date stay as they were.
            if (items == null || items.Count == 0) throw new Exception("Amazon ürün tipi listesi boş döndü.");
            int sayi = 0;
            string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (SQLiteConnection conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                conn.Open();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    // Bu çekimde Amazon'dan gerçekten gelen ürün tipi id'lerini biriktir;
                    // işlem sonunda bunlara girmeyen mevcut Amazon kayıtları pasife çekilir
                    // (kaynakta artık olmayan yapay/eski veri aktif kalmasın).
                    using (SQLiteCommand cdrop = conn.CreateCommand())
                    {
                        // The temp table belongs to this connection. It is dropped first so ids
                        // from an earlier run on the same connection cannot keep rows active.
                        cdrop.CommandText = "DROP TABLE IF EXISTS fetched_ids;";
                        cdrop.ExecuteNonQuery();
                        cdrop.CommandText = "CREATE TEMP TABLE fetched_ids (id TEXT PRIMARY KEY);";
                        cdrop.ExecuteNonQuery();
                    }
                    using (SQLiteCommand upsert = conn.CreateCommand())
                    {
// INSERT OR REPLACE deletes the old row and inserts a new one. The COALESCE subquery reads the old
// eklenme_tarihi before that happens, so the first-seen date survives updates.
upsert.CommandText = @"
INSERT OR REPLACE INTO kategori_listesi
(category_id, category_name, parent_id, is_leaf, eklenme_tarihi, guncellenme_tarihi, aktif_pasif, platform)
VALUES
(@id, @name, '', '1',
 COALESCE((SELECT eklenme_tarihi FROM kategori_listesi WHERE category_id=@id), @now),
 @now,
 '1',
 'Amazon');

INSERT OR IGNORE INTO fetched_ids(id) VALUES(@id);";
                        // The parameters are created once and only their values change on each
                        // loop pass.
                        upsert.Parameters.Add(new SQLiteParameter("@id"));
                        upsert.Parameters.Add(new SQLiteParameter("@name"));
                        upsert.Parameters.Add(new SQLiteParameter("@now", simdi));
                        foreach (JToken item in items)
                        {
                            string kod = item["name"] == null ? null : item["name"].ToString();
                            string ad = (item["displayName"] == null ? "" : item["displayName"].ToString()).Trim();
                            // Items without a type code are skipped and never reach fetched_ids.
                            // If no item has a code, every Amazon row is set passive below.
                            if (string.IsNullOrWhiteSpace(kod)) continue;
                            if (string.IsNullOrWhiteSpace(ad)) ad = kod;
                            // Amazon ingilizce, Türkçeye çeviri (AmazonTipCeviri); çevrilemeyeni orijinal ingilizce kalır.
                            ad = AmazonTipCeviri.Cevir(kod, ad);
                            long id = AmazonYerelDb.TipIdUret(kod);
                            // The id is stored as text in both tables. The NOT IN check below
                            // compares these strings, so both writes must use the same
                            // id.ToString() form.
                            upsert.Parameters["@id"].Value = id.ToString(); upsert.Parameters["@name"].Value = ad;
                            upsert.ExecuteNonQuery();
                            // Tip id -> tip kodu ve görünen ad eşleştirmesi urun_tipleri tablosunda tutulur.
                            using (SQLiteCommand tipIc = new SQLiteCommand("INSERT INTO urun_tipleri (tip_id, tip_adi, gorunen_ad) VALUES (@id, @ad, @gorunen) ON CONFLICT(tip_id) DO UPDATE SET tip_adi = @ad, gorunen_ad = @gorunen;", conn, tx))
                            {
                                tipIc.Parameters.AddWithValue("@id", id.ToString()); tipIc.Parameters.AddWithValue("@ad", kod.Trim()); tipIc.Parameters.AddWithValue("@gorunen", ad);
                                tipIc.ExecuteNonQuery();
                            }
                            sayi++;
                        }
                    }
                    // Pasif etme kuralı: kaynakta artık OLMAYAN Amazon kayıtları pasif yapılsın.
                    using (SQLiteCommand pasif = conn.CreateCommand())
                    {
                        // This runs after all upserts so that it sees the complete set of fetched
                        // ids.
                        pasif.CommandText = @"
UPDATE kategori_listesi
   SET aktif_pasif = '0', guncellenme_tarihi = @now
 WHERE platform = 'Amazon'
   AND category_id NOT IN (SELECT id FROM fetched_ids);";
                        pasif.Parameters.AddWithValue("@now", simdi);
                        pasif.ExecuteNonQuery();
                    }
                    using (SQLiteCommand kontrol = conn.CreateCommand())
                    {
                        // The fetch date is written in the same transaction. A failed run leaves
                        // the old date, so CekmeGerekliMiAsync still asks for a fetch.
                        kontrol.CommandText = "INSERT OR REPLACE INTO kategori_cek_kontrol (platform, tarih) VALUES ('Amazon', @t);";
                        kontrol.Parameters.AddWithValue("@t", simdi);
                        kontrol.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
            return sayi;
        }

    }
}
