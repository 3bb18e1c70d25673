// Stand-in for the few WPF types the app names (Mono has no WPF / WindowsFormsIntegration).
// Plain classes with only the members the app uses; nothing is drawn by WPF here.
// ElementHost is a plain WinForms Control that holds its WPF child.
using System;
using System.Collections.Generic;

namespace System.Windows
{
    public class UIElement { }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
    }
}

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
        public object Content { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Canvas : FrameworkElement
    {
        private static readonly Dictionary<UIElement, double> _sol = new Dictionary<UIElement, double>();
        public List<UIElement> Children { get; } = new List<UIElement>();
        public static void SetLeft(UIElement element, double length) { lock (_sol) _sol[element] = length; }
        public static double GetLeft(UIElement element) { lock (_sol) return _sol.TryGetValue(element, out var v) ? v : double.NaN; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>Runs Tick on the UI thread like WPF's DispatcherTimer (here over a WinForms timer).</summary>
    public class DispatcherTimer
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        public DispatcherTimer() { _timer.Tick += (s, e) => Tick?.Invoke(this, EventArgs.Empty); }
        public event EventHandler Tick;
        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(_timer.Interval);
            set => _timer.Interval = Math.Max(1, (int)value.TotalMilliseconds);
        }
        public bool IsEnabled => _timer.Enabled;
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }
}

namespace System.Windows.Forms.Integration
{
    /// <summary>Plain WinForms control that holds a WPF element as its Child.</summary>
    public class ElementHost : System.Windows.Forms.Control
    {
        public System.Windows.UIElement Child { get; set; }
    }
}
