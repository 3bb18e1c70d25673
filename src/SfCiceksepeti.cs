/*
 * Connects the ÇiçekSepeti marketplace to the shared SfPlatform flow. CalistirAsync hands a
 * single-product stock and price update to the automatic updater. YanitlariIsle turns the recorded
 * HTTP responses either into field rejections or into "field|batchId" identities.
 * SonucSorgulaAsync polls the identities listed in kanca.Kimlikler and returns per-code outcomes
 * once a batch has no pending items. OkuAsync separately reads live stock, price and status for
 * each code. The instance keeps finished identities and last poll times between calls, so repeated
 * polling skips finished batches and spaces out requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public sealed class SfCiceksepeti : SfPlatform
    {
        public override string Ad { get { return "ÇiçekSepeti"; } }

        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
        {
            return new CiceksepetiOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = log, TekUrun = kanca }
                .TekUrunCalistirAsync(MagazaAdi, MagazaId, K1, Tedarikci, stok, fiyat);
        }

        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, System.Threading.CancellationToken ct)
        {
            var api = new CiceksepetiApiClient(K1, MagazaId);
            // Keys ignore case, so codes that differ only in case share one entry, and a later
            // duplicate replaces the earlier one.
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                var d = new SfPyDeger();
                // The entry is stored before the request, so every code gets a result even when
                // the lookup fails; d is then filled in place.
                sonuc[kod] = d;
                // A cancellation requested through ct propagates; any other exception becomes that
                // code's error, cut to 160 characters, and the loop moves on.
                try
                {
                    // A null result means the search response had none of the expected list
                    // shapes, and it is reported as an unrecognised format.
                    var dizi = SfPlatform.Dizi(await api.StokKoduylaAraAsync(kod, ct).ConfigureAwait(false), "products", "data", "items");
                    if (dizi == null) { d.Hata = "yanıt biçimi tanınmadı"; continue; }
                    // The search can return other products, so only an item whose stockCode equals
                    // the requested code, ignoring case, is used.
                    var uygun = dizi.FirstOrDefault(x => string.Equals(x["stockCode"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase));
                    // An empty result is a successful read of an absent product (Okundu true,
                    // Bulundu false); a non-empty result with no exact match is an error.
                    if (uygun == null) { if (dizi.Count == 0) d.Okundu = true; else d.Hata = "arama sonucu bu kodu içermiyor"; continue; }
                    d.Okundu = true; d.Bulundu = true;
                    d.Stok = SfPlatform.Tam(SfPlatform.Ilk(uygun, "stockQuantity", "stock"));
                    d.Fiyat = SfPlatform.Ondalik(SfPlatform.Ilk(uygun, "salesPrice", "salePrice"));
                    d.Liste = SfPlatform.Ondalik(uygun["listPrice"]);
                    string durum = uygun["productStatusType"]?.ToString();
                    // isActive counts only when it is a JSON boolean; other types leave it null,
                    // so they never mark the product passive.
                    bool? etkin = uygun["isActive"] != null && uygun["isActive"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean ? uygun["isActive"].Value<bool>() : (bool?)null;
                    // Example: status "APPROVED" with isActive false gives "APPROVED, pasif", and
                    // an empty status gives "pasif"; isActive true or missing leaves the status
                    // unchanged.
                    d.Durum = durum + (etkin == false ? (string.IsNullOrEmpty(durum) ? "" : ", ") + "pasif" : "");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { d.Hata = SfPlatform.Kisa(ex.Message, 160); }
            }
            return sonuc;
        }

        public override void YanitlariIsle(TekUrunKancasi kanca)
        {
            // ToList takes a snapshot, so the loop is not disturbed if rejections change the
            // hook's response collection.
            foreach (var y in kanca.Yanitlar.ToList())
            {
                string alan = SfPlatform.AlanBul(y.Etiket);
                if (y.Http < 200 || y.Http >= 300)
                {
                    // The rejection text is the JSON "message" when there is one, otherwise the
                    // first 300 characters of the raw body.
                    string mesaj = SfPlatform.JsonOku(y.Govde)?["message"]?.ToString() ?? SfPlatform.Kisa(y.Govde, 300);
                    SfPlatform.AlanReddet(kanca, alan, "ÇiçekSepeti kabul etmedi (HTTP " + y.Http + "): " + mesaj);
                    continue;
                }
                // The batch id may sit at the top level or under data; a response without one adds
                // no identity and is never polled.
                var id = SfPlatform.Ilk(SfPlatform.JsonOku(y.Govde), "batchId", "data.batchId")?.ToString();
                if (!string.IsNullOrWhiteSpace(id)) kanca.Kimlik(alan + "|" + id);
            }
        }

        /// <summary>
        /// Identities whose batch reported no pending items; these are not polled again on later
        /// calls.
        /// </summary>
        private readonly HashSet<string> _biten = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// UTC time of the last poll for each identity.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sonSorgu = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        public override async Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(TekUrunKancasi kanca, System.Threading.CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
            var api = new CiceksepetiApiClient(K1, MagazaId);
            foreach (var kimlik in kanca.Kimlikler.ToList())
            {
                if (_biten.Contains(kimlik)) continue;
                DateTime son;
                // Example: after a poll at T, a call at T+30s skips the batch and a call at T+62s
                // polls it again.
                if (_sonSorgu.TryGetValue(kimlik, out son) && (DateTime.UtcNow - son).TotalSeconds < 62) continue;
                // The time is stored before the request, so a failed request also waits the full
                // interval.
                _sonSorgu[kimlik] = DateTime.UtcNow;
                int p = kimlik.IndexOf('|');
                // Relies on every identity containing '|', as YanitlariIsle builds them; the field
                // is the part before the first '|'.
                string alan = kimlik.Substring(0, p), batchId = kimlik.Substring(p + 1);
                JObject j;
                try { j = await api.BatchDurumAsync(batchId, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { continue; }
                var kalemler = SfPlatform.Dizi(j, "items", "data", "products");
                // An empty or unrecognised item list leaves the batch unfinished, so it is polled
                // again later.
                if (kalemler == null || kalemler.Count == 0) continue;
                bool bekleyenVar = false;
                // Outcomes are collected for each batch and merged into sonuc only when no item is
                // pending, so a partly processed batch reports nothing.
                var biten = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in kalemler)
                {
                    string code = SfPlatform.Ilk(it, "data.stockCode", "stockCode", "barcode")?.ToString();
                    string status = (it["status"]?.ToString() ?? "").Trim();
                    string s = status.ToUpperInvariant();
                    // Status is matched by case-insensitive substring; for example "IN_PROCESS",
                    // "WAITING" and "PENDING" all keep the batch open.
                    if (s.Contains("PROCESS") || s.Contains("WAIT") || s.Contains("PENDING")) { bekleyenVar = true; continue; }
                    var sebepler = new List<string>();
                    var fr = it["failureReasons"] as JArray;
                    // A failure reason can be a plain string or an object; an object gives its
                    // "message", or its compact JSON if it has none.
                    if (fr != null) foreach (var sbp in fr) sebepler.Add(sbp.Type == JTokenType.String ? sbp.ToString() : sbp["message"]?.ToString() ?? sbp.ToString(Newtonsoft.Json.Formatting.None));
                    // An item succeeds only if it has no failure reasons and its status contains
                    // neither FAIL nor ERROR.
                    bool ok = sebepler.Count == 0 && !s.Contains("FAIL") && !s.Contains("ERROR");
                    SfPlatform.Birlestir(biten, code, ok, ok ? SfPlatform.AlanAdi(alan) + " işlendi" : SfPlatform.AlanAdi(alan) + ": " + (sebepler.Count > 0 ? string.Join(" | ", sebepler) : status));
                }
                if (!bekleyenVar)
                {
                    _biten.Add(kimlik);
                    foreach (var x in biten) SfPlatform.Birlestir(sonuc, x.Key, x.Value.Basarili, x.Value.Mesaj);
                }
            }
            return sonuc;
        }
    }
}
