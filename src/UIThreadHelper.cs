/*
 * Buffers log text for each RichTextBox and writes it to the control in batches on a WinForms
 * timer every 300 ms. AppendTextSafe can run on any thread: under one shared lock it adds text to
 * that control's StringBuilder, and the call that first registers a control asks for the timer to
 * be set up on the UI thread. Each tick takes the buffered text under the lock, appends it with
 * redraw suspended, trims the control to its last 800 lines and scrolls to the end. When the
 * control is disposed, its timer is stopped and its entry is removed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public static class UIThreadHelper
    {
        /// <summary>
        /// Log RichTextBox'larında tutulacak en fazla satır sayısı.
        /// </summary>
        private const int MaxLines = 800;

        /// <summary>
        /// Kaç milisaniyede bir tamponu ekrana aktarıyoruz.
        /// </summary>
        private const int FlushIntervalMs = 300;

        /// <summary>
        /// Tampon sınırı (karakter). Bu sınırı aşarsa yalnızca son yarısını tutuyoruz.
        /// </summary>
        private const int MaxBufferChars = 1_000_000;

        /// <summary>
        /// Win32 WM_SETREDRAW: kontrolü AppendText esnasında çizimden
        /// muhafaza ediyoruz, sonra Invalidate().
        /// </summary>
        private const int WM_SETREDRAW = 0x0B;

        /// <summary>
        /// One entry per control. It is guarded by _kilit because callers on other threads add to
        /// it while UI-thread ticks and Disposed handlers read and remove from it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RichTextBox, Kanal>
            _kanallar = new System.Collections.Generic.Dictionary<RichTextBox, Kanal>();

        private static readonly object _kilit = new object();

        private sealed class Kanal
        {
            public System.Windows.Forms.Timer    Zamanlayici;
            /// <summary>
            /// Text that has not been written to the control yet. It is only read or changed while
            /// _kilit is held.
            /// </summary>
            public readonly StringBuilder        Tampon = new StringBuilder();
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// RichTextBox'a güvenli şekilde metin ekler.
        /// </summary>
        public static void AppendTextSafe(this RichTextBox richTextBox, string text)
        {
            if (richTextBox == null || richTextBox.IsDisposed)
                return;

            // The text goes through GunlukMaskesi.Maskele before buffering, so the control only
            // receives its output.
            text = GunlukMaskesi.Maskele(text);

            Kanal kanal;
            bool yeniKanal = false;

            lock (_kilit)
            {
                if (!_kanallar.TryGetValue(richTextBox, out kanal))
                {
                    kanal = new Kanal();
                    _kanallar[richTextBox] = kanal;
                    // Only the call that creates the entry requests a timer. Later calls just add
                    // to the buffer.
                    yeniKanal = true;
                }

                kanal.Tampon.AppendLine(text);

                if (kanal.Tampon.Length > MaxBufferChars)
                {
                    // For example, at 1,000,010 chars this removes the first 500,010, which keeps
                    // the newest 500,000.
                    kanal.Tampon.Remove(0, kanal.Tampon.Length - (MaxBufferChars / 2));
                }
            }

            if (yeniKanal)
            {
                ZamanlayiciKurGuvenli(richTextBox, kanal);
            }
        }

        private static void ZamanlayiciKurGuvenli(RichTextBox rtb, Kanal kanal)
        {
            Action kur = () =>
            {
                // Setup can run late through HandleCreated, which may fire again if the handle is
                // recreated. This guard stops a second timer and skips controls that are already
                // disposed.
                if (kanal.Zamanlayici != null || rtb.IsDisposed)
                    return;

                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer
                {
                    Interval = FlushIntervalMs
                };

                t.Tick += (a, b) => TamponuBosalt(rtb, kanal);
                t.Start();
                kanal.Zamanlayici = t;

                rtb.Disposed += (a, b) =>
                {
                    t.Stop();
                    t.Dispose();
                    lock (_kilit) { _kanallar.Remove(rtb); }
                };
            };

            try
            {
                // The WinForms timer has to be created on the UI thread. Without a handle, setup
                // waits for HandleCreated instead.
                if (rtb.IsHandleCreated)
                    rtb.BeginInvoke((MethodInvoker)(() => kur()));
                else
                    rtb.HandleCreated += (a, b) => kur();
            }
            catch { }
        }

        private static void TamponuBosalt(RichTextBox rtb, Kanal kanal)
        {
            if (rtb.IsDisposed || !rtb.IsHandleCreated) return;

            string metin;
            lock (_kilit)
            {
                if (kanal.Tampon.Length == 0) return;
                metin = kanal.Tampon.ToString();
                // The text is taken and cleared in one locked step, so anything appended meanwhile
                // waits for the next tick.
                kanal.Tampon.Length = 0;
            }

            bool redrawKapatildi = false;
            try
            {
                SendMessage(rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                redrawKapatildi = true;

                rtb.AppendText(metin);
                UcuzBudama(rtb);
                rtb.SelectionStart = rtb.TextLength;
                rtb.ScrollToCaret();
            }
            catch { }
            finally
            {
                // Redraw is turned back on only if it was switched off and the handle still
                // exists.
                if (redrawKapatildi && !rtb.IsDisposed && rtb.IsHandleCreated)
                {
                    SendMessage(rtb.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    rtb.Invalidate();
                }
            }
        }

        private static void UcuzBudama(RichTextBox rtb)
        {
            int satirSayisi = rtb.Lines.Length;
            if (satirSayisi <= MaxLines) return;

            int silinecek = satirSayisi - MaxLines;
            int ilkIndeks = rtb.GetFirstCharIndexFromLine(silinecek);
            // An index of 0 or less means there is no range to delete.
            if (ilkIndeks <= 0) return;

            // ReadOnly is cleared for the deletion and then restored to its earlier value.
            bool ro = rtb.ReadOnly;
            rtb.ReadOnly = false;
            rtb.Select(0, ilkIndeks);
            rtb.SelectedText = string.Empty;
            rtb.ReadOnly = ro;
        }
    }
}
