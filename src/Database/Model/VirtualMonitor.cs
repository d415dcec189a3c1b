namespace Database.Model
{
    /// <summary>
    /// A monitor of an MGS configuration: the extender and its position
    /// </summary>
    public class VirtualMonitor
    {
        public ulong Id { get; set; }
        public ulong ExtenderId { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
