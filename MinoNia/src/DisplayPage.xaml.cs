using MahApps.Metro;
using Microsoft.Win32;
using NLog;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using TorvevanLib;
using MinoNia.Resources;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using YamlDotNet.Serialization;
using Newtonsoft.Json;

namespace MinoNia
{
}
