-- n11.sqlite: N11's category tree (N11_kategori_cek writes it with ON CONFLICT(category_id), the product-based
-- category matching and the N11 vector services read it). VeritabaniSemasi.Olustur() creates the table when missing.
CREATE TABLE IF NOT EXISTS categories (
    category_id INTEGER PRIMARY KEY,
    name TEXT,
    parent_id INTEGER,
    is_leaf INTEGER,
    is_active INTEGER
);
-- The N11 category vectors (MerkeziVektorEsitleyici fills it in the same shape; the matching window loads it at open).
CREATE TABLE IF NOT EXISTS n11_category_vectors (
    category_id TEXT PRIMARY KEY,
    full_path TEXT,
    vector_json TEXT,
    updated_utc TEXT
);
-- The stores' N11 products (the send run's store sync fills it; the N11 matching centre reads it before any send).
CREATE TABLE IF NOT EXISTS n11_magaza_urunleri (
    magaza_id TEXT NOT NULL,
    stock_code TEXT NOT NULL,
    n11_product_id TEXT,
    status TEXT,
    guncelleme_tarihi TEXT,
    PRIMARY KEY (magaza_id, stock_code)
);
