/*
 * Name and view-only flag for creating a group.
 */
namespace API.Models.Groups
{
    public class NewGroup
    {
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
    }
}
