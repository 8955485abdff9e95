using System.Windows.Controls;
using MinoNia.ViewModels;

namespace MinoNia
{
    /// <summary>
    /// The VBUS ripple page: the captured samples on a plot whose model is an OSC_PlotViewModel,
    /// reached through plotView1.DataContext.
    /// </summary>
    public partial class OSC_DisplayPage : Page
    {
        public OSC_DisplayPage(MainPage main)
        {
            InitializeComponent();
            plotView1.DataContext = new OSC_PlotViewModel();
        }
    }
}
