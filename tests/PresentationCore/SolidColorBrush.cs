namespace System.Windows.Media
{
    /// <summary>Placeholder of WPF's brush; the tests never create one.</summary>
    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    /// <summary>Placeholder of WPF's colour.</summary>
    public struct Color
    {
    }

    /// <summary>Placeholder of WPF's colour converter, named by AppInfo.Load; the tests save no colour.</summary>
    public static class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            throw new NotSupportedException();
        }
    }
}
