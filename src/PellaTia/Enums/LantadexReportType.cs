/*
 * Report output formats, numbered from one: HTML, images, PDF.
 */
namespace PellaTia
{
    public enum LantadexReportType
    {
        Html = 1,
        Images = 2,
        Pdf = 3
    }
}
