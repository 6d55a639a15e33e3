/*
 * Converts a debuglog entry into a text brush based on its event type. Types starting with info,
 * error or warning, in any case, get black, dark red or brownish brushes. Anything else, including
 * values that are not entries, gets default black. As with the background converter, one instance
 * is created lazily behind a private constructor, and converting back is unsupported.
 */
namespace LANDETRO.DebuglogViewer
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    [ValueConversion(typeof(DebuglogEntry), typeof(Brush))]
    public class DebuglogForegroundConverter : IValueConverter
    {
        private DebuglogForegroundConverter()
        {
            this.DefaultBrush = Brushes.Black;

            this.InfoBrush = Brushes.Black;

            // Brushes created here are frozen so the shared instance can hand them to any thread.
            // The predefined Brushes.Black is already frozen.
            this.WarningBrush = new SolidColorBrush(Color.FromRgb(151, 63, 0));
            this.WarningBrush.Freeze();

            this.ErrorBrush = new SolidColorBrush(Color.FromRgb(150, 0, 0));
            this.ErrorBrush.Freeze();
        }


        private static readonly Lazy<DebuglogForegroundConverter> singleton = new Lazy<DebuglogForegroundConverter>(() => new DebuglogForegroundConverter());
        public static DebuglogForegroundConverter Singleton
        {
            get
            {
                return singleton.Value;
            }
        }

        protected Brush WarningBrush
        {
            get;
            set;
        }

        protected Brush ErrorBrush
        {
            get;
            set;
        }

        protected Brush DefaultBrush
        {
            get;
            set;
        }

        protected Brush InfoBrush
        {
            get;
            set;
        }

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            var entry = value as DebuglogEntry;

            if (entry == null)
            {
                return this.DefaultBrush;
            }

            var eventType = entry.EventType;

            // Matching is by prefix, so types such as "Information" or "Errors" also qualify. The
            // checks run in order: info, then error, then warning.
            if (eventType.StartsWith("info", StringComparison.OrdinalIgnoreCase))
            {
                return this.InfoBrush;
            }

            if (eventType.StartsWith("error", StringComparison.OrdinalIgnoreCase))
            {
                return this.ErrorBrush;
            }

            if (eventType.StartsWith("warning", StringComparison.OrdinalIgnoreCase))
            {
                return this.WarningBrush;
            }

            // An unrecognised event type such as "Debug" falls through to the default brush.
            return this.DefaultBrush;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
