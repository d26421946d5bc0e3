/*
 * A TextBlock whose inline content can be bound: each new collection assigned to InlineList is
 * copied into the block's own Inlines.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RalriRix.Views
{
    public class BindableTextBlock : TextBlock
    {
        private static void NotifyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BindableTextBlock textblock = sender as BindableTextBlock;
            ObservableCollection<Inline> inlines = e.NewValue as ObservableCollection<Inline>;
            // A null value returns before the clear, so the old text stays. Any other value
            // replaces the existing inlines rather than appending to them.
            if (inlines == null) return;
            textblock.Inlines.Clear();
            textblock.Inlines.AddRange(inlines);
        }

        /// <summary>
        /// The callback runs only when the property gets a new collection. Items added later to the
        /// same collection are not copied.
        /// </summary>
        public static readonly DependencyProperty InlineListProperty =
            DependencyProperty.Register("InlineList",
              typeof(ObservableCollection<Inline>),
              typeof(BindableTextBlock), new UIPropertyMetadata(null,
                 new PropertyChangedCallback(NotifyPropertyChanged)));

        public ObservableCollection<Inline> InlineList
        {
            get { return (ObservableCollection<Inline>)GetValue(InlineListProperty); }
            set { SetValue(InlineListProperty, value); }
        }
    }
}
