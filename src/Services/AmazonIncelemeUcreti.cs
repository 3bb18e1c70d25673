/*
 * Charges the Amazon review fee for a product key through MerkeziVektorDeposu.UcretKesAsync and
 * keeps the trimmed key in a static, case-insensitive set, so a later call with the same key
 * returns without charging. A null or blank key does nothing. Cancellation propagates, and any
 * other failure is retried once after 750 ms.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // Amazon inceleme ücretini ürün başına bir kez keser.
    public static class AmazonIncelemeUcreti
    {
        private static readonly HashSet<string> _kesilenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _kilit = new object();

        public static async Task KesAsync(string urunAnahtari, CancellationToken ct)
        {
            var k = (urunAnahtari ?? "").Trim();
            if (k.Length == 0) return;
            lock (_kilit) { if (_kesilenler.Contains(k)) return; }
            try { await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_inceleme", "Amazon", k, "AMZ_INCELEME_TEYIT", ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            // Geçici hata: kısa bekleyip bir kez daha dene.
            catch { await Task.Delay(750, ct).ConfigureAwait(false); await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_inceleme", "Amazon", k, "AMZ_INCELEME_TEYIT", ct).ConfigureAwait(false); }
            // Set only after a charge returned, so a key whose retry threw stays unrecorded.
            lock (_kilit) { _kesilenler.Add(k); }
        }
    }
}
