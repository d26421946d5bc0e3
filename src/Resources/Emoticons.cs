/*
 * Maps emoticon names to a canonical symbol and every accepted symbol spelling to a bitmap, and
 * splits chat text so that emoticons come out as separate pieces. SplitByEmoticons builds one
 * regex from the keys of EmoticonImages the first time it is called, so a symbol is recognised
 * only if it has an entry there; the names table plays no part in splitting.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace RalriRix.Resources
{
    class Emoticons
    {
        /// <summary>
        /// One canonical symbol per name; each value is also a key of EmoticonImages, so it maps to
        /// that name's picture.
        /// </summary>
        public static Dictionary<string, string> EmoticonSymbols = new Dictionary<string, string>
        {
            { "smile", ":)" },
            { "grin", ":D" },
            { "sad", ":(" },
            { "cheeky", ":P" },
            { "gasp", ":O" },
            { "meh", ":|" },
            { "ambivalent", ":/" },
            { "wink", ";)" },
            { "cool", "8)" },
            { "heart", "<3" }
        };

        /// <summary>
        /// Keys match case-sensitively, which is why forms such as :d and :D are listed separately.
        /// Several keys share one image file, but each key gets its own BitmapImage, created from
        /// the application's packed resources when the class is first initialised.
        /// </summary>
        public static Dictionary<string, BitmapImage> EmoticonImages = new Dictionary<string, BitmapImage>
        {
            { ":)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_smile.png")) },
            { "=)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_smile.png")) },
            { ":-)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_smile.png")) },
            { ":D", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { "=D", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { ":-D", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { ":d", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { "=d", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { ":-d", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_grin.png")) },
            { ":(", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_sad.png")) },
            { "=(", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_sad.png")) },
            { ":-(", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_sad.png")) },
            { ":P", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { "=P", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { ":-P", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { ":p", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { "=p", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { ":-p", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cheeky.png")) },
            { ":O", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { "=O", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { ":-O", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { ":o", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { "=o", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { ":-o", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_gasp.png")) },
            { ":|", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_meh.png")) },
            { "=|", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_meh.png")) },
            { ":-|", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_meh.png")) },
            { ":/", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_ambivalent.png")) },
            { "=/", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_ambivalent.png")) },
            { ":-/", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_ambivalent.png")) },
            { ";)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_wink.png")) },
            { ";-)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_wink.png")) },
            { "8)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cool.png")) },
            { "8-)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cool.png")) },
            { "B)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cool.png")) },
            { "B-)", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_cool.png")) },
            { "<3", new BitmapImage(new Uri("pack://application:,,,/Assets/Emoticon/emoticon_heart.png")) }
        };

        /// <summary>
        /// Built lazily by SplitByEmoticons and then reused for every call.
        /// </summary>
        static Regex emoticonPattern;

        public static String[] SplitByEmoticons(String text)
        {
            if (emoticonPattern == null)
            {
                // A symbol counts only at the start of the text or after whitespace, so a:) is not
                // split while a :) is; nothing is required after the symbol.
                String pattern = "(?:^|\\s)(";
                foreach (String symbol in EmoticonImages.Keys)
                {
                    // Escaping is needed because the symbols contain regex metacharacters such as
                    // ), ( and |. No key is a prefix of another, so the order of the alternatives
                    // does not change what matches.
                    pattern += Regex.Escape(symbol) + "|";
                }
                // Drops the trailing | left by the loop and closes the capturing group.
                pattern = pattern.Substring(0, pattern.Length - 1) + ")";
                emoticonPattern = new Regex(pattern);
            }

            // Because the symbol sits in a capturing group, Regex.Split puts it into the result
            // between the surrounding text, while the whitespace before it is consumed. For
            // example, "hi :) there" gives ["hi", ":)", " there"], and text that starts with an
            // emoticon gives an empty first element.
            return emoticonPattern.Split(text);
        }
    }
}
