/*
 * Entity Framework Core context over one SQLite file whose path is read from DatabasePath each
 * time a context is configured, so changing the path affects only contexts created afterwards. The
 * model setup keeps extender ids as given, links groups many-to-many with users and extenders, and
 * makes every scenario connection require its scenario.
 */
using Database.Model;
using Microsoft.EntityFrameworkCore;

namespace Database
{
    /// <summary>
    /// The switching manager's database (SQLite, one file)
    /// </summary>
    public class SwitchingManagerContext : DbContext
    {
        /// <summary>
        /// Path of the database file, set at start from the settings
        /// </summary>
        public static string DatabasePath { get; set; } = "switchingmanager.db";

        public DbSet<User> Users { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<Extender> Extenders { get; set; }
        public DbSet<ExtenderIndex> ExtenderIndexes { get; set; }
        public DbSet<MouseGlideSwitchConfiguration> MouseGlideSwitchConfigurations { get; set; }
        public DbSet<VirtualMonitor> VirtualMonitors { get; set; }
        public DbSet<Scenario> Scenarios { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + DatabasePath);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Extender ids are stored as assigned, never generated by the database.
            modelBuilder.Entity<Extender>().Property(x => x.Id).ValueGeneratedNever();
            modelBuilder.Entity<Group>().HasMany(x => x.Users).WithMany(x => x.Groups);
            modelBuilder.Entity<Group>().HasMany(x => x.Extenders).WithMany(x => x.Groups);
            modelBuilder.Entity<Scenario>().HasMany(x => x.Connections).WithOne().IsRequired();
        }
    }
}
