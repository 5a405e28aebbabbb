/*
 * Declares the main view model, which adds no members to ViewModelBase.
 */
using NXConverter.Services;

namespace NXConverter.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
    }
}
