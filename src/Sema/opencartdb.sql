-- opencartdb.sqlite: the tables the code reads and never creates, with the columns the code uses.
-- VeritabaniSemasi.Olustur() runs this file at start; each table is created only when missing.
-- Helpers of other parts: append your tables below (CREATE TABLE IF NOT EXISTS, one per table;
-- where a table is already here, add the columns your files use to its column list).

-- Part 1: backup service (YedeklemeHizmeti, Ana_form backup menu)
CREATE TABLE IF NOT EXISTS yedekleme_hizmeti (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    hizmet_platformu TEXT NOT NULL,
    aktif_pasif TEXT
);

-- Part 1: pending stock/price updates (Timer_islemleri clears old ones; UpdateRecord)
CREATE TABLE IF NOT EXISTS guncelleme_yap (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    urun_kodu TEXT,
    guncellenecek_alan TEXT,
    guncellenecek_deger TEXT,
    tedarikci TEXT,
    tarih TEXT DEFAULT (datetime('now'))
);

-- Part 1: which suppliers a store sends (main window store menus)
CREATE TABLE IF NOT EXISTS magaza_tedarikci_secimi (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    kritik_stok_magaza_tedarikci TEXT
);

-- Part 8: products and their variants by source (Urun_listesi, UrunDuzenle, ManuelUrunServisi,
-- YapayZekaUrunServisi, XmlYayinServisi, WebBotVeri) and the sources themselves
CREATE TABLE IF NOT EXISTS urun_kaynaklari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT,
    kaynak_linki TEXT,
    aktif_pasif TEXT
);

CREATE TABLE IF NOT EXISTS urun_tablosu (
    urun_id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT,
    urun_kodu TEXT,
    kdv_orani TEXT,
    urun_adi TEXT,
    aciklama TEXT,
    kategori_yolu TEXT,
    fiyat TEXT,
    stok TEXT,
    resim_1 TEXT, resim_2 TEXT, resim_3 TEXT, resim_4 TEXT, resim_5 TEXT,
    resim_6 TEXT, resim_7 TEXT, resim_8 TEXT, resim_9 TEXT, resim_10 TEXT,
    piyasa_fiyati TEXT,
    barkod TEXT,
    desi TEXT,
    renk TEXT,
    beden TEXT,
    en TEXT,
    boy TEXT,
    yukseklik TEXT,
    garanti_suresi TEXT,
    garanti_tipi TEXT,
    guncellenme_tarihi TEXT,
    marka TEXT
);

CREATE TABLE IF NOT EXISTS urun_varyantlari (
    urun_varyant_id INTEGER PRIMARY KEY AUTOINCREMENT,
    urun_kodu TEXT,
    kaynak_adi TEXT,
    varyant_basligi_1 TEXT,
    varyant_degeri_1 TEXT,
    varyant_basligi_2 TEXT,
    varyant_degeri_2 TEXT,
    varyant_stok TEXT,
    varyant_barkod TEXT,
    varyant_fiyat TEXT,
    varyant_resim_1 TEXT, varyant_resim_2 TEXT, varyant_resim_3 TEXT, varyant_resim_4 TEXT, varyant_resim_5 TEXT,
    varyant_resim_6 TEXT, varyant_resim_7 TEXT, varyant_resim_8 TEXT, varyant_resim_9 TEXT, varyant_resim_10 TEXT,
    guncellenme_tarihi TEXT,
    kategori_yolu TEXT
);

-- Part 1: log window (Log_kayitlari); Site_siparisleri writes the order rows
CREATE TABLE IF NOT EXISTS siparis_durumu_kayitlari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    siparis_no TEXT,
    durum TEXT,
    tarih TEXT
);
CREATE TABLE IF NOT EXISTS giris_kayitlari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    durum TEXT,
    tarih TEXT
);
CREATE TABLE IF NOT EXISTS kargo_fisi_kayitlari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    siparis_no TEXT,
    yazdirma_kaydi TEXT,
    tarih TEXT
);

-- Part 4: marketplace sends and stock/price updates (N11, Pazarama, ÇiçekSepeti, İdefix, PttAVM):
-- code change settings, margins, category/brand/variant matches, cargo company
CREATE TABLE IF NOT EXISTS kod_degistir_ayarlari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    on_kod TEXT,
    arka_kod TEXT,
    rastgele_barkod_tipi TEXT,
    varyant_barkod_degistir TEXT
);
CREATE TABLE IF NOT EXISTS karoranlari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    tip TEXT,
    kategori TEXT,
    marka TEXT,
    baslangic_fiyati TEXT,
    bitis_fiyati TEXT,
    artis_orani TEXT,
    ek_tutar TEXT
);
CREATE TABLE IF NOT EXISTS kategori_eslestirme (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    sizin_kategoriniz TEXT,
    pazaryeri_kategorisi TEXT,
    pazaryeri_kategori_id TEXT
);
CREATE TABLE IF NOT EXISTS kategori_eslestirme_detay (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    eslestirme_id TEXT,
    attribute_id TEXT,
    attr_value_id TEXT,
    custom_value TEXT,
    attribute_values_name TEXT
);
CREATE TABLE IF NOT EXISTS marka_eslestirme (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    sizin_markaniz TEXT,
    pazaryeri_markasi TEXT,
    pazaryeri_marka_id TEXT
);
CREATE TABLE IF NOT EXISTS varyant_eslestirme (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    tedarikci TEXT,
    kategori_yolu TEXT,
    platform_kategori_id TEXT,
    varyant_barkod TEXT,
    platform_varyant_1_name_id TEXT,
    eslestirilen_varyant_1_id TEXT,
    eslestirilen_varyant_1 TEXT,
    platform_varyant_2_name_id TEXT,
    eslestirilen_varyant_2_id TEXT,
    eslestirilen_varyant_2 TEXT,
    platform_kategori_adi TEXT,
    sizin_varyant_1 TEXT,
    sizin_varyant_2 TEXT,
    platform_varyant_1_name TEXT,
    platform_varyant_2_name TEXT
);
CREATE TABLE IF NOT EXISTS kargo_secim (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT,
    magaza TEXT,
    kargo_adi TEXT,
    kargo_id TEXT
);

