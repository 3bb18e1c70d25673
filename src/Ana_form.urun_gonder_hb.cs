/*
 * Reads one supplier's products from the local SQLite catalogue, filters and prices them for one
 * store, and uploads them to the Hepsiburada product import API in batches. HepsiburadaUrunGonder
 * builds an arg_hbGonder holding the credentials, counters, the shared upload buffer and the
 * delegates for logging, code conversion and batch flushing, then passes it to urun_gonderHbAsync.
 * That method checks the credentials and loads the store's blacklist. When asked to, it also loads
 * the SKUs already open on the platform. It then takes each product through stock, margin,
 * category, variant and brand lookups to build JSON-ready dictionaries. Each finished product is
 * appended to the buffer and followed by a non-forced flush; a forced flush after the loop sends
 * the rest, and HbUrunPartisiGonderAsync posts each batch and returns its tracking id.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// Runs the whole send for one store and supplier using the values and delegates already
        /// placed in arg. Log, tekNeden, sebepBildir, HbKodDonustur and HbTopluGonderAsync are
        /// called without null checks, so they must be set first. The early returns for missing
        /// credentials, a rejected API check or an empty selection leave before the final forced
        /// flush and the summary log. In those cases nothing is sent and no summary is written.
        /// </summary>
        private async Task urun_gonderHbAsync(arg_hbGonder arg)
        {
            // Both credentials are needed for the Basic authorization header. A whitespace-only
            // value counts as missing and ends the run before any database is opened.
            if (string.IsNullOrWhiteSpace(arg.merchantId) || string.IsNullOrWhiteSpace(arg.servisAnahtari))
            {
                arg.Log("[HATA] Merchant ID veya Servis Anahtarı boş. İşlem iptal...\n");
                return;
            }

            try
            {
                // A one-off probe client that asks for a single product (page 0, size 1) only to
                // see whether the store accepts the credentials. The response body is never read.
                using (var hbHttpKontrol = new HttpClient())
                {
                    // The Basic authentication value is the Base64 of the trimmed merchant id and
                    // service key joined by a colon; for example, merchant "42" and key "k" encode
                    // the text "42:k". The batch upload builds the same header the same way.
                    var kimlikBytes = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes($"{arg.merchantId.Trim()}:{arg.servisAnahtari.Trim()}")
                    );
                    hbHttpKontrol.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic", kimlikBytes);
                    hbHttpKontrol.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
                    hbHttpKontrol.DefaultRequestHeaders.Add("Accept", "application/json");

                    var yanit = await hbHttpKontrol
                        .GetAsync("https://mpop.hepsiburada.com/product/api/products?page=0&size=1")
                        .ConfigureAwait(false);

                    // Only 401 and 403 stop the run for this store. Any other status, including
                    // server errors, falls through and processing continues as if the check had
                    // passed.
                    if (yanit.StatusCode == HttpStatusCode.Unauthorized || yanit.StatusCode == HttpStatusCode.Forbidden)
                    {
                        arg.Log($"[HATA] Mağaza API bilgileri geçersiz veya mağaza pasif (HTTP {(int)yanit.StatusCode}). Mağaza atlanıyor...\n");
                        return;
                    }
                }
            }
            catch (Exception exKontrol)
            {
                // A network failure during the probe is logged as a warning and the run goes on,
                // so an unreachable API is not treated like invalid credentials.
                arg.Log("[UYARI] API kontrolü sırasında ağ hatası oluştu. İşleme devam ediliyor... Hata: " + exKontrol.Message + "\n");
            }

            /* ============== KARA LİSTE ============== */
            var hbKaraListelemesi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Store key shared by the blacklist, stock threshold, category, variant, brand and
            // code-setting lookups. It is the trimmed store name and merchant id in brackets; for
            // example, name " A " and id "42" give "[A, 42]". Rows saved under any differently
            // formatted key will not match.
            string hbMagazaGorevAnahtari = "[" + (arg.magazaAdi ?? "").Trim() + ", " + (arg.merchantId ?? "").Trim() + "]";
            string hbKaraDb = "Data Source=kara_liste.sqlite;Version=3;";

            // Blacklist codes are read once per run into a case-insensitive set, so the later
            // checks per product and per variant need no further queries. Blank codes are ignored
            // and the rest are trimmed before insertion.
            using (var dbKara = new SQLiteConnection(hbKaraDb))
            {
                await dbKara.OpenAsync().ConfigureAwait(false);

                using (var kmKara = new SQLiteCommand(
                    "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t",
                    dbKara))
                {
                    kmKara.Parameters.AddWithValue("@p", "Hepsiburada");
                    kmKara.Parameters.AddWithValue("@m", hbMagazaGorevAnahtari);
                    kmKara.Parameters.AddWithValue("@t", (arg.tedarikci ?? "").Trim());

                    using (var drKara = await kmKara.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await drKara.ReadAsync().ConfigureAwait(false))
                        {
                            string urunKodu = drKara["urun_kodu"]?.ToString();

                            if (!string.IsNullOrWhiteSpace(urunKodu))
                            {
                                hbKaraListelemesi.Add(urunKodu.Trim());
                            }
                        }
                    }
                }
            }

            /* ============== ENVANTER KAPISI ============== */
            HashSet<string> hbMevcutSkular = null;

            // With the inventory gate on, the set of SKUs already open in the store is fetched
            // once before the product loop. It is compared later against the converted SKUs, not
            // the raw supplier codes.
            if (arg.envanterKapisi)
            {
                hbMevcutSkular = await HbEnvanterSkuKumesiniHazirlaAsync(
                    arg.magazaAdi,
                    arg.merchantId,
                    arg.servisAnahtari,
                    arg.logKutusu ?? richTextBox1,
                    CancellationToken.None
                ).ConfigureAwait(false);

                // The logged count is the size of the fetched set, not the number of products this
                // run will skip.
                arg.Log("[HB][ENVANTER KAPISI] " + arg.magazaAdi + ": Hepsiburada'da açık " + hbMevcutSkular.Count + " ürün bulundu; bunlar tekrar gönderilmeyecek.\n");
            }

            /* ============== VERİTABANI BAĞLANTILARI ============== */
            string mainDbConnectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string hepsiburadaConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

            // The buffer lives on arg and is shared with HbTopluGonderAsync, which removes sent
            // batches from its front. This local is the same list, so whatever is added here is
            // what the flush sees.
            var allProductsList = arg.allProductsList;

            /* ============== ÜRÜN ÇEKME ============== */
            using (var conn = new SQLiteConnection(mainDbConnectionString))
            {
                // This connection stays busy with the product reader for the whole loop, which is
                // why every per-product lookup below opens its own connection to the same database
                // file.
                conn.Open();

                var sb = new StringBuilder();
                sb.AppendLine(@"
SELECT urun_kodu,
       urun_adi,
       aciklama,
       marka,
       garanti_suresi,
       desi,
       kdv_orani,
       stok,
       fiyat,
       kategori_yolu,
       resim_1,
       resim_2,
       resim_3,
       resim_4,
       resim_5,
       resim_6,
       resim_7,
       resim_8,
       resim_9,
       resim_10
FROM urun_tablosu
WHERE kaynak_adi = @tedarikci");

                using (var cmd = new SQLiteCommand(conn))
                {
                    // Products are always limited to the trimmed supplier name stored in
                    // kaynak_adi. A null supplier becomes an empty string and matches only rows
                    // with an empty source.
                    cmd.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());

                    // Seçili ana ürünler — "Seçili Ürünü Gönder" düğmesinin gönderdiği kod listesi.
                    if (arg.sadeceAnaUrunKodlari != null && arg.sadeceAnaUrunKodlari.Count > 0)
                    {
                        List<string> anaUrunKodu = new List<string>();

                        // Selected codes are trimmed, blanks are dropped and duplicates are
                        // removed with an ordinal, case-sensitive comparison. For example, " A1",
                        // "A1" and "" reduce to the single code "A1".
                        foreach (string deger in arg.sadeceAnaUrunKodlari)
                        {
                            if (string.IsNullOrWhiteSpace(deger))
                            {
                                continue;
                            }

                            string temiz = deger.Trim();

                            if (!anaUrunKodu.Contains(temiz))
                            {
                                anaUrunKodu.Add(temiz);
                            }
                        }

                        // If the selection held only blank values, the run ends here instead of
                        // falling back to the whole supplier catalogue, which is what an absent or
                        // empty selection means.
                        if (anaUrunKodu.Count == 0)
                        {
                            arg.Log("[BİLGİ] Gönderilecek seçili ana ürün kodu bulunamadı." + Environment.NewLine);
                            return;
                        }

                        // One named parameter per code keeps the values out of the SQL text. Two
                        // codes produce " AND urun_kodu IN (@urunKodu0,@urunKodu1)", appended
                        // after the supplier filter.
                        sb.Append(" AND urun_kodu IN (");

                        for (int i = 0; i < anaUrunKodu.Count; i++)
                        {
                            string parametreAdi = "@urunKodu" + i.ToString(CultureInfo.InvariantCulture);

                            if (i > 0)
                            {
                                sb.Append(",");
                            }

                            sb.Append(parametreAdi);
                            cmd.Parameters.AddWithValue(parametreAdi, anaUrunKodu[i]);
                        }

                        sb.Append(")");
                    }

                    cmd.CommandText = sb.ToString();

                    using (var reader = cmd.ExecuteReader())
                    {
                        // compositeMagaza must be set before the stock threshold lookup and before
                        // HbKodDonustur runs, since both read it from arg.
                        arg.compositeMagaza = hbMagazaGorevAnahtari;

                        // The critical stock threshold is read once for the store and supplier and
                        // applied to both products and variants. A value of 0 turns the check off.
                        int kritikStokEsigi = 0;
                        using (var cnKritik = new SQLiteConnection(mainDbConnectionString))
                        {
                            cnKritik.Open();
                            kritikStokEsigi = await GetKritikStokMagazaTedarikciAsync(cnKritik, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim()).ConfigureAwait(false);
                        }

                        while (reader.Read())
                        {
                            // nedenKoduHb is cleared per row so that a skip reason is never
                            // attributed to the previous product. For a row with an empty code it
                            // stays null, and tekNeden then forwards nothing to the reason
                            // collector.
                            arg.counters.TotalRead++;
                            arg.nedenKoduHb = null;

                            /* ============== ÜRÜN TEMEL BİLGİLERİ ============== */
                            string urunKodu = reader["urun_kodu"] as string;

                            if (string.IsNullOrWhiteSpace(urunKodu))
                            {
                                arg.counters.EmptyProductCode++;
                                arg.tekNeden("Ürün kodu boş.");
                                continue;
                            }

                            urunKodu = urunKodu.Trim();
                            arg.nedenKoduHb = urunKodu;

                            // The blacklist test uses the trimmed original supplier code, before
                            // any prefix, suffix or random barcode conversion, and ignores case.
                            if (hbKaraListelemesi.Contains(urunKodu))
                            {
                                arg.tekNeden("Ürün bu mağazada kara listede.");
                                continue;
                            }

                            string urunAdi = reader["urun_adi"] as string;
                            // The name passes through the store-specific word rules before
                            // anything else uses it, so the main item and every variant carry the
                            // rewritten name.
                            urunAdi = UrunAdiKelimeKurali.Uygula("Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), urunAdi, urunKodu);

                            string aciklama = reader["aciklama"] as string;
                            string marka = reader["marka"] as string;
                            string garantiSuresi = reader["garanti_suresi"] as string;
                            string desi = reader["desi"] as string;
                            string kdvOrani = reader["kdv_orani"] as string;
                            string stok = reader["stok"] as string;
                            string fiyat = reader["fiyat"] as string;
                            string kategoriYolu = reader["kategori_yolu"] as string;

                            // Opencart DB’deki resim sütunlarını
                            string image1 = reader["resim_1"] as string;
                            string image2 = reader["resim_2"] as string;
                            string image3 = reader["resim_3"] as string;
                            string image4 = reader["resim_4"] as string;
                            string image5 = reader["resim_5"] as string;
                            string image6 = reader["resim_6"] as string;
                            string image7 = reader["resim_7"] as string;
                            string image8 = reader["resim_8"] as string;
                            string image9 = reader["resim_9"] as string;
                            string image10 = reader["resim_10"] as string;

                            // Boş alanları varsayılan değerlerle doldur
                            if (string.IsNullOrWhiteSpace(garantiSuresi)) garantiSuresi = "0";
                            if (string.IsNullOrWhiteSpace(desi)) desi = "0";
                            if (string.IsNullOrWhiteSpace(kdvOrani)) kdvOrani = "20";
                            if (string.IsNullOrWhiteSpace(kategoriYolu)) kategoriYolu = "";
                            if (string.IsNullOrWhiteSpace(marka)) marka = "";

                            // Stoğu kuruyoruz → 0 ise gönderme
                            int stokDeger;
                            // A stock value that is null, empty or not readable as an integer
                            // becomes 0. Such products are skipped as out of stock rather than
                            // failing the run.
                            if (!int.TryParse(stok ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out stokDeger))
                            {
                                stokDeger = 0;
                            }

                            if (stokDeger <= 0)
                            {
                                arg.tekNeden("Ürün stoğu 0.");
                                continue;
                            }

                            // The threshold is inclusive: with a threshold of 5, stock 5 is
                            // skipped and stock 6 is sent. Surviving stock is rewritten in
                            // invariant form, so the payload carries a plain integer string.
                            if (kritikStokEsigi > 0 && stokDeger <= kritikStokEsigi)
                            {
                                arg.tekNeden("Stok kritik eşiğin altında (stok=" + stokDeger + ", eşik=" + kritikStokEsigi + ").");
                                continue;
                            }

                            stok = stokDeger.ToString(CultureInfo.InvariantCulture);

                            // Fiyat
                            decimal priceDec;
                            // An unreadable price is logged and counted in PriceParseFail, then
                            // treated as 0, which sends it down the zero-price path described
                            // below.
                            if (!decimal.TryParse(fiyat, NumberStyles.Any, CultureInfo.InvariantCulture, out priceDec))
                            {
                                arg.Log("[UYARI] ÜrünKodu=" + urunKodu + ", fiyat parse edilemedi => 0 alınacak...\n");
                                arg.counters.PriceParseFail++;
                                priceDec = 0m;
                            }

                            // The result starts at 0m rather than null, so a zero price skips
                            // every margin lookup and passes the check below; a product without
                            // variants is then skipped before its main item is built.
                            decimal? priceVal = 0m;
                            if (priceDec != 0m)
                            {
                                // Margin rules are tried in a fixed order: a rule for the category
                                // path, then one for the brand, then type "Aralıklı", then type
                                // "Sabit". The first non-null result wins, so a category rule
                                // always takes precedence over a brand rule for the same product.
                                using (var cnFiyat = new SQLiteConnection(mainDbConnectionString))
                                {
                                    cnFiyat.Open();

                                    priceVal = await GetAdjustedPriceAsync(cnFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "kategori", kategoriYolu, priceDec).ConfigureAwait(false);
                                    if (!priceVal.HasValue)
                                    {
                                        priceVal = await GetAdjustedPriceAsync(cnFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "marka", (marka ?? "").Trim(), priceDec).ConfigureAwait(false);
                                    }
                                    if (!priceVal.HasValue)
                                    {
                                        priceVal = await GetAdjustedPriceAsync(cnFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "tip", "Aralıklı", priceDec).ConfigureAwait(false);
                                    }
                                    if (!priceVal.HasValue)
                                    {
                                        priceVal = await GetAdjustedPriceAsync(cnFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "tip", "Sabit", priceDec).ConfigureAwait(false);
                                    }
                                }
                            }

                            // No rule in any of the four groups produced a price. The product is
                            // logged, reported through sebepBildir and counted in SkippedNoMargin.
                            if (!priceVal.HasValue)
                            {
                                arg.Log("[HATA] ÜrünKodu=" + urunKodu + ", kar oranı bulunamadı. Atlanıyor...\n");
                                arg.sebepBildir("Bu ürünün fiyatını kapsayan kâr oranı yok (Kâr Oranları ekranı).");
                                arg.counters.SkippedNoMargin++;
                                continue;
                            }

                            // category_mappings tablosundan category_id çek
                            decimal priceFinal = priceVal.Value;
                            // Prices are written with a comma decimal separator by replacing the
                            // dot in the invariant string; for example, an adjusted 149.9m becomes
                            // "149,9". No thousands separator appears, because the invariant
                            // decimal format adds none.
                            string priceStr = priceFinal.ToString(CultureInfo.InvariantCulture).Replace('.', ',');
                            int categoryEslestirmeRowId = 0;
                            string categoryId = null;

                            bool kategoriOk = false;

                            // The category mapping must match platform, store key, supplier and
                            // the trimmed category path exactly. Its row id is kept so that the
                            // attribute mapping below is read for the same mapping.
                            using (var cmdCategory = new SQLiteConnection(mainDbConnectionString))
                            {
                                cmdCategory.Open();

                                const string sqlCategory = @"
SELECT id, pazaryeri_kategori_id
FROM kategori_eslestirme
WHERE platform = 'Hepsiburada'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @kategoriYolu
LIMIT 1";
                                using (var komut = new SQLiteCommand(sqlCategory, cmdCategory))
                                {
                                    komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza);
                                    komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                    komut.Parameters.AddWithValue("@kategoriYolu", (kategoriYolu ?? "").Trim());

                                    using (var okuyucu = komut.ExecuteReader())
                                    {
                                        if (okuyucu.Read())
                                        {
                                            // A mapping row whose marketplace category is blank
                                            // counts the same as no mapping: the product is
                                            // logged, counted in SkippedNoCategory and skipped.
                                            // The continue leaves the using blocks and moves to
                                            // the next product.
                                            categoryEslestirmeRowId = Convert.ToInt32(okuyucu["id"]);
                                            var dbVal = okuyucu["pazaryeri_kategori_id"] as string;
                                            if (!string.IsNullOrWhiteSpace(dbVal))
                                            {
                                                categoryId = dbVal.Trim();
                                                kategoriOk = true;
                                            }
                                            else
                                            {
                                                arg.Log("[HATA] ÜrünKodu=" + urunKodu + ", pazaryeri_kategori_id boş, atlanıyor...\n");
                                                arg.sebepBildir("Kategori eşleştirmesinde Hepsiburada kategorisi boş (Kategori Eşleştirme ekranı).");
                                                arg.counters.SkippedNoCategory++;
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            arg.Log("[HATA] ÜrünKodu=" + urunKodu + ", kategori_eslestirme yok. Atlanıyor...\n");
                                            arg.sebepBildir("Ürünün kategorisi bu mağaza için eşleştirilmemiş (Kategori Eşleştirme ekranı).");
                                            arg.counters.SkippedNoCategory++;
                                            continue;
                                        }
                                    }
                                }
                            }

                            if (!kategoriOk)
                            {
                                arg.tekNeden("Kategori eşleştirmesi doğrulanamadı (kategoriOk=false).");
                                continue;
                            }

                            var attributesMapping = new Dictionary<string, object>();
                            using (var cmdAttr = new SQLiteConnection(mainDbConnectionString))
                            {
                                cmdAttr.Open();

                                // attribute_id is cast to text, so every key in attributesMapping
                                // is a string. If the same id appears twice, the later row
                                // overwrites the earlier one.
                                const string sqlAttr = @"
SELECT CAST(attribute_id AS TEXT) as attribute_id, attribute_values_name
FROM kategori_eslestirme_detay
WHERE eslestirme_id = @eslestirme_id";
                                using (var komut = new SQLiteCommand(sqlAttr, cmdAttr))
                                {
                                    komut.Parameters.AddWithValue("@eslestirme_id", categoryEslestirmeRowId);

                                    using (var okuyucu = komut.ExecuteReader())
                                    {
                                        while (okuyucu.Read())
                                        {
                                            // DBNull values become empty strings. Rows with a
                                            // blank attribute id are dropped, but a blank
                                            // attribute value is kept and sent.
                                            string attrId = okuyucu["attribute_id"] != DBNull.Value ? okuyucu["attribute_id"].ToString().Trim() : "";
                                            string attrMapValues = okuyucu["attribute_values_name"] != DBNull.Value ? okuyucu["attribute_values_name"].ToString().Trim() : "";

                                            if (!string.IsNullOrWhiteSpace(attrId))
                                            {
                                                attributesMapping[attrId] = attrMapValues;
                                            }
                                        }
                                    }
                                }
                            }

                            /* ============== VARYANTLAR ============== */
                            bool urunVaryantVar = false;
                            // Variants are collected first with their raw prices, then filtered by
                            // the variant mapping, then priced. urunVaryantVar records that any
                            // variant row existed, even if every one is later dropped, and this
                            // decides between sending variants and sending the main item.
                            var allVaryantResults = new List<(string v_barkod, string v_fiyat, string v_stok,
                                                              string v_baslik_1, string v_deger_1, string v_baslik_2, string v_deger_2,
                                                              string v_resim_1, string v_resim_2, string v_resim_3, string v_resim_4, string v_resim_5,
                                                              string v_resim_6, string v_resim_7, string v_resim_8, string v_resim_9, string v_resim_10)>();

                            using (var cmdVaryant = new SQLiteConnection(mainDbConnectionString))
                            {
                                cmdVaryant.Open();
                                const string sqlVaryant = @"
SELECT
    varyant_barkod,
    varyant_fiyat,
    varyant_stok,
    varyant_basligi_1,
    varyant_degeri_1,
    varyant_basligi_2,
    varyant_degeri_2,
    varyant_resim_1,
    varyant_resim_2,
    varyant_resim_3,
    varyant_resim_4,
    varyant_resim_5,
    varyant_resim_6,
    varyant_resim_7,
    varyant_resim_8,
    varyant_resim_9,
    varyant_resim_10
FROM urun_varyantlari
WHERE urun_kodu = @urunKoduEski
  AND kaynak_adi = @tedarikci";
                                using (var komut = new SQLiteCommand(sqlVaryant, cmdVaryant))
                                {
                                    komut.Parameters.AddWithValue("@urunKoduEski", urunKodu);
                                    komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                    using (var vr = komut.ExecuteReader())
                                    {
                                        while (vr.Read())
                                        {
                                            urunVaryantVar = true;

                                            string v_barkod = vr["varyant_barkod"] as string;
                                            string v_fiyat = vr["varyant_fiyat"]?.ToString();
                                            string v_stok = vr["varyant_stok"]?.ToString();
                                            string v_baslik_1 = vr["varyant_basligi_1"] as string;
                                            string v_deger_1 = vr["varyant_degeri_1"] as string;
                                            string v_baslik_2 = vr["varyant_basligi_2"] as string;
                                            string v_deger_2 = vr["varyant_degeri_2"] as string;
                                            string v_resim_1 = vr["varyant_resim_1"] as string;
                                            string v_resim_2 = vr["varyant_resim_2"] as string;
                                            string v_resim_3 = vr["varyant_resim_3"] as string;
                                            string v_resim_4 = vr["varyant_resim_4"] as string;
                                            string v_resim_5 = vr["varyant_resim_5"] as string;
                                            string v_resim_6 = vr["varyant_resim_6"] as string;
                                            string v_resim_7 = vr["varyant_resim_7"] as string;
                                            string v_resim_8 = vr["varyant_resim_8"] as string;
                                            string v_resim_9 = vr["varyant_resim_9"] as string;
                                            string v_resim_10 = vr["varyant_resim_10"] as string;

                                            // A variant without its own barcode takes the product
                                            // code. It is then checked against mappings and the
                                            // blacklist, and sent, under that code.
                                            if (string.IsNullOrWhiteSpace(v_barkod))
                                            {
                                                v_barkod = urunKodu;
                                            }

                                            v_barkod = v_barkod.Trim();

                                            int v_stok_val;
                                            if (!int.TryParse(v_stok ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out v_stok_val))
                                            {
                                                v_stok_val = 0;
                                            }

                                            // Variant stock follows the same rules as product
                                            // stock: unreadable or non-positive values are
                                            // skipped, and the critical threshold is inclusive.
                                            if (v_stok_val <= 0)
                                            {
                                                arg.tekNeden("Varyant stoğu 0: " + v_barkod);
                                                continue;
                                            }

                                            if (kritikStokEsigi > 0 && v_stok_val <= kritikStokEsigi)
                                            {
                                                arg.tekNeden("Varyant stoğu kritik eşiğin altında (stok=" + v_stok_val + ", eşik=" + kritikStokEsigi + "): " + v_barkod);
                                                continue;
                                            }

                                            v_stok = v_stok_val.ToString(CultureInfo.InvariantCulture);

                                            allVaryantResults.Add((
                                                v_barkod,
                                                v_fiyat,
                                                v_stok,
                                                v_baslik_1,
                                                v_deger_1,
                                                v_baslik_2,
                                                v_deger_2,
                                                v_resim_1,
                                                v_resim_2,
                                                v_resim_3,
                                                v_resim_4,
                                                v_resim_5,
                                                v_resim_6,
                                                v_resim_7,
                                                v_resim_8,
                                                v_resim_9,
                                                v_resim_10
                                            ));
                                        }
                                    }
                                }
                            }

                            /* ============== VARYANT EŞLEŞTİRME ==============
                             * varyant_eslestirme'de karşılığı olmayan varyantlar gönderilmez.
                             */
                            if (allVaryantResults.Count > 0)
                            {
                                // Only variants that have a row in varyant_eslestirme for this
                                // store and supplier go on. If variants existed but none is
                                // mapped, the whole product is skipped instead of being sent as a
                                // plain item.
                                var mappedVaryantResults = new List<(string v_barkod, string v_fiyat, string v_stok,
                                                          string v_baslik_1, string v_deger_1, string v_baslik_2, string v_deger_2,
                                                          string v_resim_1, string v_resim_2, string v_resim_3, string v_resim_4, string v_resim_5,
                                                          string v_resim_6, string v_resim_7, string v_resim_8, string v_resim_9, string v_resim_10)>();

                                using (var cmdCheck = new SQLiteConnection(mainDbConnectionString))
                                {
                                    cmdCheck.Open();

                                    // One existence query runs per variant, all on the one
                                    // connection opened above. The barcode is trimmed before the
                                    // comparison.
                                    foreach (var v in allVaryantResults)
                                    {
                                        string sqlCheck = @"
SELECT 1
FROM varyant_eslestirme
WHERE platform       = 'Hepsiburada'
  AND magaza         = @magaza
  AND tedarikci      = @tedarikci
  AND varyant_barkod = @barkod
LIMIT 1";

                                        using (var komut = new SQLiteCommand(sqlCheck, cmdCheck))
                                        {
                                            komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza);
                                            komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                            komut.Parameters.AddWithValue("@barkod", (v.v_barkod ?? "").Trim());

                                            using (var okuyucu = komut.ExecuteReader())
                                            {
                                                if (okuyucu.Read())
                                                {
                                                    mappedVaryantResults.Add(v);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (mappedVaryantResults.Count == 0)
                                {
                                    arg.tekNeden("Ürünün varyantlarından HİÇBİRİ varyant_eslestirme'de eşleşmemiş — varyantlı ürün gönderilmez (Varyant Eşleştirme ekranı).");
                                    continue;
                                }

                                // From here on only mapped variants are blacklisted, priced and
                                // built.
                                allVaryantResults = mappedVaryantResults;
                            }

                            var varyantlar = new List<Dictionary<string, object>>();
                            // The original product code serves as the variant group id that ties
                            // this product's variants together. It is converted later, together
                            // with the SKUs.
                            string varyantGroupId = urunKodu;

                            foreach (var v in allVaryantResults)
                            {
                                string variantBarcod = (v.v_barkod ?? "").Trim();

                                // Variant barcodes are checked against the same case-insensitive
                                // blacklist as product codes, still in their unconverted form. A
                                // blacklisted variant is logged but not counted.
                                if (hbKaraListelemesi.Contains(variantBarcod))
                                {
                                    arg.Log("[KARA LİSTE] Varyant Barkodu: " + v.v_barkod + " listede olduğu için bu varyant atlandı.\n");
                                    continue;
                                }

                                string v_barkod = (v.v_barkod ?? "").Trim();
                                string v_fiyat = v.v_fiyat;
                                string v_stok = v.v_stok;

                                string v_resim_1 = v.v_resim_1;
                                string v_resim_2 = v.v_resim_2;
                                string v_resim_3 = v.v_resim_3;
                                string v_resim_4 = v.v_resim_4;
                                string v_resim_5 = v.v_resim_5;
                                string v_resim_6 = v.v_resim_6;
                                string v_resim_7 = v.v_resim_7;
                                string v_resim_8 = v.v_resim_8;
                                string v_resim_9 = v.v_resim_9;
                                string v_resim_10 = v.v_resim_10;

                                decimal v_fiyat_dec;
                                // A variant price that fails to parse is silently treated as 0. It
                                // is neither logged nor counted in PriceParseFail, and the variant
                                // is dropped by the margin check below.
                                if (!decimal.TryParse(v_fiyat, NumberStyles.Any, CultureInfo.InvariantCulture, out v_fiyat_dec))
                                {
                                    v_fiyat_dec = 0m;
                                }

                                // Unlike the main product, a variant starts with null. A zero or
                                // unreadable variant price therefore never reaches the margin
                                // lookup, and the variant is counted in VariantSkippedNoMargin.
                                // The same four-step rule order is used with the variant's own
                                // price.
                                decimal? v_priceVal = null;
                                if (v_fiyat_dec != 0m)
                                {
                                    using (var cnVaryantFiyat = new SQLiteConnection(mainDbConnectionString))
                                    {
                                        cnVaryantFiyat.Open();

                                        v_priceVal = await GetAdjustedPriceAsync(cnVaryantFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "kategori", kategoriYolu, v_fiyat_dec).ConfigureAwait(false);
                                        if (!v_priceVal.HasValue)
                                        {
                                            v_priceVal = await GetAdjustedPriceAsync(cnVaryantFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "marka", (marka ?? "").Trim(), v_fiyat_dec).ConfigureAwait(false);
                                        }
                                        if (!v_priceVal.HasValue)
                                        {
                                            v_priceVal = await GetAdjustedPriceAsync(cnVaryantFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "tip", "Aralıklı", v_fiyat_dec).ConfigureAwait(false);
                                        }
                                        if (!v_priceVal.HasValue)
                                        {
                                            v_priceVal = await GetAdjustedPriceAsync(cnVaryantFiyat, "Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), "tip", "Sabit", v_fiyat_dec).ConfigureAwait(false);
                                        }
                                    }
                                }

                                if (!v_priceVal.HasValue)
                                {
                                    arg.Log("[UYARI] (ÜrünKodu=" + urunKodu + ") Varyant '" + v_barkod + "' kar oranı yok, skip...\n");
                                    arg.counters.VariantSkippedNoMargin++;
                                    continue;
                                }

                                decimal v_priceFinal = v_priceVal.Value;
                                // Same comma formatting as the main price; for example, 89.5m
                                // becomes "89,5".
                                string v_priceStr = v_priceFinal.ToString(CultureInfo.InvariantCulture).Replace('.', ',');

                                // Each variant carries the product-level fields (name,
                                // description, brand, warranty, weight, VAT) plus its own SKU,
                                // barcode, stock and price. Later steps overwrite keys in this
                                // order: images, category attributes, variant attribute values,
                                // mapped brand, converted codes and finally extra attributes.
                                var attrDict = new Dictionary<string, object>{
                                    {"merchantSku", v_barkod},
                                    {"VaryantGroupID", varyantGroupId},
                                    {"Barcode", v_barkod},
                                    {"UrunAdi", urunAdi ?? ""},
                                    {"UrunAciklamasi", aciklama ?? ""},
                                    {"Marka", marka},
                                    {"GarantiSuresi", garantiSuresi},
                                    {"kg", desi},
                                    {"tax_vat_rate", kdvOrani},
                                    {"stock", v_stok},
                                    {"price", v_priceStr}
                                };

                                // Images are taken all-or-nothing. If the variant has any image,
                                // only the variant's images are used; otherwise the product's ten
                                // images fill Image1 to Image10. Blank slots are left out, so the
                                // numbering can have gaps.
                                var variantGorselDolu = new[] { v_resim_1, v_resim_2, v_resim_3, v_resim_4, v_resim_5, v_resim_6, v_resim_7, v_resim_8, v_resim_9, v_resim_10 };
                                if (variantGorselDolu.Any(g => !string.IsNullOrWhiteSpace(g)))
                                {
                                    if (!string.IsNullOrWhiteSpace(v_resim_1)) attrDict["Image1"] = v_resim_1;
                                    if (!string.IsNullOrWhiteSpace(v_resim_2)) attrDict["Image2"] = v_resim_2;
                                    if (!string.IsNullOrWhiteSpace(v_resim_3)) attrDict["Image3"] = v_resim_3;
                                    if (!string.IsNullOrWhiteSpace(v_resim_4)) attrDict["Image4"] = v_resim_4;
                                    if (!string.IsNullOrWhiteSpace(v_resim_5)) attrDict["Image5"] = v_resim_5;
                                    if (!string.IsNullOrWhiteSpace(v_resim_6)) attrDict["Image6"] = v_resim_6;
                                    if (!string.IsNullOrWhiteSpace(v_resim_7)) attrDict["Image7"] = v_resim_7;
                                    if (!string.IsNullOrWhiteSpace(v_resim_8)) attrDict["Image8"] = v_resim_8;
                                    if (!string.IsNullOrWhiteSpace(v_resim_9)) attrDict["Image9"] = v_resim_9;
                                    if (!string.IsNullOrWhiteSpace(v_resim_10)) attrDict["Image10"] = v_resim_10;
                                }
                                else
                                {
                                    if (!string.IsNullOrWhiteSpace(image1)) attrDict["Image1"] = image1;
                                    if (!string.IsNullOrWhiteSpace(image2)) attrDict["Image2"] = image2;
                                    if (!string.IsNullOrWhiteSpace(image3)) attrDict["Image3"] = image3;
                                    if (!string.IsNullOrWhiteSpace(image4)) attrDict["Image4"] = image4;
                                    if (!string.IsNullOrWhiteSpace(image5)) attrDict["Image5"] = image5;
                                    if (!string.IsNullOrWhiteSpace(image6)) attrDict["Image6"] = image6;
                                    if (!string.IsNullOrWhiteSpace(image7)) attrDict["Image7"] = image7;
                                    if (!string.IsNullOrWhiteSpace(image8)) attrDict["Image8"] = image8;
                                    if (!string.IsNullOrWhiteSpace(image9)) attrDict["Image9"] = image9;
                                    if (!string.IsNullOrWhiteSpace(image10)) attrDict["Image10"] = image10;
                                }

                                // Category attribute values are copied after the base fields, so a
                                // mapped attribute id equal to a base key would replace that
                                // value.
                                foreach (var kv in attributesMapping)
                                {
                                    attrDict[kv.Key] = kv.Value;
                                }

                                string finalMarka = null;

                                using (var cmdMarka = new SQLiteConnection(mainDbConnectionString))
                                {
                                    cmdMarka.Open();

                                    // The mapping filter above already required a row with this
                                    // same platform, store, supplier and barcode, so a row is
                                    // found here. Each of the two platform variant attributes is
                                    // added only when both its id and its mapped value are
                                    // non-blank, and it overrides any category attribute with the
                                    // same id.
                                    const string sqlMarka = @"
SELECT platform_varyant_1_name_id,
       eslestirilen_varyant_1,
       platform_varyant_2_name_id,
       eslestirilen_varyant_2
FROM varyant_eslestirme
WHERE platform = 'Hepsiburada'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND varyant_barkod = @barkod
LIMIT 1";
                                    using (var komut = new SQLiteCommand(sqlMarka, cmdMarka))
                                    {
                                        komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza.Trim());
                                        komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                        komut.Parameters.AddWithValue("@barkod", v_barkod);

                                        using (var okuyucu = komut.ExecuteReader())
                                        {
                                            if (okuyucu.Read())
                                            {
                                                string attrIdVD1 = okuyucu["platform_varyant_1_name_id"]?.ToString()?.Trim();
                                                string attrValVD1 = okuyucu["eslestirilen_varyant_1"]?.ToString()?.Trim();

                                                string attrIdVD2 = okuyucu["platform_varyant_2_name_id"]?.ToString()?.Trim();
                                                string attrValVD2 = okuyucu["eslestirilen_varyant_2"]?.ToString()?.Trim();

                                                if (!string.IsNullOrWhiteSpace(attrIdVD1) && !string.IsNullOrWhiteSpace(attrValVD1))
                                                {
                                                    attrDict[attrIdVD1] = attrValVD1;
                                                }

                                                if (!string.IsNullOrWhiteSpace(attrIdVD2) && !string.IsNullOrWhiteSpace(attrValVD2))
                                                {
                                                    attrDict[attrIdVD2] = attrValVD2;
                                                }
                                            }
                                        }
                                    }
                                }

                                using (var conn3 = new SQLiteConnection(mainDbConnectionString))
                                {
                                    conn3.Open();

                                    // The brand mapping replaces the supplier brand only when a
                                    // non-empty marketplace brand is found; otherwise the
                                    // original, possibly empty, brand stays. The same lookup is
                                    // repeated for each variant and once more for the main item,
                                    // with the same inputs each time.
                                    const string sqlMarka = @"
SELECT pazaryeri_markasi
FROM marka_eslestirme
WHERE platform='Hepsiburada'
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND sizin_markaniz=@sizinMarkaniz
LIMIT 1";

                                    using (var komut = new SQLiteCommand(sqlMarka, conn3))
                                    {
                                        komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza);
                                        komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                        komut.Parameters.AddWithValue("@sizinMarkaniz", (marka ?? "").Trim());

                                        // ExecuteScalar yields null when no row matches. A stored
                                        // NULL comes back as DBNull, whose text is empty, so that
                                        // case also leaves the brand unchanged.
                                        object scr = komut.ExecuteScalar();

                                        if (scr != null)
                                        {
                                            finalMarka = scr.ToString().Trim();
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(finalMarka))
                                {
                                    attrDict["Marka"] = finalMarka;
                                }

                                // Each variant becomes its own upload item with the same category
                                // id and merchant, with the variant-specific fields under
                                // attributes.
                                var vObj = new Dictionary<string, object>{
                                    {"categoryId", categoryId},
                                    {"merchant", arg.merchantId},
                                    {"attributes", attrDict}
                                };

                                varyantlar.Add(vObj);

                                v_barkod = null;
                                v_stok = null;
                                v_resim_1 = null;
                                v_resim_2 = null;
                                v_resim_3 = null;
                                v_resim_4 = null;
                                v_resim_5 = null;
                                v_resim_6 = null;
                                v_resim_7 = null;
                                v_resim_8 = null;
                                v_resim_9 = null;
                                v_resim_10 = null;
                            }

                            // Artık bu ürüne ait atlanmayacak varyant kalmadıysa bu varyant
                            // grubunu Hepsiburada'ya göndermeyiz.
                            if (urunVaryantVar && varyantlar.Count == 0)
                            {
                                arg.tekNeden("Ürün varyantlı ama gönderilebilir varyant kalmadı (stok/kâr oranı/kara liste elemeleri).");
                                continue;
                            }

                            // A product without variants and with a zero price is not sent.
                            if (!urunVaryantVar && priceFinal == 0m)
                            {
                                arg.tekNeden("Ürünün fiyatı 0.");
                                continue;
                            }

                            // Ana ürünü Opencart’daki gibi normal item yapalım
                            var mainItem = new Dictionary<string, object>{
                                {"merchantSku", urunKodu},
                                {"Barcode", urunKodu},
                                {"UrunAdi", urunAdi ?? ""},
                                {"UrunAciklamasi", aciklama ?? ""},
                                {"Marka", marka},
                                {"GarantiSuresi", garantiSuresi},
                                {"kg", desi},
                                {"tax_vat_rate", kdvOrani},
                                {"stock", stok},
                                {"price", priceStr}
                            };

                            // The main item always uses the product's own images, with the same
                            // skipping of blank slots as variants, followed by the category
                            // attributes and the mapped brand. It is built even when variants
                            // exist. However, it is checked against the inventory set and buffered
                            // only when no variants remain.
                            if (!string.IsNullOrWhiteSpace(image1)) mainItem["Image1"] = image1;
                            if (!string.IsNullOrWhiteSpace(image2)) mainItem["Image2"] = image2;
                            if (!string.IsNullOrWhiteSpace(image3)) mainItem["Image3"] = image3;
                            if (!string.IsNullOrWhiteSpace(image4)) mainItem["Image4"] = image4;
                            if (!string.IsNullOrWhiteSpace(image5)) mainItem["Image5"] = image5;
                            if (!string.IsNullOrWhiteSpace(image6)) mainItem["Image6"] = image6;
                            if (!string.IsNullOrWhiteSpace(image7)) mainItem["Image7"] = image7;
                            if (!string.IsNullOrWhiteSpace(image8)) mainItem["Image8"] = image8;
                            if (!string.IsNullOrWhiteSpace(image9)) mainItem["Image9"] = image9;
                            if (!string.IsNullOrWhiteSpace(image10)) mainItem["Image10"] = image10;

                            foreach (var kv in attributesMapping)
                            {
                                mainItem[kv.Key] = kv.Value;
                            }

                            string finalMarkaMain = null;

                            using (var conn3 = new SQLiteConnection(mainDbConnectionString))
                            {
                                conn3.Open();

                                const string sqlMarka = @"
SELECT pazaryeri_markasi
FROM marka_eslestirme
WHERE platform='Hepsiburada'
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND sizin_markaniz=@sizinMarkaniz
LIMIT 1";

                                using (var komut = new SQLiteCommand(sqlMarka, conn3))
                                {
                                    komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza);
                                    komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());
                                    komut.Parameters.AddWithValue("@sizinMarkaniz", (marka ?? "").Trim());

                                    object scr = komut.ExecuteScalar();

                                    if (scr != null)
                                    {
                                        finalMarkaMain = scr.ToString().Trim();
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(finalMarkaMain))
                            {
                                mainItem["Marka"] = finalMarkaMain;
                            }

                            var productObj = new Dictionary<string, object>{
                                {"categoryId", categoryId},
                                {"merchant", arg.merchantId},
                                {"attributes", mainItem}
                            };

                            /* ============== KOD DÖNÜŞÜMÜ ==============
                             * Mağaza/tedarikçi için tanımlı ön kod, arka kod ve rastgele barkod
                             * ayarlarıyla ana ürün ve varyant kodları yeniden üretilir. */
                            arg.onKod = "";
                            // Code settings are reset and reloaded for every product before any
                            // HbKodDonustur call, because that delegate reads onKod, arkaKod and
                            // rastgeleTip from arg. With no settings row, the prefix and suffix
                            // are empty and rastgeleTip is null.
                            arg.arkaKod = "";
                            arg.rastgeleTip = null;
                            string vBDeg = null;
                            bool varBarkodOlsunDegistir = false;
                            using (var cnKod = new SQLiteConnection(mainDbConnectionString))
                            {
                                cnKod.Open();

                                const string sqlKod = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform='Hepsiburada' AND magaza=@magaza AND tedarikci=@tedarikci
LIMIT 1";

                                using (var komut = new SQLiteCommand(sqlKod, cnKod))
                                {
                                    komut.Parameters.AddWithValue("@magaza", arg.compositeMagaza);
                                    komut.Parameters.AddWithValue("@tedarikci", (arg.tedarikci ?? "").Trim());

                                    using (var okuyucu = komut.ExecuteReader())
                                    {
                                        if (okuyucu.Read())
                                        {
                                            arg.onKod = okuyucu["on_kod"]?.ToString()?.Trim() ?? "";
                                            arg.arkaKod = okuyucu["arka_kod"]?.ToString()?.Trim() ?? "";
                                            arg.rastgeleTip = okuyucu["rastgele_barkod_tipi"]?.ToString();

                                            vBDeg = okuyucu["varyant_barkod_degistir"]?.ToString();
                                            // Variant barcodes are converted only when
                                            // varyant_barkod_degistir is "Evet", compared without
                                            // regard to case. The main SKU and the variant group
                                            // id are converted in every case.
                                            varBarkodOlsunDegistir = !string.IsNullOrWhiteSpace(vBDeg) && vBDeg.Equals("Evet", StringComparison.OrdinalIgnoreCase);
                                        }
                                    }
                                }
                            }

                            // Example with prefix "AB", suffix "-X" and no random barcode type:
                            // product code "123" becomes "AB123-X". That value is used as the main
                            // item's merchantSku and Barcode, and as the group id of every
                            // variant.
                            string newMainMerchantSku = arg.HbKodDonustur(urunKodu);
                            string newVaryantGroupID = arg.HbKodDonustur(varyantGroupId);

                            // Barcode always follows merchantSku. A variant sent with conversion
                            // disabled keeps its original code in both fields but still gets the
                            // converted group id.
                            foreach (var item in varyantlar)
                            {
                                var attrs = (Dictionary<string, object>)item["attributes"];
                                string originalSku = attrs["merchantSku"] != null ? attrs["merchantSku"].ToString().Trim() : "";
                                string currentMerchantSku = varBarkodOlsunDegistir ? arg.HbKodDonustur(originalSku) : originalSku;

                                attrs["merchantSku"] = currentMerchantSku;
                                attrs["Barcode"] = currentMerchantSku;
                                attrs["VaryantGroupID"] = newVaryantGroupID;
                            }

                            // mainAttrs is the mainItem dictionary itself, so setting the SKU here
                            // changes the productObj that may be buffered below.
                            var mainAttrs = (Dictionary<string, object>)productObj["attributes"];
                            mainAttrs["merchantSku"] = newMainMerchantSku;
                            mainAttrs["Barcode"] = newMainMerchantSku;

                            /* ============== EK ÖZELLİKLER ==============
                             * Koda özel ek değerler varyantlara ve ana ürüne uygulanır;
                             * değeri null olan alan silinir. */
                            if (arg.ekOzellikler != null && arg.ekOzellikler.Count > 0)
                            {
                                // Extra attributes are looked up by the converted merchantSku,
                                // since they run after code conversion. For each matching entry, a
                                // non-null value sets or replaces a key and a null value removes
                                // it, so a caller can also delete fields such as an image. Items
                                // whose SKU has no entry are left untouched.
                                Action<Dictionary<string, object>> ekAttrGonder = (Dictionary<string, object> a) =>
                                {
                                    string ilk = a.ContainsKey("merchantSku") ? a["merchantSku"]?.ToString()?.Trim() : null;

                                    if (string.IsNullOrEmpty(ilk) || !arg.ekOzellikler.TryGetValue(ilk, out Dictionary<string, object> img) || img == null)
                                    {
                                        return;
                                    }

                                    foreach (KeyValuePair<string, object> kv in img)
                                    {
                                        if (kv.Value == null)
                                        {
                                            a.Remove(kv.Key);
                                        }
                                        else
                                        {
                                            a[kv.Key] = kv.Value;
                                        }
                                    }
                                };

                                foreach (var item in varyantlar)
                                {
                                    ekAttrGonder((Dictionary<string, object>)item["attributes"]);
                                }

                                ekAttrGonder(mainAttrs);
                            }

                            // Hepsiburada'da zaten açık olanları süz geç.
                            if (hbMevcutSkular != null && hbMevcutSkular.Count > 0)
                            {
                                // With the gate off, the set is null and nothing is filtered; an
                                // empty set also skips this step.
                                if (varyantlar.Count > 0)
                                {
                                    int oncekiVaryantSayisi = varyantlar.Count;

                                    // Items whose converted SKU is already open in the store are
                                    // removed and counted in AlreadyOnHb. A product keeps going
                                    // with its remaining variants and is skipped only when none
                                    // remain.
                                    varyantlar.RemoveAll(v =>
                                    {
                                        var attrs = (Dictionary<string, object>)v["attributes"];
                                        string currentSku = attrs["merchantSku"]?.ToString()?.Trim();

                                        // Blank SKUs are never treated as already open.
                                        return !string.IsNullOrWhiteSpace(currentSku) && hbMevcutSkular.Contains(currentSku);
                                    });

                                    int atlandi = oncekiVaryantSayisi - varyantlar.Count;
                                    if (atlandi > 0)
                                    {
                                        arg.counters.AlreadyOnHb += atlandi;
                                    }

                                    if (varyantlar.Count == 0)
                                    {
                                        arg.tekNeden("Ürünün bütün varyantları bu mağazada zaten açık.");
                                        continue;
                                    }
                                }
                                else if (!string.IsNullOrWhiteSpace(newMainMerchantSku) && hbMevcutSkular.Contains(newMainMerchantSku))
                                {
                                    // Without variants, the converted main SKU is checked instead,
                                    // and a match skips the whole product.
                                    arg.counters.AlreadyOnHb++;
                                    arg.tekNeden("Ürün bu mağazada zaten açık; tekrar gönderilmedi.");
                                    continue;
                                }
                            }

                            // A product with variants contributes only its variant items; the main
                            // item goes to the buffer only when there are no variants.
                            // skuToplayici receives each buffered SKU in converted form together
                            // with the original product code.
                            if (varyantlar.Count > 0)
                            {
                                arg.counters.VariantItemsAdded += varyantlar.Count;

                                if (arg.skuToplayici != null)
                                {
                                    foreach (var frm in varyantlar)
                                    {
                                        arg.skuToplayici(((Dictionary<string, object>)frm["attributes"])["merchantSku"]?.ToString()?.Trim(), urunKodu);
                                    }
                                }

                                allProductsList.AddRange(varyantlar);
                            }
                            else
                            {
                                // AddedToBuffer counts plain products only, while
                                // VariantItemsAdded counts variant items.
                                arg.counters.AddedToBuffer++;
                                arg.skuToplayici?.Invoke(newMainMerchantSku, urunKodu);
                                allProductsList.Add(productObj);
                            }
                            // ItemsBuffered counts upload items, so a product with three surviving
                            // variants adds 3 and a plain product adds 1.
                            arg.counters.ItemsBuffered += varyantlar.Count > 0 ? varyantlar.Count : 1;

                            // After every product, a non-forced flush sends full batches only, so
                            // fewer than one batch's worth of items stays in the buffer between
                            // products.
                            await arg.HbTopluGonderAsync(false, arg.merchantId, arg.magazaAdi, arg.tedarikci).ConfigureAwait(false);

                            // Artıklar sıfırlama
                            categoryId = null;
                            attributesMapping = null;
                            varyantlar = null;
                            varyantGroupId = null;
                            urunKodu = null;
                            urunAdi = null;
                            aciklama = null;
                            marka = null;
                            garantiSuresi = null;
                            desi = null;
                            kdvOrani = null;
                            stok = null;
                            kategoriYolu = null;
                            image1 = null;
                            image2 = null;
                            image3 = null;
                            image4 = null;
                            image5 = null;
                            image6 = null;
                            image7 = null;
                            image8 = null;
                            image9 = null;
                            image10 = null;
                            priceStr = null;
                        }
                    }
                }
            }

            // En son kalan ürünleri her zaman zorla gönder (force = true).
            await arg.HbTopluGonderAsync(true, arg.merchantId, arg.magazaAdi, arg.tedarikci).ConfigureAwait(false);

            // The stopwatch started when arg was created, so the total time covers the probe, the
            // database reads and all uploads of this run.
            arg.swAll.Stop();

            // Each call builds a fresh arg, so these counters describe this store and supplier
            // alone. ItemsSent counts only batches that returned a tracking id, so it can be lower
            // than ItemsBuffered.
            arg.Log("[ÖZET][HB] " + arg.magazaAdi + "/" + arg.tedarikci + Environment.NewLine
                + "  Okunan ürün: " + arg.counters.TotalRead + Environment.NewLine
                + "  Buffer’a eklenen tekil: " + arg.counters.AddedToBuffer + Environment.NewLine
                + "  Buffer’a eklenen varyant adet: " + arg.counters.VariantItemsAdded + Environment.NewLine
                + "  Buffer’a eklenen toplam item: " + arg.counters.ItemsBuffered + Environment.NewLine
                + "  Gönderilen chunk sayısı: " + arg.counters.ChunksSent + Environment.NewLine
                + "  Toplam gönderilen item: " + arg.counters.ItemsSent + Environment.NewLine
                + "  Atlanan (kategori yok): " + arg.counters.SkippedNoCategory + Environment.NewLine
                + "  Atlanan (kar oranı yok): " + arg.counters.SkippedNoMargin + Environment.NewLine
                + "  Atlanan varyant (kar oranı yok): " + arg.counters.VariantSkippedNoMargin + Environment.NewLine
                + "  Boş urun_kodu: " + arg.counters.EmptyProductCode + Environment.NewLine
                + "  Fiyat parse hatası: " + arg.counters.PriceParseFail + Environment.NewLine
                + "  Zaten Hepsiburada'da açık olduğu için gönderilmeyen: " + arg.counters.AlreadyOnHb + Environment.NewLine
                + "  Toplam süre: " + arg.swAll.Elapsed + Environment.NewLine
            );
        }

        /// <summary>urun_gonderHbAsync'in bir mağaza/tedarikçi gönderimi boyunca taşıdığı değerler.</summary>
        private sealed class arg_hbGonder
        {
            /// <summary>
            /// compositeMagaza is not set by the caller; urun_gonderHbAsync fills it with the
            /// bracketed store key before the product loop.
            /// </summary>
            public string merchantId, servisAnahtari, magazaAdi, tedarikci, compositeMagaza;
            /// <summary>
            /// nedenKoduHb is the product code that skip reasons are attributed to. onKod, arkaKod
            /// and rastgeleTip hold the code settings, which are reloaded for each product and read
            /// by HbKodDonustur.
            /// </summary>
            public string nedenKoduHb, onKod, arkaKod, rastgeleTip;
            /// <summary>
            /// When true, SKUs already open in the store are fetched and filtered out before
            /// buffering.
            /// </summary>
            public bool envanterKapisi;
            public RichTextBox logKutusu;
            /// <summary>
            /// When null or empty, all of the supplier's products are read; otherwise only these
            /// main product codes are read.
            /// </summary>
            public ICollection<string> sadeceAnaUrunKodlari;
            /// <summary>
            /// Extra attribute values keyed by converted merchantSku; a null value removes that
            /// attribute from the item.
            /// </summary>
            public Dictionary<string, Dictionary<string, object>> ekOzellikler;
            public HbCounters counters = new HbCounters();
            /// <summary>
            /// Timing starts as soon as the object is constructed.
            /// </summary>
            public System.Diagnostics.Stopwatch swAll = System.Diagnostics.Stopwatch.StartNew();
            /// <summary>
            /// Pending upload items, filled by urun_gonderHbAsync and drained from the front by
            /// HbTopluGonderAsync.
            /// </summary>
            public List<Dictionary<string, object>> allProductsList = new List<Dictionary<string, object>>();
            /// <summary>
            /// Set by HepsiburadaUrunGonder. tekNeden only forwards to the caller's reason
            /// collector, while sebepBildir also writes the reason to the log.
            /// </summary>
            public Action<string> Log, tekNeden, sebepBildir;
            public Action<string, string> skuToplayici;
            /// <summary>
            /// HbKodDonustur maps a code to its store-specific form. HbTopluGonderAsync takes a
            /// force flag, merchant id, store name and supplier.
            /// </summary>
            public Func<string, string> HbKodDonustur;
            public Func<bool, string, string, string, Task> HbTopluGonderAsync;
        }

        /// <summary>
        /// Tedarikçinin ürünlerini (ya da yalnız verilen ana ürün kodlarını) Hepsiburada'ya gönderir.
        /// envanterKapisi açıkken mağazada zaten açık olan ürünler atlanır. Her partinin takip
        /// numarası trackingIdToplayici'ya eklenir.
        /// </summary>
        private async Task HepsiburadaUrunGonder(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci,
            ICollection<string> sadeceAnaUrunKodlari = null, List<string> trackingIdToplayici = null, RichTextBox logKutusu = null,
            bool envanterKapisi = false, Action<string, string> nedenToplayici = null, Action<string, string> barkodToplayici = null,
            Dictionary<string, Dictionary<string, object>> ekOzellikler = null)
        {
            // Only plain values are set here. The delegates attached next capture this same arg,
            // so they see fields that urun_gonderHbAsync changes during the run, such as
            // nedenKoduHb and the code settings.
            var arg = new arg_hbGonder
            {
                merchantId = merchantId, servisAnahtari = servisAnahtari, magazaAdi = magazaAdi, tedarikci = tedarikci,
                sadeceAnaUrunKodlari = sadeceAnaUrunKodlari, logKutusu = logKutusu, envanterKapisi = envanterKapisi,
                ekOzellikler = ekOzellikler, skuToplayici = barkodToplayici
            };
            // Messages go to the given log box, or to richTextBox1 when none was passed.
            arg.Log = m => UIThreadHelper.AppendTextSafe(logKutusu ?? richTextBox1, m);
            arg.tekNeden = neden =>
            {
                // A reason is passed on only when a collector was given and a product code is
                // known; otherwise it is dropped without any log entry.
                if (nedenToplayici != null && !string.IsNullOrEmpty(arg.nedenKoduHb)) nedenToplayici(arg.nedenKoduHb, neden);
            };
            arg.sebepBildir = neden =>
            {
                arg.Log("[NEDEN][HB][" + arg.nedenKoduHb + "] " + neden + "\n");
                arg.tekNeden(neden);
            };
            // Rastgele barkod ayarı ön/arka koddan önce gelir; kod üretilemezse kaynak kod gider.
            arg.HbKodDonustur = kod =>
            {
                // Blank codes are returned as they are; all other codes are trimmed first. With a
                // random barcode type set, the random path replaces the prefix/suffix path
                // completely. Otherwise the prefix and suffix wrap the code, for example "AB" +
                // "123" + "-X".
                if (string.IsNullOrWhiteSpace(kod)) return kod;
                kod = kod.Trim();
                if (RastgeleBarkodServisi.RastgeleTipMi(arg.rastgeleTip))
                    return RastgeleBarkodServisi.EksikseUret("Hepsiburada", arg.compositeMagaza, (arg.tedarikci ?? "").Trim(), kod, false) ?? kod;
                return (arg.onKod ?? "") + kod + (arg.arkaKod ?? "");
            };
            arg.HbTopluGonderAsync = async (force, mid, ad, ted) =>
            {
                // A forced call drains everything, and a normal call runs only while a full batch
                // is available. For example, if the batch size were 100 and 250 items were
                // waiting, a normal call would send two batches and leave 50 for the final forced
                // call.
                while (arg.allProductsList.Count > 0 && (force || arg.allProductsList.Count >= HbPartiBoyutu))
                {
                    var parti = arg.allProductsList.Take(HbPartiBoyutu).ToList();
                    // The batch leaves the buffer before the upload, so a batch that returns no
                    // tracking id is not retried. It is logged by the upload method and left out
                    // of ChunksSent, ItemsSent and the tracking list.
                    arg.allProductsList.RemoveRange(0, parti.Count);
                    string trackingId = await HbUrunPartisiGonderAsync(mid, arg.servisAnahtari, parti, arg.Log).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(trackingId)) continue;
                    arg.counters.ChunksSent++;
                    arg.counters.ItemsSent += parti.Count;
                    trackingIdToplayici?.Add(trackingId);
                    arg.Log("[HB] " + ad + "/" + ted + ": " + parti.Count + " ürün gönderildi. TrackingId=" + trackingId + "\n");
                }
            };
            // The run starts only after all delegates are attached, which urun_gonderHbAsync
            // depends on.
            await urun_gonderHbAsync(arg).ConfigureAwait(false);
        }

        /// <summary>Ürün partisini Hepsiburada'nın ürün yükleme ucuna dosya olarak gönderir; takip numarasını döndürür.</summary>
        private static async Task<string> HbUrunPartisiGonderAsync(string merchantId, string servisAnahtari, List<Dictionary<string, object>> parti, Action<string> log)
        {
            // Each batch gets its own client with a 120-second timeout and the same Basic
            // authorization as the probe. The batch is serialized as one JSON array and sent as a
            // multipart file part named "file" with the file name products.json.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            using (var form = new MultipartFormDataContent())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim())));
                http.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
                var dosya = new ByteArrayContent(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(parti)));
                dosya.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                form.Add(dosya, "file", "products.json");
                try
                {
                    using (var yanit = await http.PostAsync("https://mpop.hepsiburada.com/product/api/products/import", form).ConfigureAwait(false))
                    {
                        string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The tracking id is looked up under data.trackingId first, then at the
                        // top level. A failed status or a missing or empty id leads to a logged
                        // error that includes the response body.
                        string id = yanit.IsSuccessStatusCode
                            ? (Newtonsoft.Json.Linq.JObject.Parse(govde).SelectToken("data.trackingId") ?? Newtonsoft.Json.Linq.JObject.Parse(govde).SelectToken("trackingId"))?.ToString()
                            : null;
                        if (string.IsNullOrWhiteSpace(id)) log("[HATA][HB] Ürün partisi kabul edilmedi (HTTP " + (int)yanit.StatusCode + "): " + govde + "\n");
                        return id;
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, network errors and a response body that is not a JSON object all
                    // end here. The error is logged and null is returned, which the flush treats
                    // as an unsent batch.
                    log("[HATA][HB] Ürün partisi gönderilemedi: " + ex.Message + "\n");
                    return null;
                }
            }
        }
    }
}
