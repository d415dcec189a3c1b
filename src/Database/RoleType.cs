namespace Database
{
    /// <summary>
    /// Roles a user can have, stored by name in User.Role
    /// </summary>
    public enum RoleType
    {
        UniversalAdmin,
        GroupAdmin,
        Viewer
    }
}