-- Part 2: the marketplace category trees the category path / vector services read (Trendyol's
-- rows are written by the Trendyol category fetch; one row per platform and category)
CREATE TABLE IF NOT EXISTS kategori_listesi (
    category_id TEXT,
    category_name TEXT,
    parent_id TEXT,
    is_leaf TEXT,
    eklenme_tarihi TEXT,
    guncellenme_tarihi TEXT,
    aktif_pasif TEXT,
    platform TEXT,
    PRIMARY KEY (category_id, platform)
);

-- Part 9: the XML import the task queue runs (GorevKuyruguYoneticisi: XmlKontrol queues the sources
-- whose cron time has come, XmlGuncelleme downloads, reads and saves them, logging each run)
CREATE TABLE IF NOT EXISTS xml_alan_eslestirme (
    kaynak_adi TEXT, kdv_dahil_mi TEXT, kdv_orani_xml TEXT, kdv_orani_elle TEXT, urun_kodu TEXT,
    urun_adi TEXT, aciklama TEXT, kategori_1 TEXT, fiyat TEXT, stok TEXT, resim_1 TEXT, marka TEXT,
    kategori_2 TEXT, kategori_3 TEXT, kategori_4 TEXT, kategori_5 TEXT, kategori_6 TEXT,
    kategori_7 TEXT, kategori_8 TEXT, kategori_9 TEXT, kategori_10 TEXT, resim_2 TEXT, resim_3 TEXT,
    resim_4 TEXT, resim_5 TEXT, resim_6 TEXT, resim_7 TEXT, resim_8 TEXT, resim_9 TEXT,
    resim_10 TEXT, piyasa_fiyati TEXT, barkod TEXT, desi_xml TEXT, desi_elle TEXT, renk TEXT,
    beden TEXT, en TEXT, boy TEXT, yukseklik TEXT, garanti_suresi TEXT, garanti_tipi TEXT,
    varyant_basligi_1 TEXT, varyant_degeri_1 TEXT, varyant_basligi_2 TEXT, varyant_degeri_2 TEXT,
    varyant_stok TEXT, varyant_barkod TEXT, varyant_fiyat TEXT, varyant_resim_1 TEXT,
    varyant_resim_2 TEXT, varyant_resim_3 TEXT, varyant_resim_4 TEXT, varyant_resim_5 TEXT,
    varyant_resim_6 TEXT, varyant_resim_7 TEXT, varyant_resim_8 TEXT, varyant_resim_9 TEXT,
    varyant_resim_10 TEXT, resim_on_eki TEXT, varyant_dugum TEXT, urun_dugum TEXT,
    marka_varsayilan TEXT, varyant_secenekleri_dugum TEXT, ondalik_ayrac_fiyat TEXT,
    ondalik_ayrac_stok TEXT, kategori_varsayilan TEXT, stok_duzeltilecek TEXT, stok_duzeltildi TEXT,
    stok_minimum TEXT, stok_varsayilan TEXT, urun_resim_dugum TEXT, stok_sabit TEXT,
    varyant_resim_dugum TEXT, varyant_fiyat_kontrol TEXT, doviz_alani TEXT, doviz_eslesmesi TEXT
);
CREATE TABLE IF NOT EXISTS cron_job (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT,
    kaynak_linki TEXT,
    saat_dakika TEXT
);
CREATE TABLE IF NOT EXISTS guncelleme_listesi (
    kaynak_adi TEXT NOT NULL,
    kaynak_linki TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS urun_kaynaklari_guncelleme_bilgileri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT,
    kaynak_linki TEXT,
    guncelleme_baslangic TEXT,
    guncelleme_bitis TEXT
);
CREATE TABLE IF NOT EXISTS import_duzeltmeler (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT,
    kdv_xml_duzeltilmemis TEXT,
    kdv_xml_duzeltilmis TEXT
);
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu)
);

-- Part 10: site orders (Site_siparisleri): the sender printed on the cargo slip (Gonderici_bilgileri
-- edits it); a slip's print record is one row per order (its INSERT ... ON CONFLICT(siparis_no)).
CREATE TABLE IF NOT EXISTS gonderici_bilgileri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    gonderen TEXT,
    adres TEXT,
    il TEXT,
    ilce TEXT,
    telefon TEXT,
    ek_bilgi TEXT,
    gorunsun INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_kargo_fisi_kayitlari_siparis ON kargo_fisi_kayitlari(siparis_no);

-- Parts 6 and 7: product-based matching (Trendyol_urun_bazli_eslestirmecs, Urun_bazli_kategori_eslestirme)
-- reads the time of the last category tree fetch of a platform before trusting kategori_listesi
CREATE TABLE IF NOT EXISTS kategori_cek_kontrol (
    platform TEXT PRIMARY KEY,
    tarih TEXT
);
