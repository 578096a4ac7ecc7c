/*
 * Forms a function result can take: message, data, map, browse, HTML.
 */
namespace PellaTia
{
    public enum LantadexFunctionResultType
    {
        Message,
        Data,
        Map,
        Browse,
        HTML
    }
}
