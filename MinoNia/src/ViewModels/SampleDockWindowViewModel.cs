/*
 * Empty view model with only a parameterless constructor and no state.
 */
namespace MinoNia.ViewModels
{
    class SampleDockWindowViewModel
    {
        public SampleDockWindowViewModel()
        {
        }
    }
}
