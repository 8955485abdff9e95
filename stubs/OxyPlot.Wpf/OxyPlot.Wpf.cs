// Stand-in for the OxyPlot.Wpf package, which is not served here; on Windows MinoNia takes the real
// package. Only what MinoNia uses: PlotView is a plain WPF Control that holds its Model (it draws
// nothing: the renderer is not rebuilt); PngExporter hands on to the served OxyPlot.SkiaSharp
// exporter, which renders the model to a PNG file.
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

        /// <summary>Fills the image behind the plot; undefined keeps the model's own background.</summary>
        public OxyColor Background { get; set; } = OxyColors.Undefined;

        public void ExportToFile(IPlotModel model, string fileName)
        {
            PlotModel plotModel = (PlotModel)model;
            OxyColor modelBackground = plotModel.Background;
            if (Background.IsVisible()) plotModel.Background = Background;
            OxyPlot.SkiaSharp.PngExporter.Export(model, fileName, Width, Height, 96);
            plotModel.Background = modelBackground;
        }
    }
}
