using System.Windows.Media;

namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// Text colours of the status columns.
    /// </summary>
    public static class WindowTextColor
    {
        public static Brush DefaultTextColor = Brushes.Black;
        public static Brush grayText = Brushes.Gray;
        public static Brush greenSuccess = Brushes.Green;
        public static Brush redFailure = Brushes.Red;
    }
}
