/*
 * Lists Amazon listing drafts that were not completed and lets the user finish them, either by
 * hand in a grid or through an automatic AI fill-and-resend loop. ListeyiYukleAsync reads every
 * draft from the local database into _tumTaslaklar and rebuilds the supplier and type filters, and
 * FiltreyiUygula shows the filtered subset. Selecting a draft parses its JSON body into _govde and
 * loads the type schema into _sema. It then builds one grid row per field, classified through
 * _tepeZorunlu, _kosullu and _ogrenilmis. btnGonder_Click writes the grid back into _govde,
 * validates it, saves the draft and sends it; btnYzDuzelt_Click runs TaslaklariYzIleDuzeltAsync on
 * a worker thread over the filtered drafts. The _mesgul flag keeps these operations from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using static Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Tamamlanamayan Amazon kartları: YZ koşusunda Amazon'a tam gidip özelliği eksik kalan /
    /// reddedilen ürünlerin (YeniKartTaslaklar) listesi.
    /// Elle yol: taslak gövdesini aç, alanları doldur, AMAZON'A YENİDEN GÖNDER → o ürünün kartı açılır.
    /// Yapay zekâ yolu: aynı ürünleri tamamlama kurallarıyla doldurup Amazon'a yeniden gönderir.
    /// Başarılı olanlar listeden çıkar, olmayanlar durumlarıyla kalır.
    /// </summary>
    public partial class Amazon_urun_ozellik_duzenle : Form
    {
        // Satıcının dolduramadığı teknik alanlar ve görsel alanları listede gösterilmez.
        private static bool GizliMi(string ad)
        {
            // An empty or whitespace name counts as hidden, so a nameless property never becomes a
            // grid row.
            if (string.IsNullOrWhiteSpace(ad)) return true;
            if (_gizliAlanlar.Contains(ad)) return true;
            // Image locators are hidden by name: the main one by exact match, the others by
            // prefix, so "other_product_image_locator_1" is hidden too.
            return ad == "main_product_image_locator" ||
                ad.StartsWith("other_product_image_locator", StringComparison.Ordinal);
        }

        // İçinde yalnız marketplace_id / language_tag kalan boş kabuk objeleri gövdeden siler;
        // bunlar "dolu" sayılıp Amazon'a gönderilmesin.
        private static void KabuklariTemizle(JObject attrs)
        {
            if (attrs == null) return;
            // Names are collected first and removed after the walk, so the properties sequence is
            // not changed while it is being enumerated.
            var bos = new List<string>();
            foreach (var p in attrs.Properties())
            {
                // Only the first element of an array value is inspected.
                // {"color":[{"marketplace_id":"X","language_tag":"en"}]} is removed,
                // {"color":[{"value":"red","marketplace_id":"X"}]} is kept, and non-array values
                // are never touched.
                var nesne = (p.Value as JArray)?.First as JObject;
                if (nesne == null) continue;
                bool gercekVar = false;
                foreach (var alt in nesne.Properties())
                {
                    // Any key other than the two locale keys counts as real content; one such key
                    // is enough to keep the property.
                    if (alt.Name != "marketplace_id" && alt.Name != "language_tag") { gercekVar = true; break; }
                }
                if (!gercekVar) bos.Add(p.Name);
            }
            foreach (var ad in bos) attrs.Remove(ad);
        }

        /// <summary>
        /// Field names the schema lists in its top-level "required" array for the open draft; rows
        /// for these show "ZORUNLU" and are sorted first.
        /// </summary>
        private readonly HashSet<string> _tepeZorunlu = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Conditional candidate names from the schema; they rank after filled fields and are
        /// hidden when empty unless all fields are shown.
        /// </summary>
        private readonly HashSet<string> _kosullu = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Fields Amazon asked for, loaded per type and extended when a send is rejected; rows show
        /// "Amazon istedi" and count as required.
        /// </summary>
        private readonly HashSet<string> _ogrenilmis = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One client shared by every instance of the form; it is passed to every access-token
        /// request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient();
        /// <summary>
        /// The draft whose fields are in the grid; btnGonder_Click refuses to send while it is
        /// null.
        /// </summary>
        private Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslak _secili;
        /// <summary>
        /// The parsed draft body, edited in place: grid values, template defaults and shell removal
        /// all change its "attributes" object before it is serialised and sent.
        /// </summary>
        private JObject _govde;
        /// <summary>
        /// Schema of the open draft's product type; supplies titles, descriptions, options and
        /// compound sub-fields for the rows.
        /// </summary>
        private JObject _sema;
        /// <summary>
        /// Set while a selection load, a manual send or an AI run is in progress; each entry point
        /// returns early when it is set.
        /// </summary>
        private bool _mesgul;
        /// <summary>
        /// Suppresses the combo-box SelectedIndexChanged handlers while the filters are rebuilt
        /// from code, so a rebuild does not re-enter itself or filter with half-built lists.
        /// </summary>
        private bool _filtreKuruluyor;
        /// <summary>
        /// Non-null only while an AI run is in progress; that is what turns the AI button into a
        /// stop button.
        /// </summary>
        private CancellationTokenSource _yzIptal;
        /// <summary>
        /// Every loaded draft, unfiltered; both filters and the AI run select from this list.
        /// </summary>
        private List<YeniKartTaslak> _tumTaslaklar = new List<YeniKartTaslak>();
        /// <summary>
        /// Display text only: the "all" entry in each filter carries a null value, never this
        /// string.
        /// </summary>
        private const string TumTedarikciler = "Tüm tedarikçiler";
        private const string TumTipler = "Tüm tipler";

        // Formda gösterilmeyen teknik alanlar.
        private static readonly HashSet<string> _gizliAlanlar = new HashSet<string>(StringComparer.Ordinal)
        {
            "purchasable_offer", "fulfillment_availability", "condition_type",
            "merchant_suggested_asin", "externally_assigned_product_identifier",
            "supplier_declared_has_product_identifier_exemption", "parentage_level",
            "child_parent_sku_relationship", "variation_theme"
        };
        // Gönderimde ürüne-özgü ELLE girilenleri tip şablonuna (chkVarsayilan) YAZMA.
        private static readonly HashSet<string> _urunOzgu = new HashSet<string>(StringComparer.Ordinal)
        {
            "item_name", "product_description", "bullet_point", "brand", "manufacturer",
            "model_name", "model_number", "part_number", "color", "size",
            "item_dimensions", "item_package_dimensions", "item_package_weight",
            "list_price", "merchant_suggested_asin", "externally_assigned_product_identifier"
        };
        /// <summary>
        /// Sub-field names under a compound that are specific to one product; a manual edit of
        /// "parent|size" or "parent|to_size" is applied but never written to the type template.
        /// </summary>
        private static readonly HashSet<string> _urunOzguAlt = new HashSet<string>(StringComparer.Ordinal)
        {
            "size", "to_size"
        };

        public Amazon_urun_ozellik_duzenle()
        {
            // Only the designer controls are created here; grid columns and data are set up in the
            // Load handler.
            InitializeComponent();
        }

        private async void Amazon_urun_ozellik_duzenle_Load(object sender, EventArgs e)
        {
            grdAlanlar.DataError += (s2, e2) => { e2.ThrowException = false; };   // hatalı hücre değeri formu çökertmesin
            // Columns are declared by hand below and rows are added one by one, so automatic
            // column generation is turned off.
            grdAlanlar.AutoGenerateColumns = false;
            grdAlanlar.AllowUserToAddRows = false;
            grdAlanlar.AllowUserToDeleteRows = false;
            grdAlanlar.RowHeadersVisible = false;
            // Cells are addressed by these column names everywhere; renaming them breaks row
            // building, visibility and sending. The "colDurum" text is also parsed by prefix and
            // suffix.
            grdAlanlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "colAlan", HeaderText = "Özellik", Width = 290, ReadOnly = true });
            grdAlanlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDeger", HeaderText = "Değer (yazın ya da listeden seçin)", Width = 340 });
            grdAlanlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDurum", HeaderText = "Durum", Width = 120, ReadOnly = true });
            // The form stays empty until the first database read finishes.
            await ListeyiYukleAsync();
        }

        // ── Liste ────────────────────────────────────────────────────────────

        private async Task ListeyiYukleAsync()
        {
            try
            {
                // Any failure in loading only shows on the status label; the previous list and
                // filters stay as they were.
                lblDurum.Text = "Taslaklar yükleniyor...";
                // The database read runs on the thread pool; after the await, execution returns to
                // the UI thread, so the controls below are updated safely.
                var liste = await Task.Run(() =>
                    Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakListeleAsync());
                _tumTaslaklar = liste;
                // Filtre açılır listeleri (tedarikçi › ürün tipi) yeniden kurulur; önceki seçim korunur
                var eskiTed = (cmbTedarikci.SelectedItem as FiltreSatiri)?.Deger;
                var eskiTip = (cmbTip.SelectedItem as FiltreSatiri)?.Deger;
                // Setting SelectedIndex below would fire the change handlers; the flag silences
                // them, and finally clears it even if building fails.
                _filtreKuruluyor = true;
                try
                {
                    cmbTedarikci.Items.Clear();
                    // The first entry has a null value meaning no filter, and shows the total, for
                    // example "Tüm tedarikçiler (42)".
                    cmbTedarikci.Items.Add(new FiltreSatiri(null, $"{TumTedarikciler} ({_tumTaslaklar.Count})"));
                    // Drafts with no supplier are grouped under "" and labelled "(tedarikçisiz)".
                    // That value differs from null, so choosing it shows only supplier-less
                    // drafts. Groups are ordered by descending size.
                    foreach (var alt in _tumTaslaklar.GroupBy(t => t.Tedarikci ?? "").OrderByDescending(g => g.Count()))
                        cmbTedarikci.Items.Add(new FiltreSatiri(alt.Key, $"{(alt.Key.Length == 0 ? "(tedarikçisiz)" : alt.Key)} ({alt.Count()})"));
                    // Falls back to entry 0 ("all") when the earlier supplier no longer has
                    // drafts; a null earlier value also matches entry 0.
                    int hangiTed = 0;
                    for (int i = 0; i < cmbTedarikci.Items.Count; i++)
                        if ((cmbTedarikci.Items[i] as FiltreSatiri)?.Deger == eskiTed) hangiTed = i;
                    cmbTedarikci.SelectedIndex = hangiTed;
                    // The type list is built from the supplier selected just above, so it must
                    // come after SelectedIndex is set.
                    TipleriKur(eskiTip);
                }
                finally { _filtreKuruluyor = false; }
                // Filtering runs once, after both lists are complete and the flag is cleared.
                FiltreyiUygula();
                grdAlanlar.Rows.Clear();
                lblUrunBilgi.Text = "";
                // With _secili cleared, btnGonder_Click refuses to send until a draft is selected
                // again, even though _govde and _sema still hold the old draft.
                _secili = null;
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Liste yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>Tip filtresini seçili tedarikçinin taslaklarından kurar.</summary>
        private void TipleriKur(string secilecek)
        {
            // Types are counted only within the selected supplier's drafts. If supplier A has 3
            // SHIRT drafts out of 10 overall, the list shows "SHIRT (3)".
            var ted = (cmbTedarikci.SelectedItem as FiltreSatiri)?.Deger;
            var havuz = _tumTaslaklar.Where(t => ted == null || (t.Tedarikci ?? "") == ted).ToList();
            cmbTip.Items.Clear();
            cmbTip.Items.Add(new FiltreSatiri(null, $"{TumTipler} ({havuz.Count})"));
            // A null product type is grouped under "" and shows as just its count; groups are
            // ordered by size.
            foreach (var alt in havuz.GroupBy(t => t.ProductType ?? "").OrderByDescending(g => g.Count()))
                cmbTip.Items.Add(new FiltreSatiri(alt.Key, $"{alt.Key} ({alt.Count()})"));
            // Keeps the earlier type if the new pool still has it; otherwise selects "all" (index
            // 0).
            int hangi = 0;
            for (int i = 0; i < cmbTip.Items.Count; i++)
                if ((cmbTip.Items[i] as FiltreSatiri)?.Deger == secilecek) hangi = i;
            cmbTip.SelectedIndex = hangi;
        }

        private List<YeniKartTaslak> FiltredekiTaslaklar()
        {
            // Both filters are combined with AND, a null value disables its filter, and null draft
            // fields compare as "". The AI run also uses this method, so it works on exactly what
            // the list shows.
            var ted = (cmbTedarikci.SelectedItem as FiltreSatiri)?.Deger;
            var tip = (cmbTip.SelectedItem as FiltreSatiri)?.Deger;
            return _tumTaslaklar
                .Where(t => (ted == null || (t.Tedarikci ?? "") == ted) && (tip == null || (t.ProductType ?? "") == tip))
                .ToList();
        }

        private void FiltreyiUygula()
        {
            var gorunen = FiltredekiTaslaklar();
            // BeginUpdate/EndUpdate keep the list box from redrawing once per added item.
            lstUrunler.BeginUpdate();
            lstUrunler.Items.Clear();
            foreach (var t in gorunen)
                lstUrunler.Items.Add(new TaslakSatiri(t));
            lstUrunler.EndUpdate();
            // The empty message depends on the total count, not the filtered one; a filter that
            // hides everything shows "0 ürün ..." instead.
            lblDurum.Text = _tumTaslaklar.Count == 0
                ? "Bekleyen taslak yok — tamamlanamayan yeni kartlar koşudan sonra burada birikir."
                : $"{gorunen.Count} ürün tamamlanmayı bekliyor. Elle düzeltmek için birini seçin ya da \"Yapay Zekâ ile Düzelt ve Gönder\"e basın.";
        }

        /// <summary>Filtre açılır listesinin bir satırı: değer + görünen metin.</summary>
        private sealed class FiltreSatiri
        {
            public readonly string Deger;   // null = tümü
            public readonly string Gorunen;
            /// <summary>
            /// A null value marks the "all" entry.
            /// </summary>
            public FiltreSatiri(string deger, string gorunen) { Deger = deger; Gorunen = gorunen; }
            /// <summary>
            /// The combo box displays an item through ToString, so this text, count included, is
            /// what the user sees.
            /// </summary>
            public override string ToString() { return Gorunen; }
        }

        private sealed class TaslakSatiri
        {
            /// <summary>
            /// Wraps a draft so the list box can show it and the handlers can get the draft back
            /// from SelectedItem.
            /// </summary>
            public readonly YeniKartTaslak T;
            public TaslakSatiri(YeniKartTaslak t) { T = t; }
            public override string ToString()
            {
                // Shown as "name  [type]  (store)"; null parts show as empty text.
                return T.UrunAdi + "  [" + T.ProductType + "]  (" + T.MagazaAdi + ")";
            }
        }

        private void cmbTedarikci_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignored while filters are being rebuilt from code.
            if (_filtreKuruluyor) return;
            _filtreKuruluyor = true;
            // Rebuilding the type list keeps the current type if the new supplier has it; the flag
            // stops cmbTip's handler from filtering halfway through.
            try { TipleriKur((cmbTip.SelectedItem as FiltreSatiri)?.Deger); }
            finally { _filtreKuruluyor = false; }
            // The list is filtered once, after both combos agree.
            FiltreyiUygula();
        }

        private void cmbTip_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same guard as the supplier handler; without it each programmatic type change during
            // a rebuild would refilter.
            if (_filtreKuruluyor) return;
            FiltreyiUygula();
        }

        private void YzDurum(string metin)
        {
            // Called from the worker thread of the AI run, so off the UI thread the update is
            // queued with BeginInvoke and the worker does not wait for it.
            if (lblDurum.InvokeRequired) { lblDurum.BeginInvoke(new Action(() => lblDurum.Text = metin)); return; }
            lblDurum.Text = metin;
        }

        private async void btnYzDuzelt_Click(object sender, EventArgs e)
        {
            // DURDUR: yeni ürün başlatmaz — elindeki ürünü bitirip çıkar.
            if (_yzIptal != null) { _yzIptal.Cancel(); btnYzDuzelt.Enabled = false; YzDurum("Durduruluyor — elindeki ürün bitince duracak..."); return; }
            // Checked after the stop branch, so stopping still works while the run holds _mesgul.
            if (_mesgul) return;
            List<YeniKartTaslak> hedef;
            if (chkYzSecili.Checked)
            {
                var secili = lstUrunler.SelectedItem as TaslakSatiri;
                // With "selected only" ticked, the run needs a selected draft and never falls back
                // to the whole list.
                if (secili == null) { lblDurum.Text = "Önce soldan bir ürün seçin ya da \"Yalnız seçili ürünü düzelt\" işaretini kaldırın."; return; }
                hedef = new List<YeniKartTaslak> { secili.T };
            }
            else
            {
                // Without the tick, every draft passing the current filters is processed, in list
                // order.
                hedef = FiltredekiTaslaklar();
            }
            if (hedef.Count == 0) { lblDurum.Text = "Listede düzeltilecek ürün yok."; return; }
            var onay = MessageBox.Show(this,
                hedef.Count + " ürün yapay zekâ ile tamamlanıp Amazon'a gönderilecek." + Environment.NewLine + Environment.NewLine +
                "• Dolu alanlara dokunulmaz; yalnız boş, içi boş ya da yarım alanlar doldurulur." + Environment.NewLine +
                "• Bu tip için Tip Özellikleri'nde kayıtlı değerler önce kullanılır." + Environment.NewLine +
                "• Yapay zekâ ürün başına ücretlidir." + Environment.NewLine +
                "• Amazon'un kabul ettiği ürün listeden silinir; reddedilen sebebiyle listede kalır." + Environment.NewLine + Environment.NewLine +
                "Devam edilsin mi?",
                "Yapay Zekâ ile Düzelt ve Gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Anything other than Yes leaves everything untouched.
            if (onay != DialogResult.Yes) return;

            // The manual send button, the list and both filters are disabled, and _mesgul blocks
            // the refresh button, so the draft set cannot change during the run.
            _mesgul = true;
            _yzIptal = new CancellationTokenSource();
            btnYzDuzelt.Text = "Durdur";
            btnGonder.Enabled = false;
            lstUrunler.Enabled = false;
            cmbTedarikci.Enabled = false; cmbTip.Enabled = false;
            try
            {
                var ct = _yzIptal.Token;
                // The whole loop runs on the thread pool. The tuple holds opened count,
                // still-incomplete count and a reason-to-occurrences map.
                var sonuc = await Task.Run(() => TaslaklariYzIleDuzeltAsync(hedef, ct));
                // Shows the three most frequent reasons in descending order, for example "msg A
                // (5) | msg B (2)". It also notes a stop when cancellation was requested.
                var ozet = "Bitti" + (ct.IsCancellationRequested ? " (durduruldu)" : "") + ": " + sonuc.Item1 + " ürünün kartı açıldı, " + sonuc.Item2 + " ürün hâlâ eksik (listede kaldı)." +
                    (sonuc.Item3.Count > 0 ? " En sık sebep: " + string.Join(" | ", sonuc.Item3.OrderByDescending(k => k.Value).Take(3).Select(x => x.Key + " (" + x.Value + ")")) : "");
                // Reloading is done before the summary is written, because the reload replaces the
                // status label text through FiltreyiUygula.
                await ListeyiYukleAsync();
                lblDurum.Text = ozet;
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Yapay zekâ ile düzeltme kesildi: " + ex.Message;
            }
            finally
            {
                // Disposing and clearing the source makes the next click start a new run instead
                // of cancelling.
                _yzIptal.Dispose(); _yzIptal = null;
                _mesgul = false;
                btnYzDuzelt.Text = "Yapay Zekâ ile Düzelt ve Gönder";
                btnYzDuzelt.Enabled = true;
                btnGonder.Enabled = true;
                lstUrunler.Enabled = true;
                cmbTedarikci.Enabled = true; cmbTip.Enabled = true;
            }
        }

        /// <summary>
        /// Trims, maps null to "", and cuts to n characters plus an ellipsis: Kisa("  abcdef ", 3)
        /// gives "abc…".
        /// </summary>
        private static string Kisa(string s, int n) { s = (s ?? "").Trim(); return s.Length > n ? s.Substring(0, n) + "…" : s; }

        /// <summary>
        /// For each draft it reuses or creates a store client, parses the body and loads the
        /// schema, and skips variant parents. It fills required fields with up to three AI rounds,
        /// completes the rest, saves the draft and sends it. After a rejection it tries up to six
        /// repair-and-resend rounds. Success records the listing type and deletes the draft; every
        /// other outcome increments the incomplete count and tallies a reason.
        /// </summary>
        private async Task<Tuple<int, int, Dictionary<string, int>>> TaslaklariYzIleDuzeltAsync(List<YeniKartTaslak> taslaklar, CancellationToken ct)
        {
            // sira is the 1-based position shown in the status line.
            int acilan = 0, kalan = 0, sira = 0;
            var sebepler = new Dictionary<string, int>(StringComparer.Ordinal);
            var apiler = new Dictionary<string, AmazonApiClient>(StringComparer.Ordinal);   // mağaza başına tek istemci; her üründe yeni token alınmasın
            // Reasons are cut to 90 characters before counting, so messages that are identical up
            // to that length are counted as one.
            Action<string> sebepEkle = s => { s = Kisa(s, 90); int n; sebepler.TryGetValue(s, out n); sebepler[s] = n + 1; };

            foreach (var t in taslaklar)
            {
                // Cancellation is checked between drafts. An OperationCanceledException from a
                // call that takes ct ends the loop through the catch below.
                if (ct.IsCancellationRequested) break;
                YzDurum("Yapay zekâ ile düzeltiliyor: " + (++sira) + " / " + taslaklar.Count + " — kart açılan " + acilan + ", eksik kalan " + kalan + "  •  " + Kisa(t.UrunAdi, 60));
                try
                {
                    AmazonApiClient api;
                    // Only the first draft of each store requests a token. The refresh delegate
                    // requests one again with the extra argument true.
                    if (!apiler.TryGetValue(t.MagazaId, out api))
                    {
                        var token = await AmazonMagazaManager.AccessTokenAlAsync(_http, t.MagazaId).ConfigureAwait(false);
                        // The store id is copied to a local so the refresh lambda keeps this
                        // store's id.
                        var mid = t.MagazaId;
                        api = new AmazonApiClient(token, mid, tk => AmazonMagazaManager.AccessTokenAlAsync(_http, mid, true));
                        apiler[t.MagazaId] = api;
                    }
                    var tip = t.ProductType;
                    // Invalid JSON throws here and is counted by the general catch as an
                    // incomplete draft with its message.
                    var govde = JObject.Parse(t.GovdeJson);
                    var attrs = govde["attributes"] as JObject;
                    // A body without an "attributes" object is counted as incomplete and never
                    // sent.
                    if (attrs == null) { kalan++; sebepEkle("taslak gövdesi bozuk"); continue; }
                    var sema = await AmazonSemaDoldurucu.SemaGetirPublicAsync(api, tip, ct).ConfigureAwait(false);
                    // A missing schema stops work on this draft only; the reason includes the type
                    // name.
                    if (sema == null) { kalan++; sebepEkle(tip + " şeması alınamadı"); continue; }
                    // The first description value, or null, is passed to every AI call as extra
                    // product context.
                    var aciklama = (attrs.SelectToken("product_description[0].value"))?.ToString();

                    // Varyantlı ürünün ana kaydı Amazon'da ilan olarak açılmaz
                    if (await AmazonGonderimYardimcisi.VaryantliAnaKayitMiAsync(t.MagazaId, t.MagazaAdi, t.Tedarikci, t.Sku).ConfigureAwait(false))
                    {
                        // Variant parents are counted as incomplete with a fixed reason; their
                        // body is neither saved nor sent.
                        kalan++; sebepEkle("varyantlı ürünün ana kaydı: Amazon'da ilan olmaz, varyantları ayrı açılır");
                        continue;
                    }

                    // 1) Zorunlu alanları şablon ve şemadan doldur
                    var sonuc = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(api, tip, govde, null, ct).ConfigureAwait(false);

                    // 2) Eksik kalan zorunluları yapay zekâya sor ve yeniden doldur (en çok 3 tur)
                    var aiTum = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Each field name goes to the AI at most once across rounds; a round with no
                    // new missing names ends the loop.
                    var sorulanlar = new HashSet<string>(StringComparer.Ordinal);
                    // Runs only while the latest fill still reports remaining items in Item2, at
                    // most three times.
                    for (var aiTur = 0; aiTur < 3 && sonuc.Item2.Count > 0; aiTur++)
                    {
                        var eksik = await AmazonSemaDoldurucu.EksikZorunluAlanlarAsync(api, tip, govde, ct).ConfigureAwait(false);
                        var ornekler = eksik.Where(i => !sorulanlar.Contains(i.Ad)).ToList();
                        if (ornekler.Count == 0) break;
                        foreach (var i in ornekler) sorulanlar.Add(i.Ad);
                        // An empty answer ends the rounds early, since another fill would get no
                        // new values.
                        var oneriler = await AmazonAiDoldurucu.OnerAlAsync(t.UrunAdi, tip, ornekler, null, ct, aciklama).ConfigureAwait(false);
                        if (oneriler.Count == 0) break;
                        // Answers build up across rounds, and a later answer for the same key
                        // replaces an earlier one; the full map feeds every later fill.
                        foreach (var kv in oneriler) aiTum[kv.Key] = kv.Value;
                        sonuc = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(api, tip, govde, null, ct, aiTum).ConfigureAwait(false);
                    }
                    // Kalan boş alanları ürün bilgisinden tamamla
                    await AmazonSemaDoldurucu.TamamlaAsync(api, tip, govde, null, t.UrunAdi, aciklama, aiTum, null, ct, 2).ConfigureAwait(false);
                    // Required fields are filled again so they can use values that the completion
                    // step just added.
                    sonuc = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(api, tip, govde, null, ct, aiTum).ConfigureAwait(false);
                    AmazonSemaDoldurucu.KabuklariAyikla(attrs);
                    // The filled body is saved to the draft before sending, so the work survives a
                    // rejection, an error or a stop.
                    await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakKaydetAsync(t.MagazaId, t.MagazaAdi, t.Sku, t.Tedarikci, t.UrunAdi, tip, govde.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);

                    // Item1 is success; Item2 holds the issues, read below as objects with
                    // "message" and passed to the repair helpers.
                    var put = await AmazonGonderimYardimcisi.PutSonucAsync(api, t.Sku, govde, null, ct, false).ConfigureAwait(false);
                    // A 350 ms pause follows each send; a stop during the pause throws and ends
                    // the run.
                    await Task.Delay(350, ct).ConfigureAwait(false);

                    // 3) Amazon reddederse: istenen alanları öğren, gövdeden sil, şemadan yeniden sor,
                    //    uygula ve yeniden gönder (en çok 6 tur).
                    for (var aiTur = 1; aiTur <= 6 && !put.Item1 && put.Item2 != null; aiTur++)
                    {
                        var istenen = AmazonSemaDoldurucu.IstenenAlanlar(put.Item2);
                        // If no field names can be taken from the issues, nothing can be repaired
                        // and the rejection stands.
                        if (istenen.Count == 0) break;
                        YzDurum("Yapay zekâ ile düzeltiliyor: " + sira + " / " + taslaklar.Count + " — Amazon " + istenen.Count + " alanı kabul etmedi, düzeltme " + aiTur + "/6  •  " + Kisa(t.UrunAdi, 50));
                        // Stored per type, so the manual screen later shows these fields as
                        // "Amazon istedi".
                        await AmazonSemaDoldurucu.OgrenilmisAlanlariKaydetAsync(tip, istenen).ConfigureAwait(false);
                        foreach (var ad in istenen)
                        {
                            attrs.Remove(ad);
                            // Old answers for a rejected field and its sub-fields are dropped so
                            // they are asked again. Rejecting "item_dimensions" drops
                            // "item_dimensions" and "item_dimensions|height".
                            foreach (var k in aiTum.Keys.Where(k => k == ad || k.StartsWith(ad + "|", StringComparison.Ordinal)).ToList()) aiTum.Remove(k);
                        }
                        // Requests are built from the schema only for the rejected names, using
                        // the body as it is now.
                        var istekler = AmazonSemaDoldurucu.AlanIstekleriKur(sema, istenen, attrs);
                        AmazonSemaDoldurucu.AmazonUyarisiEkle(istekler, put.Item2);      // Amazon'un hata mesajları isteklere eklenir
                        foreach (var kv in await AmazonAiDoldurucu.OnerAlAsync(t.UrunAdi, tip, istekler, null, ct, aciklama).ConfigureAwait(false)) aiTum[kv.Key] = kv.Value;
                        // New answers are written into the attributes only for the rejected names.
                        AmazonSemaDoldurucu.DegerUygula(sema, attrs, istenen, aiTum, null);
                        await AmazonSemaDoldurucu.TamamlaAsync(api, tip, govde, null, t.UrunAdi, aciklama, aiTum, null, ct, 2).ConfigureAwait(false);
                        AmazonSemaDoldurucu.KabuklariAyikla(attrs);
                        // If none of the rejected fields got a value back, a resend would repeat
                        // the failure, so the loop stops and the draft stays incomplete.
                        if (!istenen.Any(a => attrs[a] != null)) break;
                        await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakKaydetAsync(t.MagazaId, t.MagazaAdi, t.Sku, t.Tedarikci, t.UrunAdi, tip, govde.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
                        // The repaired body is saved first and then sent, so the stored draft
                        // always matches the last attempt.
                        put = await AmazonGonderimYardimcisi.PutSonucAsync(api, t.Sku, govde, null, ct, false).ConfigureAwait(false);
                        await Task.Delay(350, ct).ConfigureAwait(false);
                    }
                    if (put.Item1)
                    {
                        acilan++;
                        // The listing type is recorded, with "PRODUCT" used when the type is
                        // blank.
                        await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.ListingTipiKaydetAsync(t.MagazaId, t.Sku, string.IsNullOrWhiteSpace(tip) ? "PRODUCT" : tip).ConfigureAwait(false);
                        // Deleting the draft is what removes the product from the list on the next
                        // reload.
                        await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakSilAsync(t.MagazaId, t.Sku).ConfigureAwait(false);
                    }
                    else
                    {
                        kalan++;
                        // Only the first issue's message becomes the tallied reason; with none, a
                        // generic reason is counted.
                        var mesaj = (put.Item2?.First as JObject)?["message"]?.ToString();
                        sebepEkle(string.IsNullOrWhiteSpace(mesaj) ? "Amazon kabul etmedi" : mesaj);
                    }
                    api = null;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { kalan++; sebepEkle(Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message)); }
            }
            // The counts add up to the number of drafts handled before a stop.
            return Tuple.Create(acilan, kalan, sebepler);
        }

        // ── Taslak seçildi → gövdesini aç, alan listesini kur ────────────────

        private async void lstUrunler_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A click on an empty area or a non-draft item does nothing.
            var satir = lstUrunler.SelectedItem as TaslakSatiri;
            // Selections made while another operation runs are ignored, and the grid keeps the
            // earlier draft.
            if (satir == null || _mesgul) return;
            _mesgul = true;
            try
            {
                _secili = satir.T;
                lblUrunBilgi.Text = _secili.UrunAdi + "  •  SKU: " + _secili.Sku + "  •  Tip: " + _secili.ProductType + "  •  Mağaza: " + _secili.MagazaAdi;
                lblDurum.Text = "Alanlar hazırlanıyor...";
                grdAlanlar.Rows.Clear();

                // The body is parsed again from the stored JSON, so unsent grid edits from an
                // earlier selection are discarded.
                _govde = JObject.Parse(_secili.GovdeJson);
                var attrs = _govde["attributes"] as JObject;
                if (attrs == null) { lblDurum.Text = "Taslak gövdesi bozuk."; return; }

                var tip = _secili.ProductType;
                // No API client is passed here; a null result is reported as the schema missing
                // from the cache for this type.
                _sema = await System.Threading.Tasks.Task.Run(() => Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.SemaGetirPublicAsync(null, tip, CancellationToken.None));
                if (_sema == null) { lblDurum.Text = "Tip şeması önbellekte yok (" + tip + ") — önce bu tiple bir koşu yapılmış olmalı."; return; }

                // The classification sets are rebuilt for each draft, so classes never leak from a
                // draft of another type.
                _tepeZorunlu.Clear(); _kosullu.Clear(); _ogrenilmis.Clear();
                // Keeps insertion order without duplicates: required fields first, then
                // conditional, learned, and finally fields already in the body.
                var alanlar = new List<string>();
                // A schema without a "required" array is treated as having no required fields.
                foreach (var t in (_sema["required"] as JArray) ?? new JArray())
                {
                    var ad = t?.ToString();
                    if (string.IsNullOrWhiteSpace(ad)) continue;
                    _tepeZorunlu.Add(ad);
                    if (!alanlar.Contains(ad)) alanlar.Add(ad);
                }
                foreach (var ad in Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.TumKosulluAdaylar(_sema))
                {
                    _kosullu.Add(ad);
                    if (!alanlar.Contains(ad)) alanlar.Add(ad);
                }
                foreach (var ad in await System.Threading.Tasks.Task.Run(() => Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.OgrenilmisAlanlarAlAsync(tip)))
                {
                    _ogrenilmis.Add(ad);
                    if (!alanlar.Contains(ad)) alanlar.Add(ad);
                }
                foreach (var p in attrs.Properties())
                    if (!alanlar.Contains(p.Name)) alanlar.Add(p.Name);
                // Shells are removed after their names were collected, so a shell-only field still
                // gets a row but shows as empty.
                KabuklariTemizle(attrs);

                // Tipe kayıtlı varsayılan değerler (boş alana doldur)
                try
                {
                    // Per-type defaults are stored as one JSON object under "tip_ozellik::" plus
                    // the type; keys are "field" or "field|sub".
                    var sablonJson = await System.Threading.Tasks.Task.Run(() => Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.GenelAyarOkuAsync("tip_ozellik::" + tip, ""));
                    if (!string.IsNullOrWhiteSpace(sablonJson))
                        foreach (var p in JObject.Parse(sablonJson).Properties())
                        {
                            var v = p.Value?.ToString();
                            if (string.IsNullOrWhiteSpace(v)) continue;
                            // A '|' after the first character marks a sub-field:
                            // "item_dimensions|height" splits into "item_dimensions" and "height"
                            // and is applied only if that sub-value is empty.
                            var nokta = p.Name.IndexOf('|');
                            if (nokta > 0)
                            {
                                var bova = p.Name.Substring(0, nokta); var bailt = p.Name.Substring(nokta + 1);
                                if (Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanDegeri(attrs, bova, bailt).Length == 0)
                                    Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanElleUygula(_sema, attrs, bova, bailt, v);
                            }
                            else if (attrs[p.Name] == null)
                                Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AlanElleUygula(_sema, attrs, p.Name, v);
                        }
                }
                catch { }

                // Ranks are required 0, learned 1, filled 2, conditional 3 and other 4. OrderBy is
                // stable, so ties keep list order, and a filled conditional field ranks 2.
                foreach (var ad in alanlar.OrderBy(a => _tepeZorunlu.Contains(a) ? 0 : _ogrenilmis.Contains(a) ? 1 : attrs[a] != null ? 2 : _kosullu.Contains(a) ? 3 : 4))
                    AlanSatiriEkle(ad, attrs);
                // Visibility is set once, after every row exists.
                GorunumuUygula();
                lblDurum.Text = "Kırmızı satırlar eksik — doldurup \"Amazon'a Gönder\"e basın. Ölçü biçimi: 27 x 20 x 1 cm";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Alanlar yüklenemedi: " + ex.Message;
            }
            finally { _mesgul = false; }
        }

        // ── Satır doldurma ───────────────────────────────────────────────────

        // Alanın sınıfı: tepe zorunlu / Amazon istedi / koşullu / isteğe bağlı.
        private void SinifBelirle(string ad, out string sinif, out bool kesinIster)
        {
            // Precedence is required over learned over conditional. The text lands in colDurum and
            // is later matched by prefix, so these strings must stay in sync with GorunumuUygula
            // and btnGonder_Click.
            if (_tepeZorunlu.Contains(ad)) { sinif = "ZORUNLU"; kesinIster = true; return; }
            if (_ogrenilmis.Contains(ad)) { sinif = "Amazon istedi"; kesinIster = true; return; }
            if (_kosullu.Contains(ad)) { sinif = "koşullu"; kesinIster = false; return; }
            sinif = "isteğe bağlı"; kesinIster = false;
        }

        /// <summary>Değer hücresini kur: şema seçenekleri VARSA açılır liste, yoksa elle serbest alan.</summary>
        private void DegerHucresiKur(DataGridViewRow r, List<string> kodlar, List<string> etiketler, string deger)
        {
            // A drop-down is used only for 1 to 400 options; no options or more than 400 give a
            // free-text cell.
            if (kodlar != null && kodlar.Count > 0 && kodlar.Count <= 400)
            {
                // Düz görünümlü açılır liste hücresi
                var hucre = new DataGridViewComboBoxCell { FlatStyle = FlatStyle.Flat };
                // The blank first item lets the user clear a value.
                hucre.Items.Add("");
                string esles = "";
                for (int i = 0; i < kodlar.Count; i++)
                {
                    // Shows "code — label" unless the label is blank or equals the code;
                    // btnGonder_Click cuts the text back at " — " to recover the code.
                    string etiket = string.IsNullOrWhiteSpace(etiketler[i]) || etiketler[i] == kodlar[i] ? kodlar[i] : kodlar[i] + " — " + etiketler[i];
                    hucre.Items.Add(etiket);
                    // Matching is case-insensitive and the last match wins; with no match the cell
                    // keeps "".
                    if (string.Equals(kodlar[i], deger, StringComparison.OrdinalIgnoreCase)) esles = etiket;
                }
                hucre.Value = esles;
                // The text cell is replaced by the combo cell for this row only; other rows keep
                // their own cell type.
                r.Cells["colDeger"] = hucre;
                // Kayıtlı değer listede yoksa hücre boş bırakılır
                if (string.IsNullOrEmpty(esles) && !string.IsNullOrEmpty(deger)) r.Cells["colDeger"].Value = "";
            }
            else
            {
                // Free-text cells show the stored value as is.
                r.Cells["colDeger"].Value = deger;
            }
        }

        /// <summary>Bilinen bir bileşiğin alt alanlarını satır olarak ekler: "Ölçüler (cm)  ›  Yükseklik".</summary>
        private void BilesikSatirlariEkle(string ad, List<string> altlar, JObject attrs)
        {
            string sinif; bool kesinIster;
            SinifBelirle(ad, out sinif, out kesinIster);
            // The required sub-fields are computed against the current attributes, so they may
            // depend on what the body already holds.
            var zorunluAlt = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.BilesikZorunluAltlar(_sema, ad, attrs);
            var ustTitle = ((_sema?["properties"] as JObject)?[ad] as JObject)?["title"]?.ToString();
            if (string.IsNullOrWhiteSpace(ustTitle)) ustTitle = ad;
            foreach (var alt in altlar)
            {
                // The tag "parent|sub" is the format btnGonder_Click and the template code split
                // at the first '|'.
                var satirAdi = ad + "|" + alt;
                bool varMi = false;
                // Skips sub-rows that already exist, since fields can be added again after a
                // rejected send.
                foreach (DataGridViewRow men in grdAlanlar.Rows) if ((men.Tag as string) == satirAdi) { varMi = true; break; }
                if (varMi) continue;
                // A sub-row is marked required only when its parent is required or learned and the
                // schema lists the sub among the required ones.
                bool istenenAlt = kesinIster && zorunluAlt.Contains(alt);
                string durAlt = zorunluAlt.Contains(alt) ? sinif : "isteğe bağlı";
                var deger = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanDegeri(attrs, ad, alt);
                bool dolu = deger.Length > 0;
                int idx = grdAlanlar.Rows.Add();
                var r = grdAlanlar.Rows[idx];
                r.Tag = satirAdi;
                r.Cells["colAlan"].Value = (istenenAlt ? "* " : "") + ustTitle + " › "
                    + Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanBasligi(_sema, ad, alt) + "  [" + ad + "." + alt + "]";
                // Builds the status text, for example "ZORUNLU • EKSİK" or "isteğe bağlı • dolu";
                // visibility and validation parse this text.
                r.Cells["colDurum"].Value = (istenenAlt ? durAlt : "isteğe bağlı") + (dolu ? " • dolu" : " • EKSİK");
                if (!dolu && istenenAlt) { r.DefaultCellStyle.BackColor = System.Drawing.Color.MistyRose; r.Cells["colDurum"].Style.ForeColor = System.Drawing.Color.Firebrick; }
                else if (!dolu) r.DefaultCellStyle.BackColor = System.Drawing.Color.LemonChiffon;
                // Değer hücresi — alt alanın şema seçenekleri (ölçü birimi gibi listelerde yazmadan seçilir)
                var (kodlar, etiketler) = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanSecenekleri(_sema, ad, alt);
                // Options come from the sub-field's own schema entry, such as a unit list.
                DegerHucresiKur(r, kodlar, etiketler, deger);
            }
        }

        private void AlanSatiriEkle(string ad, JObject attrs)
        {
            // Hidden fields get no row, so send never applies a value to them.
            if (GizliMi(ad)) return;
            // Bilinen bileşik → üst satır yok, yalnız alt alan satırları
            var bilesikAltlar = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.BilesikAltAlanlar(_sema, ad);
            // Compound fields get only sub-rows; duplicate checks for those happen inside
            // BilesikSatirlariEkle.
            if (bilesikAltlar != null) { BilesikSatirlariEkle(ad, bilesikAltlar, attrs); return; }
            // One row per field tag, so names arriving again from a rejection are not duplicated.
            foreach (DataGridViewRow mevcut in grdAlanlar.Rows)
                if ((mevcut.Tag as string) == ad) return;

            var p = (_sema?["properties"] as JObject)?[ad] as JObject;
            var title = p?["title"]?.ToString();
            string sinif; bool kesinIster;
            SinifBelirle(ad, out sinif, out kesinIster);
            // Shows "* Title  [name]" for required fields; the title is left out when missing or
            // equal to the name.
            var ad2 = (kesinIster ? "* " : "") + (string.IsNullOrWhiteSpace(title) || title == ad ? ad : title + "  [" + ad + "]");
            // The same summary function is used when sending to decide whether the user changed
            // the value.
            var deger = (attrs?[ad] != null) ? Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AlanOzeti(attrs[ad]) : "";
            // A field counts as filled whenever the property exists, whatever its content.
            bool dolu = (attrs?[ad] != null);

            int i = grdAlanlar.Rows.Add();
            var r = grdAlanlar.Rows[i];
            r.Tag = ad;
            r.Cells["colAlan"].Value = ad2;
            r.Cells["colDurum"].Value = sinif + (dolu ? " • dolu" : " • EKSİK");
            var aciklama = p?["description"]?.ToString();
            if (!string.IsNullOrWhiteSpace(aciklama)) r.Cells["colAlan"].ToolTipText = aciklama;   // şema açıklaması ipucu olarak gösterilir
            if (!dolu && kesinIster)
            {
                // Missing required fields are shown in pink with a dark red status.
                r.DefaultCellStyle.BackColor = System.Drawing.Color.MistyRose;
                r.Cells["colDurum"].Style.ForeColor = System.Drawing.Color.Firebrick;
            }
            else if (!dolu)
            {
                // Missing optional or conditional fields are shown in yellow.
                r.DefaultCellStyle.BackColor = System.Drawing.Color.LemonChiffon;
            }

            // Şemadaki seçenekler
            var (kodlar, etiketler) = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AlanSecenekleri(_sema, ad);
            DegerHucresiKur(r, kodlar, etiketler, deger);
        }

        /// <summary>"Tüm alanları göster" işaretli değilse zorunlu ya da dolu olmayan satırları gizler.</summary>
        private void GorunumuUygula()
        {
            // A row is visible if all fields are shown, if its status starts with a required
            // class, or if it ends in "dolu". With 5 rows hidden the checkbox reads "Tüm alanları
            // göster (+5 isteğe bağlı)".
            bool hepsi = chkTumAlanlar.Checked;
            int gizli = 0;
            foreach (DataGridViewRow r in grdAlanlar.Rows)
            {
                var durum = r.Cells["colDurum"].Value?.ToString() ?? "";
                bool ist = durum.StartsWith("ZORUNLU") || durum.StartsWith("Amazon istedi");
                bool deger = durum.EndsWith("dolu");
                bool goster = hepsi || ist || deger;
                // Visible is assigned only when it changes, avoiding needless layout work per row.
                if (r.Visible != goster) r.Visible = goster;
                if (!goster) gizli++;
            }
            chkTumAlanlar.Text = gizli > 0 ? "Tüm alanları göster (+" + gizli + " isteğe bağlı)" : "Tüm alanları göster";
        }

        private void chkTumAlanlar_CheckedChanged(object sender, EventArgs e)
        {
            // Toggling only changes visibility; rows and values stay as they are.
            GorunumuUygula();
        }

        // ── Gönder ───────────────────────────────────────────────────────────

        private async void btnYenile_Click(object sender, EventArgs e)
        {
            // Refresh is ignored while an operation runs, so the list is never rebuilt under a
            // send or AI run.
            if (_mesgul) return;
            await ListeyiYukleAsync();
        }

        private async void btnGonder_Click(object sender, EventArgs e)
        {
            // Nothing is sent until a draft has been loaded with its body and schema.
            if (_secili == null || _govde == null || _sema == null) { lblDurum.Text = "Önce soldan bir ürün seçin."; return; }
            if (_mesgul) return;
            _mesgul = true;
            btnGonder.Enabled = false;
            try
            {
                // Commits the cell being edited so its value is read below; without it the last
                // keystrokes would be lost.
                grdAlanlar.EndEdit();
                var attrs = _govde["attributes"] as JObject;

                // 1) Satırlardaki değerleri gövdeye uygula; ürüne özgü olmayan elle girilenleri şablon için topla
                var hatalar = new List<string>();
                var elleGirilen = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (DataGridViewRow r in grdAlanlar.Rows)
                {
                    var ad = r.Tag as string;
                    if (string.IsNullOrWhiteSpace(ad)) continue;
                    var deger = r.Cells["colDeger"].Value?.ToString() ?? "";
                    // Açılır listeden seçilince hücreye "kod — Etiket" yazılıyor — yalnız koda çevir
                    int tirePos = deger.IndexOf(" — ", StringComparison.Ordinal);
                    if (tirePos > 0 && r.Cells["colDeger"] is DataGridViewComboBoxCell)
                        deger = deger.Substring(0, tirePos);
                    var nokta = ad.IndexOf('|');     // bileşik alt alan
                    if (nokta > 0)
                    {
                        var ustA = ad.Substring(0, nokta); var altA = ad.Substring(nokta + 1);
                        var mevcutA = Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanDegeri(attrs, ustA, altA);
                        // Unchanged sub-values are skipped, so untouched fields are neither
                        // rewritten nor added to the template.
                        if (string.Equals(deger.Trim(), mevcutA.Trim(), StringComparison.Ordinal)) continue;
                        // An empty value is passed on too, so clearing a cell is also applied; a
                        // false return is an error.
                        if (!Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanElleUygula(_sema, attrs, ustA, altA, deger.Trim()))
                            hatalar.Add(ustA + "." + altA + " (\"" + deger + "\" şemaya uymadı)");
                        else if (!string.IsNullOrWhiteSpace(deger) && !_urunOzguAlt.Contains(altA))
                            elleGirilen[ad] = deger.Trim();
                        continue;
                    }
                    var mevcut = (attrs[ad] != null) ? Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AlanOzeti(attrs[ad]) : "";
                    // Comparison is on trimmed text, so added spaces alone do not count as a
                    // change.
                    if (string.Equals(deger.Trim(), mevcut.Trim(), StringComparison.Ordinal)) continue;   // değişmeyen alana dokunma
                    if (!Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AlanElleUygula(_sema, attrs, ad, deger.Trim()))
                        hatalar.Add(ad + " (\"" + deger + "\" şemaya uymadı)");
                    else if (!string.IsNullOrWhiteSpace(deger) && !_urunOzgu.Contains(ad))
                        elleGirilen[ad] = deger.Trim();
                }
                // Any schema mismatch stops the send before validation. Values already applied
                // stay in _govde in memory, and nothing is saved or sent.
                if (hatalar.Count > 0)
                {
                    lblDurum.Text = "Gönderilmedi — düzeltin: " + string.Join(", ", hatalar);
                    return;
                }

                // 2) Zorunlu (kırmızı) alanların dolu olduğunu doğrula
                var bosZorunlular = new List<string>();
                // This check reads the updated body, not the grid, so it sees exactly what will be
                // sent.
                foreach (DataGridViewRow r in grdAlanlar.Rows)
                {
                    var ad = r.Tag as string;
                    if (string.IsNullOrWhiteSpace(ad)) continue;
                    var durum = r.Cells["colDurum"].Value?.ToString() ?? "";
                    bool zorunlu = durum.StartsWith("ZORUNLU") || durum.StartsWith("Amazon istedi");
                    var nokta = ad.IndexOf('|');
                    bool bos = nokta > 0
                        ? Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.AltAlanDegeri(attrs, ad.Substring(0, nokta), ad.Substring(nokta + 1)).Length == 0
                        : attrs[ad] == null;
                    // The row's displayed name, including its "* " marker, is what the user sees
                    // in the message.
                    if (zorunlu && bos) bosZorunlular.Add(r.Cells["colAlan"].Value?.ToString() ?? ad);
                }
                if (bosZorunlular.Count > 0)
                {
                    // At most six names are listed: with nine empty fields, six names appear
                    // followed by " (+3)".
                    lblDurum.Text = "Gönderilmedi — zorunlu alanlar boş: " + string.Join(", ", bosZorunlular.Take(6)) + (bosZorunlular.Count > 6 ? " (+" + (bosZorunlular.Count - 6) + ")" : "");
                    return;
                }

                // 2.5) İstenirse elle girilenleri bu tipin şablonuna kaydet
                if (chkVarsayilan.Checked && elleGirilen.Count > 0)
                {
                    // The type is read on the UI thread before the background work starts.
                    string tipAdi = _secili.ProductType;
                    // Read-modify-write of the type template: new keys overwrite old ones and
                    // other keys stay. A failure here is ignored and the send goes ahead.
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            var eski = await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.GenelAyarOkuAsync("tip_ozellik::" + tipAdi, "");
                            var sablon = string.IsNullOrWhiteSpace(eski) ? new JObject() : JObject.Parse(eski);
                            foreach (var kv in elleGirilen) sablon[kv.Key] = kv.Value;
                            await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.GenelAyarYazAsync("tip_ozellik::" + tipAdi, sablon.ToString(Newtonsoft.Json.Formatting.None));
                        }
                        catch { }
                    });
                }

                // 3) Temizle + Amazon'a gönder + başarıda kaydı aç
                KabuklariTemizle(attrs);
                // Shells were removed just before this, so placeholder objects are not sent as
                // values.
                lblDurum.Text = "Amazon'a gönderiliyor...";
                // Locals are captured so the background work keeps this draft even if the form's
                // fields change meanwhile.
                var secili = _secili;
                var govde = _govde;
                // The draft is saved before the send, so the edits persist when Amazon rejects it.
                var sonuc = await System.Threading.Tasks.Task.Run(async () =>
                {
                    await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakKaydetAsync(secili.MagazaId, secili.MagazaAdi, secili.Sku, secili.Tedarikci, secili.UrunAdi, secili.ProductType, govde.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
                    // A manual send always gets a new token and client; nothing is cached between
                    // sends.
                    var token = await AmazonMagazaManager.AccessTokenAlAsync(_http, secili.MagazaId).ConfigureAwait(false);
                    var id = secili.MagazaId;
                    return await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonGonderimYardimcisi.PutSonucAsync(new AmazonApiClient(token, id, tk => AmazonMagazaManager.AccessTokenAlAsync(_http, id, true)), secili.Sku, govde, null, CancellationToken.None, false).ConfigureAwait(false);
                });
                bool basarili = sonuc.Item1;
                var problemler = sonuc.Item2;
                // The accepted path mirrors the AI run: record the listing type, then delete the
                // draft.
                if (basarili)
                {
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        // As in the AI run, "PRODUCT" is recorded when the type is blank.
                        await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.ListingTipiKaydetAsync(secili.MagazaId, secili.Sku, string.IsNullOrWhiteSpace(secili.ProductType) ? "PRODUCT" : secili.ProductType).ConfigureAwait(false);
                        await Opencart_Pazaryeri_Entegrasyonu.Services.AmazonYerelDb.YeniKartTaslakSilAsync(secili.MagazaId, secili.Sku).ConfigureAwait(false);
                    });
                    lblDurum.Text = "✔ KART AÇILDI: " + secili.UrunAdi + " (" + secili.MagazaAdi + ")";
                    // The reload drops the sent draft and clears the grid and the selection.
                    await ListeyiYukleAsync();
                }
                else
                {
                    // Amazon'un zorunlu diye isimlediği alanları da görünür yap
                    var messages = new List<string>();
                    var istenenAlanlar = new List<string>();
                    // With no issue list the message falls back to "bilinmeyen hata".
                    if (problemler != null)
                        foreach (var m in problemler)
                        {
                            // At most three messages are shown; any issue can still add field
                            // names.
                            if (messages.Count < 3) messages.Add((m?["message"])?.ToString() ?? "");
                            // Collects each issue's "attributeNames" without duplicates; these
                            // become "Amazon istedi" rows.
                            foreach (var tk in (m?["attributeNames"] as JArray) ?? new JArray())
                            {
                                var n = tk?.ToString();
                                if (!string.IsNullOrWhiteSpace(n) && !istenenAlanlar.Contains(n)) istenenAlanlar.Add(n);
                            }
                        }
                    // İstenen alanlar "Amazon istedi" olarak listeye eklenir
                    foreach (var ad in istenenAlanlar) { _ogrenilmis.Add(ad); AlanSatiriEkle(ad, attrs); }
                    // Bu tip için öğrenilen alanları kaydet
                    if (istenenAlanlar.Count > 0)
                        await System.Threading.Tasks.Task.Run(() => Opencart_Pazaryeri_Entegrasyonu.Services.AmazonSemaDoldurucu.OgrenilmisAlanlariKaydetAsync(secili.ProductType, istenenAlanlar));
                    // The hint depends on whether new fields were added; the body was already
                    // saved as a draft before the send.
                    lblDurum.Text = "Amazon reddetti: " + (messages.Count > 0 ? string.Join(" | ", messages) : "bilinmeyen hata") +
                        (istenenAlanlar.Count > 0 ? "  → istenen alanlar listeye EKLENDİ, doldurup yeniden gönderin." : "  (değişiklikler taslağa kaydedildi)");
                }
            }
            catch (Exception ex)
            {
                // Errors from saving, token retrieval or sending end up here; _govde keeps the
                // edits in memory.
                lblDurum.Text = "Gönderim hatası: " + ex.Message;
            }
            finally
            {
                // Always runs, so a failed send never leaves the form busy with the button
                // disabled.
                _mesgul = false;
                btnGonder.Enabled = true;
            }
        }
    }
}
