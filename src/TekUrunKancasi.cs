/*
 * Collects what each platform actually sends in a single-product run, so the result is built from
 * real sends rather than intent. Platforms report items through StokEkle and FiyatEkle, which both
 * go through Ekle. Ekle keeps only the latest value per code and field, and decides whether the
 * caller may really send it, depending on the dry-run flag, the allow list and whether another
 * caller already claimed it. GonderildiMi later answers that same question. Skip reasons, raw
 * responses, submission ids, rejections and acceptances are recorded under the same lock object.
 * KayitlarAsync separately reads comparison values from the local SQLite database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{


    /// <summary>
    /// Tek ürünlük çalıştırmada, her platformun GERÇEKTEN ne gönderdiğini TOPLAR.
    ///
    /// Her platform gönderdiği her veriyi buraya bildirir; sonuç bundan kurulur, niyetten değil.
    /// </summary>
    public sealed class TekUrunKalemi
    {
        public string Kod;        // pazaryerine giden kod
        public string KaynakKod;  // tedarikçideki kod
        public string Alan;       // "Stok" | "Fiyat"
        /// <summary>
        /// StokEkle fills only Adet, and FiyatEkle fills only Fiyat and Liste, so the other fields
        /// stay at 0 or null.
        /// </summary>
        public int Adet;
        public decimal Fiyat;
        public decimal? Liste;
    }

    /// <summary>
    /// One raw response recorded by Yanit; a null label or body is stored as an empty string.
    /// </summary>
    public sealed class TekUrunYaniti
    {
        public string Etiket;
        public int Http;
        public string Govde;
    }

    public sealed class TekUrunKancasi
    {
        /// <summary>
        /// These two values are the only field names Ekle and Anahtar are given by this class's own
        /// add methods.
        /// </summary>
        public const string AlanStok = "Stok";
        public const string AlanFiyat = "Fiyat";

        // Nedenlerin SABİT metinleri.
        public const string NedenFiyatSifir = "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.";
        public const string NedenKarOraniYok = "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.";
        public const string NedenKayitYok = "Ürün yerel veritabanında bulunamadı.";
        public const string NedenKaraListe = "Ürün kara listede; fiyat gönderilmez, stok 0 gider.";
        public const string NedenKodYok = "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.";
        public const string NedenStokSayiDegil = "Stok değeri sayı değil; stok gönderilmez.";
        public const string NedenAmazonTipYok = "Amazon'da bu SKU için listing tipi kaydı yok (ürün Amazon'a bu programdan gönderilmemiş); güncellenmez.";
        public const string NedenPttUrunAtlandi = "Kâr oranı bulunamadığı ya da tedarikçi fiyatı 0 olduğu için PttAVM'ye fiyat gönderilmez; ürünün ve varyantlarının stoğu 0 gider.";
        public const string NedenPttVaryantFiyat = "Varyant fiyatı 0 ya da kâr oranı yok; PttAVM'ye varyant fiyatı gönderilmez, varyantın stoğu 0 gider.";
        public const string NedenPttIstekYok = "Varyant başlıkları boş olduğu için PttAVM isteği oluşmadı; gönderilmez.";

        /// <summary>
        /// The relative file name resolves against the process working directory, and BusyTimeout
        /// makes commands wait up to 15 seconds on a locked database instead of failing at once.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        public string UrunKodu { get; private set; }
        /// <summary>
        /// In a dry run Ekle still records items but always returns false, so nothing is marked as
        /// sent and GonderildiMi stays false.
        /// </summary>
        public bool Kuru { get; private set; }

        readonly object _kilit = new object();
        /// <summary>
        /// Holds Anahtar keys ("kod|alan") for which some caller received true; comparison ignores
        /// case.
        /// </summary>
        readonly HashSet<string> _gonderilen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null means every key may be sent; otherwise only keys present here, in Anahtar format,
        /// can be claimed.
        /// </summary>
        readonly HashSet<string> _izinli;

        /// <summary>
        /// Holds at most one item per code and field, with the newest last, including items that
        /// were never actually sent.
        /// </summary>
        public readonly List<TekUrunKalemi> Kalemler = new List<TekUrunKalemi>();

        // Bir kodun alan bazında pazaryerine gitmeme nedeni. Anahtar: kod + alan.
        public readonly Dictionary<string, string> Nedenler =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public readonly List<TekUrunYaniti> Yanitlar = new List<TekUrunYaniti>();

        /// <summary>Pazaryerinin döndürdüğü gönderim kimlikleri (ör. batchRequestId).</summary>
        public readonly List<string> Kimlikler = new List<string>();
        // Kod → o kodun red mesajları.
        public readonly Dictionary<string, string> Redler =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Kabul edilen kodlar.
        public readonly HashSet<string> Kabuller =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Callers passing izinli must build its entries with Anahtar, or no key will ever match.
        /// </summary>
        public TekUrunKancasi(string urunKodu, bool kuru, IEnumerable<string> izinli = null)
        {
            UrunKodu = (urunKodu ?? "").Trim();
            Kuru = kuru;
            if (izinli != null)
            {
                _izinli = new HashSet<string>(izinli, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Example: (" AB1 ", "Stok") gives "AB1|Stok"; a null code gives "|Stok". The field is not
        /// trimmed.
        /// </summary>
        public static string Anahtar(string kod, string alan)
            => (kod ?? "").Trim() + "|" + alan;

        /// <summary>Stok yazma noktasından: "bu kod, bu stokla, BU KEZ gönderiliyor".</summary>
        public bool StokEkle(string kod, string kaynakKod, int adet)
            => Ekle(new TekUrunKalemi { Kod = (kod ?? "").Trim(), KaynakKod = (kaynakKod ?? "").Trim(), Alan = AlanStok, Adet = adet });

        /// <summary>
        /// Same path as StokEkle; the return value tells the caller whether it should really send
        /// this price.
        /// </summary>
        public bool FiyatEkle(string kod, string kaynakKod, decimal fiyat, decimal? liste = null)
            => Ekle(new TekUrunKalemi { Kod = (kod ?? "").Trim(), KaynakKod = (kaynakKod ?? "").Trim(), Alan = AlanFiyat, Fiyat = fiyat, Liste = liste });

        /// <summary>
        /// Aynı kod ve alan için en son değer geçerli sayılır: eski kalem silinir, yeni değer sona eklenir.
        /// </summary>
        private bool Ekle(TekUrunKalemi k)
        {
            // A blank code is neither recorded nor claimed.
            if (string.IsNullOrWhiteSpace(k.Kod))
                return false;
            lock (_kilit)
            {
                // The older item is replaced even if it was already claimed, so Kalemler shows the
                // latest value while the claim stays with the first caller.
                Kalemler.RemoveAll(x => x.Alan == k.Alan
                    && string.Equals(x.Kod, k.Kod, StringComparison.OrdinalIgnoreCase));
                Kalemler.Add(k);
                if (Kuru)
                    return false; // gönderme; iz kaydıyla yetin

                // The dry-run check comes first, so in a dry run the allow list and the claim set
                // are never consulted.
                string anahtar = Anahtar(k.Kod, k.Alan);
                if (_izinli != null && !_izinli.Contains(anahtar))
                    return false; // izin listesinde değil — dokunma

                // İLK GÖNDEREN KAZANIR.
                return _gonderilen.Add(anahtar);
            }
        }

        /// <summary>Bu kod bu alanda bu turda gönderilmek üzere kaydedildi mi?</summary>
        public bool GonderildiMi(string kod, string alan)
        {
            lock (_kilit) { return _gonderilen.Contains(Anahtar(kod, alan)); }
        }

        public void Neden(string kaynakKod, string alan, string neden)
        {
            // Keyed by the supplier code, not the marketplace code; a later reason for the same
            // key overwrites the earlier one.
            lock (_kilit) { Nedenler[Anahtar(kaynakKod, alan)] = neden; }
        }

        public void Yanit(string etiket, int http, string govde)
        {
            lock (_kilit) { Yanitlar.Add(new TekUrunYaniti { Etiket = etiket ?? "", Http = http, Govde = govde ?? "" }); }
        }

        public void Kimlik(string kimlik)
        {
            if (string.IsNullOrWhiteSpace(kimlik)) return;
            // Duplicates are dropped after trimming, with case-sensitive comparison, and
            // first-seen order is kept.
            lock (_kilit) { if (!Kimlikler.Contains(kimlik.Trim())) Kimlikler.Add(kimlik.Trim()); }
        }

        public void Red(string kod, string mesaj)
        {
            if (string.IsNullOrWhiteSpace(kod)) return;
            lock (_kilit)
            {
                string mevcut;
                // A differing message is appended with " | "; an identical one is not repeated. An
                // empty existing entry is overwritten, and a null first message is stored as "".
                if (Redler.TryGetValue(kod.Trim(), out mevcut) && !string.IsNullOrWhiteSpace(mevcut) && mevcut != mesaj)
                    Redler[kod.Trim()] = mevcut + " | " + mesaj;
                else
                    Redler[kod.Trim()] = mesaj ?? "";
            }
        }

        public void Kabul(string kod)
        {
            if (string.IsNullOrWhiteSpace(kod)) return;
            lock (_kilit) { Kabuller.Add(kod.Trim()); }
        }

        /// <summary>Sonuç için KARŞILAŞTIRMA DEĞERLERİ — yerel veritabanından okunur.
        /// Tablo ve kolonla (kaynak_adi + urun_kodu) aranır.</summary>
        public static async Task<List<KeyValuePair<string, string>>> KayitlarAsync(
            string updateType, string tedarikci, string urunKodu)
        {
            var sonuc = new List<KeyValuePair<string, string>>();
            // Any other update type reads the price columns instead of the stock columns.
            bool stok = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Ürün tablosu: tam eşleşme aranır.
                using (var cmd = new SQLiteCommand(
                    "SELECT stok, fiyat FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u ORDER BY rowid LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? "");
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Only the first matching product row by rowid is used; a null value
                            // adds nothing.
                            object deger = stok ? rdr["stok"] : rdr["fiyat"];
                            if (deger != null && deger != DBNull.Value)
                                sonuc.Add(new KeyValuePair<string, string>(urunKodu, deger.ToString()));
                        }
                }

                // Varyant tablosu: satır kendi barkoduyla. Barkodu boş olanlar BİLEREK dışarıda bırakılır.
                using (var cmd = new SQLiteCommand(
                    "SELECT varyant_barkod, varyant_stok, varyant_fiyat FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@u ORDER BY rowid;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? "");
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Each variant is keyed by its own barcode, so a variant row with no
                            // barcode or no value is skipped.
                            string barkod = rdr["varyant_barkod"] == DBNull.Value
                                ? "" : rdr["varyant_barkod"].ToString().Trim();
                            object deger = stok ? rdr["varyant_stok"] : rdr["varyant_fiyat"];
                            if (barkod.Length == 0 || deger == null || deger == DBNull.Value)
                                continue;
                            sonuc.Add(new KeyValuePair<string, string>(barkod, deger.ToString()));
                        }
                }
            }
            // The product's own entry, if any, comes first, followed by its variants in rowid
            // order; if nothing matched, the list is empty.
            return sonuc;
        }
    }
}
