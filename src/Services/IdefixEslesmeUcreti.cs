/*
 * Charges the İdefix matching fee for a product key through MerkeziVektorDeposu.UcretKesAsync and
 * keeps the trimmed key in a static, case-insensitive set, so repeat calls with that key return
 * without charging. Blank keys are ignored, cancellation propagates, and other failures get one
 * retry after 750 ms.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // İdefix eşleme ücretini ürün başına bir kez keser.
    public static class IdefixEslesmeUcreti
    {
        private static readonly HashSet<string> _kesilenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _kilit = new object();

        public static async Task KesAsync(string urunAnahtari, CancellationToken ct)
        {
            var k = (urunAnahtari ?? "").Trim();
            if (k.Length == 0) return;
            lock (_kilit) { if (_kesilenler.Contains(k)) return; }
            try { await MerkeziVektorDeposu.UcretKesAsync("qwen_idefix_eslesme", "İdefix", k, "IDX_ESLESME_TEYIT", ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { await Task.Delay(750, ct).ConfigureAwait(false); await MerkeziVektorDeposu.UcretKesAsync("qwen_idefix_eslesme", "İdefix", k, "IDX_ESLESME_TEYIT", ct).ConfigureAwait(false); }
            // Recorded only after a charge returned, so a failed key is charged again on the next
            // call.
            lock (_kilit) { _kesilenler.Add(k); }
        }
    }
}
