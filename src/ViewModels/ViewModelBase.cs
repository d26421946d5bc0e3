namespace RalriRix.ViewModels
{
    /// <summary>
    /// The view models' base: change notifications as the models have them.
    /// </summary>
    public class ViewModelBase : Models.ModelBase
    {
    }
}
