namespace API.Services.MvcModel
{
    /// <summary>
    /// A monitor of a mouse glide and switch configuration
    /// </summary>
    public class MgsVirtualMonitor
    {
        public string ExtenderId { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
