// Stand-in for the OxyPlot.Wpf package, which is not served here; on Windows MinoNia takes the real
// package. Only what MinoNia uses, as plain stand-ins for the renderer, which is not rebuilt here:
// PlotView is a WPF Control that holds its Model and draws nothing; PngExporter writes no image.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }
    }

    public class PngExporter
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public OxyColor Background { get; set; }

        public void ExportToFile(IPlotModel model, string fileName)
        {
        }
    }
}
