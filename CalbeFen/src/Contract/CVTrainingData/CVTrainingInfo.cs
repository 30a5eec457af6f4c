/*
 * Data shapes for one computer-vision training sample: an image carried as a base64 string, the
 * owning entity and app type, and a list of named regions whose box coordinates are held as
 * strings.
 */
using System.Collections.Generic;

namespace CalbeFen.Contract.CVTrainingData
{
    public class AllCategories
    {
        public string name { get; set; }
        public BoundingBox bndbox { get; set; }
    }

    public class BoundingBox
    {
        public string xmin { get; set; }
        public string ymin { get; set; }
        public string width { get; set; }
        public string height { get; set; }
    }

    public class CVTrainingInfo
    {
        public IList<AllCategories> all_categories_info { get; set; }
        public string ent_id { get; set; }
        public string app_type { get; set; }
        public string base64encoded_image { get; set; }
        public string desktop_picker_result { get; set; }
    }
}
