/*
 * Turns a string into WPF inline elements for binding. The string is split into pieces, and each
 * piece that is a key in the emoticon image table becomes a 20-pixel image with the piece as its
 * tooltip. Every other piece becomes plain text, with any http, https or ftp address inside it
 * turned into a clickable hyperlink. The inlines are built inside a throwaway Paragraph and handed
 * back as an ObservableCollection, and conversion only runs one way.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace RalriRix.Converters
{
    public class EmoticonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Paragraph paragraph = new Paragraph();

            var stringArray = Resources.Emoticons.SplitByEmoticons((string)value);

            foreach (var single in stringArray)
            {
                BitmapImage icon;
                // An exact key match decides between an image and text, so a piece that only
                // contains an emoticon stays text.
                if (Resources.Emoticons.EmoticonImages.TryGetValue(single, out icon))
                {
                    var image = new global::System.Windows.Controls.Image()
                    {
                        Source = icon
                    };
                    image.Width = image.Height = 20;
                    image.VerticalAlignment = VerticalAlignment.Center;
                    image.Margin = new Thickness(4, 0, 0, -4);
                    image.ToolTip = single;
                    paragraph.Inlines.Add(new InlineUIContainer(image));
                }
                else
                {
                    int index = 0;
                    // Every address in the piece becomes a link, with the text around it kept.
                    foreach (Match match in new Regex(@"(https?|ftp):\/\/[^\s\/\$\.\?#]+\.[^\s]+", RegexOptions.IgnoreCase).Matches(single))
                    {
                        if (match.Index > index)
                        {
                            paragraph.Inlines.Add(single.Substring(index, match.Index - index));
                        }

                        var hyperlink = new Hyperlink(new Run(match.Value));
                        // Clicking the link hands the matched address to Process.Start.
                        hyperlink.Click += (sender, args) => { System.Diagnostics.Process.Start(match.Value); };
                        paragraph.Inlines.Add(hyperlink);

                        index = match.Index + match.Length;
                    }

                    // This adds the text after the last link, or the whole piece when nothing
                    // matched.
                    if (index < single.Length)
                    {
                        paragraph.Inlines.Add(single.Substring(index));
                    }
                }
            }
            // The collected inlines are copied into a new collection, which is what the converter
            // returns.
            return new ObservableCollection<Inline>(paragraph.Inlines); // a bit of a hack but what can you do
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion back to a string is not supported, so a two-way binding throws here.
            throw new NotSupportedException();
        }
    }
}
