using System;
using System.Linq;
using System.Windows;
using System.Windows.Resources;
using RalriRix.Resources;
using System.Windows.Data;
using System.Globalization;

namespace RalriRix.Converters
{
    /// <summary>
    /// This converter gives the first message in the message list a top margin.
    /// </summary>
    public class FirstElementMarginConverter : IValueConverter
    {
        /// <summary>
        /// Converts to Thickness.
        /// </summary>
        /// <param name="value">The message view model.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ViewModels.MessageViewModel messageViewModel = value as ViewModels.MessageViewModel;

            // Items without a message, such as placeholders, get no margin.
            if (messageViewModel == null || messageViewModel.Message == null)
            {
                return new Thickness(0, 0, 0, 0);
            }

            // Matches by message ID against the first item of the shared messaging list, so
            // binding order does not matter. The Count check guards First() on an empty list.
            if (ViewModels.MessagingViewModel.Instance.Messages.Count > 0 && ViewModels.MessagingViewModel.Instance.Messages.First().Message != null && messageViewModel.Message.ID == ViewModels.MessagingViewModel.Instance.Messages.First().Message.ID)
            {
                // 20 units of top spacing, applied to only the first message.
                return new Thickness(0, 20, 0, 0);
            }
            else
            {
                return new Thickness(0, 0, 0, 0);
            }

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
