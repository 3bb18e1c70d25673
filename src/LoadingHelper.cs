using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Uzun süren form hazırlıklarında bekleme penceresini (LoadingForm) açar ve kapatır.
    /// Aynı anda tek bekleme penceresi açık kalır.
    /// </summary>
    internal static class LoadingHelper
    {
        private static LoadingForm _form;

        public static void ShowLoading(Form sahip)
        {
            if (_form != null && !_form.IsDisposed) return;
            _form = new LoadingForm();
            _form.Show(sahip);
            _form.Refresh();
        }

        public static void HideLoading()
        {
            if (_form != null && !_form.IsDisposed) _form.Close();
            _form = null;
        }
    }
}
