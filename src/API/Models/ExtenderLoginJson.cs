namespace API.Models
{
    /// <summary>
    /// ExtenderLoginJson
    /// </summary>
    public class ExtenderLoginJson
    {
        /// <summary>
        /// ExtenderID
        /// </summary>
        public ulong ExtenderID { get; set; }
        /// <summary>
        /// Username
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }
    }
}
