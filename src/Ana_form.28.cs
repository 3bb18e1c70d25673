using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private Amazon_urun_bazli_eslestirme Amazon_urun_bazli_eslestirme;
        private static void AmazonAttributesUygula(JObject attrs, IEnumerable<object> kaynaklar)
        {
            if (attrs == null || kaynaklar == null) return;
            foreach (dynamic kaynak in kaynaklar)
            {
                if (kaynak == null) continue;
                string attributeId = null, attributeValueId = null, deger = null;
                // Dynamic member access can throw when the source lacks the member; that is
                // treated as if the value were absent.
                try { attributeId = (string)kaynak.attributeId; } catch { attributeId = null; }
                try { attributeValueId = (string)kaynak.attributeValueId; } catch { attributeValueId = null; }
                try { deger = (string)kaynak.customAttributeValue; } catch { deger = null; }
                if (string.IsNullOrWhiteSpace(attributeId)) continue;
                attributeId = attributeId.Trim();
                // The first value stored for a key wins. Fixed attributes set above are never
                // overwritten, and because variant attributes are applied before category
                // attributes, a variant value beats a category value for the same key.
                if (attrs[attributeId] != null) continue;
                // A value id takes priority over free text; a source with both blank adds nothing.
                if (!string.IsNullOrWhiteSpace(attributeValueId))
                    attrs[attributeId] = AmazonTekDeger(attributeValueId.Trim());
                else if (!string.IsNullOrWhiteSpace(deger))
                    attrs[attributeId] = AmazonMetinDeger(deger.Trim());
            }
        }
        internal static JObject AmazonYeniKartGovdesi(string productType, string urunAdi, string marka,
            string aciklama, string barkod, List<string> gorseller, decimal fiyat, int stok,
            IEnumerable<object> varyantOzellikleri, IEnumerable<object> kategoriOzellikleri)
        {
            JObject attrs = AmazonFiyatStokAttr(fiyat, stok);
            attrs["condition_type"] = AmazonTekDeger("new_new");
            attrs["item_name"] = AmazonMetinDeger(urunAdi);
            // A blank brand falls back to "Genel".
            attrs["brand"] = AmazonMetinDeger(string.IsNullOrWhiteSpace(marka) ? "Genel" : marka.Trim());
            // A blank description falls back to the product name.
            attrs["product_description"] = AmazonMetinDeger(string.IsNullOrWhiteSpace(aciklama) ? urunAdi : aciklama);
            string bar = (barkod ?? "").Trim();
            // An empty or invalid barcode sends the exemption flag instead of an identifier.
            if (AmazonKatalogDogrulayici.GecerliGtinMi(bar))
            {
                string gtinTipi = AmazonKatalogDogrulayici.GtinTipi(bar).ToLowerInvariant();
                attrs["externally_assigned_product_identifier"] = new JArray(
                    new JObject { ["type"] = gtinTipi, ["value"] = bar, ["marketplace_id"] = "A33AVAJ2PDY3EV" });
            }
            else
            {
                attrs["supplier_declared_has_product_identifier_exemption"] = AmazonTekDeger(true);
            }
            if (gorseller != null && gorseller.Count > 0)
            {
                attrs["main_product_image_locator"] = new JArray(
                    new JObject { ["media_location"] = gorseller[0], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                // At most 8 extra images. With 12 images: the main image plus
                // other_product_image_locator_1..8, and 3 are dropped. With 1 image the limit is 0
                // and the loop is skipped.
                int limit = Math.Min(gorseller.Count - 1, 8);
                for (int i = 1; i <= limit; i++)
                {
                    attrs["other_product_image_locator_" + i] = new JArray(
                        new JObject { ["media_location"] = gorseller[i], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                }
            }
            // This order matters because of the first-wins rule in AmazonAttributesUygula.
            AmazonAttributesUygula(attrs, varyantOzellikleri);
            AmazonAttributesUygula(attrs, kategoriOzellikleri);
            return new JObject { ["productType"] = productType, ["attributes"] = attrs };
        }
        private static string KisaMetin(string s, int max)
        {
            // Null or empty input gives "". Longer text is cut to the first max characters.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) : s;
        }
        internal void AmazonPanelUrunBazliAc()
        {
            amazonUrunBazliToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal void AmazonPanelIncelemeAc()
        {
            AmazonPanelUrunBazliAc();
            // IncelemeAc runs only if the field is set once the panel has been opened.
            Amazon_urun_bazli_eslestirme?.IncelemeAc();
        }
        internal void AmazonPanelAyarlarAc()
        {
            amazonAyarlarToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal void AmazonPanelMagazaEkleAc()
        {
            amazonMagazaEkleToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal string AmazonMagazaForDb(string magazaAdi, string magazaId) =>
            FormatMagazaForDb(magazaAdi, magazaId);
        /// <summary>
        /// Task.Run moves the send off the UI thread.
        /// </summary>
        internal Task AmazonPanelGonderAsync(string magazaAdi, string magazaId, string tedarikci) =>
            Task.Run(() => SendAmazonProductsForTedarikciAsync(magazaAdi, magazaId, tedarikci));
        internal Task AmazonPanelStokFiyatAsync(string magazaAdi, string magazaId, string tedarikci, bool stokMu) =>
            Task.Run(() => amazon_manuel_stok_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, stokMu));
        internal Task AmazonPanelTemizlikAsync() => AmazonGonderilenleriSilAsync();
        internal async Task AmazonPanelTamGuncelleAsync()
        {
            // A false start is raised as an exception so the caller sees the refusal.
            if (!await AmazonTamBaslatAsync())
                throw new InvalidOperationException("Amazon tam stok fiyat güncellemesi zaten çalışıyor; bitince yeniden başlatabilirsiniz.");
        }
    }
}
