// Stand-in for the LiveCharts charting library: only the type SeriesCollection, which the
// project names in one unused field.
namespace LiveCharts
{
    public class SeriesCollection
    {
    }
}
