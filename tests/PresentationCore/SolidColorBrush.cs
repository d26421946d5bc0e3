namespace System.Windows.Media
{
    /// <summary>Placeholder of WPF's brush; the tests never create one.</summary>
    public class SolidColorBrush
    {
        public Color Color { get; set; }
    }

    /// <summary>Placeholder of WPF's colour.</summary>
    public struct Color
    {
    }
}
