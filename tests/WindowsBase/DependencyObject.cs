namespace System.Windows
{
    /// <summary>Placeholder of WPF's base class; the tests never create one.</summary>
    public class DependencyObject
    {
    }
}
