using System.Windows.Media;

namespace ScoutUI
{
    /// <summary>
    /// Border colours of the upload details fields: blue when valid, red when not.
    /// </summary>
    public static class ColorBrush
    {
        public static Brush blueContinue = Brushes.DodgerBlue;
        public static Brush redFailure = Brushes.Red;
    }
}
