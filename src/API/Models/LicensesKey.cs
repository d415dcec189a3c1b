namespace API.Models
{
    /// <summary>
    /// Licence key to unlock
    /// </summary>
    public class LicensesKey
    {
        /// <summary>
        /// Only field, which is null when the client omits it.
        /// </summary>
        public string Key { get; set; }
    }
}
