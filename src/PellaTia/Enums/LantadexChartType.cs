/*
 * Chart kinds; None is the zero value, so the default is None.
 */
namespace PellaTia
{
    public enum LantadexChartType
    {
        None,
        Bar,
        Pie,
        Line
    }
}
