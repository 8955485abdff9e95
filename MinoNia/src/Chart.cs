/*
 * Declares a Chart class with no members, so it holds no state or behaviour.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MinoNia
{
    class Chart
    {

    }
}
