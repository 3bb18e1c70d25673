/*
 * Plans a batch of new product photos from a product's existing images by asking an AI service,
 * through one JSON proxy endpoint, to classify each image, read the text printed on the product
 * and suggest settings. PlanlaAsync drives the flow: it analyses up to six image addresses in
 * parallel under a semaphore, then reads product text on the best candidates while scene
 * suggestions are fetched, and passes everything to PlanYap. PlanYap picks source images, pairs
 * them with scenes in rotation and writes the instruction for each output image. Regex and length
 * filters drop model answers that break the prompt rules, and local keyword scenes stand in when
 * no AI scene survives. UrunKarsilastirAsync and KontrolEtAsync check generated photos afterwards.
 * Calls made without GlobalSettings.Token return null, an empty list or an error-marked result
 * instead of reaching the service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Seçilen ürünlerin resimlerini yapay zekâyla denetler ve üretilecek yeni resimlerin girdilerini kurar.
    /// </summary>
    public static class TopluUretimPlanlayici
    {
        /// <summary>
        /// One client is shared by every proxy call; it is created through YeniHttp so the TLS flag
        /// is set before the first request goes out.
        /// </summary>
        private static readonly HttpClient _http = YeniHttp();
        /// <summary>
        /// Every request in this class is posted to this single endpoint; the envelope's islem_tipi
        /// field tells the service which task is meant.
        /// </summary>
        private const string ProxyUrl = "https://ai.resim-servisi.example/v1/proxy";
        /// <summary>
        /// islem_tipi sent with the analysis, text-reading, comparison and check calls.
        /// </summary>
        private const string IslemTipi = "RESIM_ANALIZ";
        /// <summary>
        /// Fixed seed which, together with temperature 0, asks the service for repeatable answers;
        /// the comparison call uses Seed + 2.
        /// </summary>
        private const int Seed = 20261011;
        /// <summary>
        /// Only the first six unique http(s) addresses are analysed; any later images play no part
        /// in planning.
        /// </summary>
        private const int AzamiAnaliz = 6;

        /// <summary>true ise kontrol uyarıları da resmi reddeder; false ise yalnız uyarı olarak kalır.</summary>
        public static bool EkKontrollerReddeder = false;

        /// <summary>
        /// Used by UrunKarsilastirAsync to drop reported differences about background, decor,
        /// light, shadow, scene, surface, framing or angle, since the comparison prompt allows
        /// those to change. Both Turkish-letter and ASCII spellings are listed.
        /// </summary>
        private static readonly Regex SahneFarki = new Regex(
            @"arka\s*plan|dekor|ışı[kğ]|isik|gölge|golge|sahne|zemin|yüzey|yuzey|kadraj|bakış açısı|açısı",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches the preview watermark wording so KontrolEtAsync does not count it as text on the
        /// background.
        /// </summary>
        private static readonly Regex Filigran = new Regex(@"[oö]n[iİı]zleme|pazar\s*api", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// An English setting must start with one of these placement words or SahneDenetle rejects
        /// it; "On a kitchen counter..." passes, "A cozy kitchen..." does not.
        /// </summary>
        private static readonly Regex OnEk = new Regex(
            @"^(on|in|inside|against|beside|next to|near|at|under|underneath|atop|above|along|among|between|by|hanging|mounted|resting|placed|leaning|standing|lying|set|outdoors|outside|indoors)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Words describing the product's own state; a setting containing any of them is rejected
        /// because the scene prompt forbids mentioning it.
        /// </summary>
        private static readonly Regex UrunHali = new Regex(
            @"\b(open|opened|unfolded|folded|closed|switched|plugged|filled|wrapped|unboxed|assembled|disassembled|turned on|lit up)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Forbidden content for settings and surfaces: people, body parts, animals, logos, text,
        /// signs, shops and collections.
        /// </summary>
        private static readonly Regex YasakSahne = new Regex(
            @"\b(person|persons|people|man|men|woman|women|girl|girls|boy|boys|baby|babies|toddler|hand|hands|finger|fingers|human|face|faces|holding|wearing|worn|dog|dogs|cat|cats|pet|pets|animal|animals|logo|logos|brand|branded|text|caption|watermark|lettering|sign|signs|label|labels|poster|posters|store|stores|shop|shops|showroom|retail|collection|collections)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Child-room phrases are replaced with "room" before the Cocuk test, so "on a kids'
        /// playroom rug" survives while "beside a child" is rejected.
        /// </summary>
        private static readonly Regex CocukOdasi = new Regex(
            @"\b(child|children|kid|kids)('s|s'|')?\s+(room|bedroom|playroom|nursery|play area|desk|table|rug)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Any remaining child word rejects the setting.
        /// </summary>
        private static readonly Regex Cocuk = new Regex(@"\b(child|children|kid|kids)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Words hinting at other products or accessories; settings and surfaces containing one are
        /// rejected.
        /// </summary>
        private static readonly Regex IliskiliUrun = new Regex(
            @"\b(other|another|accessory|accessories|gadget|gadgets|product|products|equipment|gear|supplies)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rejects plain white studio settings such as "pure white backdrop" or "white background",
        /// which the scene prompt forbids.
        /// </summary>
        private static readonly Regex BeyazStudyo = new Regex(
            @"\b(plain|pure|clean|seamless)\s+white\b|\bwhite\s+(studio|backdrop|background)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Strips a leading chain of placement words from a surface, e.g. "resting on a light oak
        /// tabletop" becomes "a light oak tabletop", because YakinDuzenleTalimati puts "a tight
        /// close-up of" in front of it.
        /// </summary>
        private static readonly Regex YuzeyOnEki = new Regex(
            @"^((on|in|into|against|onto|mounted on|recessed into|resting on|standing on)\s+)+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// System prompt for AnalizEtAsync. Its keys map onto ResimAnalizi fields, and the
        /// lowercase values it lists (sade, vitrin, yok, az, cok and so on) are the exact strings
        /// the source filters and Puan compare against.
        /// </summary>
        private const string Sistem = "You analyse ONE photo of an e-commerce product to decide whether it can be used as the source for creating NEW product photos. You also get the product name. Reply with JSON only:\n" +
            "{\"urun_gorunuyor\": true or false, \"tur\": \"sade|vitrin|yasam|bilgi|olcu|kolaj|ambalaj|diger\", \"urun_tam\": true or false, \"urun_orani\": 0-100, \"yazi\": \"yok|az|cok\", " +
            "\"logo\": true or false, \"kisi\": true or false, \"parca\": number, \"fon\": \"beyaz|duz|ortam\", \"aci\": \"on|yan|ust|capraz|yakin\", \"takim\": true or false, \"baski\": \"yok|kitap|dergi|kutu|poster|kart|diger\", " +
            "\"not\": \"one short English sentence describing what is shown\"}\n" +
            "Definitions:\n" +
            "- urun_gorunuyor: true only if the product named in the product name (the item that is being sold) is itself clearly visible in the photo. False if the photo shows only the thing the product is used on or for, only its result, only its packaging, or a different item (for example only a cored vegetable for a vegetable corer tool, or only a phone for a screen protector).\n" +
            "- tur sade: the product alone on a plain or simple background, without added text or graphics.\n" +
            "- tur vitrin: a nice product presentation but with added headline text, badges or decorations.\n" +
            "- tur yasam: the product in use or in a real-life scene, with people or rich surroundings.\n" +
            "- tur bilgi: an infographic with labels, arrows, callouts, icons or feature texts around the product.\n" +
            "- tur olcu: a size chart or a dimension drawing.\n" +
            "- tur kolaj: several separate pictures combined into one image.\n" +
            "- tur ambalaj: the packaging or box is the main subject.\n" +
            "- urun_tam: true if the product items that ARE shown in this photo are not cut off by the image edges and not hidden behind other things. Judge only the items shown; it does not matter whether every item named in the product name is in this photo.\n" +
            "- urun_orani: roughly how much of the image area the product covers, in percent.\n" +
            "- yazi: text or graphics ADDED on top of the photo (not text printed on the product itself).\n" +
            "- logo: a brand logo or watermark is visible anywhere.\n" +
            "- kisi: a person or a part of a human body is visible.\n" +
            "- parca: how many separate product items are visible (for example a speaker and two microphones is 3).\n" +
            "- takim: true only if the photo shows ONE product set made of several DIFFERENT included items (for example a main item with its accessories, spare parts or carrying case); false for a single item, or for several copies or several views of the same item.\n" +
            "- baski: if the product is a flat printed item whose printed front (picture and text) is the product itself and the photo shows mainly that front, give its kind: kitap (book cover), dergi (magazine), kutu (box front, for example a board game box), poster, kart (cards), diger (other flat printed item); otherwise yok.\n" +
            "Look only at what is really visible; do not guess.";

        /// <summary>
        /// Appended by Birlestir whenever the source analysis has Takim, so regenerated set photos
        /// keep every included item.
        /// </summary>
        public const string SetTalimati = "This product is a set: show all of its items from the reference photo together, the main item and every accessory, spare part or case, with exactly the same number of each. Leave out any small inset pictures, hands or people from the reference photo, and add nothing else.";

        /// <summary>
        /// Prompt for UrunYazilariAsync; the urun/eklenen split is what lets that method keep only
        /// text physically on the product.
        /// </summary>
        private const string YaziSistemi = "You read ONE e-commerce product photo. List every piece of readable text in it and say where each piece is. Reply with JSON only: {\"yazilar\": [{\"metin\": \"the text exactly as written\", \"yer\": \"urun|eklenen\"}]}\n" +
            "- yer urun: the text is physically printed, engraved, embossed or on a sticker on the product's own surface, so it would still be there if you held the real product in your hand (for example the mode names on a toothbrush handle, the label of a bottle, the symbols on a device's buttons).\n" +
            "- yer eklenen: the text was added to the photo afterwards: headlines, feature lists, captions, badges, prices, callouts with arrows or lines, and any text on the background, on banners or on boxes next to the product.\n" +
            "- Write each separate text block as its own item. If there is no readable text, reply {\"yazilar\": []}.";

        /// <summary>
        /// Prompt for UrunKarsilastirAsync; foto_sayisi lets the method discard answers where the
        /// model did not see both photos.
        /// </summary>
        private const string KarsilastirmaSistemi = "You compare two e-commerce product photos. Photo 1 is the seller's original listing photo. It may also contain advertising that is NOT the product: headline text, feature labels, badges, icons, extra small pictures, other views of the product, people, bags, boxes or decor. Photo 2 is a new photo made by an AI that must show the same product. Only the background, scene, decor, light, shadows, size in the frame and viewing angle may differ, and photo 2 may leave out the advertising, the extra pictures and the other views.\n" +
            "Compare only the product itself: the item that is sold, with its own included parts. Report only clear differences a shopper would immediately notice:\n" +
            "- a different color of the product or of one of its parts,\n" +
            "- a different shape, design or model,\n" +
            "- missing or extra parts, or a different number of items (for example 10 balls instead of 6),\n" +
            "- different main text or logo printed on the product itself.\n" +
            "Do not report tiny details that are hard to see, text or pictures that are only in the advertising around the product, cables, the background or the decor.\n" +
            "Reply with JSON only: {\"foto_sayisi\": the number of photos you were given, \"farklar\": [\"each clear difference, in short Turkish\"], \"ayni_urun\": true or false}. ayni_urun is false only if farklar is not empty.";

        /// <summary>
        /// Prompt for KontrolEtAsync; its yazilar, esyalar and olcek keys become the hard rejection
        /// reason and the two warnings there.
        /// </summary>
        private const string KontrolSistemi = "You check ONE new e-commerce product photo. You also get the product name and, when known, its real size. Reply with JSON only:\n" +
            "{\"yazilar\": [{\"metin\": \"the text, or a short description if it is not readable\", \"yer\": \"urun|diger\"}], \"esyalar\": [{\"ad\": \"short English name\", \"iliskili\": true or false}], \"olcek\": \"dogru|buyuk|kucuk|bilinmiyor\", \"not\": \"one short English sentence\"}\n" +
            "- yazilar: every piece of writing, letters, numbers, headlines, labels, signs or text-like marks you can see in the photo. yer urun: printed on the product itself (its body, label, lid, buttons, screen, or its own retail box). yer diger: anywhere else, for example on a wall, a poster, a sign, a shelf label or any object that is not the product, or floating in the background.\n" +
            "- Do not list the repeated diagonal preview watermark that says ONIZLEME NormeRex.\n" +
            "- esyalar: every separate object you can see other than the product itself and the surface it rests on. iliskili true if the object is a second copy of the product, another product of the same kind or category, or an item normally used together with the product (for example toothpaste next to a toothbrush, a racket next to tennis balls, a laptop next to a keyboard); iliskili false for neutral furniture and decor such as a table, a sofa, a rug, a cushion, a plant or a curtain.\n" +
            "- olcek: compare the product with the things around it. dogru if its size looks realistic for its real size, buyuk if it looks much too large, kucuk if it looks much too small, bilinmiyor if there is nothing to compare it with.";

        /// <summary>
        /// Prompt for TurkceyeCevirAsync; the reply must keep the input order because translations
        /// are paired with scenes by index.
        /// </summary>
        private const string CeviriSistemi = "You translate short English descriptions of photo settings into Turkish for a Turkish online seller. Translate each one faithfully as one natural Turkish phrase: keep every place, surface, color, object and light exactly as written, add nothing, leave nothing out and do not mention any product. Keep the same order.\n" +
            "Reply with JSON only: {\"tr\": [\"Turkish translation of setting 1\", \"Turkish translation of setting 2\"]}";

        /// <summary>
        /// islem_tipi shared by the scene suggestion and scene translation calls.
        /// </summary>
        private const string SahneIslemTipi = "RESIM_SAHNE_ONERI";
        /// <summary>
        /// Seed shared by the suggestion, selection and translation calls.
        /// </summary>
        private const int SahneSeed = 20261012;
        /// <summary>
        /// Upper bound on scenes kept from one suggestion reply, applied before selection.
        /// </summary>
        private const int SahneAdedi = 6;

        /// <summary>
        /// Prompt for SahneleriOnerAsync. boyut_cm becomes BoyutCm, yerlesim is passed on to
        /// selection, and each yuzey feeds the close-up instruction; several of its rules are
        /// enforced again by SahneDenetle and YuzeyDenetle.
        /// </summary>
        private const string SahneSistemi = "You plan photo settings for an e-commerce product. You get the product name, category, a short description and a photo of the product. Suggest 6 DIFFERENT realistic settings where this exact product would naturally be used, placed or displayed, so a photographer can shoot it there.\n" +
            "Rules:\n" +
            "- Use ONLY places where this product is really used, kept or carried. Never put it in a room where it would look out of place (for example never a bathroom or a kitchen for a speaker or a selfie stick, never a kitchen for a toothbrush). Good examples: a shower head on a tiled bathroom wall, a frying pan on a kitchen stove, a children's toy on a playroom rug, a phone case on a desk next to a laptop, a garden hose on green grass.\n" +
            "- Order the list from the most natural place for this product to the least natural.\n" +
            "- Each setting must be clearly different from the others: a different place, surface or mood.\n" +
            "- Write only about the place: start with a preposition such as 'On', 'In', 'Against', 'Beside' or 'Mounted on', and describe the surface, the background and the light in 8 to 25 English words.\n" +
            "- Never mention the product itself, its color, or whether it is open, closed, folded, switched on or in use.\n" +
            "- Never include people, hands, body parts, animals, text, logos, brand names or screens showing content.\n" +
            "- Do not include any other product or object that is related to this product, used together with it, or from the same category (for example no toothpaste or razor next to a toothbrush, no racket next to tennis balls, no computer next to a keyboard, no other toys next to a toy). Only neutral decor is allowed, such as furniture, a plant, a plain towel, a cushion or a rug, and it must not touch, hide or change the product.\n" +
            "- Never place the product somewhere that would be impossible, unsafe or nonsensical in real life (for example a baby car seat on a car dashboard, an electric heater in a bathtub, a large appliance on a high shelf).\n" +
            "- Do not suggest store shelves, shop windows, displays or collections where other products of the same kind would be shown.\n" +
            "- Do not suggest a plain white studio background.\n" +
            "- boyut_cm: estimate the real-life length of the product's longest side in centimetres from its name, description and photo.\n" +
            "- yerlesim: how this product sits when it is really in use, in 3 to 8 English words (for example 'recessed into a ceiling', 'standing on a table', 'hanging on a wall', 'lying on a bed'). Every setting must show the product in exactly that position: a ceiling light only in a ceiling, a wall clock only on a wall, a rug only on a floor.\n" +
            "- yuzey: for each setting, the surface the product is mounted on or rests on there, in 3 to 10 English words, such as 'a smooth white plaster ceiling' or 'a light oak tabletop'.\n" +
            "Reply with JSON only: {\"boyut_cm\": number, \"yerlesim\": \"...\", \"sahneler\": [{\"en\": \"the setting in English\", \"yuzey\": \"the surface in English\", \"tr\": \"the same setting in 2 to 5 Turkish words, at most 40 characters\"}]}";

        /// <summary>
        /// islem_tipi for the scene selection call.
        /// </summary>
        private const string SecimIslemTipi = "RESIM_SAHNE_SECIM";
        /// <summary>
        /// Prompt for SahneleriSecAsync; the reply lists 1-based numbers of the settings it keeps,
        /// best first.
        /// </summary>
        private const string SecimSistemi = "You check photo settings planned for an e-commerce product. You get the product name, its category and a numbered list of settings. Remove every setting where this product would look out of place, or where it is not normally used, kept or carried (for example an umbrella in a bathroom, a speaker on a kitchen counter, a toothbrush in a kitchen). Also remove every setting where placing this product would be impossible, unsafe or nonsensical in real life (for example a baby car seat on a car dashboard), every store shelf, shop window or display, and every setting that mentions other products or objects related to this product or used together with it. If you get how the product sits when it is in use, also remove every setting where it could not sit that way (for example a ceiling light on a wall or on a table). Order the remaining settings from the most natural place for this product to the least natural.\nReply with JSON only: {\"sira\": [numbers of the remaining settings, best first]}";

        /// <summary>
        /// Adds the set instruction only when the analysis has Takim; a blank instruction then
        /// becomes the set text alone, and a null one without Takim becomes "".
        /// </summary>
        private static string Birlestir(string talimat, ResimAnalizi k) => k.Takim
            ? (string.IsNullOrWhiteSpace(talimat) ? SetTalimati : talimat + " " + SetTalimati)
            : talimat ?? "";

        /// <summary>
        /// Ürünü olduğu gibi bırakıp yalnız fonu verilen sahneyle değiştirme talimatını kurar.
        /// </summary>
        public static string SahneDuzenleTalimati(string sahneEn, bool eklenmisYaziVar) =>
            "Replace the background with this setting: " + sahneEn.TrimEnd('.') + ". "
            + (eklenmisYaziVar ? "Remove the headline texts, badges and icons that float around the product. " : "")
            + "Keep the product and all of its parts exactly as they are, in the same position, size and angle. Apart from the product, show only the setting itself. Add no people and no hands.";

        /// <summary>
        /// Fonu ürünün durduğu yüzeyin yakın çekimiyle değiştirme talimatını kurar. boyutCm verilmişse ürünün gerçek ölçeği de belirtilir.
        /// </summary>
        public static string YakinDuzenleTalimati(string yuzey, int boyutCm, bool eklenmisYaziVar) =>
            "Replace the background with a tight close-up of " + yuzey.TrimEnd('.') + ", so that only that surface is visible around the product" + (boyutCm > 0 ? ", at the true scale of a " + boyutCm + " cm object" : "") + ". "
            + (eklenmisYaziVar ? "Remove the headline texts, badges and icons that float around the product. " : "")
            + "Keep the product and all of its parts exactly as they are, in the same position, size and angle. Apart from the product, show only that surface. Add no people and no hands.";

        private static HttpClient YeniHttp()
        {
            // ORs TLS 1.2 into the process-wide protocol flags, keeping whatever was already
            // enabled; this setting affects every connection in the process, not just this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Each attempt of each call may take up to 150 seconds, which suits slow image-model
            // replies.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        }

        /// <summary>http(s) ile başlayan, yinelenmeyen resim adreslerini özgün sırayla döndürür. Base64 ve yol bilgisi elenir.</summary>
        public static List<string> AnaResimler(ManuelUrunServisi.ManuelUrun u)
        {
            var sonuc = new List<string>();
            // A null image list is treated as empty.
            foreach (var ham in u.Resimler ?? Array.Empty<string>())
            {
                // Null entries become empty strings and fail the scheme test below.
                var adres = (ham ?? "").Trim();
                // Only absolute http or https addresses are kept, so embedded data and file paths
                // drop out; duplicates differing only in letter case keep the first spelling and
                // its position.
                if ((adres.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    && !sonuc.Contains(adres, StringComparer.OrdinalIgnoreCase))
                    sonuc.Add(adres);
            }
            return sonuc;
        }

        /// <summary>Bir ürünün ana resimlerini denetleyip üretilecek resimlerin girdilerini hesaplar. kapi eşzamanlı yapay zekâ çağrı sayısını sınırlar; verilmezse bu çağrı için ayrı sayılır.</summary>
        public static async Task<UrunPlani> PlanlaAsync(ManuelUrunServisi.ManuelUrun u, int adet, CancellationToken ct, SemaphoreSlim kapi = null)
        {
            // Ordering follows the product's image list, so Sira later refers to this trimmed
            // list.
            var adresler = AnaResimler(u).Take(AzamiAnaliz).ToList();
            // Results go into a slot per address, so the original order survives no matter which
            // call finishes first.
            var analizler = new ResimAnalizi[adresler.Count];
            // A caller's semaphore limits calls across many products; without one a private gate
            // allows two calls at a time for this product.
            var ortak = kapi ?? new SemaphoreSlim(2);
            try
            {
                // Select is lazy; the tasks start when Task.WhenAll enumerates them, each carrying
                // its own index.
                var isler = adresler.Select(async (url, i) =>
                {
                    // Waiting for a slot can be cancelled, which ends the whole plan with an
                    // OperationCanceledException.
                    await ortak.WaitAsync(ct).ConfigureAwait(false);
                    // Release in finally frees the slot even when cancellation is thrown mid-call.
                    try { analizler[i] = await AnalizEtAsync(url, u.UrunAdi, ct).ConfigureAwait(false); }
                    finally { ortak.Release(); }
                    // Sira is the 1-based position in the trimmed address list, used for ordering
                    // ties and in the Gerekce text.
                    analizler[i].Sira = i + 1;
                });
                await Task.WhenAll(isler).ConfigureAwait(false);

                var liste = analizler.ToList();

                // Candidates come back ordered: original photos before AI-made ones, then by Puan,
                // then by position.
                var adaylar = YeniCekimAdaylari(liste);
                // The image shown to the scene model; null when neither a candidate nor a
                // cleanable image exists.
                var ana = AnaKaynak(liste);
                // Runs any AI call under the same gate so the concurrency limit covers text
                // reading and scenes too.
                async Task<T> Sinirli<T>(Func<Task<T>> islem)
                {
                    await ortak.WaitAsync(ct).ConfigureAwait(false);
                    try { return await islem().ConfigureAwait(false); }
                    finally { ortak.Release(); }
                }
                // Reads product text on candidates one at a time, best first, to find text-free
                // images that can be fully regenerated.
                async Task<bool> UrunYazilariniTopla()
                {
                    int serbest = 0, denetlenen = 0;
                    foreach (var a in adaylar)
                    {
                        // Stops once two text-free images are found, or after three checks found
                        // none. E.g. candidates with text, text, text stop after three; empty,
                        // text, text, empty stop after four with two found.
                        if (serbest >= 2 || (serbest == 0 && denetlenen >= 3)) break;
                        a.UrunYazilari = await Sinirli(() => UrunYazilariAsync(a.Url, ct)).ConfigureAwait(false);
                        denetlenen++;
                        // Only an empty list counts as text-free; null means the read failed and
                        // the image stays unconfirmed.
                        if (a.UrunYazilari != null && a.UrunYazilari.Count == 0) serbest++;
                    }
                    // The value is never read; returning Task<bool> only gives the caller
                    // something to await.
                    return true;
                }
                // Started without awaiting, so text reading and the scene request run together,
                // each still waiting for gate slots.
                var yaziIsi = UrunYazilariniTopla();
                // No scene request without a source image; a null list makes PlanYap fall back to
                // the local scene keys.
                var sahneIsi = ana != null ? Sinirli(() => SahneleriOnerAsync(u, ana.Url, ct)) : Task.FromResult<List<SahneOnerisi>>(null);
                await yaziIsi.ConfigureAwait(false);
                var yzSahneler = await sahneIsi.ConfigureAwait(false);

                // PlanYap runs synchronously with the filled analyses; it reads the UrunYazilari
                // set on the candidate objects above.
                return PlanYap(u, liste, adet, yzSahneler);
            }
            finally { if (kapi == null) ortak.Dispose(); }
        }

        /// <summary>Yapay zekâ vekil sunucusuna gönderilecek isteğin zarfını kurar.</summary>
        private static JObject Govde(string islemTipi, string aciklama, string urunKodu, JObject aiPayload) => new JObject
        {
            ["endpoint"] = "chat/completions",
            ["islem_tipi"] = islemTipi,
            ["platform"] = "NormeRex",
            ["urun_kodu"] = urunKodu ?? "",
            ["aciklama"] = aciklama,
            ["referans_id"] = Guid.NewGuid().ToString("N"),
            ["product_turn_id"] = "",
            ["ai_payload"] = aiPayload
        };

        /// <summary>
        /// Posts an envelope built by Govde and returns the model's own reply parsed as a JSON
        /// object. Any failure is thrown, and the calling methods decide how to retry.
        /// </summary>
        private static async Task<JObject> ProxyIcerikAsync(JObject govde, CancellationToken ct)
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl))
            {
                // The token is read on every request, so a changed session applies to the next
                // call.
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                istek.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // The body is parsed before the status check so the service's error message
                    // can be used; a non-JSON body throws here and the callers' catch blocks treat
                    // it like any other failure.
                    var kok = JObject.Parse(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // Success requires a literal JSON true; a missing flag, a string "true" or an
                    // HTTP error status all throw, with message, then detail, then a fixed text as
                    // the exception message.
                    if (!yanit.IsSuccessStatusCode || kok["success"]?.Type != JTokenType.Boolean || !kok["success"].Value<bool>())
                        throw new InvalidOperationException(kok["message"]?.ToString() ?? kok["detail"]?.ToString() ?? "Yapay zekâ isteği reddedildi.");
                    // The model answer is itself a JSON string inside the first choice; when it is
                    // absent an empty object is returned, so callers read every key as null.
                    return JObject.Parse(kok.SelectToken("ai_response.choices[0].message.content")?.ToString() ?? "{}");
                }
            }
        }

        /// <summary>Bir resmi yapay zekâya gösterip üründe yazı, logo, insan ve resim türü bilgisini alır.</summary>
        public static async Task<ResimAnalizi> AnalizEtAsync(string url, string urunAdi, CancellationToken ct)
        {
            // Images whose address contains the fixed upload path tested here are marked as
            // AI-made and are ranked after original photos everywhere.
            var sonuc = new ResimAnalizi { Url = url, YzUretimi = (url ?? "").IndexOf("resim-servisi.example/uploads/resimler/", StringComparison.OrdinalIgnoreCase) >= 0 };

            // Without a session the result carries Hata, which excludes it from every source
            // filter.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
            {
                sonuc.Hata = "Oturum bulunamadı";
                return sonuc;
            }

            // The envelope is built once, so both attempts send the same body including the same
            // referans_id; low image detail is enough for classification.
            var govde = Govde(IslemTipi, "Toplu üretim resim analizi", "", new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 300,
                ["temperature"] = 0,
                ["seed"] = Seed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = Sistem },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = new JArray
                        {
                            new JObject { ["type"] = "text", ["text"] = "Product name: " + (urunAdi ?? "").Trim() + "\nAnalyse this product photo." },
                            new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = url, ["detail"] = "low" } }
                        }
                    }
                }
            });

            // Two attempts with a three-second pause after the first failure; a cancellation
            // requested through ct is rethrown at once rather than counted as a failure.
            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);

                    // Kucuk trims and lowercases, so "Sade " from the model still compares equal
                    // to "sade".
                    sonuc.Tur = Kucuk(json["tur"]);
                    // Boolean fields are true only for a literal JSON true; a missing key or the
                    // string "true" reads as false.
                    sonuc.UrunTam = json["urun_tam"]?.Type == JTokenType.Boolean && json["urun_tam"].Value<bool>();
                    sonuc.UrunOrani = Sayi(json["urun_orani"]);
                    sonuc.Yazi = Kucuk(json["yazi"]);
                    sonuc.Logo = json["logo"]?.Type == JTokenType.Boolean && json["logo"].Value<bool>();
                    sonuc.Kisi = json["kisi"]?.Type == JTokenType.Boolean && json["kisi"].Value<bool>();
                    sonuc.Parca = Sayi(json["parca"]);
                    sonuc.Fon = Kucuk(json["fon"]);
                    sonuc.Aci = Kucuk(json["aci"]);
                    // Takim also needs more than one visible part, e.g. takim true with parca 1 is
                    // stored as false.
                    sonuc.Takim = json["takim"]?.Type == JTokenType.Boolean && json["takim"].Value<bool>() && sonuc.Parca > 1;
                    // The opposite default from the other flags: a missing or non-boolean value
                    // counts as visible, and only an explicit false marks the product as absent.
                    sonuc.UrunGorunuyor = json["urun_gorunuyor"]?.Type != JTokenType.Boolean || json["urun_gorunuyor"].Value<bool>();
                    sonuc.Baski = Kucuk(json["baski"]);
                    sonuc.Not = (json["not"]?.ToString() ?? "").Trim();
                    // Clears the error left by a failed first attempt.
                    sonuc.Hata = null;
                    return sonuc;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // The latest error message is kept; after two failures the result is returned
                    // with Hata set.
                    sonuc.Hata = ex.Message;
                    if (girisim == 1) await Task.Delay(3000, ct).ConfigureAwait(false);
                }
            }
            return sonuc;
        }

        /// <summary>Fotoğrafta ürünün kendi üzerindeki yazıları döndürür; sonradan eklenmiş yazılar elenir. Yapay zekâ okuyamazsa null döner.</summary>
        public static async Task<List<string>> UrunYazilariAsync(string url, CancellationToken ct)
        {
            // null means "not checked", which callers keep apart from an empty list meaning "no
            // product text".
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                return null;

            // High image detail so small print on the product is readable.
            var govde = Govde(IslemTipi, "Toplu üretim ürün yazısı analizi", "", new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 500,
                ["temperature"] = 0,
                ["seed"] = Seed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = YaziSistemi },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = new JArray
                        {
                            new JObject { ["type"] = "text", ["text"] = "List the readable texts in this product photo." },
                            new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = url, ["detail"] = "high" } }
                        }
                    }
                }
            });

            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    var urun = new List<string>();
                    var eklenen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var y in json["yazilar"] as JArray ?? new JArray())
                    {
                        // Splitting with a null separator splits on any whitespace, so line breaks
                        // and runs of spaces become single spaces.
                        var metin = string.Join(" ", (y["metin"]?.ToString() ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        // Fragments with fewer than two letters or digits, such as "-" or "x", are
                        // ignored.
                        if (metin.Count(char.IsLetterOrDigit) < 2) continue;
                        // Any place other than "urun", including a missing one, counts as added
                        // text.
                        if (Kucuk(y["yer"]) == "urun") urun.Add(metin);
                        else eklenen.Add(metin);
                    }
                    // Product text also reported as added text is dropped, duplicates are removed
                    // ignoring case, and at most ten entries are kept.
                    var sonuc = new List<string>();
                    foreach (var y in urun)
                        if (!eklenen.Contains(y) && !sonuc.Contains(y, StringComparer.OrdinalIgnoreCase) && sonuc.Count < 10)
                            sonuc.Add(y);
                    return sonuc;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { if (girisim == 1) await Task.Delay(3000, ct).ConfigureAwait(false); }
            }
            // Both attempts failed, so the caller treats the image as not checked.
            return null;
        }

        /// <summary>
        /// Yeni üretilen resmi aslıyla karşılaştırır: yalnızca ürünün kendisindeki fark — renk, şekil, eksik parça, yazı — sayılır. Fonun bire bir aynı kalması istenmez. Yapay zekâ karşılaştıramazsa null döner.
        /// </summary>
        public static async Task<KarsilastirmaSonucu> UrunKarsilastirAsync(string kaynakUrl, string yeniResim, CancellationToken ct)
        {
            var kaynak = (kaynakUrl ?? "").Trim();
            // A blank new image or a source that is not an absolute http(s) address yields null
            // without calling the service.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token) || string.IsNullOrWhiteSpace(yeniResim)
                || (!kaynak.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !kaynak.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return null;

            // Two high-detail images in one message, the original first, matching the numbering
            // the prompt relies on.
            var govde = Govde(IslemTipi, "Resim ürün karşılaştırması", "", new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 500,
                ["temperature"] = 0,
                ["seed"] = Seed + 2,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = KarsilastirmaSistemi },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = new JArray
                        {
                            new JObject { ["type"] = "text", ["text"] = "Photo 1 is the original, photo 2 is the new AI photo. Compare the product." },
                            new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = kaynak, ["detail"] = "high" } },
                            new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = yeniResim, ["detail"] = "high" } }
                        }
                    }
                }
            });

            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    // An answer that does not confirm two photos or lacks a boolean verdict
                    // returns null at once, without the second attempt.
                    if (Sayi(json["foto_sayisi"]) != 2 || json["ayni_urun"]?.Type != JTokenType.Boolean)
                        return null; // Model iki resmi birden görmediyse karar verilmez.
                    var sonuc = new KarsilastirmaSonucu { Ayni = json["ayni_urun"].Value<bool>() };
                    foreach (var f in json["farklar"] as JArray ?? new JArray())
                    {
                        // Whitespace is collapsed so each difference is a single line.
                        var kisa = Regex.Replace(f?.ToString() ?? "", @"\s+", " ").Trim();
                        // Keeps differences with at least three letters that do not speak about
                        // the scene, at most four.
                        if (kisa.Count(char.IsLetter) >= 3 && !SahneFarki.IsMatch(kisa) && sonuc.Farklar.Count < 4)
                            sonuc.Farklar.Add(kisa.TrimEnd('.'));
                    }
                    // When every reported difference was filtered out, the verdict flips to same;
                    // e.g. ayni_urun false with only "arka plan farklı" ends as Ayni true.
                    if (!sonuc.Ayni && sonuc.Farklar.Count == 0) sonuc.Ayni = true;
                    return sonuc;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { if (girisim == 1) await Task.Delay(3000, ct).ConfigureAwait(false); }
            }
            // Null after two failed attempts tells the caller no decision was made.
            return null;
        }

        /// <summary>
        /// Üretilen resmi denetler: fonda yazı varsa resim reddedilir; ilişkili eşya (aynı ürünün başka kopyası, birlikte kullanılan eşya) ve çok büyük ya da çok küçük görünen ürün yalnız uyarı olur. Yapay zekâ okuyamazsa null döner.
        /// </summary>
        public static async Task<KontrolSonucu> KontrolEtAsync(string yeniResim, string urunAdi, CancellationToken ct, int boyutCm = 0)
        {
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return null;
            // The size line is sent only when a size is known, e.g. boyutCm 30 adds "Real size:
            // about 30 cm on its longest side".
            string istek = "Product name: " + (urunAdi ?? "").Trim() + "\n" + (boyutCm > 0 ? "Real size: about " + boyutCm + " cm on its longest side\n" : "") + "Check this photo.";
            var govde = Govde(IslemTipi, "Toplu üretim resim kontrolü", "", new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 700,
                ["temperature"] = 0,
                ["seed"] = Seed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = KontrolSistemi },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = new JArray
                        {
                            new JObject { ["type"] = "text", ["text"] = istek },
                            new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = yeniResim, ["detail"] = "high" } }
                        }
                    }
                }
            });
            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    var sonuc = new KontrolSonucu { Not = (json["not"]?.ToString() ?? "").Trim() };
                    var katiNedenler = new List<string>();
                    // Collects text whose place is not "urun", has at least two letters or digits
                    // and is not the preview watermark; any such text fails the image.
                    var urunYazilari = (json["yazilar"] as JArray ?? new JArray())
                        .Where(y => Kucuk(y["yer"]) != "urun" && (y["metin"]?.ToString() ?? "").Count(char.IsLetterOrDigit) >= 2 && !Filigran.IsMatch(y["metin"]?.ToString() ?? ""))
                        .Select(y => y["metin"].ToString().Trim())
                        .ToList();
                    // The reason lists at most three texts, e.g. "fonda yazı (SALE, 50%, NEW)".
                    if (urunYazilari.Count > 0)
                        katiNedenler.Add("fonda yazı (" + string.Join(", ", urunYazilari.Take(3)) + ")");
                    // Objects flagged as related with a name of at least two letters, deduplicated
                    // ignoring case; they only warn unless EkKontrollerReddeder is set.
                    var iliskili = (json["esyalar"] as JArray ?? new JArray())
                        .Where(e => e != null && e["iliskili"]?.Type == JTokenType.Boolean && e["iliskili"].Value<bool>() && (e["ad"]?.ToString() ?? "").Count(char.IsLetter) >= 2)
                        .Select(e => e["ad"].ToString().Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (iliskili.Count > 0)
                        sonuc.Uyarilar.Add("ilişkili eşya (" + string.Join(", ", iliskili.Take(3)) + ")");
                    // "dogru", "bilinmiyor" or an unknown value adds no warning.
                    string olcek = Kucuk(json["olcek"]);
                    if (olcek == "buyuk") sonuc.Uyarilar.Add("ürün olduğundan büyük görünüyor");
                    else if (olcek == "kucuk") sonuc.Uyarilar.Add("ürün olduğundan küçük görünüyor");
                    // The static flag is read on each call, so changing it affects checks that
                    // start afterwards.
                    if (EkKontrollerReddeder) katiNedenler.AddRange(sonuc.Uyarilar);
                    // Passes only without hard reasons; Neden is then "", otherwise the reasons
                    // joined with "; ".
                    sonuc.Gecti = katiNedenler.Count == 0;
                    sonuc.Neden = string.Join("; ", katiNedenler);
                    return sonuc;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { if (girisim == 1) await Task.Delay(3000, ct).ConfigureAwait(false); }
            }
            return null;
        }

        /// <summary>Sahnelerin İngilizce tariflerini tam Türkçeye çevirir; çeviri alınamazsa sahnenin kısa Türkçe adı kullanılır.</summary>
        private static async Task TurkceyeCevirAsync(List<SahneOnerisi> sahneler, string urunKodu, CancellationToken ct)
        {
            var istek = new StringBuilder();
            // Scenes are numbered from 1 in list order so the reply can be matched back by index.
            for (int i = 0; i < sahneler.Count; i++) istek.AppendLine((i + 1) + ". " + sahneler[i].En);
            var govde = Govde(SahneIslemTipi, "Resim düzenleme sahne önerisi çevirisi", urunKodu, new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 900,
                ["temperature"] = 0,
                ["seed"] = SahneSeed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = CeviriSistemi },
                    new JObject { ["role"] = "user", ["content"] = istek.ToString() }
                }
            });
            // Two attempts, without a pause between them.
            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    var ceviriler = json["tr"] as JArray ?? new JArray();
                    // A reply with a different count cannot be paired by index, so it is treated
                    // as a failed attempt.
                    if (ceviriler.Count != sahneler.Count) continue;
                    for (int i = 0; i < sahneler.Count; i++)
                        sahneler[i].TrTam = TamTurkceDenetle(ceviriler[i]?.ToString()) ?? sahneler[i].Tr;
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
            }
            // After two failed attempts every scene still gets TrTam, taken from its short name.
            foreach (var sahne in sahneler) sahne.TrTam = sahne.Tr;
        }

        /// <summary>Ürünün gerçek boyunu talimata ekler; boyut bilinmiyorsa boş döner.</summary>
        public static string Olcek(int boyutCm, bool yakinCekim)
        {
            // Unknown size adds nothing; otherwise the text starts with a space so it can be
            // appended to an instruction.
            if (boyutCm <= 0) return "";
            return yakinCekim
                ? " The product is about " + boyutCm + " cm long and fills much of this close-up, so show only a small nearby part of the setting at that scale."
                : " The product is about " + boyutCm + " cm long in real life; keep that true scale against the surroundings.";
        }

        /// <summary>
        /// Instruction for regenerating the product in a setting, used by PlanYap for text-free and
        /// set sources.
        /// </summary>
        public static string SahneTalimati(string sahneEn) =>
            "Place the product in this setting: " + sahneEn.TrimEnd('.') + ". Apart from the product, show only the setting itself. Show no people, no hands, and no added text or logos.";

        /// <summary>Yapay zekâdan bu ürüne özel sahne önerileri alır. YZ cevap veremezse liste boş döner, çağıran yerel kurallara düşer.</summary>
        public static async Task<List<SahneOnerisi>> SahneleriOnerAsync(ManuelUrunServisi.ManuelUrun u, string resimUrl, CancellationToken ct, bool tamTurkce = false)
        {
            var sonuc = new List<SahneOnerisi>();
            // Without a session the empty list makes callers use the local scene keys.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return sonuc;

            string aciklama = YapayZekaUrunServisi.DuzMetin(u.Aciklama);
            // The description is limited to 600 characters to keep the request small.
            if (aciklama.Length > 600) aciklama = aciklama.Substring(0, 600);
            // Name, category and description are sent as one compact JSON text part.
            var bilgi = new JObject { ["ad"] = u.UrunAdi ?? "", ["kategori"] = u.KategoriYolu ?? "", ["aciklama"] = aciklama }.ToString(Formatting.None);

            string yerlesim = "";
            // Up to three attempts: two with the photo and a last one text-only. With temperature
            // 0.6 a repeated attempt can return different settings.
            foreach (bool resimli in new[] { true, true, false })
            {
                // Without a photo address only the text-only attempt runs.
                if (resimli && string.IsNullOrWhiteSpace(resimUrl)) continue;
                var msg = new JArray();
                msg.Add(new JObject { ["type"] = "text", ["text"] = bilgi });
                if (resimli) msg.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = resimUrl, ["detail"] = "low" } });

                var govde = Govde(SahneIslemTipi, tamTurkce ? "Resim düzenleme sahne önerisi" : "Toplu üretim sahne önerisi", u.UrunKodu, new JObject
                {
                    ["model"] = "qwen3.5:9b",
                    ["max_tokens"] = 900,
                    ["temperature"] = 0.6,
                    ["seed"] = SahneSeed,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "system", ["content"] = SahneSistemi },
                        new JObject { ["role"] = "user", ["content"] = msg }
                    }
                });

                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    int boyut = Sayi(json["boyut_cm"]);
                    // A size outside 1 to 1000 cm is treated as unknown (0), which turns off scale
                    // clauses and close-ups.
                    if (boyut < 1 || boyut > 1000) boyut = 0;
                    yerlesim = Regex.Replace(json["yerlesim"]?.ToString() ?? "", @"\s+", " ").Trim().Trim('"', '\'', '.', ' ');
                    // The placement text is dropped when longer than 80 characters or when it
                    // contains any non-ASCII character.
                    if (yerlesim.Length > 80 || yerlesim.Count(ch => ch > 127) > 0) yerlesim = "";
                    foreach (var s in json["sahneler"] as JArray ?? new JArray())
                    {
                        // Every setting must pass SahneDenetle; a repeat of an earlier English
                        // text, ignoring case, is skipped.
                        var oneri = SahneDenetle(s?["en"]?.ToString(), s?["tr"]?.ToString());
                        if (oneri != null && !sonuc.Any(o => string.Equals(o.En, oneri.En, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The one size estimate from the reply is copied onto every scene it
                            // yields.
                            oneri.BoyutCm = boyut;
                            oneri.Yuzey = YuzeyDenetle(s?["yuzey"]?.ToString());
                            sonuc.Add(oneri);
                        }
                    }
                    // The first attempt that yields at least one valid scene ends the loop; thrown
                    // errors and empty results move on to the next attempt.
                    if (sonuc.Count > 0) break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
            }

            // Cut to six before selection so the numbered list matches the prompt's promise.
            if (sonuc.Count > SahneAdedi) sonuc = sonuc.Take(SahneAdedi).ToList();
            // Selection needs at least two scenes to choose or reorder.
            if (sonuc.Count > 1) sonuc = await SahneleriSecAsync(u, sonuc, yerlesim, ct).ConfigureAwait(false);

            if (sonuc.Count > 1)
            {
                int baslik = Math.Min(2, sonuc.Count);
                // A hash of the product code picks whether the first two scenes swap, so products
                // differ while one product always gets the same order; e.g. an odd hash turns [A,
                // B, C] into [B, A, C].
                int kaydirma = (int)(SabitOzet(u.UrunKodu) % (uint)baslik);
                var bas = sonuc.Take(baslik).ToList();
                sonuc = bas.Skip(kaydirma).Concat(bas.Take(kaydirma)).Concat(sonuc.Skip(baslik)).ToList();
            }
            // Full Turkish descriptions are requested only when the caller asks for them.
            if (tamTurkce && sonuc.Count > 0) await TurkceyeCevirAsync(sonuc, u.UrunKodu, ct).ConfigureAwait(false);
            return sonuc;
        }

        /// <summary>Yapay zekâ her öneriyi kendi adayları içinden seçip sıralar; uygunsuz sahneleri ürüne, kullanımına bakarak kendisi eler. Seçemezse ya da cevap okunamazsa aday listesi olduğu gibi kalır.</summary>
        private static async Task<List<SahneOnerisi>> SahneleriSecAsync(ManuelUrunServisi.ManuelUrun u, List<SahneOnerisi> adaylar, string yerlesim, CancellationToken ct)
        {
            var istek = new StringBuilder();
            istek.AppendLine("Product: " + u.UrunAdi);
            istek.AppendLine("Category: " + u.KategoriYolu);
            // Placement is sent only when the suggestion reply gave a usable one.
            if (yerlesim.Length > 0) istek.AppendLine("In use it sits: " + yerlesim);
            istek.AppendLine("Settings:");
            // Settings are numbered from 1, matching the numbers the reply must use.
            for (int i = 0; i < adaylar.Count; i++) istek.AppendLine((i + 1) + ". " + adaylar[i].En);

            var govde = Govde(SecimIslemTipi, "Toplu üretim sahne seçimi", u.UrunKodu, new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 200,
                ["temperature"] = 0,
                ["seed"] = SahneSeed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = SecimSistemi },
                    new JObject { ["role"] = "user", ["content"] = istek.ToString() }
                }
            });
            // Two attempts, without a pause between them.
            for (int girisim = 1; girisim <= 2; girisim++)
            {
                try
                {
                    var json = await ProxyIcerikAsync(govde, ct).ConfigureAwait(false);
                    var secilen = new List<SahneOnerisi>();
                    foreach (var t in json["sira"] as JArray ?? new JArray())
                    {
                        // Out-of-range and repeated numbers are ignored; e.g. sira [3, 3, 9, 1]
                        // with four candidates gives candidates 3 and 1.
                        int no = Sayi(t);
                        if (no >= 1 && no <= adaylar.Count && !secilen.Contains(adaylar[no - 1]))
                            secilen.Add(adaylar[no - 1]);
                    }
                    // An empty selection counts as a failed attempt; after two the candidate list
                    // is returned unchanged.
                    if (secilen.Count > 0) return secilen;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
            }
            return adaylar;
        }

        /// <summary>Yapay zekânın sahne önerisini denetler: uygunsuz sahneleri eler, Türkçe adı 40 karaktere kısaltır.</summary>
        public static SahneOnerisi SahneDenetle(string en, string tr)
        {
            // Collapses whitespace and strips surrounding quotes, periods and spaces before any
            // check.
            en = Regex.Replace(en ?? "", @"\s+", " ").Trim().Trim('"', '\'', '.', ' ');
            tr = Regex.Replace(tr ?? "", @"\s+", " ").Trim().Trim('"', '\'', '.', ' ');
            // Settings shorter than 12 or longer than 220 characters are rejected.
            if (en.Length < 12 || en.Length > 220) return null;
            // More than three non-ASCII characters suggests a non-English text, which is rejected;
            // a few accented letters are allowed.
            if (en.Count(ch => ch > 127) > 3) return null;
            // The setting must start with a placement word and must not describe the product's
            // state.
            if (!OnEk.IsMatch(en) || UrunHali.IsMatch(en)) return null;
            if (YasakSahne.IsMatch(en) || BeyazStudyo.IsMatch(en) || IliskiliUrun.IsMatch(en)) return null;
            // Child-room phrases are neutralised first so only other mentions of children reject
            // the setting.
            if (Cocuk.IsMatch(CocukOdasi.Replace(en, "room"))) return null;
            if (tr.Length > 40)
            {
                // A Turkish name over 40 characters is cut at a comma between positions 8 and 40;
                // otherwise at the last space at or before position 40 if that is past 15, else at
                // exactly 40.
                int virgul = tr.IndexOf(',');
                int bosluk = tr.LastIndexOf(' ', 40);
                tr = virgul >= 8 && virgul <= 40 ? tr.Substring(0, virgul) : tr.Substring(0, bosluk > 15 ? bosluk : 40);
                // Removes a trailing comma or space left by the cut.
                tr = tr.TrimEnd(',', ' ');
            }
            // An empty Turkish name is replaced with a generic label so every scene has a Tr text.
            if (tr.Length == 0) tr = "yapay zekânın önerdiği sahne";
            // Lowercases with Turkish rules, so "I" becomes "ı" and "İ" becomes "i".
            return new SahneOnerisi { En = en, Tr = tr.ToLower(new CultureInfo("tr-TR")) };
        }

        private static string TamTurkceDenetle(string metin)
        {
            metin = Regex.Replace(metin ?? "", @"\s+", " ").Trim().Trim('"', '\'', ' ');
            // Texts shorter than 8 or longer than 200 characters return null, which makes the
            // caller keep the short name.
            if (metin.Length < 8 || metin.Length > 200) return null;
            return metin.TrimEnd('.');
        }

        private static string YuzeyDenetle(string yuzey)
        {
            yuzey = Regex.Replace(yuzey ?? "", @"\s+", " ").Trim().Trim('"', '\'', '.', ' ');
            // Removes leading placement words so the surface reads as a noun phrase.
            yuzey = YuzeyOnEki.Replace(yuzey, "").Trim();
            // A surface must be 6 to 90 ASCII-only characters, otherwise null disables the
            // close-up for that scene.
            if (yuzey.Length < 6 || yuzey.Length > 90 || yuzey.Count(ch => ch > 127) > 0) return null;
            // The same forbidden, related-product and white-studio filters as for settings apply
            // to surfaces.
            if (YasakSahne.IsMatch(yuzey) || IliskiliUrun.IsMatch(yuzey) || BeyazStudyo.IsMatch(yuzey)) return null;
            return yuzey;
        }

        private static uint SabitOzet(string metin)
        {
            // FNV-1a style hash over the lowercased characters; the result depends only on the
            // text, so it stays the same across runs.
            uint h = 2166136261;
            // uint multiplication wraps modulo 2^32 in the default unchecked context.
            foreach (var ch in (metin ?? "").ToLowerInvariant()) { h ^= ch; h *= 16777619; }
            return h;
        }

        /// <summary>
        /// The best new-shot candidate, else the best cleanable image: original photos first,
        /// larger product share first, then earlier position.
        /// </summary>
        private static ResimAnalizi AnaKaynak(List<ResimAnalizi> analizler) =>
            YeniCekimAdaylari(analizler).FirstOrDefault()
            ?? analizler.Where(TemizlikKaynagi).OrderBy(a => a.YzUretimi).ThenByDescending(a => a.UrunOrani).ThenBy(a => a.Sira).FirstOrDefault();

        /// <summary>
        /// Null tokens become "", so every enum-like field compares as a lowercase string.
        /// </summary>
        private static string Kucuk(JToken t) => (t?.ToString() ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// Reads an integer from a JSON number or numeric string; anything else, including null,
        /// becomes 0.
        /// </summary>
        private static int Sayi(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Integer) return t.Value<int>();
            // Math.Round rounds halves to even, e.g. 2.5 gives 2 and 3.5 gives 4.
            if (t.Type == JTokenType.Float) return (int)Math.Round(t.Value<double>());
            return int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        /// <summary>Yeni çekime kaynak olabilecek resim: ürün görünür ve tamdır, insan yoktur; sade, vitrin ya da ambalaj resmidir.</summary>
        private static bool YeniCekimKaynagi(ResimAnalizi a) =>
            a.Hata == null && a.UrunGorunuyor && a.UrunTam && !a.Kisi && a.Parca >= 1
            && (a.Parca <= 5 || a.Takim && a.Parca <= 40)
            && (a.Tur == "sade" || a.Tur == "vitrin" || a.Tur == "ambalaj");

        /// <summary>
        /// Looser fallback: the product need not be whole, but it must cover at least 30 percent
        /// and the image must be plain or showcase; packaging photos are excluded.
        /// </summary>
        private static bool YedekKaynak(ResimAnalizi a) =>
            a.Hata == null && a.UrunGorunuyor && !a.Kisi && a.Parca >= 1 && (a.Parca <= 5 || a.Takim && a.Parca <= 40) && a.UrunOrani >= 30
            && (a.Tur == "sade" || a.Tur == "vitrin");

        private static List<ResimAnalizi> YeniCekimAdaylari(List<ResimAnalizi> analizler)
        {
            var temiz = analizler.Where(YeniCekimKaynagi).ToList();
            // The fallback applies only when there is neither a strict candidate nor any cleanable
            // image.
            if (temiz.Count == 0 && !analizler.Any(TemizlikKaynagi))
                temiz = analizler.Where(YedekKaynak).ToList();
            // Original photos sort before AI-made ones, then higher Puan, then earlier position.
            return temiz.OrderBy(a => a.YzUretimi).ThenByDescending(Puan).ThenBy(a => a.Sira).ToList();
        }

        /// <summary>
        /// Images whose added text or graphics can be edited away: showcase, infographic, or plain
        /// with text or a logo.
        /// </summary>
        private static bool TemizlikKaynagi(ResimAnalizi a) =>
            a.Hata == null && a.UrunGorunuyor && a.UrunTam && !a.Kisi && a.Parca >= 1
            && (a.Parca <= 5 || a.Takim && a.Parca <= 40)
            && (a.Tur == "vitrin" || a.Tur == "bilgi" || a.Tur == "sade" && (a.Yazi != "yok" || a.Logo));

        /// <summary>
        /// Scores an image from 0 to 10; e.g. plain (3), no text (2), no logo (1), white background
        /// (1), 50 percent share (1) gives 8, and a set adds 2 more.
        /// </summary>
        private static int Puan(ResimAnalizi a)
        {
            int p = 0;
            if (a.Tur == "sade") p += 3; else if (a.Tur == "vitrin") p += 2;
            if (a.Yazi == "yok") p += 2; else if (a.Yazi == "az") p++;
            if (!a.Logo) p++;
            if (a.Fon == "beyaz" || a.Fon == "duz") p++;
            if (a.UrunOrani >= 30 && a.UrunOrani <= 90) p++;
            if (a.Takim) p += 2;
            return p;
        }

        public static List<string> OrtamSahneleri(string urunAdi, string kategori)
        {
            // Turkish lowercasing keeps keywords like "çanta" matching names written in capitals.
            string metin = (urunAdi + " " + kategori).ToLower(new CultureInfo("tr-TR"));
            var oneriler = new List<string>();
            // A group is suggested when any of its keywords appears anywhere in the name or
            // category; its first entry is the scene key.
            foreach (var grup in SahneKurallari)
                if (grup.Skip(1).Any(k => metin.Contains(k)) && !oneriler.Contains(grup[0]))
                    oneriler.Add(grup[0]);
            // The four default keys are always appended in this order when missing, so the list
            // never holds fewer than four keys.
            foreach (string s in new[] { "oda", "ahsap", "mermer", "dogal" })
                if (!oneriler.Contains(s)) oneriler.Add(s);
            return oneriler;
        }

        /// <summary>Analizlerden ve sahnelerden ürünün üretilecek resimlerini planlar; uygun kaynak yoksa atlama nedenini yazar.</summary>
        public static UrunPlani PlanYap(ManuelUrunServisi.ManuelUrun u, List<ResimAnalizi> analizler, int adet, IList<SahneOnerisi> yzSahneler = null)
        {
            // Atlama stays null and Resimler fills only when at least one usable source exists.
            var plan = new UrunPlani { UrunKodu = u.UrunKodu, UrunAdi = u.UrunAdi, KategoriYolu = u.KategoriYolu, Analizler = analizler };
            var adaylar = YeniCekimAdaylari(analizler);
            var temizlik = analizler.Where(TemizlikKaynagi).OrderBy(a => a.YzUretimi).ThenByDescending(a => a.UrunOrani).ThenBy(a => a.Sira).ToList();
            if (adaylar.Count == 0 && temizlik.Count == 0)
            {
                // The skip reason narrows from no images, to all analyses failed, to product never
                // visible, to no usable image type.
                plan.Atlama = analizler.Count == 0 ? "Ürünün resmi yok."
                    : analizler.All(a => a.Hata != null) ? "Resimler analiz edilemedi."
                    : analizler.Where(a => a.Hata == null).All(a => !a.UrunGorunuyor) ? "Resimlerde ürünün kendisi görünmüyor."
                    : "Kaynak olarak kullanılabilecek resim yok (hepsi yaşam fotoğrafı, kolaj, ölçü tablosu ya da ürün tam görünmüyor).";
                return plan;
            }

            // Collects product text from every analysed image, first spelling kept, duplicates
            // ignored case-insensitively.
            foreach (var a in analizler)
                foreach (var y in a.UrunYazilari ?? new List<string>())
                    if (!plan.UrunYazilari.Contains(y, StringComparer.OrdinalIgnoreCase))
                        plan.UrunYazilari.Add(y);

            // Candidates confirmed to carry no product text; these are regenerated instead of
            // edited.
            var serbest = adaylar.Where(a => a.UrunYazilari != null && a.UrunYazilari.Count == 0).ToList();
            var sahneler = new List<SahneOnerisi>();
            if (yzSahneler != null)
                sahneler.AddRange(yzSahneler.Where(s => !string.IsNullOrWhiteSpace(s?.En)));
            // With no usable AI scene the local keys are used; since OrtamSahneleri returns at
            // least four keys, sahneler is never empty below.
            if (sahneler.Count == 0)
                foreach (var s in OrtamSahneleri(u.UrunAdi, u.KategoriYolu))
                    sahneler.Add(new SahneOnerisi { En = SahneIngilizce(s), Tr = SahneAdi(s) });

            // Prefers a text-free candidate, then any candidate, then a cleanable image; the skip
            // check above guarantees temizlik has an entry when adaylar is empty.
            var ana = serbest.FirstOrDefault() ?? adaylar.FirstOrDefault() ?? temizlik.First();
            var kaynaklar = new List<ResimAnalizi> { ana };
            // One image can be text-free, a candidate and cleanable at once, so Distinct keeps a
            // single copy.
            var digerleri = serbest.Concat(adaylar).Concat(temizlik).Where(k => k != ana).Distinct().ToList();
            // Images shot from a different angle than the main one come next, so early outputs
            // vary the view before repeating it.
            foreach (var k in digerleri.Where(k => k.Aci != ana.Aci))
                if (!kaynaklar.Contains(k)) kaynaklar.Add(k);
            foreach (var k in digerleri)
                if (!kaynaklar.Contains(k)) kaynaklar.Add(k);

            // Builds one output image from a source and a scene; also used for the backup image.
            PlanliResim Kur(ResimAnalizi k, SahneOnerisi sahne, int sira)
            {
                // Printed-item handling applies only to images with at most two parts.
                string baskiNesnesi = k.Parca <= 2 ? BaskiNesnesi(k.Baski) : null;
                // Printed items and text-free sources are regenerated; all others are edited so
                // their product text survives.
                bool yeniden = baskiNesnesi != null || serbest.Contains(k);
                var referanslar = new List<string> { k.Url };
                // Regenerated non-printed sources also send up to two other text-free images of
                // the same kind.
                if (yeniden && baskiNesnesi == null) referanslar.AddRange(EkReferanslar(k, serbest));
                // Note added to edit-mode reasons: text unchecked, text present, or nothing.
                string yaziNotu = k.UrunYazilari == null ? " (yazısı denetlenmedi)" : k.UrunYazilari.Count > 0 ? " (üründe yazı var)" : "";
                // A close-up is used only when editing, the product is under 60 cm and covers at
                // least 30 percent; e.g. 25 cm at 45 percent qualifies, 80 cm does not.
                bool yakin = !yeniden && sahne.BoyutCm > 0 && sahne.BoyutCm < 60 && k.UrunOrani >= 30;
                // The close-up needs a validated surface; otherwise the plain scene edit with a
                // close-up scale clause is used.
                bool yuzeyli = yakin && !string.IsNullOrEmpty(sahne.Yuzey);
                // Showcase and infographic images, or ones with much added text, get the
                // instruction to remove floating text.
                bool eklenmisYazi = k.Tur == "vitrin" || k.Tur == "bilgi" || k.Yazi == "cok";
                return new PlanliResim
                {
                    Sira = sira,
                    KaynakUrl = k.Url,
                    KaynakSira = k.Sira,
                    Mod = yeniden ? "yeniden" : "duzenle",
                    Sahne = "",
                    Talimat = baskiNesnesi != null ? BaskiTalimati(baskiNesnesi, sahne.En) + Olcek(sahne.BoyutCm, false)
                        : yeniden ? Birlestir(SahneTalimati(sahne.En), k) + Olcek(sahne.BoyutCm, false)
                        : yuzeyli ? YakinDuzenleTalimati(sahne.Yuzey, sahne.BoyutCm, eklenmisYazi)
                        : SahneDuzenleTalimati(sahne.En, eklenmisYazi) + Olcek(sahne.BoyutCm, yakin),
                    Referanslar = referanslar,
                    YaziKoru = baskiNesnesi != null || !yeniden,
                    BoyutCm = sahne.BoyutCm,
                    Gerekce = (sira == 1 ? "Ana resim: " : "Resim " + sira + ": ") + k.Sira + ". resimden " + sahne.Tr
                        + (baskiNesnesi != null ? ", baskılı ürün: yeni çekim, ön yüzü asıldan aktarılır"
                            : yeniden ? ", yeni çekim"
                            : yuzeyli ? ", ürün aynen korunur, fon yalnız yüzeyin yakın çekimi olur" + yaziNotu
                            : ", ürün aynen korunur, yalnız fon değişir" + yaziNotu)
                        + (referanslar.Count > 1 ? " (" + referanslar.Count + " resim birlikte)" : "") + "."
                };
            }

            // Sources and scenes rotate independently; e.g. adet 4 with two sources and three
            // scenes gives (1,1), (2,2), (1,3), (2,1).
            for (int i = 0; i < adet; i++)
            {
                var kaynak = kaynaklar[i % kaynaklar.Count];
                var sahne = sahneler[i % sahneler.Count];
                var resim = Kur(kaynak, sahne, i + 1);
                // The backup prefers a text-free source, then one without heavy text, then a plain
                // one.
                var yedek = kaynaklar.Where(g => g != kaynak)
                    .OrderBy(g => serbest.Contains(g) ? 0 : 1)
                    .ThenBy(g => g.Yazi == "cok" ? 1 : 0)
                    .ThenBy(g => g.Tur != "sade" ? 1 : 0)
                    .FirstOrDefault();
                // The backup uses the same scene and number; with a single source there is none.
                if (yedek != null) resim.Yedek = Kur(yedek, sahne, i + 1);
                plan.Resimler.Add(resim);
            }
            return plan;
        }

        private static string BaskiNesnesi(string baski)
        {
            // Only these five kinds get printed-item handling; "diger", "yok" and any other value
            // return null.
            switch (baski)
            {
                case "kitap": return "book";
                case "dergi": return "magazine";
                case "kutu": return "box";
                case "poster": return "poster";
                case "kart": return "set of cards";
                default: return null;
            }
        }

        /// <summary>
        /// The printed front must be copied exactly, since that front is the product itself.
        /// </summary>
        private static string BaskiTalimati(string nesne, string sahneEn) =>
            "Show this exact " + nesne + " as a real physical " + nesne + " in this setting: " + sahneEn.TrimEnd('.') + ". Keep its printed front exactly as in the reference photo, with the same picture, title and colors. Apart from the product, show only the setting itself. Show no people and no hands.";

        private static IEnumerable<string> EkReferanslar(ResimAnalizi k, List<ResimAnalizi> serbest)
        {
            // Packaging sources get no extra references.
            if (k.Tur == "ambalaj") return Enumerable.Empty<string>();
            // Extra references must match the set flag and part count, so they show the same item
            // group.
            return serbest.Where(o => o != k && o.Tur != "ambalaj" && o.Takim == k.Takim && o.Parca == k.Parca).Take(2).Select(o => o.Url);
        }

        /// <summary>
        /// Fixed English settings for the local scene keys; an unknown key gets the wooden table
        /// text.
        /// </summary>
        public static string SahneIngilizce(string sahne)
        {
            switch (sahne)
            {
                case "oda": return "on a wooden floor in a cozy living room, beside a sofa and a potted plant, warm daylight from a window";
                case "ahsap": return "on a wooden table with a blurred cozy room behind it, soft natural light";
                case "mermer": return "on a marble countertop with a blurred kitchen behind it, soft light";
                case "dogal": return "outdoors on a natural surface with soft daylight and blurred green trees behind it";
                default: return "on a wooden table with a blurred cozy room behind it, soft natural light";
            }
        }

        /// <summary>
        /// Short Turkish names for scene keys; an unknown key is returned as it stands.
        /// </summary>
        public static string SahneAdi(string sahne)
        {
            switch (sahne)
            {
                case "beyaz": return "beyaz stüdyo";
                case "oda": return "modern oda";
                case "ahsap": return "ahşap masa";
                case "mermer": return "mermer yüzey";
                case "dogal": return "doğa";
                case "gri": return "gri stüdyo";
                case "pastel": return "pastel fon";
                default: return sahne;
            }
        }

        /// <summary>
        /// Each row starts with a scene key followed by Turkish keywords; row order decides the
        /// order of suggested keys.
        /// </summary>
        private static readonly string[][] SahneKurallari = new[]
        {
            new [] { "mermer", "mutfak", "tava", "tencere", "bardak", "kupa", "kahve", "çay", "yemek", "tabak", "bıçak", "banyo", "kozmetik", "bakım", "parfüm", "diş", "cilt", "saç" },
            new [] { "dogal", "bahçe", "kamp", "outdoor", "bisiklet", "spor", "seyahat", "çanta", "matara" },
            new [] { "ahsap", "elektronik", "kulaklık", "hoparlör", "telefon", "kılıf", "şarj", "kablo", "bilgisayar", "oyun", "saat", "kamera", "mouse", "klavye", "ofis", "kırtasiye", "kitap", "oyuncak" },
            new [] { "oda", "ev", "dekor", "aydınlatma", "lamba", "mobilya", "yastık", "halı", "perde", "mum", "vazo" }
        };

        /// <summary>
        /// One image's analysis result; a non-null Hata excludes it from every source filter.
        /// </summary>
        public sealed class ResimAnalizi
        {
            public string Url;
            /// <summary>
            /// 1-based position in the analysed address list.
            /// </summary>
            public int Sira;
            /// <summary>
            /// Lowercase image kind from the model, compared against the values listed in the
            /// analysis prompt.
            /// </summary>
            public string Tur = "";
            public bool UrunTam;
            /// <summary>
            /// Share of the image covered by the product in percent, as reported.
            /// </summary>
            public int UrunOrani;
            /// <summary>
            /// Amount of added text: "yok", "az" or "cok".
            /// </summary>
            public string Yazi = "";
            public bool Logo;
            public bool Kisi;
            /// <summary>
            /// Count of visible product items.
            /// </summary>
            public int Parca;
            public string Fon = "";
            /// <summary>
            /// Viewing angle; PlanYap uses differences in it to vary sources.
            /// </summary>
            public string Aci = "";
            public bool Takim;            // Resim, birbirinden farklı parçalardan oluşan tek bir ürün takımını gösteriyor.
            /// <summary>
            /// Set when the address points to an earlier AI upload.
            /// </summary>
            public bool YzUretimi;
            public List<string> UrunYazilari;  // Yapay zekâ okuyabildiyse: ürünün KENDİ üzerindeki yazı. null ise denetlenmedi.
            public string Not = "";
            /// <summary>
            /// Defaults to true, matching how AnalizEtAsync reads a missing value.
            /// </summary>
            public bool UrunGorunuyor = true;
            public string Hata;

            /// <summary>Yapay zekânın bildirdiği baskılı ürün türü: kitap, dergi, kutu, poster, kart. "yok" ya da boşsa baskılı ürün değil.</summary>
            public string Baski = "";
        }

        /// <summary>Bu fotoğraf kullanılarak üretilecek tek bir resmin yapay zekâya verilecek girdileri.</summary>
        public sealed class PlanliResim
        {
            /// <summary>
            /// 1-based number of the output image; "Ana resim" in the reason when 1.
            /// </summary>
            public int Sira;
            public string KaynakUrl;
            /// <summary>
            /// Position of the source in the analysed list.
            /// </summary>
            public int KaynakSira;
            public string Mod;      // yeniden | duzenle

            /// <summary>
            /// Always set to "" by PlanYap.
            /// </summary>
            public string Sahne;
            /// <summary>
            /// Full instruction for the image model.
            /// </summary>
            public string Talimat;
            public bool YaziKoru;   // Ürünün üzerindeki yazılar ve logo yeni görselde basılı gelsin mi?
            /// <summary>
            /// Turkish explanation of the source, scene and mode.
            /// </summary>
            public string Gerekce;

            /// <summary>Kaynak resim ve varsa birlikte gönderilecek ek referans resimler.</summary>
            public List<string> Referanslar = new List<string>();

            public int BoyutCm;  // Ürünün gerçek boyu (cm), yapay zekânın önerisinden. 0 = bilinmiyor.
            /// <summary>
            /// Alternative built from another source for the same scene; it never has its own
            /// backup.
            /// </summary>
            public PlanliResim Yedek;
        }

        public sealed class UrunPlani
        {
            /// <summary>
            /// Copied from the product record.
            /// </summary>
            public string UrunKodu;
            public string UrunAdi;
            public string KategoriYolu;
            public List<ResimAnalizi> Analizler = new List<ResimAnalizi>();
            public List<PlanliResim> Resimler = new List<PlanliResim>();
            /// <summary>
            /// Product text gathered from all analyses, used to keep printed text intact.
            /// </summary>
            public List<string> UrunYazilari = new List<string>();
            /// <summary>
            /// Non-null reason when the product is skipped; Resimler stays empty then.
            /// </summary>
            public string Atlama;
        }

        public sealed class KontrolSonucu
        {
            /// <summary>
            /// True only when no hard reason was found.
            /// </summary>
            public bool Gecti;
            /// <summary>
            /// Hard reasons joined with "; ", empty when passed.
            /// </summary>
            public string Neden = "";
            public string Not = "";
            /// <summary>Yalnız bilgi amaçlı sorunlar.</summary>
            public List<string> Uyarilar = new List<string>();
        }

        public sealed class KarsilastirmaSonucu
        {
            /// <summary>
            /// Same product verdict after filtering; forced to true when no difference survives.
            /// </summary>
            public bool Ayni;
            /// <summary>Üründe görülen açık farklar, kısa Türkçe.</summary>
            public List<string> Farklar = new List<string>();
        }

        public sealed class SahneOnerisi
        {
            /// <summary>
            /// Validated English setting used in instructions.
            /// </summary>
            public string En;
            /// <summary>
            /// Lowercase Turkish label of at most 40 characters.
            /// </summary>
            public string Tr;
            /// <summary>
            /// Full Turkish description, filled only by TurkceyeCevirAsync.
            /// </summary>
            public string TrTam;
            public string Yuzey;      // Ürünün durduğu yüzeyin 3-10 İngilizce sözcüklük kısa tarifi.
            public int BoyutCm;       // Bu ürünün gerçek boyu (cm). 0 = bilinmiyor.
        }
    }
}
