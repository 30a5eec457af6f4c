namespace CalbeFen.Model
{
    /// <summary>
    /// Segmentation settings carried by an event registration.
    /// </summary>
    public class SegmentationConfigInput
    {
    }
}
