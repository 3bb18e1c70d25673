/*
 * Wraps one central HTTP endpoint: every operation posts a JSON body whose "action" field picks
 * the operation, and CagirAsync adds the token and platform to that body. CagirAsync parses the
 * reply and throws unless it is JSON with a true "success", so every caller gets either a
 * successful object or an exception. Any "ucret.sonraki_bakiye_tl" value in a reply is passed to
 * BakiyeGosterimi.Guncelle. Static helpers read the balance and prices or charge a fee. Instance
 * methods read the vector status, download all vectors page by page, take or release a lock,
 * upload vectors and send the finishing call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class MerkeziVektorDeposu
    {
        /// <summary>
        /// Every action in this class, static or instance, posts to this one address.
        /// </summary>
        private const string MerkezUrl = "https://www.merkez.example/opencart_pazaryeri_entegrasyonu/kategori_vektor.php";
        /// <summary>
        /// Page size for TumunuCekAsync, which also uses it to detect the end: a page with fewer
        /// records than this ends the download.
        /// </summary>
        private const int SayfaBoyutu = 200;

        // HttpClient uygulama yasam boyunca tek ornek (socket tukenmesi onlemi).
        private static readonly HttpClient _http = IstemciKur();

        /// <summary>
        /// Sent as "platform" with every request; a null constructor argument becomes an empty
        /// string.
        /// </summary>
        private readonly string _platform;

        private static HttpClient IstemciKur()
        {
            // The five-minute timeout covers every call on the shared client, including large page
            // downloads; when it expires, SendAsync throws instead of returning.
            return new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        public MerkeziVektorDeposu(string platform)
        {
            _platform = platform ?? string.Empty;
        }

        /// <summary>
        /// Writes token and platform into the caller's own govde object, overwriting any existing
        /// keys of those names, before sending it.
        /// </summary>
        private async Task<JObject> CagirAsync(JObject govde, CancellationToken ct)
        {
            govde["token"] = GlobalSettings.Token ?? string.Empty;
            govde["platform"] = _platform;

            using (var request = new HttpRequestMessage(HttpMethod.Post, MerkezUrl))
            {
                request.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var response = await _http.SendAsync(request, ct))
                {
                    // The body is read whatever the HTTP status; the status code is used only in
                    // the error message below, so a non-2xx reply with valid JSON and success true
                    // still counts as success.
                    string icerik = await response.Content.ReadAsStringAsync();
                    JObject cevap;
                    try
                    {
                        cevap = JObject.Parse(icerik);
                    }
                    catch
                    {
                        // Trims the raw body and cuts it to 300 characters plus "...": a
                        // 1000-character HTML error page shows only its first 300 characters.
                        string ozet = (icerik ?? string.Empty).Trim();
                        if (ozet.Length > 300) ozet = ozet.Substring(0, 300) + "...";
                        throw new Exception($"Merkez gecersiz yanit dondurdu. HTTP={(int)response.StatusCode} | {ozet}");
                    }

                    // A missing "success" counts as failure; the server's "message" becomes the
                    // exception text when present.
                    if (cevap["success"] == null || !cevap["success"].Value<bool>())
                    {
                        throw new Exception(cevap["message"] != null ? cevap["message"].ToString() : "Merkez islemi basarisiz.");
                    }

                    // The balance update is best effort; any exception inside is swallowed, so a
                    // bad balance field never fails a call that otherwise succeeded.
                    try
                    {
                        JToken ucret = cevap["ucret"];
                        // A string balance is passed on unchanged, while a number is converted to
                        // decimal and written with invariant culture, so 12.5 becomes "12.5".
                        JToken bakiye = ucret != null && ucret.Type == JTokenType.Object ? ucret["sonraki_bakiye_tl"] : null;
                        if (bakiye != null && bakiye.Type != JTokenType.Null)
                            BakiyeGosterimi.Guncelle(bakiye.Type == JTokenType.String ? bakiye.ToString() : bakiye.ToObject<decimal>().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                    }

                    return cevap;
                }
            }
        }

        /// <summary>
        /// Uses an empty platform; returns 0 when "bakiye_tl" is missing or doesn't parse.
        /// NumberStyles.Any with invariant culture accepts "1,234.50" as 1234.50.
        /// </summary>
        public static async Task<decimal> BakiyeAlAsync(CancellationToken ct)
        {
            var c = new MerkeziVektorDeposu(string.Empty);
            var cevap = await c.CagirAsync(new JObject { ["action"] = "bakiye" }, ct);
            if (cevap["bakiye_tl"] == null) return 0m;
            string bakiyeMetni = cevap["bakiye_tl"] is JValue jv ? Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture) : cevap["bakiye_tl"].ToString();
            return decimal.TryParse(bakiyeMetni, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal b) ? b : 0m;
        }

        /// <summary>Bakiyeyi fiyatlarla birlikte doner (fiyatlar: islem_kodu -> TL).</summary>
        public static async Task<JObject> BakiyeVeFiyatlarAlAsync(CancellationToken ct)
        {
            // Same request as BakiyeAlAsync, but returns the whole reply so callers can read
            // "fiyatlar" and "fiyat_metinleri" as well.
            var c = new MerkeziVektorDeposu(string.Empty);
            return await c.CagirAsync(new JObject { ["action"] = "bakiye" }, ct);
        }

        /// <summary>Merkezden gelen dinamik fiyat; alinamazsa varsayilan kullanilir.</summary>
        public static async Task<decimal> UrunFiyatiAlAsync(string islemKodu, decimal varsayilan, CancellationToken ct)
        {
            // Any failure, including network errors and a cancelled token, yields varsayilan
            // instead of throwing.
            try
            {
                var cevap = await BakiyeVeFiyatlarAlAsync(ct);
                // A null islemKodu is looked up as the empty key; a missing or null price keeps
                // the default.
                JToken f = cevap?["fiyatlar"]?[islemKodu ?? string.Empty];
                if (f == null || f.Type == JTokenType.Null) return varsayilan;
                return f.ToObject<decimal>();
            }
            catch
            {
                return varsayilan;
            }
        }

        /// <summary>Dinamik fiyat + merkezden gelen islem aciklamasi (fiyat_metinleri).</summary>
        public static async Task<Tuple<decimal, string>> UrunFiyatVeMetniAlAsync(string islemKodu, decimal varsayilanFiyat, CancellationToken ct)
        {
            // Price and text start at their defaults and are set independently, so if the text
            // lookup throws, a price already read is still returned.
            decimal fiyat = varsayilanFiyat;
            string metin = string.Empty;
            try
            {
                var cevap = await BakiyeVeFiyatlarAlAsync(ct);
                JToken f = cevap?["fiyatlar"]?[islemKodu ?? string.Empty];
                if (f != null && f.Type != JTokenType.Null) fiyat = f.ToObject<decimal>();
                JToken m = cevap?["fiyat_metinleri"]?[islemKodu ?? string.Empty];
                if (m != null && m.Type == JTokenType.String) metin = m.ToString().Trim();
            }
            catch
            {
            }
            return Tuple.Create(fiyat, metin);
        }

        /// <summary>
        /// Charges a fixed operation code with kod set to the platform plus "-oneri": "x" gives
        /// "x-oneri", and null gives "-oneri".
        /// </summary>
        public static async Task<JObject> OneriUcretiKesAsync(string platform, CancellationToken ct)
        {
            return await UcretKesAsync("qwen_kategori_eslestirme", platform, (platform ?? string.Empty) + "-oneri", "KATEGORI_ONERI", ct);
        }

        public static async Task<JObject> UcretKesAsync(string islemKodu, string platform, string kod, string islemAdi, CancellationToken ct)
        {
            var c = new MerkeziVektorDeposu(platform);
            var cevap = await c.CagirAsync(new JObject
            {
                ["action"] = "ucret",
                ["islem_kodu"] = islemKodu ?? string.Empty,
                ["islem_adi"] = islemAdi ?? string.Empty,
                ["kod"] = kod ?? string.Empty
            }, ct);
            // Passes the balance to Guncelle again after CagirAsync has done so; this copy is
            // outside any catch, and a non-value token gives Guncelle null.
            JToken ucret = cevap["ucret"];
            if (ucret != null && ucret.Type != JTokenType.Null)
            {
                JToken bakiye = ucret["sonraki_bakiye_tl"];
                if (bakiye != null && bakiye.Type != JTokenType.Null) BakiyeGosterimi.Guncelle((bakiye as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return cevap;
        }

        /// <summary>
        /// Missing fields default to false, 0 or empty, and a null "yas_saat" stays null; only a
        /// missing "durum" object throws.
        /// </summary>
        public async Task<VektorDurumu> DurumAsync(CancellationToken ct)
        {
            var cevap = await CagirAsync(new JObject { ["action"] = "durum" }, ct);
            JObject d = cevap["durum"] as JObject;
            if (d == null) throw new Exception("Merkez durum donmedi.");
            return new VektorDurumu
            {
                Taze = d["taze"] != null && d["taze"].Value<bool>(),
                Surum = d["surum"] == null ? 0 : d["surum"].Value<long>(),
                KayitSayisi = d["kayit_sayisi"] == null ? 0 : d["kayit_sayisi"].Value<int>(),
                Model = d["model"] == null ? string.Empty : d["model"].ToString(),
                Boyut = d["boyut"] == null ? 0 : d["boyut"].Value<int>(),
                Kilitli = d["kilitli"] != null && d["kilitli"].Value<bool>(),
                YasSaat = d["yas_saat"] != null && d["yas_saat"].Type != JTokenType.Null ? d["yas_saat"].Value<double>() : (double?)null,
                SonUretim = d["son_uretim"] == null ? string.Empty : d["son_uretim"].ToString()
            };
        }

        /// <summary>Tum sayfalari ceker. Uretim bu sirada surerse sayfalar karisabilir; surum degisirse bastan alir (en fazla 3 kez).</summary>
        public async Task<List<MerkeziVektor>> TumunuCekAsync(Action<int, int> ilerleme, CancellationToken ct)
        {
            // Each attempt restarts from offset 0 with an empty list, so records from a discarded
            // attempt never mix with a later one.
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                var hepsi = new List<MerkeziVektor>();
                // -1 means no page seen yet; a missing "surum" reads as 0, so it can never be
                // mistaken for this marker.
                long surum = -1;
                int offset = 0;
                bool bastanAl = false;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var cevap = await CagirAsync(new JObject { ["action"] = "cek", ["offset"] = offset, ["limit"] = SayfaBoyutu }, ct);
                    long sayfaSurum = cevap["surum"] == null ? 0 : cevap["surum"].Value<long>();
                    int toplam = cevap["toplam"] == null ? 0 : cevap["toplam"].Value<int>();

                    // A version change mid-download discards the attempt: pages at offsets 0 and
                    // 200 with version 7, then offset 400 with version 8, restart from offset 0.
                    if (surum < 0) surum = sayfaSurum;
                    else if (sayfaSurum != surum) { bastanAl = true; break; }

                    JArray kayitlar = cevap["kayitlar"] as JArray;
                    int adet = kayitlar == null ? 0 : kayitlar.Count;
                    if (kayitlar != null)
                    {
                        foreach (JToken k in kayitlar)
                        {
                            float[] v = QwenVektorServisi.VektorCoz(k["vektor"] == null ? null : k["vektor"].ToString());
                            // Records whose vector decodes to null or empty are dropped, so the
                            // final count can be lower than "toplam".
                            if (v == null || v.Length == 0) continue;
                            hepsi.Add(new MerkeziVektor
                            {
                                KategoriId = k["kategori_id"] == null ? string.Empty : k["kategori_id"].ToString(),
                                KategoriYolu = k["kategori_yolu"] == null ? string.Empty : k["kategori_yolu"].ToString(),
                                Vektor = v
                            });
                        }
                    }
                    // Progress is reported after every page as (records kept so far, server
                    // total).
                    if (ilerleme != null) ilerleme(hepsi.Count, toplam);
                    if (adet < SayfaBoyutu) break;
                    // The offset advances by records received, dropped ones included, so skipping
                    // a record does not shift later pages; a total that is an exact multiple of
                    // 200 costs one extra request that returns no records.
                    offset += adet;
                }

                if (!bastanAl) return hepsi;
            }
            // Reached only after three attempts in a row each ended with a version change.
            throw new Exception("Merkezdeki vektorler indirme sirasinda surekli degisti; sonra tekrar deneyin.");
        }

        public async Task<bool> KilitAlAsync(CancellationToken ct)
        {
            var cevap = await CagirAsync(new JObject { ["action"] = "kilit_al" }, ct);
            // True only when the reply has "alindi" set to true; a missing field means the lock
            // was not taken.
            return cevap["alindi"] != null && cevap["alindi"].Value<bool>();
        }

        public async Task KilitBirakAsync(CancellationToken ct)
        {
            await CagirAsync(new JObject { ["action"] = "kilit_birak" }, ct);
        }

        public async Task<int> YazAsync(List<MerkeziVektor> kayitlar, CancellationToken ct)
        {
            // Null or empty input sends nothing and returns 0.
            if (kayitlar == null || kayitlar.Count == 0) return 0;

            var liste = new JArray();
            foreach (MerkeziVektor k in kayitlar)
            {
                // Null records and records without a vector are left out; if none remain, no
                // request is made.
                if (k == null || k.Vektor == null || k.Vektor.Length == 0) continue;
                liste.Add(new JObject
                {
                    ["kategori_id"] = k.KategoriId ?? string.Empty,
                    ["kategori_yolu"] = k.KategoriYolu ?? string.Empty,
                    ["vektor"] = QwenVektorServisi.VektorKodla(k.Vektor)
                });
            }
            if (liste.Count == 0) return 0;

            var cevap = await CagirAsync(new JObject
            {
                ["action"] = "yaz",
                ["model"] = "qwen3-embedding:4b",
                ["boyut"] = 2560,
                ["kayitlar"] = liste
            }, ct);
            // Returns the count the server reports as written, or 0 when it sends none; this can
            // differ from the number of records sent.
            return cevap["yazilan"] == null ? 0 : cevap["yazilan"].Value<int>();
        }

        public async Task BitirAsync(bool tamUretim, CancellationToken ct)
        {
            // Sends the same model string and dimension as YazAsync, plus whether this was a full
            // run.
            await CagirAsync(new JObject
            {
                ["action"] = "bitir",
                ["model"] = "qwen3-embedding:4b",
                ["boyut"] = 2560,
                ["tam_uretim"] = tamUretim
            }, ct);
        }

        public static string SayiMetni(int deger)
        {
            // Formats with Turkish digit grouping and no decimals: 1234567 gives "1.234.567".
            return deger.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        }

        /// <summary>
        /// Status snapshot filled by DurumAsync; YasSaat is null when the server sends no age.
        /// </summary>
        public sealed class VektorDurumu
        {
            public bool Taze;
            public long Surum;
            public int KayitSayisi;
            public string Model = string.Empty;
            public int Boyut;
            public bool Kilitli;
            public double? YasSaat;
            public string SonUretim = string.Empty;
            /// <summary>
            /// True only when the dimension is 2560 and the model string matches, ignoring case,
            /// the one YazAsync and BitirAsync send.
            /// </summary>
            public bool ModelUyuyor => Boyut == 2560
                && string.Equals(Model, "qwen3-embedding:4b", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One category record; a null or empty Vektor is skipped by both TumunuCekAsync and
        /// YazAsync.
        /// </summary>
        public sealed class MerkeziVektor
        {
            public string KategoriId = string.Empty;
            public string KategoriYolu = string.Empty;
            public float[] Vektor;
        }
    }
}
