/*
 * Converts a debuglog entry into a background brush picked from a fixed palette by the open
 * sequence number of the loader it came from. Entries from the same loader share a tint, and
 * loaders opened one after another get different ones. One shared instance is created lazily
 * through Singleton behind a private constructor. The palette is built and frozen once in that
 * constructor. A value that is not an entry gets the transparent default brush, and converting
 * back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace LANDETRO.DebuglogViewer
{
    [ValueConversion(typeof(DebuglogEntry), typeof(Brush))]
    public class DebuglogBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Built once by InitializeBrushes in the constructor. The modulus in Convert depends on it
        /// holding at least one brush.
        /// </summary>
        private readonly IList<Brush> allowedBrushes;


        private DebuglogBackgroundConverter()
        {
            this.allowedBrushes = InitializeBrushes();
            this.DefaultBrush = Brushes.Transparent;
        }



        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the converter once, thread-safely, on the first
        /// read of Singleton.
        /// </summary>
        private static readonly Lazy<DebuglogBackgroundConverter> singleton = new Lazy<DebuglogBackgroundConverter>(() => new DebuglogBackgroundConverter());
        public static DebuglogBackgroundConverter Singleton
        {
            get
            {
                return singleton.Value;
            }
        }

        public IList<Brush> AllowedBrushes
        {
            get
            {
                return this.allowedBrushes;
            }
        }

        /// <summary>
        /// Returned for any bound value that is not an entry. It is transparent unless a subclass
        /// changes it.
        /// </summary>
        protected Brush DefaultBrush
        {
            get;
            set;
        }

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            var entry = value as DebuglogEntry;

            // Null and values of any other type both land here, because the as-cast yields null
            // for them.
            if(entry == null)
            {
                return this.DefaultBrush;
            }

            // Use modulus to rotate among the various colors.
            // The sequence number is assumed non-negative; a negative value would give a negative
            // remainder and an out-of-range index. Example: with 20 brushes, sequence 23 maps to
            // brush 3.
            return this.AllowedBrushes[entry.DebuglogLoader.OpenSequenceNumber % this.AllowedBrushes.Count];
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected IList<Brush> InitializeBrushes()
        {
            // The order fixes which tint each sequence number gets. Thistle appears twice, at
            // different opacities.
            var brushes = new []
            {
                Brushes.LightBlue.ChangeOpacity(.5),
                Brushes.PaleGreen.ChangeOpacity(.5),
                Brushes.Wheat.ChangeOpacity(.8),
                Brushes.Khaki.ChangeOpacity(.5),
                Brushes.Thistle.ChangeOpacity(.5),
                Brushes.SkyBlue.ChangeOpacity(.3),
                Brushes.BurlyWood.ChangeOpacity(.3),
                Brushes.YellowGreen.ChangeOpacity(.3),
                Brushes.Pink.ChangeOpacity(.6),
                Brushes.Sienna.ChangeOpacity(.3),
                Brushes.LawnGreen.ChangeOpacity(.3),
                Brushes.PeachPuff.ChangeOpacity(.8),
                Brushes.LightSteelBlue.ChangeOpacity(.5),
                Brushes.PaleGoldenrod.ChangeOpacity(.9),
                Brushes.Thistle.ChangeOpacity(.6),
                Brushes.SpringGreen.ChangeOpacity(.3),
                Brushes.SeaGreen.ChangeOpacity(.3),
                Brushes.Navy.ChangeOpacity(.1),
                Brushes.Chocolate.ChangeOpacity(.3),
                Brushes.DarkMagenta.ChangeOpacity(.1),
            };

            // And freeze all the brushes.
            foreach (var brush in brushes)
            {
                // Frozen brushes can be shared across threads and by every binding that uses the
                // single converter instance. Brushes that are already frozen are skipped.
                if (!brush.IsFrozen)
                {
                    brush.Freeze();
                }
            }

            // Returned as IList over an array. Callers of AllowedBrushes cannot add or remove
            // brushes, but the array itself is still handed out.
            return brushes;
       }
    }
}
