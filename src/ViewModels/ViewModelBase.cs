/*
 * Abstract base for view models, inheriting property-change notification from the toolkit's
 * ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NXConverter.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
