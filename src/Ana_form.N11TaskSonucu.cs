/*
 * Waits for the result of a task ID returned after a submission and turns it into one log line
 * plus a (status, error text) tuple. The ID is parsed first, then WaitForN11TaskResultAsync is
 * awaited, and its completion, success, status and error fields pick one of four outcomes. All
 * output goes through UIThreadHelper to the given log box or the form's default one.
 */
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region N11

        /// <summary>
        /// N11 task sonuç yoklaması: gönderim sonrası N11'in o gönderime verdiği task ID'sinin
        /// sonucunu bekler ve tek satırlık [N11][YANIT BEKLENİYOR]/[BAŞARILI]/[RED]/[UYARI]
        /// özetini log kutusuna yazar. Dönüş: (durum, hata metni).
        /// </summary>
        public async Task<Tuple<string, string>> N11TaskSonucunuBekleAsync(
            string taskId, string appKey, string appSecret, RichTextBox logKutusu)
        {
            // When no log box is passed, the form's main richTextBox1 receives the messages.
            var rtb = logKutusu ?? richTextBox1;
            long nTaskId;
            // A non-numeric ID is never queried remotely; for example "abc" returns ("BELİRSİZ",
            // "TaskId parse edilemedi: abc").
            if (!long.TryParse(taskId, out nTaskId))
            {
                UIThreadHelper.AppendTextSafe(rtb, "[N11][UYARI] TaskId parse edilemedi: " + taskId + "\n");
                return Tuple.Create("BELİRSİZ", "TaskId parse edilemedi: " + taskId);
            }
            UIThreadHelper.AppendTextSafe(rtb, "[N11][YANIT BEKLENİYOR] Task " + taskId + " sonucu sorgulanıyor...\n");
            var sonuc = await WaitForN11TaskResultAsync(nTaskId, appKey, appSecret);
            // The raw body is logged only when it is non-blank, so an empty poll result adds no
            // raw block.
            if (!string.IsNullOrWhiteSpace(sonuc.RawBody))
                UIThreadHelper.AppendTextSafe(rtb, "[HAM YANIT] task detayı (sorgulanan id: " + taskId + "):\n" + sonuc.RawBody + "\n[HAM-SON]\n");
            // A task that did not finish within the wait returns "İŞLENİYOR" instead of a failure,
            // so callers can tell a pending task from a rejection.
            if (!sonuc.IsCompleted)
            {
                UIThreadHelper.AppendTextSafe(rtb, "[N11][UYARI] Task " + taskId + " süre bütçesi içinde tamamlanmadı; sonuç daha sonra N11 panelinden/yeniden gönderimle görülebilir.\n");
                return Tuple.Create("İŞLENİYOR", "Task zamanında tamamlanmadı (id: " + taskId + ")");
            }
            // The item status is preferred and the task status is the fallback; if both are blank,
            // success reports "SUCCESS" and rejection reports "FAILED".
            string itemStatus = string.IsNullOrWhiteSpace(sonuc.ItemStatus) ? sonuc.TaskStatus : sonuc.ItemStatus;
            if (sonuc.IsSuccessful)
            {
                UIThreadHelper.AppendTextSafe(rtb, "[N11][BAŞARILI] Task " + taskId + " → " + (itemStatus ?? "OK") + "\n");
                return Tuple.Create(string.IsNullOrWhiteSpace(itemStatus) ? "SUCCESS" : itemStatus, "");
            }
            // The error text is appended after a separator only when it is non-blank, and the
            // returned error is never null.
            UIThreadHelper.AppendTextSafe(rtb, "[N11][RED] Task " + taskId + " → " + (itemStatus ?? "?")
                + (string.IsNullOrWhiteSpace(sonuc.ErrorText) ? "" : "  |  " + sonuc.ErrorText) + "\n");
            return Tuple.Create(string.IsNullOrWhiteSpace(itemStatus) ? "FAILED" : itemStatus, sonuc.ErrorText ?? "");
        }
        #endregion
    }
}
