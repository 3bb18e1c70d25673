-- trendyol_kontrol.sqlite: one row per Trendyol batch sent, by the product send (Ana_form.5 SaveBatchRequestIdToDbAsync)
-- and by the timed stock/price update.
CREATE TABLE IF NOT EXISTS urun_gonder_kontrol (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza_id TEXT,
    magaza_adi TEXT,
    tedarikci TEXT,
    batchRequestId TEXT,
    tarih TEXT DEFAULT (datetime('now'))
);

-- Trendyol timed stock/price update (Trendyol_stok_ve_fiyat_guncelleme): one row per batch sent.
CREATE TABLE IF NOT EXISTS stok_fiyat_guncelleme_kontrol (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza_id TEXT,
    magaza_adi TEXT,
    tedarikci TEXT,
    batchRequestId TEXT,
    tarih TEXT DEFAULT (datetime('now'))
);

-- Trendyol colours that variant matching adds ("Renk Ekle", Varyant_eslestirme.14) and lists in the Renk column (Varyant_eslestirme.10).
CREATE TABLE IF NOT EXISTS renkler (renkler TEXT UNIQUE);
