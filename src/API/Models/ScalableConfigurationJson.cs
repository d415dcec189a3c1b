namespace API.Models
{
    /// <summary>
    /// Scalable configuration of an extender, by index
    /// </summary>
    public class ScalableConfigurationJson
    {
        /// <summary>
        /// ExtenderId and Index pick one configuration, and Name carries the new name.
        /// </summary>
        public string ExtenderId { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
    }
}
