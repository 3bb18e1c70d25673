/*
 * Holds the shared state of a Windows Forms screen that matches store products to Trendyol
 * category attributes, and the code that shows AI queue progress, starts the form and cancels
 * runs. AI queue entries are keyed by reference id: each register, update or remove changes the
 * shared dictionary under a lock and then redraws one status label on the UI thread. A
 * deterministic attribute resolver first turns a product's HTML description into normalized
 * label/value pairs. It then finds the pair that matches an attribute name and tries, in order, a
 * custom value, a known enum value, a person-name match and a numeric range. Form loading runs
 * once through a guard flag, prepares databases and caches off the UI thread, and enables the
 * action buttons only after every step succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using FuzzySharp;
using System.Data.SQLite;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        #region Alan ve başlangıç
        /// <summary>
        /// AsyncLocal keeps a separate value for each async flow, so products processed at the same
        /// time each see their own stats, AI lease and scan budget without passing them as
        /// parameters.
        /// </summary>
        private readonly AsyncLocal<ProductPerfStats> _currentPerfStats = new AsyncLocal<ProductPerfStats>();
        private readonly AsyncLocal<AiTurnLease> _currentAiTurnLease = new AsyncLocal<AiTurnLease>();
        private readonly AsyncLocal<CategoryCatalogScanBudget> _currentCategoryScanBudget = new AsyncLocal<CategoryCatalogScanBudget>();
        /// <summary>
        /// Both the initial and the maximum count are 4, so no more than four holders can be inside
        /// this gate at once, however many releases happen.
        /// </summary>
        private readonly SemaphoreSlim _aiWholeProductTurnGate = new SemaphoreSlim(4, 4); // Katı limit: en fazla 4 ürün

        private string QwenEmbeddingModel { get { return QwenEmbeddingModelName; } }

        /// <summary>
        /// The three SQLite files are resolved next to the running executable, so they follow the
        /// install folder rather than the current working directory.
        /// </summary>
        private readonly string _openCartDbPath = Path.Combine(Application.StartupPath, "opencartdb.sqlite");
        private readonly string _targetDbPath = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
        private readonly string _blacklistDbPath = Path.Combine(Application.StartupPath, "kara_liste.sqlite");

        private readonly object _logLock = new object();
        private readonly object _aiQueueUiLock = new object();
        private readonly AsyncLocal<ProductLogContext> _currentProductLogContext = new AsyncLocal<ProductLogContext>();
        /// <summary>
        /// Keys are reference ids compared case-insensitively, and every read or write of this map
        /// goes through _aiQueueUiLock.
        /// </summary>
        private readonly Dictionary<string, AiQueueUiState> _aiQueueUiStates = new Dictionary<string, AiQueueUiState>(StringComparer.OrdinalIgnoreCase);
        private string _lastVisibleLogLine = string.Empty;
        private DateTime _lastVisibleLogAt = DateTime.MinValue;

        private readonly object _trendyolForbiddenWordLock = new object();
        private readonly object _trendyolProductBatchLock = new object();
        /// <summary>
        /// Pending product batches and their per-store semaphores are keyed by store name without
        /// regard to case, so store names that differ only by case share one entry.
        /// </summary>
        private readonly Dictionary<string, TrendyolPendingProductBatch> _trendyolPendingProductBatches = new Dictionary<string, TrendyolPendingProductBatch>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SemaphoreSlim> _trendyolStoreBatchLocks = new Dictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Task> _trendyolOutstandingBatchTasks = new List<Task>();
        /// <summary>
        /// Allows at most five batch sends in flight at the same time.
        /// </summary>
        private readonly SemaphoreSlim _trendyolBatchSendGate = new SemaphoreSlim(5, 5);
        private readonly Dictionary<long, List<TyCategoryAttribute>> _attributeMemoryCache = new Dictionary<long, List<TyCategoryAttribute>>();
        private List<TrendyolStoreInfo> _storeCache = new List<TrendyolStoreInfo>();
        private List<string> _trendyolForbiddenWordCache = new List<string>();
        private readonly object _runCancellationLock = new object();
        /// <summary>
        /// Replaced as a whole by BeginRunCancellation; a token taken from an earlier instance
        /// stays cancelled after the swap.
        /// </summary>
        private CancellationTokenSource _runCancellationSource = new CancellationTokenSource();

        public Trendyol_urun_bazli_eslestirmecs()
        {
            InitializeComponent();
            PrepareAiQueueStatusLabel();
            // Called after InitializeComponent because it positions itself on the already created
            // form.
            KilavuzDugmesi.SagUsteKoy(this, "yz-urun-bazli", 12, 8, null);
        }

        #endregion

        #region AI sıra durumu
        private void PrepareAiQueueStatusLabel()
        {
            // Makes the method idempotent: a second call returns before lblSayac is moved again or
            // a second bottom panel is added.
            if (_lblAiQueueStatus != null) return;

            _lblAiQueueStatus = new System.Windows.Forms.Label
            {
                Name = "lblAiSirasi",
                AutoSize = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                ForeColor = Color.DarkGreen,
                Font = new Font(this.Font, FontStyle.Bold),
                Text = "AI hazır"
            };

            Panel statusPanel = new Panel
            {
                Name = "pnlAltDurum",
                Dock = DockStyle.Bottom,
                Height = 27,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 248, 250)
            };

            // lblSayac is taken out of the form's own controls before it is docked right inside
            // the new bottom panel, because a control can have only one parent.
            this.Controls.Remove(lblSayac);
            lblSayac.AutoSize = true;
            lblSayac.Dock = DockStyle.Right;
            lblSayac.TextAlign = ContentAlignment.MiddleRight;
            lblSayac.Padding = new Padding(0, 0, 10, 0);

            statusPanel.Controls.Add(_lblAiQueueStatus);
            statusPanel.Controls.Add(lblSayac);
            this.Controls.Add(statusPanel);
            statusPanel.BringToFront();
        }

        private void RegisterAiQueueUiRequest(string referenceId)
        {
            if (string.IsNullOrWhiteSpace(referenceId)) return;

            lock (_aiQueueUiLock)
            {
                // Always overwrites: registering an id that already exists resets it to
                // "preparing" at position 0.
                _aiQueueUiStates[referenceId] = new AiQueueUiState { Status = "preparing", Position = 0 };
            }
            RenderAiQueueStatusLabel();
        }

        private static int BeklemeSirasi(int sunucuSirasi)
        {
            if (sunucuSirasi <= 0) return 0;
            // Subtracts 4 from the position reported by the server and clamps at zero, so
            // positions 1 to 4 show no waiting number. Example: 6 becomes 2 and 3 becomes 0; zero
            // or negative input gives 0.
            return Math.Max(0, sunucuSirasi - 4);
        }

        private void UpdateAiQueueUiRequest(string referenceId, string status, int position)
        {
            if (string.IsNullOrWhiteSpace(referenceId)) return;

            lock (_aiQueueUiLock)
            {
                AiQueueUiState state;
                // An update for an id that was never registered creates the entry, so updates that
                // arrive before registration are not lost.
                if (!_aiQueueUiStates.TryGetValue(referenceId, out state))
                {
                    state = new AiQueueUiState();
                    _aiQueueUiStates[referenceId] = state;
                }
                // A blank status falls back to "preparing" and a negative position is clamped to
                // 0, so the renderer never sees empty or negative values.
                state.Status = string.IsNullOrWhiteSpace(status) ? "preparing" : status;
                state.Position = Math.Max(0, position);
            }
            RenderAiQueueStatusLabel();
        }

        private void RemoveAiQueueUiRequest(string referenceId)
        {
            if (string.IsNullOrWhiteSpace(referenceId)) return;

            lock (_aiQueueUiLock)
            {
                // Removing an id that is not present does nothing, but the label is redrawn
                // anyway.
                _aiQueueUiStates.Remove(referenceId);
            }
            RenderAiQueueStatusLabel();
        }

        /// <summary>
        /// Chooses the label text by a fixed priority: any running entry, then queued entries, then
        /// completed ones, then any other entry, then the form's _isRunning flag, and finally the
        /// ready text.
        /// </summary>
        private void RenderAiQueueStatusLabel()
        {
            string text;
            Color color;

            lock (_aiQueueUiLock)
            {
                // Text and colour are worked out inside the lock from a snapshot, and only the
                // finished strings are passed to the UI, so the lock is never held while waiting
                // for the UI thread.
                List<AiQueueUiState> states = _aiQueueUiStates.Values.ToList();
                List<AiQueueUiState> queued = states.Where(x => string.Equals(x.Status, "queued", StringComparison.OrdinalIgnoreCase)).ToList();
                bool anyRunning = states.Any(x => string.Equals(x.Status, "running", StringComparison.OrdinalIgnoreCase));
                bool anyCompleted = states.Any(x => string.Equals(x.Status, "completed", StringComparison.OrdinalIgnoreCase));

                if (anyRunning)
                {
                    // The smallest queued position is the request nearest the front. Example:
                    // queued positions 7 and 9 give BeklemeSirasi(7) = 3, which is shown as "3.
                    // sırada".
                    int waiting = queued.Count == 0 ? 0 : BeklemeSirasi(queued.Min(x => x.Position));
                    text = waiting > 0
                        ? "Ürün eşleştiriliyor • sonraki ürününüz " + waiting.ToString() + ". sırada"
                        : "Ürün eşleştiriliyor • AI çalışıyor";
                    color = Color.DarkGreen;
                }
                else if (queued.Count > 0)
                {
                    int waiting = BeklemeSirasi(queued.Min(x => x.Position));
                    text = waiting > 0
                        ? "AI ürün sırası: " + waiting.ToString() + ". sıradasınız"
                        : "Ürün AI sırasına alındı";
                    color = Color.DarkOrange;
                }
                else if (anyCompleted)
                {
                    text = "AI yanıtı alınıyor...";
                    color = Color.RoyalBlue;
                }
                else if (states.Count > 0)
                {
                    text = "AI isteği sunucuya iletiliyor...";
                    color = Color.DimGray;
                }
                else if (_isRunning)
                {
                    text = "AI eşleştirmesi sürüyor...";
                    color = Color.RoyalBlue;
                }
                else
                {
                    text = "AI hazır";
                    color = Color.DarkGreen;
                }
            }

            Action apply = () =>
            {
                if (_lblAiQueueStatus == null || _lblAiQueueStatus.IsDisposed) return;
                _lblAiQueueStatus.Text = text;
                _lblAiQueueStatus.ForeColor = color;
            };

            // Skips the redraw while the form is disposing or already disposed; the delegate
            // itself checks the label again, because disposal can happen before BeginInvoke runs.
            if (this.IsDisposed || this.Disposing) return;

            try
            {
                // Background callers post the change to the UI thread without waiting, while
                // UI-thread callers apply it at once.
                if (this.InvokeRequired)
                    this.BeginInvoke(apply);
                else
                    apply();
            }
            catch (InvalidOperationException)
            {
            }
        }
        #endregion

        #region AI işçi ve veritabanı sabitlenmiş model
        /// <summary>
        /// Maps a case-insensitive key to a pair of string sets; every access goes through
        /// _satisFiltreCacheLock.
        /// </summary>
        private readonly Dictionary<string, Tuple<HashSet<string>, HashSet<string>>> _satisFiltreCache = new Dictionary<string, Tuple<HashSet<string>, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _satisFiltreCacheLock = new object();

        private static HttpClient CreateHttpClient()
        {
            // Each call builds a new handler with gzip and deflate decompression turned on, so
            // compressed responses arrive already decoded.
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            HttpClient client = new HttpClient(handler);
            // The 30-minute client timeout is the outer limit; a single call can still set a
            // shorter one with its own cancellation token.
            client.Timeout = TimeSpan.FromMinutes(30);
            return client;
        }

        private async Task<JObject> CallMatchCacheAsync(JObject body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, MatchCacheUrl))
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                request.Content = new StringContent(body.ToString(Formatting.None),
                    Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, timeout.Token))
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    // A non-success status or a body that is not a JSON object both give null, so
                    // callers must treat null as a cache miss and not as an error they can
                    // inspect.
                    if (!response.IsSuccessStatusCode)
                        return null;
                    try { return JObject.Parse(responseText); }
                    catch { return null; }
                }
            }
        }

        private static T DeserializeOrNull<T>(string json) where T : class
        {
            // Blank input and any deserialization exception both give null, so a bad JSON payload
            // cannot be told apart from a missing one.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Trendyol alan yorumlama tablosu (tamamen isim/anlam bazlı, sabit sıra yok)

        /// <summary>
        /// Returns an empty, case-insensitive dictionary for a null product or a blank description;
        /// otherwise it maps each normalized label to the first value found for it.
        /// </summary>
        private static Dictionary<string, string> ParseLabeledDescriptionFields(ProductRecord product)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (product == null || string.IsNullOrWhiteSpace(product.Aciklama))
                return fields;

            string body = product.Aciklama;
            body = WebUtility.HtmlDecode(body);
            body = WebUtility.HtmlDecode(body); // bazı etiketler çift kodlanmış geliyor (&lt;br&gt; -> <br>)
            // Line breaks and closing block tags become newlines, so each label/value pair stays
            // on its own line for the pattern, while any other tag becomes a single space.
            body = Regex.Replace(body, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<\s*/\s*(p|div|li|tr|h\d)\s*>", "\n", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<[^>]+>", " ");
            // HtmlDecode turns &nbsp; into U+00A0. Replacing it keeps it from surviving as a
            // character that ordinary spaces don't match.
            body = body.Replace('\u00A0', ' ');

            foreach (Match m in _labeledFieldPattern.Matches(body))
            {
                string label = m.Groups["etiket"].Value.Trim();
                string value = m.Groups["deger"].Value.Trim();
                if (label.Length == 0 || value.Length == 0)
                    continue;
                // Labels that contain "http" are skipped, so URL text that happens to fit the
                // pattern is not taken as a field.
                if (label.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // A pair is dropped only when the value is a bare one- or two-digit number and the
                // label also contains a digit. Example: label "Adım 2" with value "5" is skipped,
                // while label "Sayfa" with value "5" is kept.
                if (!Regex.IsMatch(value, @"^\d{1,2}$") || !Regex.IsMatch(label, @"\d"))
                {
                    string normalizedLabel = NormalizeText(label);
                    // The first value for a normalized label wins; later duplicates are ignored.
                    if (normalizedLabel.Length == 0 || fields.ContainsKey(normalizedLabel))
                        continue;
                    fields[normalizedLabel] = value;
                }
            }
            return fields;
        }

        /// <summary>
        /// Açıklamadaki etiketli alanlardan Trendyol özelliği için deterministik seçim üretir.
        /// Sadece açıklamada etiketli bir karşılık gerçekten varsa çalışır.
        /// </summary>
        private AttributeSelection TryResolveAttributeFromLabeledDescription(ProductRecord product, TyCategoryAttribute attr)
        {
            if (product == null || attr == null) return null;
            if (string.IsNullOrWhiteSpace(attr.AttributeName)) return null;

            Dictionary<string, string> fields = ParseLabeledDescriptionFields(product);
            if (fields.Count == 0) return null;

            string rawValue = FindLabeledValueForAttribute(fields, attr.AttributeName);
            if (string.IsNullOrWhiteSpace(rawValue)) return null;

            // A custom-allowed attribute with no known values takes the labelled text directly,
            // cut to size by LimitCustomAttributeValue. If it does have a value list, it falls
            // through to the enum matching below, like any other attribute.
            if (attr.AllowCustom)
            {
                if (attr.Values == null || attr.Values.Count == 0)
                {
                    AppendLog("[AÇIKLAMA ALANI] " + product.UrunKodu + " / " + attr.AttributeName + " = " + rawValue + " / kaynak=açıklama etiketi");
                    return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, rawValue));
                }
            }

            if (attr.Values == null || attr.Values.Count == 0) return null;

            TyAttributeValue exact = FindStrictEnumValueForDescription(rawValue, attr.Values);
            if (exact != null)
            {
                AppendLog("[AÇIKLAMA ALANI] " + product.UrunKodu + " / " + attr.AttributeName + " = " + exact.Value + " / kaynak=\"" + rawValue + "\"");
                return CreateSelection(attr, exact.Id, exact.Value, null);
            }

            TyAttributeValue personNameMatch = FindUniquePersonNameMatch(rawValue, attr.Values);
            if (personNameMatch != null)
            {
                AppendLog("[AÇIKLAMA ALANI] " + product.UrunKodu + " / " + attr.AttributeName + " = " + personNameMatch.Value + " / kaynak=\"" + rawValue + "\" / isim biçim farkı çözüldü");
                return CreateSelection(attr, personNameMatch.Id, personNameMatch.Value, null);
            }

            // Range matching is the last step and runs only if the labelled text contains a
            // number, which TryReadFirstQuantity reads as the first number in the text.
            double quantity;
            if (!TryReadFirstQuantity(rawValue, out quantity)) return null;

            TyAttributeValue rangeMatch = MatchQuantityToRangeOption(attr.Values, quantity);
            if (rangeMatch != null)
            {
                AppendLog("[AÇIKLAMA ALANI] " + product.UrunKodu + " / " + attr.AttributeName + " = " + rangeMatch.Value + " / kaynak=\"" + rawValue + "\" / sayı=" + quantity.ToString("0.##", CultureInfo.InvariantCulture) + " aralığa girdi");
                return CreateSelection(attr, rangeMatch.Id, rangeMatch.Value, null);
            }

            return null;
        }

        private static string FindLabeledValueForAttribute(Dictionary<string, string> fields, string attributeName)
        {
            // The lookup has three tiers: an exact normalized label, then a synonym family, then a
            // word-aligned partial label where the longest label wins.
            string targetNormalized = NormalizeText(attributeName);
            if (targetNormalized.Length == 0) return null;

            string direct;
            if (fields.TryGetValue(targetNormalized, out direct))
                return direct;

            foreach (KeyValuePair<string, string[]> synonyms in _labelSynonyms)
            {
                bool isFamilyMember = false;
                foreach (string syn in synonyms.Value)
                {
                    string sn = NormalizeText(syn);
                    // The attribute name joins a family if it equals one of the family's
                    // normalized synonyms, either as it is or with "&" removed and double spaces
                    // collapsed; the field is then looked up under the family's key label.
                    if (targetNormalized == sn || targetNormalized.Replace("&", " ").Replace("  ", " ").Trim() == sn)
                    { isFamilyMember = true; break; }
                }
                if (!isFamilyMember) continue;
                string rawByFamilyLabel;
                if (fields.TryGetValue(NormalizeText(synonyms.Key), out rawByFamilyLabel) && !string.IsNullOrWhiteSpace(rawByFamilyLabel))
                    return rawByFamilyLabel;
            }

            string bestLabelValue = null;
            int bestOverlap = 0;
            foreach (KeyValuePair<string, string> pair in fields)
            {
                string candidateLabel = pair.Key;
                // Labels shorter than three characters are ignored, so very short labels cannot
                // match almost any attribute by containment.
                if (candidateLabel.Length < 3) continue;
                // Containment must fall on whole-word borders in either direction. Example: a
                // normalized attribute "urun rengi" and label "rengi" match through EndsWith("
                // rengi"), while label "ren" does not.
                if (targetNormalized == candidateLabel ||
                    targetNormalized.Contains(" " + candidateLabel + " ") ||
                    targetNormalized.StartsWith(candidateLabel + " ", StringComparison.Ordinal) ||
                    targetNormalized.EndsWith(" " + candidateLabel, StringComparison.Ordinal) ||
                    candidateLabel.StartsWith(targetNormalized + " ", StringComparison.Ordinal) ||
                    candidateLabel.EndsWith(" " + targetNormalized, StringComparison.Ordinal))
                {
                    // Among all matching labels the longest one wins; with equal lengths the first
                    // label in dictionary order is kept.
                    if (candidateLabel.Length > bestOverlap)
                    {
                        bestOverlap = candidateLabel.Length;
                        bestLabelValue = pair.Value;
                    }
                }
            }
            return bestLabelValue;
        }

        /// <summary>
        /// Enum alanlarında etiket değeri, Trendyol'un bilinen değerlerinden biri mi? Önce normalize
        /// sonrası birebir aynı değer aranır; yoksa ham metinde kelime sınırlarıyla geçen en uzun değer döner.
        /// </summary>
        private static TyAttributeValue FindStrictEnumValueForDescription(string rawValue, List<TyAttributeValue> values)
        {
            string rawNormalized = NormalizeText(rawValue);
            if (rawNormalized.Length == 0 || values == null) return null;

            foreach (TyAttributeValue value in values)
            {
                // An exact normalized match returns at once, before any containment check.
                if (value != null && NormalizeText(value.Value) == rawNormalized)
                    return value;
            }

            TyAttributeValue bestContained = null;
            int bestLength = 0;
            foreach (TyAttributeValue value in values)
            {
                if (value == null || string.IsNullOrWhiteSpace(value.Value)) continue;
                string nv = NormalizeText(value.Value);
                if (nv.Length < 2) continue;
                // The value must be surrounded by a non-letter, non-digit character or the string
                // edge. Example: in raw text "pamuk polyester", both "pamuk" (5) and "polyester"
                // (9) match, and the longer "polyester" wins.
                if (Regex.IsMatch(rawNormalized, @"(^|[^\p{L}\p{N}])" + Regex.Escape(nv) + @"($|[^\p{L}\p{N}])") && nv.Length > bestLength)
                {
                    bestLength = nv.Length;
                    bestContained = value;
                }
            }
            return bestContained;
        }

        /// <summary>
        /// Kişi isimli alanlarda (Yazar, Sanatçı gibi) isim parçalarını sırasız karşılaştırır; baş harf
        /// kısaltmaları kabul edilir. Birden fazla aday eşleşirse belirsiz sayılıp null döner.
        /// </summary>
        private static TyAttributeValue FindUniquePersonNameMatch(string rawValue, List<TyAttributeValue> values)
        {
            if (values == null || values.Count == 0) return null;
            string[] sourceParts = SplitPersonNameParts(rawValue);
            // At least two name parts are needed on both sides, so single-word names never match
            // here.
            if (sourceParts.Length < 2) return null;

            TyAttributeValue match = null;
            int matches = 0;
            foreach (TyAttributeValue value in values)
            {
                if (value == null || string.IsNullOrWhiteSpace(value.Value)) continue;
                string[] candidateParts = SplitPersonNameParts(value.Value);
                if (candidateParts.Length < 2) continue;
                if (PersonNamePartsMatch(sourceParts, candidateParts))
                {
                    matches++;
                    // A second match makes the result ambiguous, and it returns null at once
                    // instead of choosing one.
                    if (matches > 1) return null;
                    match = value;
                }
            }
            return match;
        }

        private static string[] SplitPersonNameParts(string value)
        {
            string normalized = NormalizeText(value);
            if (normalized.Length == 0) return new string[0];
            // After normalization, every run of characters outside a-z and 0-9 becomes a space, so
            // "j." and "j" give the same part.
            normalized = Regex.Replace(normalized, @"[^a-z0-9]+", " ").Trim();
            return normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool PersonNamePartsMatch(string[] source, string[] candidate)
        {
            // Both names need the same number of parts. Each source part takes the first unused
            // candidate part that fits, so the order of the parts does not matter.
            if (source.Length != candidate.Length) return false;
            bool[] used = new bool[candidate.Length];
            int prefixMatches = 0;
            foreach (string sourcePart in source)
            {
                bool found = false;
                for (int i = 0; i < candidate.Length; i++)
                {
                    if (used[i]) continue;
                    string candidatePart = candidate[i];
                    // A one-letter part on either side matches any part that starts with the same
                    // letter. Example: parts [j, smith] and [john, smith] match.
                    bool sameInitial = sourcePart.Length == 1 || candidatePart.Length == 1;
                    bool matches = sameInitial ? sourcePart[0] == candidatePart[0] : sourcePart == candidatePart;
                    if (!matches) continue;
                    if (!sameInitial) prefixMatches++;
                    used[i] = true;
                    found = true;
                    break;
                }
                if (!found) return false;
            }
            // At least one full-word match is required, so names made only of initials, such as
            // [j, s] against [john, smith], are rejected.
            return prefixMatches > 0;
        }

        /// <summary>
        /// Aralık biçimli Trendyol değerleri ("5-10 Adet", "10 Adet ve Üzeri") için deterministik
        /// eşleştirme. Sayı birden çok aralığa düşerse en dar aralık seçilir.
        /// </summary>
        private static TyAttributeValue MatchQuantityToRangeOption(List<TyAttributeValue> values, double quantity)
        {
            if (values == null || values.Count == 0) return null;
            TyAttributeValue best = null;
            double bestWidth = 0;
            foreach (TyAttributeValue value in values)
            {
                if (value == null || string.IsNullOrWhiteSpace(value.Value)) continue;
                double lower, upper;
                if (!TryReadOptionRange(value.Value, out lower, out upper)) continue;
                // Both bounds are inclusive, so 10 falls into both "5-10" and "10-20".
                if (quantity < lower || quantity > upper) continue;
                double width = upper - lower;
                // The narrowest containing range wins, and open ranges have infinite width.
                // Example: for 12, "10-20" (width 10) beats "10 ve üzeri", and with equal widths
                // the first option is kept.
                if (best == null || width < bestWidth)
                {
                    bestWidth = width;
                    best = value;
                }
            }
            return best;
        }

        private static bool TryReadOptionRange(string optionText, out double lower, out double upper)
        {
            lower = 0;
            upper = 0;
            if (string.IsNullOrWhiteSpace(optionText)) return false;
            string normalizedOption = NormalizeText(optionText);

            // The two-number range pattern is tried on the raw text first and is accepted only
            // when upper >= lower; the keyword checks below use the normalized text instead.
            Match m = _rangeOptionPattern.Match(optionText);
            if (m.Success)
            {
                if (!TryReadDecimal(m.Groups["alt"].Value, out lower)) return false;
                if (!TryReadDecimal(m.Groups["ust"].Value, out upper)) return false;
                return upper >= lower;
            }

            Match single = _singleNumberPattern.Match(optionText);
            if (!single.Success) return false;
            double n;
            if (!TryReadDecimal(single.Groups["sayi"].Value, out n)) return false;

            // Open-above words or a "+" are checked before open-below words, so an option that
            // contains both kinds is read as [n, +∞).
            bool openAboveWords = normalizedOption.Contains("ve uzeri") || normalizedOption.Contains("uzeri")
                || normalizedOption.Contains("ve ustu") || normalizedOption.Contains("ustu")
                || normalizedOption.Contains("uzerinde") || optionText.Contains("+");
            bool openBelowWords = normalizedOption.Contains("ve alti") || normalizedOption.Contains("alti")
                || normalizedOption.Contains("altinda") || normalizedOption.Contains("kadar")
                || normalizedOption.Contains("az");

            if (openAboveWords)
            {
                lower = n;
                upper = double.PositiveInfinity;
                return true;
            }
            if (openBelowWords)
            {
                lower = double.NegativeInfinity;
                upper = n;
                return true;
            }
            // A single number without any open-ended wording, such as "5 Adet", is not treated as
            // a range and is skipped by MatchQuantityToRangeOption.
            return false;
        }

        private static bool TryReadFirstQuantity(string text, out double quantity)
        {
            quantity = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Match m = _singleNumberPattern.Match(text);
            if (!m.Success) return false;
            return TryReadDecimal(m.Groups["sayi"].Value, out quantity);
        }

        private static bool TryReadDecimal(string text, out double value)
        {
            // Commas become dots before parsing with the invariant culture, so "2,5" and "2.5"
            // both read as 2.5; null is parsed as empty and fails.
            return double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        #endregion

        #region Form olayları
        private async void Urun_bazli_kategori_eslestirme_Load(object sender, EventArgs e)
        {
            await InitializeFormAsync();
        }

        private async void Trendyol_urun_bazli_eslestirmecs_Load(object sender, EventArgs e)
        {
            // The balance display is started without being awaited, so the loading overlay and the
            // form setup do not wait for it.
            Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.OkuVeYazUrunFiyatliAsync(lblBakiye,
                "Bakiye: ",
                2,
                "qwen_product",
                "  |  Ürün başına: 1 kuruş");
            LoadingHelper.ShowLoading(this);
            try
            {
                await InitializeFormAsync();
            }
            finally
            {
                // The loading overlay is hidden even if setup fails, because InitializeFormAsync
                // catches its own errors.
                LoadingHelper.HideLoading();
            }
        }

        private async Task InitializeFormAsync()
        {
            // The flag is set before the first await, so when both Load handlers call this method
            // only the first one runs the setup.
            if (_initialized) return;
            _initialized = true;

            try
            {
                textBox1.ReadOnly = true;
                richTextBox1.ReadOnly = true;
                textBox1.Clear();
                richTextBox1.Clear();
                grdLog.Rows.Clear();

                PrepareSettingsUi();
                PrepareMatchGrid();

                // Each handler is removed before it is added, so running setup again after a
                // failure does not attach the same handler twice.
                button4.Click -= button4_Click;
                button4.Click += button4_Click;

                button5.Click -= button5_Click;
                button5.Click += button5_Click;

                button1.Click -= button1_Click;
                button1.Click += button1_Click;

                comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;
                comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;

                SayacKur();

                chkTedarikciler.SelectedIndexChanged += async (s3, e3) =>
                {
                    string t = TedarikciAdi(chkTedarikciler.SelectedItem);
                    if (!string.IsNullOrWhiteSpace(t))
                    {
                        _sayacTedarikci = t;
                        await SayacGuncelleAsync();
                    }
                };
                btnSeciliMagazalaraGonder.Click -= btnSeciliMagazalaraGonder_Click;
                btnSeciliMagazalaraGonder.Click += btnSeciliMagazalaraGonder_Click;

                this.FormClosing -= Trendyol_urun_bazli_eslestirmecs_FormClosing;
                this.FormClosing += Trendyol_urun_bazli_eslestirmecs_FormClosing;

                // The action buttons stay disabled until databases, caches, sources and stores are
                // all ready; if any step throws, they remain disabled.
                button4.Enabled = false;
                btnSeciliMagazalaraGonder.Enabled = false;

                // Database and index setup run on the thread pool, one after the other, so the UI
                // stays responsive and the indexes are created only after EnsureTargetDatabase
                // finishes.
                await Task.Run(new Action(EnsureTargetDatabase));
                await Task.Run(new Action(EnsureMainPerformanceIndexes));

                await RefreshTrendyolForbiddenWordCacheAsync();

                await LoadKaynakAdlariIntoComboBox3Async();
                await LoadMagazalarIntoCheckedListBoxAsync();
                // Task.Run with an async lambda waits for the inner task, so the catalog cache is
                // ready before the buttons are enabled.
                await Task.Run(() => EnsureCategoryCatalogCachedAsync());

                button4.Enabled = true;
                btnSeciliMagazalaraGonder.Enabled = true;

                AppendLog("Trendyol ürün bazlı eşleştirme hazır. Marka eşleştirmesi bu formda yapılmaz.");
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later Load call try the whole setup again.
                _initialized = false;
                AppendExceptionLog("FORM HAZIRLAMA", ex);
                MessageBox.Show("Form hazırlanırken hata oluştu: " + ex.Message, "Trendyol Ürün Bazlı Eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Trendyol_urun_bazli_eslestirmecs_FormClosing(object sender, FormClosingEventArgs e)
        {
            AppendLog("[FORM KAPANIYOR] Aktif işlemler durduruluyor.");
            // Stops active work when the window is closing; the close itself is not cancelled.
            RequestImmediateStop();
        }

        private void BeginRunCancellation()
        {
            // The lock makes cancel, dispose and replace one step, so two callers cannot dispose
            // the same source or leave one new source unused.
            lock (_runCancellationLock)
            {
                if (_runCancellationSource != null)
                {
                    // Cancel can throw exceptions raised by registered callbacks; they are
                    // swallowed so the old source is still disposed and replaced.
                    try { _runCancellationSource.Cancel(); }
                    catch { }
                    _runCancellationSource.Dispose();
                }
                _runCancellationSource = new CancellationTokenSource();
            }
        }
        #endregion
    }
}
