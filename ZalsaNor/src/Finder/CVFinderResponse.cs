/*
 * A finder response that also carries an image as a base64 string.
 */
namespace ZalsaNor.Finder
{
    public class CVFinderResponse : FinderResponse
    {
        public string base64Image { get; set; }
    }
}
