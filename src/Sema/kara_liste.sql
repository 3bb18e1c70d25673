-- kara_liste.sqlite: products kept off a store's listings (Urun_listesi adds and removes them;
-- the marketplace sends skip them). VeritabaniSemasi.Olustur() creates the table when missing.
CREATE TABLE IF NOT EXISTS kara_liste (
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    urun_kodu TEXT,
    urun_adi TEXT,
    kategori TEXT,
    marka TEXT,
    UNIQUE(platform, magaza, tedarikci, urun_kodu)
);
