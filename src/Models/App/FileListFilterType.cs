/*
 * Holds a search keyword together with a list of filter options.
 */
namespace WelvaNia.Models.App
{
    public class FileListFilterType
    {
        public string Keyword { get; set; }
        public List<string> FilterOptions { get; set; }
    }

}
