namespace API.Models
{
    /// <summary>
    /// ExtenderPreviewJson
    /// </summary>
    public class ExtenderPreviewJson
    {

        /// <summary>
        /// ExtenderID
        /// </summary>
        public ulong ExtenderID { get; set; }
        /// <summary>
        /// ScaleFactor in Percentage
        /// </summary>
        public uint Scalefactor { get; set; }
    }
}
