/*
 * One flat class carries the fields of every advanced-mode set request, and each
 * ISetRequestService method takes it whole, so a request fills only the fields its kind uses and
 * leaves the others at null, false or zero.
 */
namespace API.Models
{
    /// <summary>
    /// Request to an extender in advanced mode
    /// </summary>
    public class SetRequest
    {
        public string Id { get; set; }
        public string Dest_Ip { get; set; }
        public string Channel { get; set; }
        public bool IsLoggedIn { get; set; }
        public string Username { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// Position and size are the only integer fields.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Monitor_Ip { get; set; }
        public string Usb_Dest_Ip { get; set; }
        public string Index { get; set; }
        public string VideoIp { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Paging and length values are held as strings, not numbers.
        /// </summary>
        public string PageNo { get; set; }
        public string PageMax { get; set; }
        public string Length { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The fields named Bool, Int, String and Array are all held as strings.
        /// </summary>
        public string Bool { get; set; }
        public string Int { get; set; }
        public string String { get; set; }
        public string Array { get; set; }
    }
}
