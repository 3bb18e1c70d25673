/*
 * Holds the shared static state and nested helper types for a Windows Forms partial class that
 * matches supplier products to marketplace categories and attributes with AI and embedding calls.
 * Static regexes and stop-word sets work on ASCII-folded, lowercase Turkish text. They flag
 * boilerplate, light-colour and body-colour phrases, labelled fields and numeric ranges. Static
 * caches are each paired with their own lock object or single-permit semaphore. ProductPerfStats,
 * AiTurnLease, CategoryCatalogScanBudget and DynamicProductGate track per-product cost and
 * concurrency. The plain record types carry product, variant, attribute, match and store data, and
 * StoreProductSnapshot indexes marketplace states by barcode and stock code.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks; // Async görevler için
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using OpenAI.Chat;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// The pattern has no anchors, so one hit anywhere in the text is enough. The character
        /// classes accept both the Turkish letter and its ASCII form: "de[gğ]i[sş]im" matches both
        /// "değişim" and "degisim". A lone "@" also counts as a hit, so any e-mail-like fragment
        /// matches.
        /// </summary>
        private static readonly Regex _descriptionBoilerplatePattern = new Regex(
            @"kargo|teslimat|teslim s[uü]re|iade|de[gğ]i[sş]im|garanti|taksit|kap[iı]da [oö]deme|havale|eft|kredi kart|fatura|kampanya|indirim|[uü]cretsiz|stokta|stok kodu|sipari[sş]|whatsapp|ileti[sş]im|m[uü][sş]teri hizmet|hafta i[cç]i|mesai|ayn[iı] g[uü]n|sonraki g[uü]n|s[oö]zle[sş]me|ko[sş]ullar|tel:|e-posta|@",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Guards the lexical index state that follows, so readers and rebuilders of that index
        /// don't interleave.
        /// </summary>
        private static readonly object _lexicalIndexLock = new object();
        /// <summary>
        /// Starts at -1, which no real category count can equal, so the first comparison against
        /// any actual count differs.
        /// </summary>
        private static int _lexicalIndexCategoryCount = -1;
        /// <summary>
        /// The entries are ASCII-folded lowercase forms ("urun", "icin") compared ordinally, so
        /// tokens must be folded and lowercased before lookup. "Ürün" or "URUN" would not be found.
        /// </summary>
        private static readonly HashSet<string> _lexicalStopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "ve", "ile", "veya", "diger", "digerleri", "urun", "urunu", "urunler", "urunleri",
            "cesitleri", "modelleri", "seti", "set", "tum", "genel", "aksesuar", "aksesuarlari",
            "malzemeleri", "grubu", "tipi", "icin"
        };
        /// <summary>
        /// Gives callers a distinct exception type to catch for AI failures, while keeping the
        /// underlying exception as InnerException.
        /// </summary>
        private sealed class TransientAiException : Exception
        {
            public TransientAiException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Per-product counters that concurrent AI calls update through Interlocked operations.
        /// Only the per-turn queue-wait dictionary needs a lock.
        /// </summary>
        private sealed class ProductPerfStats
        {
            private int _aiCalls;
            private int _embeddingCalls;
            private int _categoryAttempts;
            private int _attributeRounds;
            private int _singleAttributeAsks;
            private long _aiTicks;
            private readonly Dictionary<string, long> _queueWaitByTurn = new Dictionary<string, long>(StringComparer.Ordinal);
            private long _chargedMilliKurus;

            /// <summary>
            /// Stores the charge as an integer in thousandths of a kuruş (TL × 100000), so
            /// concurrent additions stay exact. For example, 0.0123456 TL becomes
            /// Math.Round(1234.56) = 1235 units and reads back as 0.01235 TL. Zero and negative
            /// charges are ignored.
            /// </summary>
            public void AddCharge(double tl)
            {
                if (tl <= 0) return;
                Interlocked.Add(ref _chargedMilliKurus, (long)(Math.Round(tl * 100000d)));
            }

            public double ChargedTl
            {
                // Converts the integer unit count back to lira with the same 100000 factor used in
                // AddCharge.
                get { return Interlocked.Read(ref _chargedMilliKurus) / 100000d; }
            }

            /// <summary>
            /// Every call increments the total. Embedding calls are also counted in their own
            /// subset, and their elapsed ticks go into the same AI time sum.
            /// </summary>
            public void AddAiCall(TimeSpan elapsed, bool isEmbedding)
            {
                Interlocked.Increment(ref _aiCalls);
                if (isEmbedding) Interlocked.Increment(ref _embeddingCalls);
                Interlocked.Add(ref _aiTicks, elapsed.Ticks);
            }

            /// <summary>
            /// Keeps only the largest wait reported for each turn, not a sum. Reports of 300 ms and
            /// then 200 ms for turn "A" leave 300, which the total counts once. Blank turn ids
            /// share the "BILETSIZ" bucket, and non-positive waits are dropped.
            /// </summary>
            public void ReportQueueWaitMs(string turnId, long milliseconds)
            {
                if (milliseconds <= 0) return;
                string key = string.IsNullOrWhiteSpace(turnId) ? "BILETSIZ" : turnId;
                lock (_queueWaitByTurn)
                {
                    long current;
                    if (_queueWaitByTurn.TryGetValue(key, out current) && current >= milliseconds)
                        return;
                    _queueWaitByTurn[key] = milliseconds;
                }
            }

            /// <summary>
            /// Sums the per-turn maxima under the same lock that ReportQueueWaitMs uses, so the
            /// result never sees a half-written entry.
            /// </summary>
            private long TotalQueueWaitMs()
            {
                lock (_queueWaitByTurn)
                {
                    long total = 0;
                    foreach (long v in _queueWaitByTurn.Values) total += v;
                    return total;
                }
            }

            /// <summary>
            /// CompareExchange with 0 and 0 serves as an atomic read: it writes only when the value
            /// is already 0, so the counter never changes.
            /// </summary>
            public int AiCallCount { get { return Interlocked.CompareExchange(ref _aiCalls, 0, 0); } }

            /// <summary>
            /// The cast to long truncates, so 1.9 ms of accumulated AI time reports as 1.
            /// </summary>
            public long AiTotalMilliseconds { get { return (long)TimeSpan.FromTicks(Interlocked.Read(ref _aiTicks)).TotalMilliseconds; } }

            public long AiQueueMilliseconds { get { return TotalQueueWaitMs(); } }

            public void AddCategoryAttempt()
            {
                Interlocked.Increment(ref _categoryAttempts);
            }

            public void AddAttributeRound()
            {
                Interlocked.Increment(ref _attributeRounds);
            }

            public void AddSingleAttributeAsk()
            {
                Interlocked.Increment(ref _singleAttributeAsks);
            }

            /// <summary>
            /// AI time is the sum of individual call durations, so parallel calls can push it above
            /// totalSeconds; both derived values are clamped at zero. Example: total 10 s, ai 6 s,
            /// queue 2 s gives ai_hesap 4 s and ai_disi 4 s.
            /// </summary>
            public string Describe(double totalSeconds)
            {
                double ai = TimeSpan.FromTicks(Interlocked.Read(ref _aiTicks)).TotalSeconds;
                double queueWait = TotalQueueWaitMs() / 1000d;
                double computeWait = Math.Max(0, ai - queueWait);
                double local = Math.Max(0, totalSeconds - ai);
                return "toplam=" + F(totalSeconds) +
                    " | ai_toplam=" + F(ai) +
                    " | ai_kuyruk=" + F(queueWait) +
                    " | ai_hesap=" + F(computeWait) +
                    " | ai_disi=" + F(local) +
                    " | ai_cagri=" + _aiCalls.ToString(CultureInfo.InvariantCulture) +
                    " | embedding=" + _embeddingCalls.ToString(CultureInfo.InvariantCulture) +
                    " | kategori_denemesi=" + _categoryAttempts.ToString(CultureInfo.InvariantCulture) +
                    " | ozellik_turu=" + _attributeRounds.ToString(CultureInfo.InvariantCulture) +
                    " | tekil_ozellik_sorusu=" + _singleAttributeAsks.ToString(CultureInfo.InvariantCulture) +
                    " | ucret=" + ChargedTl.ToString("0.####", CultureInfo.InvariantCulture) + "TL";
            }

            /// <summary>
            /// Formats with one decimal and the invariant culture so the log always uses a dot,
            /// e.g. 3.25 becomes "3.3sn" or "3.2sn" depending on how the double rounds.
            /// </summary>
            private static string F(double seconds)
            {
                return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "sn";
            }
        }

        /// <summary>
        /// Per-product lease for AI work. Gate admits one holder at a time, and the counters and
        /// timestamps record how long and how often it was held.
        /// </summary>
        private sealed class AiTurnLease
        {
            public readonly string ProductCode;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
            public Services.QwenVektorServisi.UrunBiletKutusu VektorKutusu;
            public int ActiveCalls;
            public DateTime HeldSinceUtc;
            public double TotalHeldSeconds;
            public int AcquireCount;
            public int ReleaseCount;
            public CancellationTokenSource IdleCancellation;
            private string _activeTurnId = string.Empty;
            /// <summary>
            /// The setter pushes the id into VektorKutusu, mapping an empty id to null. This
            /// happens only on assignment, so a VektorKutusu attached later gets the id only when
            /// ActiveTurnId is set again.
            /// </summary>
            public string ActiveTurnId
            {
                get { return _activeTurnId; }
                set
                {
                    _activeTurnId = value ?? string.Empty;
                    if (VektorKutusu != null)
                        VektorKutusu.TurnId = _activeTurnId.Length == 0 ? null : _activeTurnId;
                }
            }

            /// <summary>
            /// A blank product code falls back to "GENEL", so ProductCode is never null or
            /// whitespace.
            /// </summary>
            public AiTurnLease(string productCode)
            {
                ProductCode = string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode;
            }
        }

        /// <summary>
        /// Caps category catalog scans at 20 consumptions. No member refills _remaining, so once
        /// spent, every later TryConsume fails for this instance. The depth counter tracks nested
        /// Enter/Exit pairs.
        /// </summary>
        private sealed class CategoryCatalogScanBudget
        {
            private int _used;

            public bool Active { get { return _depth > 0; } }
            public int Used { get { return _used; } }
            public int Remaining { get { return _remaining; } }
            public bool ExhaustionLogged { get; set; }
            private int _depth;
            private int _remaining = 20;

            public void EnterScan() { _depth++; }
            /// <summary>
            /// Does nothing at depth zero, so an unmatched exit cannot drive Active into a
            /// negative-depth state.
            /// </summary>
            public void ExitScan() { if (_depth > 0) _depth--; }

            /// <summary>
            /// Each success spends one unit. The 21st call on a fresh instance returns false and
            /// leaves Used at 20.
            /// </summary>
            public bool TryConsume()
            {
                if (_remaining <= 0) return false;
                _remaining--;
                _used++;
                return true;
            }
        }

        private sealed class RequiredAttributeRule
        {
            public string Pattern;
            public string RuleText;
            public string DefaultValue;
        }

        /// <summary>
        /// Pairs a candidate category with the attribute list fetched for it.
        /// </summary>
        private sealed class UsableCategory
        {
            public CategoryCandidate Category;
            public List<TyCategoryAttribute> Attributes;
        }

        // Önbelleğe alınacak paketi temsil eden yardımcı sınıf
        private sealed class CachedCategoryCatalog
        {
            public Dictionary<long, CategoryCatalogItem> Items;
            public double AgeHours;
        }

        /// <summary>
        /// Flat node record: the tree is rebuilt by following ParentId links, and IsLeaf marks
        /// nodes with no children.
        /// </summary>
        private sealed class TrendyolCategoryNode
        {
            public long Id;
            public string Name;
            public long ParentId;
            public bool IsLeaf;
        }

        // ⚡ Ürün paralelliği sabit üst sınıra kadar dinamiktir:
        // kapılar tek tek açılır ve tek tek geri çekilir.
        private sealed class DynamicProductGate : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            private readonly int _maxAllowed;
            private int _currentAllowed = 1;

            /// <summary>
            /// Values below 1 are raised to 1. The semaphore starts with one free permit, and its
            /// maximum count is the cap, so releases beyond the cap are rejected by SemaphoreSlim.
            /// </summary>
            public DynamicProductGate(int maxAllowed)
            {
                _maxAllowed = Math.Max(1, maxAllowed);
                _semaphore = new SemaphoreSlim(1, _maxAllowed);
            }

            public int CurrentAllowed { get { return Volatile.Read(ref _currentAllowed); } }
            public int MaxAllowed { get { return _maxAllowed; } }

            /// <summary>
            /// Every completed wait must be matched by one Release, or that permit is lost to later
            /// products.
            /// </summary>
            public Task WaitAsync(CancellationToken token)
            {
                return _semaphore.WaitAsync(token);
            }

            public void Release()
            {
                _semaphore.Release();
            }

            /// <summary>
            /// Widens the gate by adding one permit to the semaphore, up to the cap. Example: with
            /// max 4 and current 2, the call raises current to 3 and frees one more slot.
            /// </summary>
            public bool TryGrantOneMore()
            {
                if (Volatile.Read(ref _currentAllowed) >= _maxAllowed)
                    return false;
                Interlocked.Increment(ref _currentAllowed);
                _semaphore.Release();
                return true;
            }

            /// <summary>
            /// Shrinks the gate only by taking a free permit with a zero-timeout Wait. If every
            /// permit is held (for example, current 2 with both slots busy), it returns false
            /// instead of blocking. It never goes below one permit.
            /// </summary>
            public bool TryTakeOneBack()
            {
                if (Volatile.Read(ref _currentAllowed) <= 1)
                    return false;
                if (!_semaphore.Wait(0))
                    return false;
                Interlocked.Decrement(ref _currentAllowed);
                return true;
            }

            public void Dispose()
            {
                _semaphore.Dispose();
            }
        }

        /// <summary>
        /// A wider filter than the lexical stop words, with shop-style and hierarchy words ("shop",
        /// "store", "ana", "alt"), in the same ASCII-folded, ordinal form.
        /// </summary>
        private static readonly HashSet<string> _sourceCategoryStopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "urun", "urunu", "urunler", "urunleri", "diger", "digerleri", "genel", "market",
            "magaza", "kategori", "grup", "grubu", "cesit", "cesitleri", "model", "modelleri",
            "tum", "tumu", "aksesuar", "aksesuarlari", "malzeme", "malzemesi", "malzemeleri",
            "sistem", "sistemleri", "ekipman", "ekipmanlari", "yapi", "shop", "store", "ana", "alt"
        };
        
        // ==========================================
        //  PERFORMANS ÖNBELLEKLERİ (MEMOIZATION - Memory Cache)
        // ==========================================
        private static readonly Dictionary<string, float[]> _sourceCategoryVectorCache = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the source category vector dictionary above, whose keys compare
        /// case-insensitively.
        /// </summary>
        private static readonly object _sourceCategoryVectorLock = new object();
        
        /// <summary>
        /// Remembers a finished category and attribute match so it can be reused. UsageCount
        /// records how often the entry was served.
        /// </summary>
        private sealed class CachedMatchData
        {
            public long CategoryId;
            public string CategoryPath;
            public List<AttributeSelection> Selections;
            public List<VariantMatchRow> Variants;
            public int UsageCount;
        }

        /// <summary>
        /// Matches light-colour phrases in ASCII-folded text, with an optional "renk sicakligi"
        /// label and an optional Kelvin value first. Example: "3000 k sicak beyaz" matches as "3000
        /// k" followed by "sicak" and "beyaz". Unfolded text such as "sıcak" does not match.
        /// </summary>
        private static readonly Regex _lightColorMentionPattern = new Regex(
            "(?:renk\\s*sicakligi\\s*[:\\-]?\\s*)?" +
            "(?:\\d{3,5}\\s*k\\b\\s*)?" +
            "(?:(?:sicak|soguk|ilik|notr|notr\\s+beyaz|dogal|natural|naturel|gun|gunes|ay)\\s*" +
            "(?:beyaz|isik|isigi|isikli|ton|tonu|renk)|" +
            "(?:beyaz|sari|mavi|kirmizi|yesil|turuncu|mor|pembe|amber|gunisigi)" +
            "\\s*(?:isik|isigi|isikli|led\\s*isik|aydinlatma|ton|tonu))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The \b after "k" keeps unit words out: "6500K" and "4000 k" match, but "3000kg" does
        /// not, because "k" is followed by a letter.
        /// </summary>
        private static readonly Regex _colorTemperatureValuePattern = new Regex(
            "\\d{3,5}\\s*k\\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // 📦 Kasa/Gövde/Çerçeve renk kalıpları
        private static readonly Regex _bodyColorAfterLabelPattern = new Regex(
            "(?:kasa|govde|coil|kaplama|iskelet|cerceve)" +
            "\\s*(?:rengi|renk)\\s*[:\\-]?\\s*" +
            "(?<color>[a-z]+(?:\\s+[a-z]+)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Captures one or two words before a body noun. The leftmost match wins, so in "mat siyah
        /// kasa" the color group is "mat siyah". "kasalar" fails because of the trailing \b.
        /// </summary>
        private static readonly Regex _bodyColorBeforeLabelPattern = new Regex(
            "(?<color>[a-z]+(?:\\s+[a-z]+)?)" +
            "\\s+(?:kasa|kasali|kasasi|govde|govdeli|govdesi|cerceve|cerceveli)\\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly object _requiredRuleCacheLock = new object();
        private static readonly Random _onbellekHissiRnd = new Random();

        /// <summary>
        /// Multiline makes ^ and $ work per line. The label is 2 to 40 characters with no colon,
        /// and the value is 1 to 80 characters. "Malzeme : Pamuk" gives label "Malzeme" and value
        /// "Pamuk". A value longer than 80 characters makes the whole line fail, and a colon inside
        /// the value is kept, e.g. "Ebat: 10:20".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _labeledFieldPattern =
            new System.Text.RegularExpressions.Regex(@"^\s*(?<etiket>[^:\r\n]{2,40}?)\s*:\s*(?<deger>[^\r\n]{1,80}?)\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Accepts dot or comma decimals and a hyphen, en dash or em dash between the bounds, so
        /// "1,5 – 2,5" gives alt "1,5" and ust "2,5".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rangeOptionPattern =
            new System.Text.RegularExpressions.Regex(@"(?<alt>\d+(?:[.,]\d+)?)\s*[-–—]\s*(?<ust>\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex _singleNumberPattern =
            new System.Text.RegularExpressions.Regex(@"(?<sayi>\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Keys and alternates are ASCII-folded lowercase labels, looked up case-insensitively.
        /// Each key lists other labels that can stand for the same field.
        /// </summary>
        private static readonly Dictionary<string, string[]> _labelSynonyms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"malzeme", new string[] {"materyal", "dis materyal", "kumas tipi"}},
            {"taban meteryali", new string[] {"alt taban materyali", "taban materyali"}},
            {"taban materyali", new string[] {"alt taban materyali"}},
            {"ic materyali", new string[] {"ic astar ic taban materyali", "astar materyali"}},
            {"urun olculeri", new string[] {"boyut ebat", "olculer"}},
            {"agirlik", new string[] {"urun agirligi"}}
        };
        /// <summary>
        /// Static, so every form instance shares one client built by CreateHttpClient.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = CreateHttpClient();

        // Tek bir yerden aynı katalogu kullanmak için küçük bir kilit.
        private static readonly object _categoryCatalogLock = new object();

        private static readonly object _fastCategoryDecisionLock = new object();

        /// <summary>
        /// Maps a lookup key, compared case-insensitively, to a chosen category id. Reads and
        /// writes go through _fastCategoryDecisionLock.
        /// </summary>
        private static readonly Dictionary<string, long> _fastCategoryDecisionCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        private static readonly object _qwenCategoryVectorCacheLock = new object();

        /// <summary>
        /// A single-permit SemaphoreSlim is used here because it can be awaited. A C# lock cannot
        /// be held across an await.
        /// </summary>
        private static readonly SemaphoreSlim _versionWriteGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Same single-permit pattern, letting only one task at a time build the Qwen category
        /// vectors.
        /// </summary>
        private static readonly SemaphoreSlim _qwenCategoryVectorBuildGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Guards _variantMemoryCache, declared below.
        /// </summary>
        private static readonly object _variantMemoryCacheLock = new object();

        // Belleğe alınmış özellik desenleri (Ürün + Kategori bazlı)
        private static readonly Dictionary<string, List<AttributeSelection>> _variantMemoryCache = new Dictionary<string, List<AttributeSelection>>(StringComparer.OrdinalIgnoreCase);

        // 🖼️ Görsel gerektiren özellikler
        private static readonly object _gorselOzellikKilidi = new object();

        /// <summary>
        /// Ordinal set of ASCII-folded attribute names, seeded with one entry. _gorselOzellikKilidi
        /// guards it.
        /// </summary>
        private static readonly HashSet<string> _ogrenilenGorselOzellikleri = new HashSet<string>(StringComparer.Ordinal)
        {
            @"enerji ve besin degerleri"
        };

        /// <summary>
        /// DateTime.MinValue means the set has not been refreshed yet, so any real timestamp
        /// compares newer.
        /// </summary>
        private static DateTime _gorselOzellikOkunma = DateTime.MinValue;

        /// <summary>
        /// The lazy group takes the shortest name between "linki gerektiren " and " özellik
        /// bilgisi". The class [öÖoO] accepts the Turkish or ASCII first letter, so "...linki
        /// gerektiren Enerji ve Besin Degerleri özellik bilgisi" captures "Enerji ve Besin
        /// Degerleri".
        /// </summary>
        private static readonly Regex GorselLinkiRedi = new Regex(
            @"linki gerektiren (.+?) [öÖoO]zellik bilgisi",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Ordinal map from a key to a text and timestamp pair.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, DateTime>> _magazaDuzeyiEngel =
            new Dictionary<string, Tuple<string, DateTime>>(StringComparer.Ordinal);

        private static readonly object _urunMarkaKilidi = new object();
        /// <summary>
        /// MinValue marks "never read", the same convention as _gorselOzellikOkunma.
        /// </summary>
        private static DateTime _urunMarkaOkunma = DateTime.MinValue;

        /// <summary>
        /// Collects one product's detailed log lines. Writers must lock DetailedLogSync before
        /// touching DetailedLogEntries.
        /// </summary>
        private sealed class ProductLogContext
        {
            public readonly object DetailedLogSync = new object();
            public readonly List<DetailedLogEntry> DetailedLogEntries = new List<DetailedLogEntry>();
            public int ProductId { get; set; }
            public string Supplier { get; set; }
            public string ProductCode { get; set; }
            public string ProductName { get; set; }
        }

        private sealed class DetailedLogEntry
        {
            public string Message { get; set; }
        }

        /// <summary>
        /// Runs its action when the scope is disposed.
        /// </summary>
        private sealed class ProductLogScope : IDisposable
        {
            private Action _disposeAction;

            public ProductLogScope(Action disposeAction)
            {
                _disposeAction = disposeAction;
            }

            public void Dispose()
            {
                // Exchange clears the field as it reads it, so the action runs at most once even
                // if Dispose is called twice or from two threads.
                Action actionToRun = Interlocked.Exchange(ref _disposeAction, null);
                if (actionToRun != null)
                    actionToRun();
            }
        }

        /// <summary>
        /// Counts how many source rows each filter removed while products were selected.
        /// </summary>
        private sealed class ProductSelectionDiagnostics
        {
            public int Total { get; set; }
            public int EligibleStock { get; set; }
            public int ExcludedByStock { get; set; }
            public int ExcludedByExistingMatch { get; set; }
            public int UnmatchedCandidates { get; set; }
            public int DuplicateProductCodeRows { get; set; }
        }

        private sealed class AiQueueUiState
        {
            public string Status { get; set; }
            public int Position { get; set; }
        }

        /// <summary>
        /// Display row for a supplier list.
        /// </summary>
        private sealed class TedarikciSatiri
        {
            public string Ad;
            public int Adet;
            public override string ToString()
            {
                // "N0" uses the current culture's group separator, so 1234 shows as "1.234" under
                // a Turkish culture.
                return Ad + "   (" + Adet.ToString("N0") + " stoklu ürün)";
            }
        }

        private sealed class CategoryCatalogItem
        {
            public string FullPath { get; set; }
        }

        /// <summary>
        /// Keeps a vector together with the path and source hash it was computed with.
        /// </summary>
        private sealed class QwenVectorCacheItem
        {
            public string FullPath { get; set; }
            public string SourceHash { get; set; }
            public float[] Vector { get; set; }
        }

        private sealed class CategoryCandidate
        {
            public long CategoryId { get; set; }
            public string FullPath { get; set; }
            public int VectorRank { get; set; }
            public double Score { get; set; }
            public double ProductScore { get; set; }
            public double SourceCategoryScore { get; set; }
            public int Confidence { get; set; }
        }

        /// <summary>
        /// Prices, stock, desi and dimensions are kept as raw strings, so callers parse them.
        /// CachedEmbedding and CachedEmbeddingHash hold a computed vector and a hash next to it.
        /// </summary>
        private sealed class ProductRecord
        {
            public int UrunId { get; set; }
            public string KaynakAdi { get; set; }
            public string UrunKodu { get; set; }
            public string UrunAdi { get; set; }
            public string Aciklama { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
            public string KdvOrani { get; set; }
            public string Fiyat { get; set; }
            public string PiyasaFiyati { get; set; }
            public string Stok { get; set; }
            public string Desi { get; set; }
            public string Renk { get; set; }
            public string Beden { get; set; }
            public string En { get; set; }
            public string Boy { get; set; }
            public string Yukseklik { get; set; }
            public string WebEvidence { get; set; }
            public bool WebResearchAttempted { get; set; }
            public JObject CategoryFingerprint { get; set; }
            public bool CategoryFingerprintAttempted { get; set; }
            public int InStockVariantCount { get; set; }
            public List<string> SkippedVariantSummaries { get; set; }
            public List<string> Images { get; set; }
            public HashSet<string> UnansweredAttributeAsks { get; set; }
            public float[] CachedEmbedding { get; set; }
            public string CachedEmbeddingHash { get; set; }

            /// <summary>
            /// Initialises every collection so a new record never exposes a null list or set. The
            /// two Attempted flags start false.
            /// </summary>
            public ProductRecord()
            {
                WebEvidence = string.Empty;
                WebResearchAttempted = false;
                CategoryFingerprint = null;
                CategoryFingerprintAttempted = false;
                InStockVariantCount = 0;
                SkippedVariantSummaries = new List<string>();
                Images = new List<string>();
                UnansweredAttributeAsks = new HashSet<string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// One supplier variant with up to two header/value pairs, such as colour and size, plus
        /// its own stock, price and images.
        /// </summary>
        private sealed class ProductVariantSource
        {
            public string Barcode { get; set; }
            public string Header1 { get; set; }
            public string Value1 { get; set; }
            public string Header2 { get; set; }
            public string Value2 { get; set; }
            public int Stock { get; set; }
            public string Price { get; set; }
            public List<string> Images { get; set; }

            public ProductVariantSource()
            {
                Images = new List<string>();
            }
        }

        private sealed class TyAttributeValue
        {
            public long Id { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Values starts empty rather than null, so callers can enumerate it without a null check.
        /// </summary>
        private sealed class TyCategoryAttribute
        {
            public long AttributeId { get; set; }
            public string AttributeName { get; set; }
            public bool Required { get; set; }
            public bool AllowCustom { get; set; }
            public bool AllowMultiple { get; set; }
            public bool Slicer { get; set; }
            public bool Varianter { get; set; }
            public List<TyAttributeValue> Values { get; set; }

            public TyCategoryAttribute()
            {
                Values = new List<TyAttributeValue>();
            }
        }

        /// <summary>
        /// The chosen value for one attribute: ValueId for a listed value, or CustomValue text.
        /// </summary>
        private sealed class AttributeSelection
        {
            public long AttributeId { get; set; }
            public string AttributeName { get; set; }
            public bool Required { get; set; }
            public bool AllowCustom { get; set; }
            public bool Slicer { get; set; }
            public bool Varianter { get; set; }
            public long? ValueId { get; set; }
            public string ValueName { get; set; }
            public string CustomValue { get; set; }
        }

        /// <summary>
        /// Slot1 and Slot2 hold the selections made for the variant's two source values.
        /// </summary>
        private sealed class VariantMatchRow
        {
            public string Barcode { get; set; }
            public string SourceValue1 { get; set; }
            public string SourceValue2 { get; set; }
            public AttributeSelection Slot1 { get; set; }
            public AttributeSelection Slot2 { get; set; }
        }

        private sealed class MatchHeader
        {
            public long Id { get; set; }
            public string Supplier { get; set; }
            public string ProductCode { get; set; }
            public int Version { get; set; }
            public long CategoryId { get; set; }
            public string CategoryPath { get; set; }
            public bool Active { get; set; }
            public string HealingStoreId { get; set; }
            public string HealingReason { get; set; }
            public string Status { get; set; }
            public string OriginCode { get; set; }
            public bool OriginVerified { get; set; }
            public string OverrideTitle { get; set; }
            public string OverrideDescription { get; set; }
        }

        private sealed class TrendyolStoreInfo
        {
            public string MagazaAdi { get; set; }
            public string MagazaId { get; set; }
            public string ApiKey { get; set; }
            public string ApiSecretKey { get; set; }
            public string MagazaDisplay { get; set; }
            public bool? IsApiActive { get; set; }

            /// <summary>
            /// A null IsApiActive means the check has not finished, so the label shows the pending
            /// marker instead of active or passive.
            /// </summary>
            public string ArayuzGosterimi
            {
                get
                {
                    if (!IsApiActive.HasValue)
                        return "⏳ [KONTROL...] " + MagazaDisplay;
                    if (IsApiActive.Value)
                        return "✔\uFE0F [AKTİF] " + MagazaDisplay;
                    return "❌ [PASİF] " + MagazaDisplay;
                }
            }
        }

        private sealed class MarketplaceProductState
        {
            public string Barcode { get; set; }
            public string StockCode { get; set; }
            public string ProductMainId { get; set; }
            public string ContentId { get; set; }
            public string Status { get; set; }
            public bool OnSale { get; set; }
            public long BrandId { get; set; }
            public long CategoryId { get; set; }
            public string RejectInfo { get; set; }

            /// <summary>
            /// This is a case-insensitive prefix test, so "approved" and "APPROVED_X" both count. A
            /// null status is never approved.
            /// </summary>
            public bool IsApproved
            {
                get { return Status != null && Status.StartsWith("approved", StringComparison.OrdinalIgnoreCase); }
            }

            public bool IsPending
            {
                get
                {
                    // Underscores and hyphens are removed first, so "PENDING_APPROVAL" and
                    // "pending-approval" both become "PENDINGAPPROVAL". That equals
                    // "pendingApproval" when case is ignored.
                    string normalized = (Status ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
                    return string.Equals(normalized, "pendingApproval", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalized, "pending", StringComparison.OrdinalIgnoreCase);
                }
            }

            public bool IsRejected
            {
                get
                {
                    // The same removal of underscores and hyphens applies, so "REJECTED" and
                    // "re-jected" both count as rejected, and null never does.
                    return string.Equals((Status ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty), "rejected", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Two case-insensitive indexes over the same marketplace states, so a product can be found
        /// by barcode or by stock code.
        /// </summary>
        private sealed class StoreProductSnapshot
        {
            public Dictionary<string, MarketplaceProductState> ByBarcode { get; private set; }
            public Dictionary<string, MarketplaceProductState> ByStockCode { get; private set; }

            public StoreProductSnapshot()
            {
                ByBarcode = new Dictionary<string, MarketplaceProductState>(StringComparer.OrdinalIgnoreCase);
                ByStockCode = new Dictionary<string, MarketplaceProductState>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Keys are trimmed. An existing approved entry can be replaced only by another
            /// approved state; any other entry is overwritten. Example: approved then rejected
            /// keeps the approved one, and rejected then approved ends approved. A null state is
            /// ignored, and a blank code skips only that index.
            /// </summary>
            public void Add(MarketplaceProductState state)
            {
                if (state == null)
                    return;

                if (!string.IsNullOrWhiteSpace(state.Barcode))
                {
                    string barcode = state.Barcode.Trim();
                    MarketplaceProductState existing;
                    if (!ByBarcode.TryGetValue(barcode, out existing) || existing == null || !existing.IsApproved || state.IsApproved)
                        ByBarcode[barcode] = state;
                }

                if (!string.IsNullOrWhiteSpace(state.StockCode))
                {
                    string stockCode = state.StockCode.Trim();
                    MarketplaceProductState existing;
                    if (!ByStockCode.TryGetValue(stockCode, out existing) || existing == null || !existing.IsApproved || state.IsApproved)
                        ByStockCode[stockCode] = state;
                }
            }

            /// <summary>
            /// The barcode index is checked first, so if a code appears in both indexes the barcode
            /// entry wins. A blank code returns null without any lookup.
            /// </summary>
            public MarketplaceProductState Find(string finalCode)
            {
                if (string.IsNullOrWhiteSpace(finalCode))
                    return null;

                MarketplaceProductState state;
                if (ByBarcode.TryGetValue(finalCode.Trim(), out state))
                    return state;
                if (ByStockCode.TryGetValue(finalCode.Trim(), out state))
                    return state;
                return null;
            }
        }

        private sealed class KodDegistirAyar
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleBarkodTipi { get; set; }
            public string VaryantBarkodDegistir { get; set; }
        }

        /// <summary>
        /// One queued marketplace operation, with the product, its match header, the barcode and
        /// the JSON payload to send.
        /// </summary>
        private sealed class PendingSendItem
        {
            public string Operation { get; set; }
            public ProductRecord Product { get; set; }
            public MatchHeader Match { get; set; }
            public string Barcode { get; set; }
            public JObject Payload { get; set; }
        }

        private sealed partial class TrendyolPendingProductBatch
        {
            /// <summary>
            /// The store whose credentials the batch is sent with.
            /// </summary>
            public TrendyolStoreInfo Store { get; set; }
            public string Supplier { get; set; }
        }
    }
}
