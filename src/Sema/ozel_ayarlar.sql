-- ozel_ayarlar.sqlite: per-product field locks (UrunDuzenle writes them; the XML import keeps
-- locked fields). VeritabaniSemasi.Olustur() creates the table when missing.
CREATE TABLE IF NOT EXISTS kilitli_urunler (
    kaynak_adi TEXT,
    urun_kodu TEXT,
    urun_adi TEXT, urun_adi_kilit TEXT,
    marka TEXT, marka_kilit TEXT,
    kategori_yolu TEXT, kategori_yolu_kilit TEXT,
    aciklama TEXT, aciklama_kilit TEXT,
    fiyat TEXT, fiyat_kilit TEXT,
    piyasa_fiyati TEXT, piyasa_fiyati_kilit TEXT,
    stok TEXT, stok_kilit TEXT,
    kdv_orani TEXT, kdv_orani_kilit TEXT,
    desi TEXT, desi_kilit TEXT,
    resim_1 TEXT, resim_1_kilit TEXT, resim_2 TEXT, resim_2_kilit TEXT, resim_3 TEXT, resim_3_kilit TEXT,
    resim_4 TEXT, resim_4_kilit TEXT, resim_5 TEXT, resim_5_kilit TEXT, resim_6 TEXT, resim_6_kilit TEXT,
    resim_7 TEXT, resim_7_kilit TEXT, resim_8 TEXT, resim_8_kilit TEXT, resim_9 TEXT, resim_9_kilit TEXT,
    resim_10 TEXT, resim_10_kilit TEXT,
    guncellenme_tarihi TEXT,
    UNIQUE(kaynak_adi, urun_kodu)
);
