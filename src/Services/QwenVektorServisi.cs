/*
 * Turns texts into embedding vectors by posting them, with the user's bearer token, through a
 * remote AI proxy, and stores those vectors as text. Before each embedding request a GPU queue
 * ticket is taken from the ambient AktifUrunBileti if one is set. Otherwise one is obtained by
 * starting a turn and polling the queue endpoint, and a ticket obtained that way is released in a
 * finally block. Vectors are stored as little-endian Base64 float bytes, and older JSON array text
 * can still be read. A sampled SQLite row whose length differs from VektorBoyutu triggers a
 * central status check and a full re-sync through MerkeziVektorDeposu and MerkeziVektorEsitleyici.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// AI ile yapilan tum islerde kullanilan embedding servisi.
    /// Metinler sunucu AI proxy'sine gonderilir, qwen3-embedding:4b ile
    /// uretilen vektorler geri alinir.
    /// </summary>
    public static class QwenVektorServisi
    {
        public const string EmbeddingModeli = "qwen3-embedding:4b";
        /// <summary>
        /// Expected vector length; YerelVektorleriHazirlaAsync compares a decoded stored vector
        /// against it.
        /// </summary>
        public const int VektorBoyutu = 2560;
        public const int GrupBoyutu = 32;
        private const string AiSunucuProxyUrl = "https://ai.entegrasyon.example/v1/proxy";
        private const string AiSunucuTurUrl = "https://ai.entegrasyon.example/v1/product-turns";
        private const string AiSunucuSiraUrl = "https://ai.entegrasyon.example/v1/queue/status";

        /// <summary>
        /// Fallback progress sink for queue messages, used when a caller passes none; it is read
        /// once per call into etkinSira.
        /// </summary>
        public static volatile IProgress<string> GenelSiraDurumu;
        /// <summary>
        /// One shared client for the proxy, turn, queue and finish calls, created once when the
        /// type initialises.
        /// </summary>
        private static readonly HttpClient _http = IstemciKur();

        private static HttpClient IstemciKur()
        {
            var h = new HttpClient();
            // Ten minutes covers the embedding request and each individual queue poll, not the
            // total wait in the queue.
            h.Timeout = TimeSpan.FromMinutes(10);
            return h;
        }

        /// <summary>Metinleri sunucu AI uzerinden embedding'e cevirir. Sonuc metin sayisi kadar vektor doner.</summary>
        public static async Task<List<float[]>> VektorleriAlAsync(List<string> metinler, string platform, string islemTipi, CancellationToken ct, IProgress<string> siraDurumu = null)
        {
            // Empty or null input returns an empty list before the token check and without any
            // network call.
            if (metinler == null || metinler.Count == 0) return new List<float[]>();
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new Exception("Kullanici tokeni bulunamadi. Once giris yapin.");

            var etkinSira = siraDurumu ?? GenelSiraDurumu;
            // Aktif bir urun bileti varsa o kullanilir; yoksa GPU sirasi beklenir
            // ve alinan bilet is bitince birakilir.
            var paylasilanBilet = AktifUrunBileti.Value?.TurnId;
            var bizimBilet = false;
            // GpuSirasiBekleAsync may return null; the request then still goes out, with an empty
            // product_turn_id.
            var turnId = string.IsNullOrEmpty(paylasilanBilet)
                ? await GpuSirasiBekleAsync(string.IsNullOrWhiteSpace(islemTipi) ? "KATEGORI_EMBEDDING" : islemTipi, etkinSira, ct)
                : paylasilanBilet;
            // Only a ticket acquired here is marked as ours, so a shared ticket from
            // AktifUrunBileti is never finished by this method.
            bizimBilet = string.IsNullOrEmpty(paylasilanBilet) && !string.IsNullOrEmpty(turnId);
            // After waiting in the queue, an empty string is reported to the sink that may have
            // received queue-position messages.
            if (string.IsNullOrEmpty(paylasilanBilet) && etkinSira != null) etkinSira.Report(string.Empty);
            try
            {
                var v = new JArray();
                // Null texts become empty strings so the input keeps the same count and order as
                // metinler, which the count check below relies on.
                foreach (string m in metinler) v.Add(m ?? string.Empty);
                var body = new JObject
                {
                    { "endpoint", "embeddings" },
                    { "islem_tipi", string.IsNullOrWhiteSpace(islemTipi) ? "KATEGORI_EMBEDDING" : islemTipi },
                    { "platform", platform ?? string.Empty },
                    { "urun_kodu", string.Empty },
                    { "aciklama", "Kategori vektoru" },
                    { "referans_id", "VEK_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture) },
                    { "product_turn_id", turnId ?? string.Empty },
                    { "ai_payload", new JObject
                        {
                            { "model", EmbeddingModeli },
                            { "input", v }
                        }
                    }
                };

                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, AiSunucuProxyUrl))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    request.Content = new System.Net.Http.StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using (var response = await _http.SendAsync(request, ct))
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        JObject parsed;
                        // A body that is not JSON is turned into an exception carrying the HTTP
                        // status and at most 300 characters of the trimmed body; the status code
                        // is not otherwise checked.
                        try { parsed = JObject.Parse(json); }
                        catch
                        {
                            var govde = (json ?? string.Empty).Trim();
                            if (govde.Length > 300) govde = govde.Substring(0, 300) + "...";
                            throw new Exception("AI sunucusu gecersiz yanit dondurdu. HTTP=" + (int)response.StatusCode + " | " + govde);
                        }

                        // A missing or false success flag fails the call, using the server's
                        // message when present.
                        if (parsed["success"] == null || !parsed["success"].Value<bool>())
                            throw new Exception(parsed["message"] != null ? parsed["message"].ToString() : "Sunucu AI islemi basarisiz.");

                        var aiResponse = parsed["ai_response"] as JObject;
                        if (aiResponse == null) throw new Exception("Sunucu AI yaniti donmedi.");

                        var ham = new List<float[]>();
                        var embeddings = aiResponse["embeddings"] as JArray;
                        // Two response shapes are accepted: embeddings as an array of arrays, or
                        // data as an array of objects, each with an embedding field.
                        if (embeddings != null)
                        {
                            // A token that is not an array becomes a null entry, so the count
                            // check still counts it.
                            foreach (JToken token in embeddings) ham.Add(VektoreCevir(token as JArray));
                        }
                        else
                        {
                            var data = aiResponse["data"] as JArray;
                            if (data == null) throw new Exception("Sunucu vektor donmedi.");
                            foreach (JToken token in data) ham.Add(VektoreCevir(token["embedding"] as JArray));
                        }

                        // Only the number of vectors is checked here; their lengths are not
                        // compared with VektorBoyutu.
                        if (ham.Count != metinler.Count)
                            throw new Exception("Beklenen " + metinler.Count + " vektor yerine " + ham.Count + " geldi.");

                        return ham;
                    }
                }
            }
            finally
            {
                // Runs on success and on every exception, so a ticket acquired here is finished
                // even when the request fails.
                if (bizimBilet) await GpuBiletBirakAsync(turnId);
            }
        }

        /// <summary>GPU sirasi bilet endpoint'lerine istek gonderir; gecersiz yanitta null doner.</summary>
        private static async Task<JObject> GpuBiletCagriAsync(string url, JObject body, CancellationToken ct)
        {
            // The HTTP status is ignored; the caller only sees the parsed object, or null when the
            // body is not JSON.
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                request.Content = new System.Net.Http.StringContent((body ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                using (var response = await _http.SendAsync(request, ct))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    try { return JObject.Parse(json); }
                    catch { return null; }
                }
            }
        }

        private static async Task<string> GpuSirasiBekleAsync(string islemTipi, IProgress<string> siraDurumu, CancellationToken ct)
        {
            // One id per wait, reused on every restart below, so repeated start calls refer to the
            // same ticket.
            var turnId = "VEK_" + Guid.NewGuid().ToString("N");
            int gecersizYanit = 0;
            try
            {
                while (true)
                {
                    var baslat = await GpuBiletCagriAsync(AiSunucuTurUrl, new JObject{{"product_turn_id", turnId},{"urun_kodu", islemTipi ?? "VEKTOR"}}, ct);
                    // A failed start gives up without a ticket; a release is sent only when an
                    // earlier round may already have registered the id.
                    if (baslat == null || baslat["success"] == null || !baslat["success"].Value<bool>()) { if (gecersizYanit > 0) await GpuBiletBirakAsync(turnId); return null; }
                    if (string.Equals((baslat["status"])?.ToString(), "running", StringComparison.OrdinalIgnoreCase)) return turnId;

                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Polls every 750 ms; cancellation during the delay surfaces as
                        // OperationCanceledException and is handled below.
                        await Task.Delay(750, ct);
                        var durum = await GpuBiletCagriAsync(AiSunucuSiraUrl, new JObject{{"referans_id", turnId}}, ct);
                        var status = durum?["status"]?.ToString() ?? "";
                        if (string.Equals(status, "running", StringComparison.OrdinalIgnoreCase)) return turnId;
                        if (string.Equals(status, "queued", StringComparison.OrdinalIgnoreCase))
                        {
                            // Missing position or active fields default to zero.
                            int pos = durum?["position"]?.Value<int>() ?? 0;
                            int active = durum?["active"]?.Value<int>() ?? 0;
                            // The shown place is position minus active, with 1 as the minimum:
                            // position 5 with 2 active shows 3, and position 2 with 3 active shows
                            // 1.
                            int sira = pos - active; if (sira < 1) sira = 1;
                            if (siraDurumu != null && pos > 0) siraDurumu.Report("AI sırası bekleniyor — sırada " + sira + ".");
                            continue;
                        }

                        // Ag akisinda dogrulanamayan/timeout olan bilet queued sansina
                        // birakilmaz; ayni idempotency anahtariyla yeniden dogrulanir.
                        if (++gecersizYanit > 3) { await GpuBiletBirakAsync(turnId); return null; }
                        // Goes back to the start call with the same id. Because the counter is
                        // only increased here, the fourth unrecognised status releases the ticket
                        // and returns null.
                        break; // baslat blogunun basina geri don
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the ticket is released before the exception is rethrown to the
                // caller.
                await GpuBiletBirakAsync(turnId);
                throw;
            }
            catch { await GpuBiletBirakAsync(turnId); return null; }
        }

        private static async Task GpuBiletBirakAsync(string turnId)
        {
            if (string.IsNullOrEmpty(turnId)) return;
            // CancellationToken.None lets the release go out even after the caller cancelled, and
            // any error is swallowed so releasing never throws.
            try { await GpuBiletCagriAsync(AiSunucuTurUrl + "/" + Uri.EscapeDataString(turnId) + "/finish", new JObject(), CancellationToken.None); } catch { }
        }

        /// <summary>Arama sorgusu icin tek vektor.</summary>
        public static async Task<float[]> SorguVektoruAlAsync(string metin, string platform, CancellationToken ct, IProgress<string> siraDurumu = null)
        {
            // Awaited before the vector request, so it has already run if the request later fails.
            await MerkeziVektorDeposu.OneriUcretiKesAsync(platform, ct);
            var ham = await VektorleriAlAsync(new List<string> { metin ?? string.Empty }, platform, "KATEGORI_SORGU", ct, siraDurumu);
            // Covers a null first entry, which VektoreCevir yields for a non-array token.
            if (ham == null || ham.Count == 0 || ham[0] == null || ham[0].Length == 0)
                throw new Exception("AI sunucusundan sorgu vektoru alinamadi.");
            return ham[0];
        }

        /// <summary>
        /// Returns null for a null array; each element is cast to float, and a non-numeric element
        /// throws.
        /// </summary>
        private static float[] VektoreCevir(JArray dizi)
        {
            if (dizi == null) return null;
            var v = new float[dizi.Count];
            for (int i = 0; i < dizi.Count; i++) v[i] = (float)dizi[i];
            return v;
        }

        // --- Depolama / serialization ---

        /// <summary>Vektoru eleman basina 4 bayt Base64 olarak kodlar (eski JSON metinleri de coz fonksiyonu okuyabilir).</summary>
        public static string VektorKodla(float[] vektor)
        {
            // Null or empty vectors encode as an empty string, and VektorCoz turns that back into
            // null.
            if (vektor == null || vektor.Length == 0) return string.Empty;
            var ham = new byte[vektor.Length * 4];
            // Copies the raw float bytes: 2560 floats give 10240 bytes and a 13656-character
            // Base64 string.
            Buffer.BlockCopy(vektor, 0, ham, 0, ham.Length);
            // On big-endian machines each 4-byte group is reversed, so stored text is always
            // little-endian.
            if (!BitConverter.IsLittleEndian) TersCevir(ham);
            return Convert.ToBase64String(ham);
        }

        /// <summary>Hem Base64 hem de eski JSON dizi metnini float[]'a cozer.</summary>
        public static float[] VektorCoz(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            var temiz = metin.TrimStart();
            // Text starting with a bracket is read as a JSON number array, and any parse or cast
            // failure gives null.
            if (temiz.Length > 0 && temiz[0] == '[')
            {
                try
                {
                    var jd = JArray.Parse(temiz);
                    var jv = new float[jd.Count];
                    for (int i = 0; i < jd.Count; i++) jv[i] = (float)jd[i];
                    return jv;
                }
                catch { return null; }
            }

            try
            {
                var ham = Convert.FromBase64String(temiz);
                // Decoded bytes must be a non-empty multiple of 4; otherwise, as with invalid
                // Base64, the result is null.
                if (ham.Length == 0 || ham.Length % 4 != 0) return null;
                if (!BitConverter.IsLittleEndian) TersCevir(ham);
                var v = new float[ham.Length / 4];
                Buffer.BlockCopy(ham, 0, v, 0, ham.Length);
                return v;
            }
            catch { return null; }
        }

        /// <summary>Veri var ama hicbiri eslesmiyorsa (boyut uyumsuzlugu) hata fırlatır.</summary>
        public static void BoyutKontrol(int eslesen, int uyumsuz, string platform)
        {
            // Throws only when no record matched and at least one had a different size; partial
            // matches pass.
            if (eslesen == 0 && uyumsuz > 0)
                throw new Exception(platform + " kategori vektorleri guncellenemedi (" + uyumsuz + " kayit farkli boyutta). Kategori Eslestirme ekranindan pazaryerini secip Baslat'a basin.");
        }

        public static async Task YerelVektorleriHazirlaAsync(string sqliteBaglanti, string tablo, string platform, CancellationToken ct)
        {
            string ornek = null;
            try
            {
                using (var conn = new SQLiteConnection(sqliteBaglanti))
                {
                    await conn.OpenAsync(ct);
                    // The table name is wrapped in double quotes with inner quotes doubled, so it
                    // is read as one identifier.
                    var guvenliTablo = "\"" + (tablo ?? string.Empty).Replace("\"", "\"\"") + "\"";
                    // Samples the first row with non-blank vector_json text; its size stands for
                    // the whole table.
                    using (var cmd = new SQLiteCommand("SELECT vector_json FROM " + guvenliTablo + " WHERE IFNULL(TRIM(vector_json),'') <> '' LIMIT 1;", conn))
                    {
                        var ham = await cmd.ExecuteScalarAsync(ct);
                        if (ham != null && ham != DBNull.Value) ornek = Convert.ToString(ham);
                    }
                }
            }
            catch { return; }
            // Connection or query failures and an empty table both leave the data unchanged
            // without an error.
            if (string.IsNullOrWhiteSpace(ornek)) return;

            var v = VektorCoz(ornek);
            if (v != null && v.Length == VektorBoyutu) return;
            // Passing zero matched and one mismatched forces the repair path in
            // BoyutUyusmazligiOnarAsync.
            await BoyutUyusmazligiOnarAsync(0, 1, platform, ct);
        }

        /// <summary>
        /// Yerel vektorler uyumsuzsa merkezdeki model ve vektor durumu dogrulanir,
        /// guncelse vektorler merkezden yeniden indirilir.
        /// </summary>
        public static async Task<bool> BoyutUyusmazligiOnarAsync(int eslesen, int uyumsuz, string platform, CancellationToken ct)
        {
            // Same condition as BoyutKontrol: repair only when nothing matched and at least one
            // record mismatched.
            if (eslesen > 0 || uyumsuz == 0) return false;
            var kaynak = new MerkeziVektorDeposu(platform);
            MerkeziVektorDeposu.VektorDurumu durum;
            try { durum = await kaynak.DurumAsync(ct); }
            catch (Exception ex)
            {
                throw new Exception(platform + " kategori vektorleri guncel degil ve merkeze ulasilamadi: " + ex.Message);
            }
            // Re-downloading is allowed only when the central data is fresh, its model matches and
            // it has at least one record; otherwise the user is told to rebuild.
            if (!durum.Taze || !durum.ModelUyuyor || durum.KayitSayisi == 0)
                throw new Exception(platform + " kategori vektorleri guncellenmeli. Kategori Eslestirme ekranindan pazaryerini secip Baslat'a basin.");
            var ayar = PlatformVektorAyarlari.Getir(platform);
            // Progress messages from the sync are discarded.
            var esitleyici = new MerkeziVektorEsitleyici(ayar.Platform, ayar.VektorDbYolu, ayar.VektorTablosu, _ => { });
            await esitleyici.EsitleAsync(ayar.KategorileriGetir, ct, int.MaxValue);
            return true;
        }

        private static void TersCevir(byte[] ham)
        {
            // Reverses each 4-byte group in place; callers pass lengths that are multiples of 4.
            for (int i = 0; i < ham.Length; i += 4) Array.Reverse(ham, i, 4);
        }

        /// <summary>
        /// AsyncLocal flows into awaited calls, so a ticket set here by a caller is shared by the
        /// nested VektorleriAlAsync calls instead of each one queueing.
        /// </summary>
        public static readonly AsyncLocal<UrunBiletKutusu> AktifUrunBileti = new AsyncLocal<UrunBiletKutusu>();

        public sealed class UrunBiletKutusu
        {
            /// <summary>
            /// Volatile so a TurnId written on one thread is seen by code reading it on another.
            /// </summary>
            public volatile string TurnId;
        }
    }
}
