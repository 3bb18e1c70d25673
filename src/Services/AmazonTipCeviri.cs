/*
 * Gives Amazon productType codes, upper-case words joined by underscores, a Turkish display name,
 * using a dictionary that ignores letter case. Cevir chooses a name on each call in a fixed order:
 * a usable display name passed in, then the dictionary entry, then a spaced Title Case form built
 * by Guzellestir. MevcutKayitlaraUygula writes the same dictionary into existing rows of two
 * SQLite tables inside one transaction. It only replaces names that still equal the raw code, and
 * it uses AmazonYerelDb.TipIdUret to find each code's category id. A static flag makes that bulk
 * update run once per process, unless a run fails, in which case the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Amazon ürün tipi (productType) SHOUTY_SNAKE adlarına Türkçe görünen ad üretir.
    /// Sözlükte karşılığı olmayan ad Guzellestir ile okunaklı biçime düşürülür.
    /// </summary>
    public static class AmazonTipCeviri
    {
        /// <summary>
        /// Amazon productType adı → Türkçe görünen ad eşleştirmesi.
        /// </summary>
        private static readonly Dictionary<string, string> _sozluk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["3D_PRINTABLE_DESIGNS"] = "3D Yazdırılabilir Tasarım",
            ["3D_PRINTED_PRODUCT"] = "3D Baskı Ürün",
            ["ABRASIVE_DISCS"] = "Aşındırıcı Disk",
            ["ACCESSORY"] = "Aksesuar",
            ["ACCESSORY_OR_PART_OR_SUPPLY"] = "Aksesuar / Parça / Sarf Malzemesi",
            ["ADHESIVES_AND_SEALANTS"] = "Yapıştırıcı ve Dolgu Malzemesi",
            ["ADULT_COSTUME"] = "Yetişkin Kostümü",
            ["ADVERTISEMENT_COLLECTIBLES"] = "Koleksiyonluk Reklam Ürünü",
            ["AGRICULTURAL_SUPPLIES"] = "Tarım Malzemeleri",
            ["ALARM"] = "Alarm Cihazı",
            ["AMAZON_BOOK_READER_ACCESSORY"] = "E-Kitap Okuyucu Aksesuarı",
            ["AMAZON_TABLET_ACCESSORY"] = "Amazon Tablet Aksesuarı",
            ["ANTIQUES"] = "Antika",
            ["APPLIANCE_ACCESSORY"] = "Beyaz Eşya Aksesuarı",
            ["ART"] = "Sanat Eseri",
            ["ART_SUPPLIES"] = "Resim ve Sanat Malzemeleri",
            ["AUDIO_DEVICE"] = "Ses Cihazı",
            ["AUDIO_OR_VIDEO"] = "Ses ve Görüntü Cihazı",
            ["AUTO_ACCESSORY"] = "Oto Aksesuar",
            ["AUTO_CHEMICAL"] = "Oto Kimyasal",
            ["AUTO_PART"] = "Oto Yedek Parça",
            ["AV_FURNITURE"] = "TV / Medya Mobilyası",
            ["BABY_COSTUME"] = "Bebek Kostümü",
            ["BABY_FOOD"] = "Bebek Maması",
            ["BABY_PRODUCT"] = "Bebek Ürünü",
            ["BAG"] = "Çanta",
            ["BAKEWARE"] = "Fırın Kabı / Pişirme Gereci",
            ["BATTERY_CHARGER_OR_TESTER"] = "Pil Şarj / Test Cihazı",
            ["BEARINGS_AND_BUSHINGS"] = "Rulman ve Burç",
            ["BEAUTY"] = "Güzellik Ürünü",
            ["BELTS"] = "Kemer",
            ["BLANK_MEDIA"] = "Boş Medya (CD/DVD)",
            ["BLANK_MEDIA_FOR_CAMERAS"] = "Kamera İçin Boş Medya",
            ["BLAZER"] = "Blazer Ceket",
            ["BLOUSE"] = "Bluz",
            ["BODYSTOCKING"] = "Vücut Çorabı",
            ["BODY_CARE_PRODUCT"] = "Vücut Bakım Ürünü",
            ["BOOKSHELF_OR_MICRO_STEREO_SYS"] = "Mikro / Raf Tipi Müzik Sistemi",
            ["BOOMBOX"] = "Taşınabilir Müzik Çalar",
            ["BREAD_BAKERY_PRODUCT"] = "Ekmek ve Fırın Ürünü",
            ["BUILDING_MATERIAL"] = "İnşaat Malzemesi",
            ["BURET"] = "Büret (Laboratuvar)",
            ["CABLE"] = "Kablo",
            ["CABLE_OR_ADAPTER"] = "Kablo / Adaptör",
            ["CACHE_MEMORY"] = "Önbellek Belleği",
            ["CAMERA_BAGS_AND_CASES"] = "Kamera Çantası ve Kılıfı",
            ["CAMERA_LENS_ACCESSORY"] = "Kamera Lens Aksesuarı",
            ["CAMERA_OTHER_ACCESSORIES"] = "Diğer Kamera Aksesuarları",
            ["CAMERA_POWER_SUPPLY"] = "Kamera Güç Kaynağı",
            ["CAMISOLE"] = "Askılı Atlet",
            ["CAMPING_EQUIPMENT"] = "Kamp Malzemesi",
            ["CARRYING_CASE_OR_BAG"] = "Taşıma Çantası / Kılıf",
            ["CAR_AUDIO_OR_THEATER"] = "Oto Ses Sistemi",
            ["CAR_ELECTRONICS"] = "Oto Elektroniği",
            ["CAR_PARTS_AND_ACCESSORIES"] = "Oto Parça ve Aksesuar",
            ["CASSETTE_PLAYER_OR_RECORDER"] = "Kaset Çalar / Kaydedici",
            ["CD_PLAYER_OR_RECORDER"] = "CD Çalar / Kaydedici",
            ["CERAMICS"] = "Seramik",
            ["CERAMIC_BALLS"] = "Seramik Bilye",
            ["CERAMIC_TUBING"] = "Seramik Boru",
            ["CEREAL_AND_GRAIN_AND_PULSE_MINIMALLY_PROCESSED"] = "Az İşlenmiş Tahıl ve Baklagil",
            ["CEREAL_AND_GRAIN_AND_PULSE_PROCESSED"] = "İşlenmiş Tahıl ve Baklagil",
            ["CEREAL_AND_GRAIN_AND_PULSE_PRODUCT"] = "Tahıl ve Baklagil Ürünü",
            ["CEREAL_BAR"] = "Tahıl Bar",
            ["CE_ACCESSORY"] = "Elektronik Aksesuar",
            ["CE_CARRYING_CASE_OR_BAG"] = "Elektronik Taşıma Çantası",
            ["CHANCHANKO"] = "Chanchanko (Japon Yeleği)",
            ["CHILDRENS_COSTUME"] = "Çocuk Kostümü",
            ["CHOLI"] = "Choli (Hint Bluzu)",
            ["CLEANING_OR_REPAIR_KIT"] = "Temizlik / Onarım Seti",
            ["CLEANING_PRODUCT"] = "Temizlik Ürünü",
            ["CLOCK_OR_CLOCK_RADIO"] = "Saat / Radyolu Saat",
            ["CLOTH_WRAP"] = "Kumaş Örtü",
            ["COINS"] = "Koleksiyonluk Madeni Para",
            ["COLLECTIBLES"] = "Koleksiyon Ürünü",
            ["COMBINED_AV_DEVICE"] = "Birleşik Ses-Görüntü Cihazı",
            ["COMPUTER"] = "Bilgisayar",
            ["COMPUTER_ADD_ON"] = "Bilgisayar Ek Kartı",
            ["COMPUTER_AUDIO_INPUT"] = "Bilgisayar Ses Girişi",
            ["COMPUTER_COMPONENT"] = "Bilgisayar Bileşeni",
            ["COMPUTER_COOLING_DEVICE"] = "Bilgisayar Soğutucusu",
            ["COMPUTER_INPUT_DEVICE"] = "Bilgisayar Giriş Aygıtı",
            ["COMPUTER_INPUT_DEVICE_ACCESSORY"] = "Giriş Aygıtı Aksesuarı",
            ["COMPUTER_SPEAKER"] = "Bilgisayar Hoparlörü",
            ["COMPUTER_VIDEO_GAME_CONTOLLER"] = "Oyun Kumandası (PC)",
            ["CONSOLE_VIDEO_GAMES"] = "Konsol Oyunu",
            ["CONSUMER_ELECTRONICS"] = "Tüketici Elektroniği",
            ["CONSUMER_ELECTRONICS_PARTS"] = "Elektronik Yedek Parça",
            ["COOKWARE"] = "Tencere ve Pişirme Gereçleri",
            ["COSTUME"] = "Kostüm",
            ["COUPLINGS_COLLARS_AND_UNIVERSAL_JOINTS"] = "Kaplin ve Mafsal",
            ["CRAFTS"] = "El Sanatları",
            ["CUTLERY"] = "Çatal Bıçak Takımı",
            ["CUTTING_TOOLS"] = "Kesici Takımlar",
            ["CUVET"] = "Küvet (Laboratuvar)",
            ["CYCLING_EQUIPMENT"] = "Bisiklet Ekipmanı",
            ["DAILY_LIVING_AIDS"] = "Günlük Yaşam Destek Ürünü",
            ["DAIRY_BASED_FOOD"] = "Süt Ürünü",
            ["DARKROOM_EQUIPMENT_AND_SUPPLY"] = "Karanlık Oda Ekipmanı",
            ["DESIGNER_BLAZER"] = "Tasarım Blazer",
            ["DESIGNER_ETHNIC_WEAR"] = "Tasarım Etnik Giyim",
            ["DESIGNER_HANDBAG"] = "Tasarım El Çantası",
            ["DESIGNER_HAT"] = "Tasarım Şapka",
            ["DESIGNER_OUTERWEAR"] = "Tasarım Dış Giyim",
            ["DESIGNER_POWERSPORTS_PROTECTIVE_GEAR"] = "Tasarım Motosiklet Koruyucusu",
            ["DESIGNER_POWERSPORTS_RIDING_GLOVES"] = "Tasarım Motosiklet Eldiveni",
            ["DESIGNER_POWERSPORTS_RIDING_HELMET"] = "Tasarım Motosiklet Kaskı",
            ["DESIGNER_POWERSPORTS_RIDING_JACKET"] = "Tasarım Motosiklet Montu",
            ["DESIGNER_PROTECTIVE_GEAR"] = "Tasarım Koruyucu Ekipman",
            ["DESIGNER_SHIRT"] = "Tasarım Gömlek",
            ["DESIGNER_SHORTS"] = "Tasarım Şort",
            ["DESIGNER_SLEEPWEAR"] = "Tasarım Pijama",
            ["DESIGNER_SUIT"] = "Tasarım Takım Elbise",
            ["DESIGNER_SWEATER"] = "Tasarım Kazak",
            ["DESIGNER_UNDERWEAR"] = "Tasarım İç Giyim",
            ["DIETARY_SUPPLEMENTS"] = "Gıda Takviyesi",
            ["DIGITAL_DESIGNS"] = "Dijital Tasarım",
            ["DIGITAL_DEVICE_ACCESSORY"] = "Dijital Cihaz Aksesuarı",
            ["DINNERWARE"] = "Yemek Takımı",
            ["DJ_EQUIPMENT"] = "DJ Ekipmanı",
            ["DOWNLOADABLE_VIDEO"] = "İndirilebilir Video",
            ["DUPATTA"] = "Dupatta (Hint Şalı)",
            ["DVD_PLAYER_OR_RECORDER"] = "DVD Oynatıcı / Kaydedici",
            ["EDUCATIONAL_SUPPLIES"] = "Eğitim Malzemeleri",
            ["ELECTROMECHANICAL_COMPONENT"] = "Elektromekanik Bileşen",
            ["ELECTRONIC_CIGARETTE_REPLACEMENT_CARTRIDGE"] = "E-Sigara Yedek Kartuşu",
            ["ELECTRONIC_COMPONENT"] = "Elektronik Bileşen",
            ["ELECTRONIC_GIFT_CARD"] = "Dijital Hediye Kartı",
            ["ENTERTAINMENT_MEMORABILIA"] = "Eğlence Dünyası Hatırası",
            ["ETHNIC_WEAR"] = "Etnik Giyim",
            ["EYEWEAR"] = "Gözlük",
            ["FASHIONEARRING"] = "Küpe (Takı)",
            ["FASHIONNECKLACEBRACELETANKLET"] = "Kolye / Bileklik / Halhal",
            ["FASHIONOTHER"] = "Diğer Takı",
            ["FASHIONRING"] = "Yüzük (Takı)",
            ["FASHION_JEWELRY"] = "Takı",
            ["FINEEARRING"] = "Değerli Küpe",
            ["FINENECKLACEBRACELETANKLET"] = "Değerli Kolye / Bileklik",
            ["FINEOTHER"] = "Diğer Değerli Takı",
            ["FINERING"] = "Değerli Yüzük",
            ["FINE_ART"] = "Güzel Sanat Eseri",
            ["FINE_ART_EDITIONED"] = "Sınırlı Baskı Sanat Eseri",
            ["FINE_JEWELRY"] = "Değerli Mücevher",
            ["FISHING_EQUIPMENT"] = "Balıkçılık Ekipmanı",
            ["FISH_PROCESSED"] = "İşlenmiş Balık Ürünü",
            ["FITNESS_EQUIPMENT"] = "Fitness Ekipmanı",
            ["FLOOR_COVER"] = "Yer Kaplaması",
            ["FLOWERS"] = "Çiçek",
            ["FOOD_SERVICE_SUPPLY"] = "Yemek Servis Malzemesi",
            ["FRAGRANCE"] = "Parfüm ve Koku",
            ["FUDGE"] = "Fudge (Şekerleme)",
            ["GAMES"] = "Oyunlar",
            ["GLOVES"] = "Eldiven",
            ["GOLF_CLUB_HYBRID"] = "Golf Sopası (Hibrit)",
            ["GOLF_CLUB_IRON"] = "Golf Sopası (Demir)",
            ["GOLF_CLUB_PUTTER"] = "Golf Sopası (Putter)",
            ["GOLF_CLUB_WEDGE"] = "Golf Sopası (Wedge)",
            ["GOLF_CLUB_WOOD"] = "Golf Sopası (Ahşap)",
            ["GOURMET_FOOD"] = "Gurme Gıda",
            ["GOURMET_FOOD_AND_WINE"] = "Gurme Gıda ve İçecek",
            ["GPS_OR_NAVIGATION_ACCESSORY"] = "GPS / Navigasyon Aksesuarı",
            ["GROCERY"] = "Market Gıda Ürünü",
            ["GROMMETS"] = "Kuşgözü / Rondela",
            ["HAIR_CARE_PRODUCT"] = "Saç Bakım Ürünü",
            ["HAIR_REMOVAL_AND_SHAVING_PRODUCT"] = "Epilasyon ve Tıraş Ürünü",
            ["HANDHELD_OR_PDA"] = "El Bilgisayarı (PDA)",
            ["HANDHELD_OR_PDA_ACCESSORY"] = "El Bilgisayarı Aksesuarı",
            ["HARDWARE"] = "Hırdavat",
            ["HEALTH_FOOD"] = "Sağlıklı Gıda",
            ["HEALTH_PERSONAL_CARE"] = "Sağlık ve Kişisel Bakım",
            ["HISTORICAL_COLLECTIBLES"] = "Tarihi Koleksiyon Ürünü",
            ["HOBBIES"] = "Hobi Ürünü",
            ["HOMEACCESSORY"] = "Ev Aksesuarı",
            ["HOME_FURNITURE_AND_DECOR"] = "Mobilya ve Dekorasyon",
            ["HOME_LIGHTING_ACCESSORY"] = "Aydınlatma Aksesuarı",
            ["HOME_ORGANIZERS_AND_STORAGE"] = "Düzenleyici ve Saklama",
            ["HOME_PARTS"] = "Ev Yedek Parçaları",
            ["HOME_THEATER_SYSTEM_OR_HTIB"] = "Ev Sinema Sistemi",
            ["HORSE_TACK_EQUIPMENT"] = "Binicilik Ekipmanı",
            ["HOSIERY"] = "Külotlu Çorap",
            ["INDUSTRIAL_HOSE"] = "Endüstriyel Hortum",
            ["INDUSTRIAL_WHEELS"] = "Endüstriyel Tekerlek",
            ["INK_OR_TONER"] = "Mürekkep / Toner",
            ["INSTRUMENT_PARTS_AND_ACCESSORIES"] = "Enstrüman Parça ve Aksesuarı",
            ["INTERCONNECT"] = "Bağlantı Kablosu",
            ["INTERNET_APPLIANCE"] = "İnternet Cihazı",
            ["IRRIGATION_EQUIPMENT"] = "Sulama Ekipmanı",
            ["JANITORIAL_SUPPLY"] = "Endüstriyel Temizlik Malzemesi",
            ["JEWELRY_AND_GEMS"] = "Mücevher ve Değerli Taş",
            ["JINBEI"] = "Jinbei (Japon Ev Kıyafeti)",
            ["KETTLEBELL"] = "Kettlebell Ağırlık",
            ["KIMONO"] = "Kimono",
            ["KITCHEN"] = "Mutfak Ürünü",
            ["KITCHEN_TOOLS"] = "Mutfak Gereçleri",
            ["KURTA"] = "Kurta (Hint Gömleği)",
            ["LAB_SUPPLY"] = "Laboratuvar Malzemesi",
            ["LAB_UTENSIL"] = "Laboratuvar Gereci",
            ["LAUNDRY_APPLIANCE"] = "Çamaşır Makinesi / Kurutucu",
            ["LEHENGA"] = "Lehenga (Hint Eteği)",
            ["LEOTARD"] = "Jimnastik Mayosu",
            ["LIVESTOCK_HOUSING"] = "Hayvan Barınağı",
            ["LUXURY_BEAUTY"] = "Lüks Güzellik Ürünü",
            ["MAJOR_HOME_APPLIANCES"] = "Beyaz Eşya",
            ["MATERIAL_HANDLING"] = "Taşıma ve Kaldırma Ekipmanı",
            ["MEAL_REPLACEMENT_AND_PROTEIN_DRINK"] = "Protein / Öğün İçeceği",
            ["MEAT_AND_POULTRY"] = "Et ve Tavuk Ürünü",
            ["MECHANICAL_COMPONENTS"] = "Mekanik Bileşen",
            ["MEDIA"] = "Medya (Kitap/Müzik/Film)",
            ["MEDIA_READER"] = "Medya Okuyucu",
            ["MEDIA_STORAGE"] = "Medya Saklama",
            ["MEDICAL_DEVICE"] = "Tıbbi Cihaz",
            ["MEDICAL_SUPPLIES"] = "Tıbbi Malzeme",
            ["MEMORY_READER"] = "Hafıza Kartı Okuyucu",
            ["METALS"] = "Metal Malzeme",
            ["METAL_BALLS"] = "Metal Bilye",
            ["METAL_MESH"] = "Metal Tel Örgü",
            ["METAL_TUBING"] = "Metal Boru",
            ["MINIDISC_PLAYER_OR_RECORDER"] = "MiniDisc Çalar",
            ["MISCELLANEOUS_ELECTRONICS"] = "Çeşitli Elektronik",
            ["MISC_OTHER"] = "Diğer / Çeşitli",
            ["MISC_WORLD_INSTRUMENTS"] = "Dünya Enstrümanları",
            ["MODEL"] = "Maket / Model",
            ["MODEM"] = "Modem",
            ["MOTION_ACTUATED_SWITCH"] = "Hareket Sensörlü Anahtar",
            ["MOTORCYCLE_ACCESSORY"] = "Motosiklet Aksesuarı",
            ["MOTORCYCLE_PART"] = "Motosiklet Yedek Parçası",
            ["MULTIFUNCTION_DEVICE"] = "Çok Fonksiyonlu Cihaz",
            ["MULTIFUNCTION_OFFICE_MACHINE"] = "Çok Fonksiyonlu Ofis Makinesi",
            ["MUSIC_CLASSICAL"] = "Klasik Müzik Albümü",
            ["MUSIC_INSTRUMENT_OR_EQUIPMENT"] = "Müzik Enstrümanı / Ekipmanı",
            ["MUSIC_POPULAR"] = "Müzik Albümü",
            ["NETWORKING"] = "Ağ Ürünleri",
            ["NETWORKING_DEVICE"] = "Ağ Cihazı",
            ["NETWORKING_HUB"] = "Ağ Dağıtıcısı (Hub)",
            ["NETWORK_ACCESSORY"] = "Ağ Aksesuarı",
            ["NETWORK_ADAPTER"] = "Ağ Adaptörü",
            ["NETWORK_CONCENTRATOR"] = "Ağ Yoğunlaştırıcı",
            ["NETWORK_MEDIA_PLAYER"] = "Ağ Medya Oynatıcı",
            ["NETWORK_STORAGE"] = "Ağ Depolama (NAS)",
            ["NONAPPARELMISC"] = "Giyim Dışı Çeşitli",
            ["NUTRITION_BAR"] = "Beslenme Barı",
            ["OBI"] = "Obi (Kimono Kuşağı)",
            ["OFFICE_ELECTRONICS"] = "Ofis Elektroniği",
            ["OFFICE_PRODUCTS"] = "Ofis Ürünleri",
            ["ORCA_SHIRT"] = "Gömlek",
            ["OTC_MEDICATION"] = "Reçetesiz İlaç",
            ["OTTOMAN"] = "Puf",
            ["OUTDOOR_LIVING"] = "Bahçe ve Dış Yaşam",
            ["OUTDOOR_RECREATION_PRODUCT"] = "Doğa Sporları Ürünü",
            ["OUTERWEAR"] = "Dış Giyim",
            ["PADDLEBOARD"] = "Kürek Sörfü Tahtası (SUP)",
            ["PAPER_PRODUCT"] = "Kağıt Ürünü",
            ["PARTY_SUPPLIES"] = "Parti Malzemeleri",
            ["PASTA_AND_NOODLES"] = "Makarna ve Erişte",
            ["PDA"] = "PDA / El Terminali",
            ["PERCUSSION_INSTRUMENTS"] = "Vurmalı Çalgılar",
            ["PERSONALBODYCARE"] = "Kişisel Vücut Bakımı",
            ["PERSONAL_CARE_APPLIANCE"] = "Kişisel Bakım Cihazı",
            ["PET_HEALTH_CARE"] = "Evcil Hayvan Sağlık Ürünü",
            ["PET_SUPPLIES"] = "Evcil Hayvan Malzemeleri",
            ["PHONE"] = "Telefon",
            ["PHONE_ACCESSORY"] = "Telefon Aksesuarı",
            ["PHOTOGRAPHIC_LIGHTING"] = "Fotoğraf Aydınlatması",
            ["PHOTOGRAPHIC_PROJECTOR"] = "Fotoğraf Projektörü",
            ["PHOTOGRAPHIC_STUDIO_ITEMS"] = "Fotoğraf Stüdyo Ekipmanı",
            ["PHYSICAL_GIFT_CARD"] = "Fiziksel Hediye Kartı",
            ["PIZZA"] = "Pizza",
            ["PLASTICS"] = "Plastik Malzeme",
            ["PLASTIC_BALLS"] = "Plastik Bilye",
            ["PLASTIC_MESH"] = "Plastik Ağ",
            ["PLASTIC_TUBING"] = "Plastik Boru",
            ["PLUMBING_FIXTURE"] = "Sıhhi Tesisat Armatürü",
            ["POINTING_DEVICE"] = "İşaretleme Aygıtı (Mouse vb.)",
            ["PORTABLE_AUDIO"] = "Taşınabilir Ses Cihazı",
            ["PORTABLE_AV_DEVICE"] = "Taşınabilir Ses-Görüntü Cihazı",
            ["PORTABLE_ELECTRONICS"] = "Taşınabilir Elektronik",
            ["POTTERY_AND_GLASS"] = "Çömlek ve Cam",
            ["POWERSPORTS_PROTECTIVE_GEAR"] = "Motosiklet Koruyucu Ekipman",
            ["POWERSPORTS_RIDING_APPAREL"] = "Motosiklet Giyim",
            ["POWERSPORTS_RIDING_GLOVES"] = "Motosiklet Eldiveni",
            ["POWERSPORTS_RIDING_HELMET"] = "Motosiklet Kaskı",
            ["POWERSPORTS_RIDING_JACKET"] = "Motosiklet Montu",
            ["POWERSPORTS_RIDING_PANTS"] = "Motosiklet Pantolonu",
            ["POWERSPORTS_RIDING_SHIRT"] = "Motosiklet Tişörtü",
            ["POWERSPORTS_RIDING_SHOES"] = "Motosiklet Ayakkabısı",
            ["POWERSPORTS_RIDING_SUIT"] = "Motosiklet Tulumu",
            ["POWERSPORTS_VEHICLE_PART"] = "ATV / Motor Sporları Parçası",
            ["POWER_SUPPLIES_OR_PROTECTION"] = "Güç Kaynağı / Koruma",
            ["PRECISION_MEASURING"] = "Hassas Ölçüm Aleti",
            ["PREPARED_AND_PRESERVED_FOOD"] = "Hazır ve Konserve Gıda",
            ["PRESCRIPTION_DRUG"] = "Reçeteli İlaç",
            ["PRESCRIPTION_EYEWEAR"] = "Numaralı Gözlük",
            ["PRETZEL"] = "Tuzlu Çubuk (Pretzel)",
            ["PRINTED_MEDIA"] = "Basılı Medya",
            ["PRINTER_CONSUMABLE"] = "Yazıcı Sarf Malzemesi",
            ["PRINTS_AND_POSTERS"] = "Baskı ve Poster",
            ["PROFESSIONAL_CHEMICALS"] = "Profesyonel Kimyasallar",
            ["PROFESSIONAL_HEALTHCARE"] = "Profesyonel Sağlık Ürünü",
            ["PROTECTIVE_GEAR"] = "Koruyucu Ekipman",
            ["RAM_MEMORY"] = "RAM Bellek",
            ["RECEIVER_OR_AMPLIFIER"] = "Amfi / Alıcı",
            ["REFRIGERATION_APPLIANCE"] = "Buzdolabı / Soğutucu",
            ["ROM_MEMORY"] = "ROM Bellek",
            ["SAFETY_SUPPLY"] = "İş Güvenliği Malzemesi",
            ["SATELLITE_OR_DSS"] = "Uydu Alıcısı",
            ["SAUCE_AND_SPREAD_AND_CONDIMENT"] = "Sos ve Sürülebilir Gıda",
            ["SCIENTIFIC_SUPPLIES"] = "Bilimsel Malzemeler",
            ["SEALS"] = "Conta / Keçe",
            ["SECURITY_ELECTRONICS"] = "Güvenlik Elektroniği",
            ["SEEDS_AND_PLANTS"] = "Tohum ve Bitki",
            ["SEITAN"] = "Seitan (Buğday Eti)",
            ["SERVEWARE"] = "Servis Takımı",
            ["SERVICE_CONTRACT"] = "Servis Sözleşmesi",
            ["SEXUAL_WELLNESS"] = "Cinsel Sağlık Ürünü",
            ["SIDE_AND_SHELL_MILLS"] = "Freze Bıçakları",
            ["SKIN_CARE_PRODUCT"] = "Cilt Bakım Ürünü",
            ["SLEEPWEAR"] = "Pijama ve Gecelik",
            ["SMALL_HOME_APPLIANCES"] = "Küçük Ev Aletleri",
            ["SNACK_FOOD"] = "Atıştırmalık",
            ["SOCKSHOSIERY"] = "Çorap",
            ["SOFTWARE_DOWNLOAD_PDA"] = "İndirilebilir Yazılım (PDA)",
            ["SOUND_AND_RECORDING_EQUIPMENT"] = "Ses ve Kayıt Ekipmanı",
            ["SPORTING_GOODS"] = "Spor Malzemeleri",
            ["SPORTS_DRINK"] = "Sporcu İçeceği",
            ["SPORTS_MEMORABILIA"] = "Spor Koleksiyon Ürünü",
            ["SPRINGS"] = "Yay",
            ["STORE_FIXTURES_AND_EQUIPMENT"] = "Mağaza Raf ve Ekipmanı",
            ["SURVEILANCE_SYSTEMS"] = "Güvenlik Kamera Sistemi",
            ["SWEATSHIRT"] = "Sweatshirt",
            ["TAMPON"] = "Tampon (Hijyen)",
            ["TEACHING_AND_SCHOOL_SUPPLIES"] = "Okul ve Eğitim Malzemeleri",
            ["TEACHING_EQUIPMENT"] = "Eğitim Ekipmanı",
            ["TEMPEH"] = "Tempeh",
            ["TIRE_AND_WHEEL_ASSEMBLIES"] = "Lastik ve Jant Takımı",
            ["TOFU"] = "Tofu",
            ["TOOLS"] = "El Aletleri",
            ["TRADING_CARDS_CARDS_SETS"] = "Koleksiyon Kartı (Set)",
            ["TRADING_CARDS_FACTORY_SEALED"] = "Koleksiyon Kartı (Kapalı Kutu)",
            ["TRADING_CARDS_GRADED_CARDS_INSERTS"] = "Koleksiyon Kartı (Derecelendirilmiş)",
            ["TRADING_CARDS_MISC_TRADING_CARDS"] = "Koleksiyon Kartı (Çeşitli)",
            ["TRADING_CARDS_UNGRADED_INSERTS"] = "Koleksiyon Kartı (Derecesiz)",
            ["UNDERWEAR"] = "İç Giyim",
            ["VCR"] = "Video Kaydedici (VCR)",
            ["VIDEO_CONFERENCE_EQUIPMENT"] = "Video Konferans Ekipmanı",
            ["VIDEO_DEVICE"] = "Video Cihazı",
            ["VIDEO_DVD"] = "DVD Film",
            ["VIDEO_GAME_ACCESSORIES"] = "Oyun Konsolu Aksesuarı",
            ["VIDEO_GAME_HARDWARE"] = "Oyun Konsolu",
            ["VIDEO_GAME_SOFTWARE"] = "Video Oyunu",
            ["VIDEO_PROJECTOR_PART"] = "Projektör Parçası",
            ["VIDEO_VHS"] = "VHS Film",
            ["VITAMIN"] = "Vitamin",
            ["WEBCAM"] = "Web Kamerası",
            ["WHOLESALE_AND_INDUSTRIAL"] = "Toptan ve Endüstriyel",
            ["WIPER"] = "Silecek",
            ["WIRELESS_ACCESSORY"] = "Kablosuz Cihaz Aksesuarı",
            ["WIRELESS_DOWNLOAD"] = "Kablosuz İçerik İndirme",
            ["WIRELESS_LOCKED_PHONE"] = "Operatöre Kilitli Telefon",
            ["YUKATA"] = "Yukata (Japon Kimonosu)",
        };

        /// <summary>
        /// Order of precedence: a non-empty display name that differs from the code is returned as
        /// is; otherwise the dictionary is tried; otherwise the code is made readable. Examples:
        /// ("BAG", "Handbag") gives "Handbag"; ("BAG", "bag") falls through because the two match
        /// ignoring case, and gives "Çanta"; ("FOO_BAR", null) has no dictionary entry and gives
        /// "Foo Bar".
        /// </summary>
        public static string Cevir(string tipAdi, string gorunenAd)
        {
            // Null becomes empty and surrounding spaces are cut, so " bag " still finds the "BAG"
            // entry. The trimmed value is also what Guzellestir receives, which is why that method
            // never sees null from this path.
            var ad = (tipAdi ?? "").Trim();
            // Trimming the display name too means a name such as " BAG " counts as equal to the
            // code and is not kept as a translation.
            var gorunen = (gorunenAd ?? "").Trim();
            // Zaten Türkçe/doğru görünenler (displayName temiz gelirse) korunur.
            if (gorunen.Length > 0 && !string.Equals(gorunen, ad, StringComparison.OrdinalIgnoreCase))
                return gorunen;
            // The lookup ignores case because the dictionary was built with
            // StringComparer.OrdinalIgnoreCase, so "auto_part" and "Auto_Part" both return "Oto
            // Yedek Parça".
            if (_sozluk.TryGetValue(ad, out var tr))
                return tr;
            // Sözlükte yoksa ham SHOUTY_SNAKE yerine okunaklı Title Case'e düşür.
            return Guzellestir(ad);
        }

        /// <summary>SHOUTY_SNAKE → okunaklı ad (sözlükte karşılığı olmayan tipler için).</summary>
        private static string Guzellestir(string ad)
        {
            // Blank input is returned unchanged. When called from Cevir this is the trimmed empty
            // string, so a missing code yields an empty name rather than an exception.
            if (string.IsNullOrWhiteSpace(ad)) return ad;
            // RemoveEmptyEntries drops the empty pieces that repeated, leading or trailing
            // underscores would create, so "AUTO__PART_" splits into just "AUTO" and "PART" and
            // the result has no double or trailing spaces.
            var parcalar = ad.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Capacity is the input length because the output can never be longer: each underscore
            // becomes at most one space, and letters keep their count.
            var sb = new StringBuilder(ad.Length);
            // Each piece becomes one word. A space is written only between pieces, so the result
            // keeps the original word order.
            for (int i = 0; i < parcalar.Length; i++)
            {
                // Invariant casing keeps the result independent of the current culture. Under
                // Turkish culture a culture-sensitive lower-casing of "I" would give a dotless
                // "ı", so "FISHING" could come out wrong.
                var p = parcalar[i].ToLowerInvariant();
                // Only the first character is raised back to upper case and the rest stays lower
                // case. Digits are not affected, so an unlisted "3D_X" would become "3d X" and
                // "WEBCAM_PRO" would become "Webcam Pro".
                if (p.Length > 0) { sb.Append(char.ToUpperInvariant(p[0])); if (p.Length > 1) sb.Append(p.Substring(1)); }
                // The separator is skipped after the last piece, so "MISC_THING" ends as "Misc
                // Thing" with no trailing space.
                if (i < parcalar.Length - 1) sb.Append(' ');
            }
            // A code with no underscores comes back as one capitalised word, for example "GADGET"
            // gives "Gadget".
            return sb.ToString();
        }

        /// <summary>
        /// Shared by every caller in the process, whatever connection they pass. Once it is true,
        /// later calls return at once and the tables are not scanned again. It goes back to false
        /// only when a run fails.
        /// </summary>
        private static bool _mevcutKayitlarIslendi;

        /// <summary>
        /// Sözlüğü mevcut kayıtlara uygular; yalnızca adı hâlâ ham tip adı olan kayıtlar güncellenir.
        /// 1) urun_tipleri.gorunen_ad
        /// 2) kategori_listesi (platform='Amazon') category_name
        /// </summary>
        public static void MevcutKayitlaraUygula(SQLiteConnection acikConn)
        {
            // Once a run has been marked as done or in progress, later calls do nothing. Callers
            // can therefore invoke this on every connection open without repeating hundreds of
            // UPDATE statements.
            if (_mevcutKayitlarIslendi) return;
            // The flag is set before any database work, so a second call arriving while this one
            // runs returns immediately. The catch clears it again if the work throws.
            _mevcutKayitlarIslendi = true;
            // Any exception, including one from BeginTransaction on a connection that is not open,
            // lands in the catch below. There it is swallowed, and clearing the flag lets a later
            // call retry.
            try
            {
                // Every update shares one transaction, so either all rows change or none do. If
                // anything throws before Commit, disposing the uncommitted SQLiteTransaction rolls
                // back the partial changes.
                using (var trans = acikConn.BeginTransaction())
                {
                    // Only rows whose display name is still the raw code are overwritten: the
                    // stored name is trimmed and both sides are upper-cased before comparing.
                    // Names a user edited or that were already translated do not match and are
                    // left alone, so running this again changes nothing. The second statement does
                    // the same for Amazon rows in kategori_listesi, found by category id and by
                    // the name still equalling the code.
                    using (var cmdUrun = new SQLiteCommand(@"
UPDATE urun_tipleri SET gorunen_ad = @tr
WHERE tip_adi = @ad AND UPPER(TRIM(gorunen_ad)) = UPPER(@ad);", acikConn, trans))
                    using (var cmdKat = new SQLiteCommand(@"
UPDATE kategori_listesi SET category_name = @tr
WHERE platform = 'Amazon' AND category_id = @id
  AND UPPER(TRIM(category_name)) = UPPER(@ad);", acikConn, trans))
                    {
                        // Parameters are created once and only their values change inside the
                        // loop. Both commands are therefore reused for every dictionary entry
                        // instead of being rebuilt each time.
                        cmdUrun.Parameters.Add(new SQLiteParameter("@tr"));
                        cmdUrun.Parameters.Add(new SQLiteParameter("@ad"));
                        cmdKat.Parameters.Add(new SQLiteParameter("@tr"));
                        // The category statement needs a separate @id because kategori_listesi
                        // rows are found by the generated category id, while the name check still
                        // uses the code in @ad.
                        cmdKat.Parameters.Add(new SQLiteParameter("@id"));
                        cmdKat.Parameters.Add(new SQLiteParameter("@ad"));
                        // Each dictionary entry runs both UPDATE statements. An entry that matches
                        // no row is a harmless no-op, so the loop does not need to know which
                        // codes exist in the database.
                        foreach (var kv in _sozluk)
                        {
                            // The product-type row is found by tip_adi equal to the code. The name
                            // condition in the SQL then limits the change to rows still showing
                            // that raw code.
                            cmdUrun.Parameters["@tr"].Value = kv.Value;
                            cmdUrun.Parameters["@ad"].Value = kv.Key;
                            // ExecuteNonQuery returns the number of affected rows, but it is
                            // ignored here because zero matches is an expected outcome.
                            cmdUrun.ExecuteNonQuery();

                            // The category update uses the same translation text, so a code and
                            // its category end up with the same Turkish name.
                            cmdKat.Parameters["@tr"].Value = kv.Value;
                            // category_id is matched as text, so the id from
                            // AmazonYerelDb.TipIdUret is converted with ToString. A row only
                            // matches if its stored id has that same string form.
                            cmdKat.Parameters["@id"].Value = AmazonYerelDb.TipIdUret(kv.Key).ToString();
                            // The raw code is bound again for the category statement, because its
                            // WHERE clause compares the stored category_name with the code.
                            cmdKat.Parameters["@ad"].Value = kv.Key;
                            // A failure here, for example a missing table, throws out of the loop.
                            // Commit is then skipped and the whole batch is rolled back.
                            cmdKat.ExecuteNonQuery();
                        }
                    }
                    // Commit runs only after every entry of both tables has been processed. Until
                    // then none of the new names are visible to other connections.
                    trans.Commit();
                }
            }
            catch { _mevcutKayitlarIslendi = false; }
        }
    }
}
