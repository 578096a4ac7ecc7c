/*
 * Output formats for AI reports, numbered from one: PDF, HTML, XLSX.
 */
namespace PellaTia
{
    public enum LantadexAiReportType { 
    Pdf = 1,
    Html = 2,
    Xlsx = 3
    }
}
