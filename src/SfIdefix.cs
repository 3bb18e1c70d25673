/*
 * Connects the İdefix marketplace to the shared SfPlatform flow. The single-product update runs
 * through the automatic updater, and YanitlariIsle judges each sent barcode directly from the item
 * list in the update response. No batch polling follows, so SonucSorgulaAsync only reports
 * acceptances already recorded on the hook. OkuAsync reads current stock, prices and state for
 * each barcode from the seller's product list.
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
    public sealed class SfIdefix : SfPlatform
    {
        public override string Ad { get { return "İdefix"; } }

        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
        {
            return new IdefixOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = log, TekUrun = kanca }
                .TekUrunCalistirAsync(MagazaAdi, MagazaId, K1, K2, Tedarikci, stok, fiyat);
        }

        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, System.Threading.CancellationToken ct)
        {
            var api = new IdefixApiClient(K1, K2, MagazaId);
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                var d = new SfPyDeger();
                // Stored first, so each code has an entry even when the request throws; later
                // duplicates of a code, compared ignoring case, replace earlier ones.
                sonuc[kod] = d;
                try
                {
                    // Only this one response, with at most 10 items, is searched, so the product
                    // must appear among the returned items.
                    var dizi = SfPlatform.Dizi(await api.UrunlerimAsync(0, 10, null, kod, ct).ConfigureAwait(false), "products", "content", "data", "items");
                    if (dizi == null) { d.Hata = "yanıt biçimi tanınmadı"; continue; }
                    var uygun = dizi.FirstOrDefault(x => string.Equals(x["barcode"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase));
                    // Unlike a plain miss, an empty list is reported as an error and not as a
                    // read.
                    if (uygun == null) { d.Hata = (dizi.Count == 0) ? "İdefix ürün listesinde bulunamadı (bu liste her ilanı göstermeyebilir)" : "arama sonucu bu kodu içermiyor"; continue; }
                    d.Okundu = true; d.Bulundu = true;
                    // Several field names are accepted for each value, so different item shapes
                    // still fill stock and prices.
                    d.Stok = SfPlatform.Tam(SfPlatform.Ilk(uygun, "inventoryQuantity", "quantity", "stock", "stockCount", "inventory"));
                    d.Fiyat = SfPlatform.Ondalik(SfPlatform.Ilk(uygun, "price", "salePrice", "salesPrice"));
                    d.Liste = SfPlatform.Ondalik(SfPlatform.Ilk(uygun, "comparePrice", "listPrice"));
                    d.Durum = SfPlatform.Ilk(uygun, "poolState", "status", "state")?.ToString();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { d.Hata = SfPlatform.Kisa(ex.Message, 160); }
            }
            return sonuc;
        }

        public override void YanitlariIsle(TekUrunKancasi kanca)
        {
            foreach (var y in kanca.Yanitlar.ToList())
            {
                string alan = SfPlatform.AlanBul(y.Etiket);
                if (y.Http < 200 || y.Http >= 300)
                {
                    SfPlatform.AlanReddet(kanca, alan, "İdefix kabul etmedi (HTTP " + y.Http + "): " + SfPlatform.Kisa(y.Govde, 300));
                    continue;
                }
                // A 2xx response with no recognised item list records neither acceptance nor
                // rejection for its barcodes.
                var liste = SfPlatform.Dizi(SfPlatform.JsonOku(y.Govde), "items", "data");
                if (liste == null) continue;
                foreach (var o in liste)
                {
                    string barkod = o["barcode"]?.ToString();
                    if (string.IsNullOrWhiteSpace(barkod)) continue;
                    // Only barcodes that were sent for this field are judged; other items in the
                    // response are ignored.
                    if (!kanca.GonderildiMi(barkod, alan)) continue;
                    var reason = o["failureReasons"];
                    // The item fails when failureReasons is a non-empty array or object, or a
                    // non-blank string; null, an empty array or a blank string count as accepted.
                    bool basarisiz = reason != null && reason.Type != JTokenType.Null && (reason.HasValues || (reason.Type == JTokenType.String && reason.ToString().Trim().Length > 0));
                    if (basarisiz) kanca.Red(barkod, SfPlatform.AlanAdi(alan) + ": İdefix reddetti: " + reason.ToString(Newtonsoft.Json.Formatting.None));
                    else kanca.Kabul(barkod);
                }
            }
        }

        public override Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(TekUrunKancasi kanca, System.Threading.CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
            // Runs without network calls; a code present in both Kabuller and Redler is left out,
            // so a rejection takes precedence over an acceptance.
            foreach (var kod in kanca.Kabuller.ToList())
                if (!kanca.Redler.ContainsKey(kod)) SfPlatform.Birlestir(sonuc, kod, true, "İdefix kabul etti");
            return Task.FromResult(sonuc);
        }
    }
}
