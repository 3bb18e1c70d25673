/*
 * Prepares an AI draft answer to a customer question from several sources. UrunuBulKesin finds the
 * product in the local product database through KodAdaylari and Ara, and TaslakIcinUrun keeps it
 * only on an exact match. UrunNotuOku and OncekiCevaplar read the seller's note and past answers
 * from the question store behind TrendyolSorularDb, while GorselleriIncelemeAsync and
 * WebArastirmasiAsync collect model observations. TaslakUretAsync packs everything into one
 * request. Every model call goes through SorAsync, which posts to one remote endpoint with the
 * global token and parses the JSON the model returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Müşteri sorusuna yapay zekâ ile cevap taslağı: sorulan ürünü yerel ürün listesinde kesin
    /// eşleşmeyle bulur, ürün notu ve önceki cevapları okur, görselleri ve web araştırmasını
    /// modele sorar, taslağı kontrol işaretleriyle (sınıf, emin, elle kontrol) döner.
    /// Yapay zekâ istekleri arka uçtaki soru-cevap ucuna gider.
    /// </summary>
    public static class TrendyolSoruCevapAi
    {
        private const string AiUrl = "https://ai.normerex.example/v1/soru-cevap";
        /// <summary>
        /// The Data Source is relative, so the product database is opened from the process's
        /// current directory, not from the startup folder that PazaryeriSorularDb uses.
        /// </summary>
        private const string UrunDb = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// Allows up to 120 seconds per model call. A timeout surfaces as an
        /// OperationCanceledException, which TaslakUretAsync reports as a late answer.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Records that TablolariHazirla has run, so later note and answer queries skip it.
        /// </summary>
        private static bool _notTablosuHazir;

        /// <summary>
        /// Kinds of match in the order UrunuBulKesin tries them, with Yok for no match.
        /// </summary>
        public enum EslesmeTuru { Yok, Kod, OnekliKod, Barkod, Ad }

        public sealed class UrunBilgisi
        {
            public bool Bulundu;
            public bool KesinEslesme;                 // tek ürün, birebir eşleşti
            public EslesmeTuru EslesmeTuru = EslesmeTuru.Yok;
            public string UrunKodu;
            public string UrunAdi;
            public string Aciklama;
            public string KategoriYolu;
            /// <summary>
            /// 0 when the stok column is empty or is not an integer.
            /// </summary>
            public int Stok;
            /// <summary>
            /// Up to ten trimmed addresses from resim_1 to resim_10, with blanks skipped.
            /// </summary>
            public List<string> Resimler = new List<string>();

            /// <summary>Yalnız kodla (ya da barkodla) bulunan ürün otomatik onaya uygundur; adla eşleşme değil.</summary>
            public bool OtoOnayaUygunEslesme
            {
                // Example: a single product found by barcode gives true. The same product found
                // only by name gives false, as does any match where two rows came back.
                get { return Bulundu && KesinEslesme && EslesmeTuru != EslesmeTuru.Ad && EslesmeTuru != EslesmeTuru.Yok; }
            }
        }

        public sealed class ArastirmaSonucu
        {
            /// <summary>
            /// True only when the model said bulundu with a real boolean true and also gave a
            /// non-blank summary.
            /// </summary>
            public bool Bulundu;
            public string Ozet;
            public List<string> Kaynaklar = new List<string>();
        }

        public sealed class TaslakSonucu
        {
            /// <summary>
            /// True only when a non-empty draft text came back. Otherwise Mesaj says why.
            /// </summary>
            public bool Basarili;
            public string Metin;
            public string Mesaj;
            public bool ElleKontrol;   // marka/orijinallik gibi okunması şart konular
            /// <summary>
            /// False unless the model returned a real boolean true.
            /// </summary>
            public bool Emin;
            public string Sinif;       // urun / kargo / iade / diger
        }

        // ------------------------------------------------------------ ürün

        /// <summary>
        /// Pazaryerindeki ürünü yerel ürün tablosunda arar: önce kod (platformun ön/arka kodu
        /// soyulmuş hâli de), sonra barkod, en son ad. Yalnız tek bir ürün çıkarsa kesin sayılır.
        /// Bulunamazsa boş bilgi döner (null değil).
        /// </summary>
        public static UrunBilgisi UrunuBulKesin(string urunKodu, string urunAdi, string platform, string magazaId)
        {
            // Each step returns on its first hit. The order is the exact code, then the code with
            // a configured prefix and suffix removed, then the code as a barcode, and last the
            // trimmed name compared case-insensitively. Example: code XY-55-Z with a rule of
            // prefix XY- and suffix -Z is tried as XY-55-Z, then as 55, then as a barcode.
            string kod = (urunKodu ?? "").Trim(), ad = (urunAdi ?? "").Trim();
            using (var conn = new SQLiteConnection(UrunDb))
            {
                conn.Open();
                if (kod.Length > 0)
                {
                    UrunBilgisi u = Ara(conn, "urun_kodu = @v", kod, EslesmeTuru.Kod);
                    if (u.Bulundu) return u;
                    foreach (string soyulmus in KodAdaylari(conn, kod, platform))
                    {
                        u = Ara(conn, "urun_kodu = @v", soyulmus, EslesmeTuru.OnekliKod);
                        if (u.Bulundu) return u;
                    }
                    u = Ara(conn, "barkod = @v", kod, EslesmeTuru.Barkod);
                    if (u.Bulundu) return u;
                }
                // The name is tried only when no code was given or every code step failed. The
                // result can still be an empty UrunBilgisi.
                if (ad.Length > 0) return Ara(conn, "lower(trim(urun_adi)) = lower(@v)", ad, EslesmeTuru.Ad);
            }
            // Reached only when the name is blank. Callers get an empty object with Bulundu false,
            // never null.
            return new UrunBilgisi();
        }

        /// <summary>Kod değiştir ayarlarındaki ön/arka kodlar soyulmuş kod adayları.</summary>
        private static List<string> KodAdaylari(SQLiteConnection conn, string kod, string platform)
        {
            var adaylar = new List<string>();
            // Each row for the platform is a prefix and suffix pair. A row is skipped when both
            // are empty, when the code is not longer than the two together (so nothing would
            // remain), or when the code does not start with the prefix and end with the suffix
            // under ordinal comparison.
            using (var cmd = new SQLiteCommand("SELECT on_kod, arka_kod FROM kod_degistir_ayarlari WHERE platform = @p;", conn))
            {
                // A null platform matches rows whose platform is an empty string.
                cmd.Parameters.AddWithValue("@p", platform ?? "");
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string on = r["on_kod"]?.ToString() ?? "", arka = r["arka_kod"]?.ToString() ?? "";
                        if (on.Length + arka.Length == 0 || kod.Length <= on.Length + arka.Length) continue;
                        if (!kod.StartsWith(on, StringComparison.Ordinal) || !kod.EndsWith(arka, StringComparison.Ordinal)) continue;
                        string s = kod.Substring(on.Length, kod.Length - on.Length - arka.Length);
                        // Rows that give the same stripped code add it only once, in the order
                        // first seen.
                        if (!adaylar.Contains(s)) adaylar.Add(s);
                    }
                }
            }
            return adaylar;
        }

        private static UrunBilgisi Ara(SQLiteConnection conn, string kosul, string deger, EslesmeTuru tur)
        {
            var bulunan = new List<UrunBilgisi>();
            // kosul is written into the SQL text, while the value is bound as @v. LIMIT 2 is
            // enough to tell one match from several.
            using (var cmd = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE " + kosul + " LIMIT 2;", conn))
            {
                cmd.Parameters.AddWithValue("@v", deger);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int stok;
                        var u = new UrunBilgisi
                        {
                            Bulundu = true,
                            EslesmeTuru = tur,
                            UrunKodu = r["urun_kodu"]?.ToString(),
                            UrunAdi = r["urun_adi"]?.ToString(),
                            Aciklama = r["aciklama"]?.ToString(),
                            KategoriYolu = r["kategori_yolu"]?.ToString(),
                            Stok = int.TryParse(r["stok"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stok) ? stok : 0,
                        };
                        // The query uses SELECT *, so urun_tablosu must have columns resim_1 to
                        // resim_10, or reading them throws.
                        for (int i = 1; i <= 10; i++)
                        {
                            string resim = r["resim_" + i]?.ToString();
                            if (!string.IsNullOrWhiteSpace(resim)) u.Resimler.Add(resim.Trim());
                        }
                        bulunan.Add(u);
                    }
                }
            }
            if (bulunan.Count == 0) return new UrunBilgisi();
            // Birden çok ürün tutarsa ilki bilgi olarak döner ama kesin sayılmaz.
            bulunan[0].KesinEslesme = bulunan.Count == 1;
            return bulunan[0];
        }

        /// <summary>Taslağa yalnız kesin eşleşen ürün girer; değilse null.</summary>
        public static UrunBilgisi TaslakIcinUrun(UrunBilgisi urun)
        {
            // Example: a name search that returned two rows is not exact, so it is dropped here
            // and the draft gets no product.
            return urun != null && urun.Bulundu && urun.KesinEslesme ? urun : null;
        }

        // ------------------------------------------------------------ ürün notu ve önceki cevaplar

        private static string NotAnahtari(string urunKodu, string urunAdi)
        {
            // The code takes priority over the name. A K: key keeps the code's case, and an A: key
            // is the lowercased name, so the two kinds never collide. Example: an empty code and
            // the name " Mavi Kupa " give A:mavi kupa.
            if (!string.IsNullOrWhiteSpace(urunKodu)) return "K:" + urunKodu.Trim();
            if (!string.IsNullOrWhiteSpace(urunAdi)) return "A:" + urunAdi.Trim().ToLowerInvariant();
            return null;
        }

        /// <summary>
        /// The note and answer tables live in the store behind TrendyolSorularDb, so its
        /// TablolariHazirla must run before the first query on them.
        /// </summary>
        private static void NotTablosunuHazirla()
        {
            if (_notTablosuHazir) return;
            TrendyolSorularDb.TablolariHazirla();
            _notTablosuHazir = true;
        }

        /// <summary>Satıcının ürüne yazdığı kalıcı not; yoksa null.</summary>
        public static string UrunNotuOku(string urunKodu, string urunAdi)
        {
            string anahtar = NotAnahtari(urunKodu, urunAdi);
            if (anahtar == null) return null;
            NotTablosunuHazirla();
            using (var conn = new SQLiteConnection(TrendyolSorularDb.Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT not_metni FROM ty_urun_notu WHERE anahtar = @a;", conn))
                {
                    cmd.Parameters.AddWithValue("@a", anahtar);
                    object o = cmd.ExecuteScalar();
                    // A blank note reads as null, the same as a missing row.
                    return o == null || o == DBNull.Value || string.IsNullOrWhiteSpace(o.ToString()) ? null : o.ToString();
                }
            }
        }

        /// <summary>Notu yazar (kırpılmış); boş metin notu siler.</summary>
        public static void UrunNotuYaz(string urunKodu, string urunAdi, string metin)
        {
            string anahtar = NotAnahtari(urunKodu, urunAdi);
            // Nothing is stored when neither a code nor a name is given.
            if (anahtar == null) return;
            NotTablosunuHazirla();
            using (var conn = new SQLiteConnection(TrendyolSorularDb.Baglanti))
            {
                conn.Open();
                // Blank text deletes the note instead of storing an empty one. INSERT OR REPLACE
                // overwrites any note with the same key.
                bool sil = string.IsNullOrWhiteSpace(metin);
                using (var cmd = new SQLiteCommand(sil
                    ? "DELETE FROM ty_urun_notu WHERE anahtar = @a;"
                    : "INSERT OR REPLACE INTO ty_urun_notu (anahtar, urun_kodu, urun_adi, not_metni, guncelleme) VALUES (@a, @k, @ad, @n, @t);", conn))
                {
                    cmd.Parameters.AddWithValue("@a", anahtar);
                    cmd.Parameters.AddWithValue("@k", (object)urunKodu ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ad", (object)urunAdi ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@n", sil ? "" : metin.Trim());
                    cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Bu ürüne (kodla; kod yoksa adla) daha önce verilmiş cevaplar, en yeniden başlayarak.</summary>
        public static List<string> OncekiCevaplar(string urunKodu, string urunAdi, int enFazla)
        {
            var liste = new List<string>();
            // The code takes priority over the name, as in NotAnahtari, but here the name is
            // matched as given after trimming, not lowercased.
            bool kodla = !string.IsNullOrWhiteSpace(urunKodu);
            if (!kodla && string.IsNullOrWhiteSpace(urunAdi)) return liste;
            NotTablosunuHazirla();
            using (var conn = new SQLiteConnection(TrendyolSorularDb.Baglanti))
            {
                conn.Open();
                // Only rows with a non-empty answer are returned, newest answer first. Each one
                // becomes a single "Soru: … → Cevap: …" line to pass to the model.
                using (var cmd = new SQLiteCommand("SELECT soru_metni, cevap_metni FROM ty_soru WHERE " + (kodla ? "urun_kodu = @v" : "urun_adi = @v")
                    + " AND IFNULL(cevap_metni, '') <> '' ORDER BY cevap_tarihi DESC LIMIT @n;", conn))
                {
                    cmd.Parameters.AddWithValue("@v", kodla ? urunKodu.Trim() : urunAdi.Trim());
                    cmd.Parameters.AddWithValue("@n", enFazla);
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) liste.Add("Soru: " + r["soru_metni"] + " → Cevap: " + r["cevap_metni"]);
                }
            }
            return liste;
        }

        // ------------------------------------------------------------ yapay zekâ

        /// <summary>Soru-cevap ucuna bir istek; modelin JSON cevabı (boş olabilir).</summary>
        private static async Task<JObject> SorAsync(string islem, string sistem, JToken kullanici, Action<string> log, CancellationToken ct)
        {
            // Request envelope. The backend receives the operation name, a fresh reference id for
            // each call and the chat payload. Temperature 0.2 and json_object ask the model for a
            // JSON reply.
            JObject govde = new JObject
            {
                ["endpoint"] = "chat/completions",
                ["islem_tipi"] = islem,
                ["referans_id"] = Guid.NewGuid().ToString("N"),
                ["ai_payload"] = new JObject
                {
                    ["temperature"] = 0.2,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "system", ["content"] = sistem },
                        new JObject { ["role"] = "user", ["content"] = kullanici }
                    }
                }
            };
            using (var talep = new HttpRequestMessage(HttpMethod.Post, AiUrl))
            {
                // A missing token becomes an empty bearer value instead of an exception.
                talep.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? "");
                talep.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (HttpResponseMessage yanit = await _http.SendAsync(talep, ct).ConfigureAwait(false))
                {
                    string ham = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject sonuc;
                    // The body is parsed before the status check, so the server's own message can
                    // be shown on failure. A body that is not JSON becomes an error naming the
                    // HTTP status.
                    try { sonuc = JObject.Parse(ham); }
                    catch { throw new InvalidOperationException("Yapay zekâ sunucusundan okunamayan cevap (HTTP " + (int)yanit.StatusCode + ")."); }
                    // Success needs a 2xx status and success as a real boolean true. A string
                    // "true" or a missing flag counts as refused.
                    if (!yanit.IsSuccessStatusCode || sonuc["success"]?.Type != JTokenType.Boolean || !sonuc["success"].Value<bool>())
                        throw new InvalidOperationException(sonuc["message"]?.ToString() ?? "Yapay zekâ isteği reddedildi (HTTP " + (int)yanit.StatusCode + ").");
                    // When the reply carries a billed balance, it is passed to BakiyeGosterimi as
                    // invariant-culture text.
                    if (sonuc["billed"]?["sonraki_bakiye_tl"] != null) BakiyeGosterimi.Guncelle((sonuc["billed"]["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The model's answer is the content of the first choice.
                    string icerik = sonuc.SelectToken("ai_response.choices[0].message.content")?.ToString();
                    log?.Invoke("[SORU-AI] " + islem + ": " + (icerik == null ? "boş cevap" : icerik.Length + " karakter"));
                    // Content that is empty or not a JSON object yields an empty object, so
                    // callers read missing keys as null. Only transport and server failures throw.
                    try { return string.IsNullOrWhiteSpace(icerik) ? new JObject() : JObject.Parse(icerik); }
                    catch { return new JObject(); }
                }
            }
        }

        /// <summary>Ürün ve soru görsellerinden (en çok enFazla) soruya dair gözlem; yoksa null.</summary>
        public static async Task<string> GorselleriIncelemeAsync(List<string> gorseller, string soru, string urunAdi, Action<string> log, CancellationToken ct, int enFazla)
        {
            // Blank addresses and duplicates are removed, and then at most enFazla are kept, with
            // at least one kept even when enFazla is 0 or negative. Example: five addresses with
            // one repeat and enFazla 3 give the first three distinct ones.
            var adresler = (gorseller ?? new List<string>()).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().Take(Math.Max(1, enFazla)).ToList();
            if (adresler.Count == 0) return null;
            // One user message: the text part first, then each image as an image_url part.
            var parcalar = new JArray { new JObject { ["type"] = "text", ["text"] = "Ürün: " + urunAdi + "\nMüşteri sorusu: " + soru } };
            foreach (string a in adresler) parcalar.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = a } });
            JObject c = await SorAsync("SORU_GORSEL", "Görsellerde müşterinin sorusuna cevap olabilecek bilgiyi (ölçü, renk, yazı, parça) kısaca yaz. JSON: {\"gozlem\": \"...\"}. Bilgi yoksa gozlem boş olsun.", parcalar, log, ct).ConfigureAwait(false);
            string gozlem = c["gozlem"]?.ToString();
            return string.IsNullOrWhiteSpace(gozlem) ? null : gozlem.Trim();
        }

        /// <summary>Ürün hakkında web araştırması; bilgi yoksa Bulundu=false.</summary>
        public static async Task<ArastirmaSonucu> WebArastirmasiAsync(UrunBilgisi urun, string urunAdi, string urunKodu, string soru, Action<string> log, CancellationToken ct)
        {
            // When the product was found locally, its own name and code replace the marketplace's
            // values.
            var girdi = new JObject
            {
                ["urun_adi"] = urun != null && urun.Bulundu ? urun.UrunAdi : urunAdi,
                ["urun_kodu"] = urun != null && urun.Bulundu ? urun.UrunKodu : urunKodu,
                ["soru"] = soru
            };
            JObject c = await SorAsync("SORU_ARASTIRMA", "Ürünü internette araştır; müşterinin sorusunu cevaplayan bilgiyi özetle. JSON: {\"bulundu\": bool, \"ozet\": \"...\", \"kaynaklar\": [\"...\"]}.", girdi.ToString(Formatting.None), log, ct).ConfigureAwait(false);
            var sonuc = new ArastirmaSonucu { Ozet = c["ozet"]?.ToString() };
            // A true flag with a blank summary still counts as not found.
            sonuc.Bulundu = c["bulundu"]?.Type == JTokenType.Boolean && c["bulundu"].Value<bool>() && !string.IsNullOrWhiteSpace(sonuc.Ozet);
            // Sources are read only when kaynaklar is an array, and anything else leaves the list
            // empty.
            if (c["kaynaklar"] is JArray k) sonuc.Kaynaklar.AddRange(k.Select(x => x.ToString()));
            return sonuc;
        }

        /// <summary>
        /// System prompt. It sets the JSON shape that TaslakUretAsync reads (cevap, sinif, emin,
        /// elle_kontrol) and the rules behind the ElleKontrol and Sinif flags.
        /// </summary>
        private const string TaslakSistemi =
            "Sen bir pazaryeri mağazasının müşteri temsilcisisin. Müşterinin sorusuna kısa, nazik, doğru bir Türkçe cevap yaz.\n" +
            "KURALLAR: Yalnız verilen bilgilere dayan; emin değilsen genel ve tahmin içermeyen bir cevap yaz ve emin=false ver. " +
            "Telefon, e-posta, link, başka pazaryeri adı yazma. Marka/orijinallik iddiası yazma; böyle sorularda elle_kontrol=true ver. " +
            "Sipariş/kargo sorusunda sinif=kargo, iade/değişimde sinif=iade, ürün sorusunda sinif=urun.\n" +
            "JSON: {\"cevap\": \"...\", \"sinif\": \"urun|kargo|iade|diger\", \"emin\": bool, \"elle_kontrol\": bool}";

        /// <summary>Soru ve toplanan bilgilerden cevap taslağı.</summary>
        public static async Task<TaslakSonucu> TaslakUretAsync(string soru, UrunBilgisi urun, List<string> oncekiler, List<string> sayfadan,
            ArastirmaSonucu arastirma, string gorselGozlemi, string saticiNotu, string sayfaMetni, string yorumMetni,
            Action<string> log, CancellationToken ct, string pazaryeriAdi = null, string pazaryeriUrunAdi = null)
        {
            // A blank question returns an unsuccessful result without calling the model.
            if (string.IsNullOrWhiteSpace(soru)) return new TaslakSonucu { Mesaj = "Soru metni boş." };
            // All sources go into one JSON object sent as the user message. Absent inputs become
            // null or empty arrays, so the model always sees every key. Product details go in only
            // when the product was found, and the research summary only when Bulundu is true.
            var girdi = new JObject
            {
                ["pazaryeri"] = pazaryeriAdi ?? "Trendyol",
                ["soru"] = soru.Trim(),
                ["pazaryeri_urun_adi"] = pazaryeriUrunAdi,
                ["urun"] = urun == null || !urun.Bulundu ? null : new JObject
                {
                    ["ad"] = urun.UrunAdi, ["kod"] = urun.UrunKodu, ["aciklama"] = urun.Aciklama,
                    ["kategori"] = urun.KategoriYolu, ["stok"] = urun.Stok
                },
                ["onceki_cevaplar"] = new JArray((oncekiler ?? new List<string>()).Cast<object>().ToArray()),
                ["sayfadaki_soru_cevaplar"] = new JArray((sayfadan ?? new List<string>()).Cast<object>().ToArray()),
                ["web_arastirmasi"] = arastirma != null && arastirma.Bulundu ? arastirma.Ozet : null,
                ["gorsel_gozlemi"] = gorselGozlemi,
                ["satici_notu"] = saticiNotu,
                ["urun_sayfasi"] = sayfaMetni,
                ["yorumlar"] = yorumMetni
            };
            // Failures become an unsuccessful result instead of an exception. The one exception is
            // cancellation requested through ct, which is rethrown.
            try
            {
                JObject c = await SorAsync("SORU_CEVAP_TASLAK", TaslakSistemi, girdi.ToString(Formatting.None), log, ct).ConfigureAwait(false);
                string metin = c["cevap"]?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(metin)) return new TaslakSonucu { Mesaj = "Yapay zekâ boş cevap döndü." };
                return new TaslakSonucu
                {
                    Basarili = true,
                    Metin = metin,
                    Mesaj = "taslak " + metin.Length + " karakter",
                    Sinif = c["sinif"]?.ToString(),
                    Emin = c["emin"]?.Type == JTokenType.Boolean && c["emin"].Value<bool>(),
                    ElleKontrol = c["elle_kontrol"]?.Type == JTokenType.Boolean && c["elle_kontrol"].Value<bool>()
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // An OperationCanceledException without ct being cancelled is treated as the model
                // not answering in time. Any other error passes its message on.
                return new TaslakSonucu { Mesaj = ex is OperationCanceledException ? "Yapay zekâ zamanında cevap vermedi." : ex.Message };
            }
        }
    }
}
