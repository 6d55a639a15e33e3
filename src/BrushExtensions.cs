using System.Windows.Media;

namespace LANDETRO.DebuglogViewer
{
    public static class BrushExtensions
    {
        /// <summary>
        /// Returns an unfrozen copy of the brush with the given opacity, so a frozen brush such as
        /// one of Brushes.* can be the source; the caller freezes the copy.
        /// </summary>
        public static Brush ChangeOpacity(this Brush brush, double opacity)
        {
            var copy = brush.Clone();
            copy.Opacity = opacity;
            return copy;
        }
    }
}
