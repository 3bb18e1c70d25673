/*
 * Builds price or stock updates for one store and supplier and sends them to the marketplace's
 * price-and-stock endpoint. TekUrunCalistirAsync forms the store key "[name, id]" and runs
 * GuncelleAsync for price, then for stock. Each pass reads the blacklist from kara_liste.sqlite.
 * For every record from the TekUrun hook, it then resolves the parent product, category, brand,
 * base price, profit price (KarliFiyatAsync) and marketplace code (PazaryeriKoduAsync) from
 * opencartdb.sqlite. Accepted items are collected into one JSON batch and sent in a single PUT,
 * and the response goes to the hook and the log.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// ÇiçekSepeti stok/fiyat güncellemesi, İdefix otomatik güncellemesinin kurallarıyla: kara liste ve
    /// kritik stok 0 gönderir, kâr oranı (kategori → marka → aralıklı → sabit) bulunmayan ya da
    /// fiyatı 0 olan ürünün stoğu 0 gider, fiyatı gönderilmez; kodlar mağazanın kod değiştirme
    /// ayarıyla dönüştürülür. Tek ürün teşhisinde kayıtlar ve gönderim kararı kancadan gelir.
    /// </summary>
    public sealed class CiceksepetiOtomatikStokVeFiyatGuncelleme
    {
        /// <summary>
        /// One client is shared by all instances, so requests reuse connections. A request slower
        /// than 100 seconds fails with an exception that is not caught in this class.
        /// </summary>
        private static readonly HttpClient _csHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        private const string CiceksepetiRandomConnStr = "Data Source=ciceksepeti.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        private const string Platform = "ÇiçekSepeti";
        private const string StokFiyatUrl = "https://apis.ciceksepeti.com/api/v1/Products/price-and-stock";

        /// <summary>
        /// When this is null, log lines are dropped.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        // Tek-ürün teşhis kancası.
        public TekUrunKancasi TekUrun { get; set; }

        public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string apiKey, string tedarikci, bool stok, bool fiyat)
        {
            // Table rows are matched on this exact text, for example "[Shop, 42]", so it must be
            // written the same way in the blacklist, settings and profit tables.
            string magazaForDb = "[" + magazaAdi + ", " + magazaId + "]";
            if (fiyat) await GuncelleAsync("Fiyat Güncelleme", apiKey, magazaId, magazaForDb, tedarikci).ConfigureAwait(false);
            if (stok) await GuncelleAsync("Stok Güncelleme", apiKey, magazaId, magazaForDb, tedarikci).ConfigureAwait(false);
        }

        private async Task GuncelleAsync(string updateType, string apiKey, string magazaId, string magazaForDb, string tedarikci)
        {
            bool stokMu = updateType == "Stok Güncelleme";
            // Each record's Key is a product or variant code, and in a stock pass its Value is
            // read as the quantity. Without a hook the list is empty, so the pass only logs that
            // there is nothing to send.
            var kayitlar = TekUrun == null ? new List<KeyValuePair<string, string>>()
                : await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu).ConfigureAwait(false);
            var karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Codes are compared without regard to case and trimmed. Blank codes are skipped.
            using (var kl = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            using (var cmd = new SQLiteCommand("SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t", kl))
            {
                kl.Open();
                cmd.Parameters.AddWithValue("@p", Platform);
                cmd.Parameters.AddWithValue("@m", magazaForDb);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (!string.IsNullOrWhiteSpace(r[0]?.ToString())) karaListe.Add(r[0].ToString().Trim());
            }

            var items = new JArray();
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // A missing row or a non-numeric value gives 0, and 0 turns the critical-stock
                // rule off.
                int kritik = Tam(Tek(conn, "SELECT kritik_stok_magaza_tedarikci FROM magaza_tedarikci_secimi WHERE platform = @p AND magaza = @m AND tedarikci = @t LIMIT 1",
                    "@p", Platform, "@m", magazaForDb, "@t", tedarikci));
                foreach (var kv in kayitlar)
                {
                    string kaynakKod = kv.Key.Trim();
                    // Varyantın ana ürünü (yoksa kayıt ana üründür); fiyat, kategori ve marka buradan.
                    string anaKod = Tek(conn, "SELECT urun_kodu FROM urun_varyantlari WHERE kaynak_adi = @t AND varyant_barkod = @b LIMIT 1", "@t", tedarikci, "@b", kaynakKod);
                    // A code found as varyant_barkod is a variant, and anaKod becomes its parent.
                    // A code that is not a variant but appears as urun_kodu in urun_varyantlari is
                    // a parent with variants, and the next line skips it.
                    bool varyant = anaKod != null;
                    // Varyantlı ürünün kendisi gönderilmez; varyantları kendi kayıtlarıyla gelir.
                    if (!varyant && Tek(conn, "SELECT 1 FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @u LIMIT 1", "@t", tedarikci, "@u", kaynakKod) != null) continue;
                    anaKod = anaKod ?? kaynakKod;
                    string kategori = Tek(conn, "SELECT kategori_yolu FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @u LIMIT 1", "@t", tedarikci, "@u", anaKod) ?? "";
                    string marka = Tek(conn, "SELECT marka FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @u LIMIT 1", "@t", tedarikci, "@u", anaKod) ?? "";
                    // Listing either the variant's own code or its parent's code is enough to
                    // blacklist it.
                    bool kara = karaListe.Contains(kaynakKod) || karaListe.Contains(anaKod);
                    // Variants take their own varyant_fiyat, while other products take fiyat. An
                    // unreadable or missing price becomes 0.
                    decimal taban = Ondalik(varyant
                        ? Tek(conn, "SELECT varyant_fiyat FROM urun_varyantlari WHERE kaynak_adi = @t AND varyant_barkod = @b LIMIT 1", "@t", tedarikci, "@b", kaynakKod)
                        : Tek(conn, "SELECT fiyat FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @u LIMIT 1", "@t", tedarikci, "@u", kaynakKod));
                    // No profit price is computed for a zero or negative base price, and satis
                    // stays null.
                    decimal? satis = taban > 0 ? await KarliFiyatAsync(conn, magazaForDb, tedarikci, kategori, marka, taban).ConfigureAwait(false) : null;
                    string kod = await PazaryeriKoduAsync(conn, magazaForDb, tedarikci, kaynakKod, varyant).ConfigureAwait(false);

                    if (stokMu)
                    {
                        if (!int.TryParse(kv.Value, out int adet)) { TekUrun?.Neden(kaynakKod, TekUrunKancasi.AlanStok, TekUrunKancasi.NedenStokSayiDegil); continue; }
                        // Example with kritik 3: a quantity of 3 is sent as 0, and 4 is sent as 4.
                        // A negative quantity, a blacklisted code, or a null or non-positive
                        // profit price also forces 0, because a null satis makes the comparison
                        // false.
                        if (adet < 0 || (kritik > 0 && adet <= kritik) || kara || !(satis > 0)) adet = 0;
                        if (TekUrun == null || TekUrun.StokEkle(kod, kaynakKod, adet))
                            items.Add(new JObject { ["stockCode"] = kod, ["stockQuantity"] = adet });
                        continue;
                    }
                    // Reasons are checked in this order: zero base price, no profit price,
                    // blacklist, empty code. Only the first that applies is reported, and the item
                    // is left out of the price batch.
                    string neden = taban <= 0 ? TekUrunKancasi.NedenFiyatSifir : !(satis > 0) ? TekUrunKancasi.NedenKarOraniYok
                        : kara ? TekUrunKancasi.NedenKaraListe : string.IsNullOrWhiteSpace(kod) ? TekUrunKancasi.NedenKodYok : null;
                    if (neden != null) { TekUrun?.Neden(kaynakKod, TekUrunKancasi.AlanFiyat, neden); continue; }
                    // The hook can still reject the item. Sale and list price are sent as the same
                    // value.
                    if (TekUrun == null || TekUrun.FiyatEkle(kod, kaynakKod, satis.Value, satis.Value))
                        items.Add(new JObject { ["stockCode"] = kod, ["salesPrice"] = satis.Value, ["listPrice"] = satis.Value });
                }
            }
            if (items.Count == 0)
            {
                Log("[CS] " + magazaForDb + "/" + tedarikci + " → " + updateType + ": gönderilecek item yok.\n");
                return;
            }

            string etiket = stokMu ? "[CS-STOK]" : "[CS-FIYAT]";
            using (var req = new HttpRequestMessage(HttpMethod.Put, StokFiyatUrl))
            {
                req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                // An empty store id falls back to the fixed agent text.
                req.Headers.TryAddWithoutValidation("user-agent", string.IsNullOrWhiteSpace(magazaId) ? "PazarApi" : magazaId);
                req.Content = new StringContent(new JObject { ["items"] = items }.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var res = await _csHttp.SendAsync(req).ConfigureAwait(false))
                {
                    string govde = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A failure status does not throw here. The status and body are passed to the
                    // hook and written to the log as they are.
                    TekUrun?.Yanit(etiket, (int)res.StatusCode, govde);
                    Log(etiket + " " + magazaForDb + "/" + tedarikci + " → HTTP " + (int)res.StatusCode + " (" + items.Count + " kayıt): " + govde + "\n");
                }
            }
        }

        // Kod değiştirme ayarı: varyant kodu yalnız varyant_barkod_degistir "evet" ise değişir; rastgele
        // barkod tipi ön/arka koddan önce gelir (eşleme yoksa özgün kod).
        private async Task<string> PazaryeriKoduAsync(SQLiteConnection conn, string magaza, string tedarikci, string kod, bool varyant)
        {
            // Only the first settings row for this platform, store and supplier is used.
            using (var cmd = new SQLiteCommand("SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir FROM kod_degistir_ayarlari WHERE platform = @p AND magaza = @m AND tedarikci = @t LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@p", Platform);
                cmd.Parameters.AddWithValue("@m", magaza);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // With no settings row, the code stays as it is.
                    if (!await r.ReadAsync().ConfigureAwait(false)) return kod;
                    string on = r["on_kod"]?.ToString().Trim() ?? "", arka = r["arka_kod"]?.ToString().Trim() ?? "";
                    if (varyant && !string.Equals(r["varyant_barkod_degistir"]?.ToString().Trim(), "evet", StringComparison.OrdinalIgnoreCase)) return kod;
                    // With no random-barcode type, prefix and suffix are added around the code,
                    // for example "AB" + "123" + "X" gives "AB123X". The random path does not use
                    // them.
                    if (string.IsNullOrWhiteSpace(r["rastgele_barkod_tipi"]?.ToString())) return on + kod + arka;
                }
            }
            try
            {
                using (var rc = new SQLiteConnection(CiceksepetiRandomConnStr))
                {
                    rc.Open();
                    // The random path looks up a stored replacement code in ciceksepeti.sqlite. A
                    // missing or blank replacement, or any database error, leaves the original
                    // code.
                    string yeni = Tek(rc, "SELECT yeni_urun_kodu FROM yeni_urun_kodlari WHERE platform = @p AND magaza = @m AND tedarikci = @t AND urun_kodu = @u LIMIT 1",
                        "@p", Platform, "@m", magaza, "@t", tedarikci, "@u", kod);
                    return string.IsNullOrWhiteSpace(yeni) ? kod : yeni.Trim();
                }
            }
            catch { return kod; }
        }

        // Kâr oranı sırası: kategori, marka, aralıklı, sabit; ilk eşleşen satır uygulanır.
        private static async Task<decimal?> KarliFiyatAsync(SQLiteConnection conn, string magaza, string tedarikci, string kategori, string marka, decimal taban)
        {
            // The first source with a matching row wins. Category, brand and the "Aralıklı" type
            // also require the base price to fall between baslangic_fiyati and bitis_fiyati; only
            // "Sabit" ignores the range.
            foreach (var (kolon, deger) in new[] { ("kategori", kategori), ("marka", marka), ("tip", "Aralıklı"), ("tip", "Sabit") })
            {
                string aralik = deger == "Sabit" ? "" : " AND @f >= CAST(baslangic_fiyati AS REAL) AND @f <= CAST(bitis_fiyati AS REAL)";
                // When several rows match, the one with the highest start price is used.
                using (var cmd = new SQLiteCommand("SELECT artis_orani, ek_tutar FROM karoranlari WHERE platform = @p AND magaza = @m AND tedarikci = @t AND "
                    + kolon + " = @d" + aralik + " ORDER BY CAST(baslangic_fiyati AS REAL) DESC LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@p", Platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@d", deger ?? "");
                    cmd.Parameters.AddWithValue("@f", taban);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                            return Math.Round(taban * (1m + Ondalik(r["artis_orani"]?.ToString()) / 100m) + Ondalik(r["ek_tutar"]?.ToString()), 2, MidpointRounding.AwayFromZero);
                }
            }
            // A null result means no rule matched. Callers then send stock 0 and send no price.
            return null;
        }

        private static string Tek(SQLiteConnection conn, string sql, params string[] parametreler)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // Arguments come in name/value pairs, and a null value is bound as an empty
                // string.
                for (int i = 0; i < parametreler.Length; i += 2) cmd.Parameters.AddWithValue(parametreler[i], parametreler[i + 1] ?? "");
                object v = cmd.ExecuteScalar();
                // Both "no row" and a NULL column come back as null.
                return v == null || v == DBNull.Value ? null : v.ToString();
            }
        }

        private static int Tam(string s) => int.TryParse(s, out int v) ? v : 0;

        /// <summary>
        /// Invariant culture is tried first without group separators, so "12.50" reads as 12.50. A
        /// text such as "1,5" fails there and is retried in the current culture. Text that fails
        /// both, including null or empty, gives 0.
        /// </summary>
        private static decimal Ondalik(string s) =>
            decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimal d) ? d
            : decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d) ? d : 0m;

        private void Log(string metin)
        {
            if (OutputRichTextBox != null) UIThreadHelper.AppendTextSafe(OutputRichTextBox, metin);
        }
    }
}
