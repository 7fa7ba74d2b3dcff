/*
 * Maps the five project-management entities to their tables. The base repository reads this model
 * to find a table name from an entity name and to list a type's column names, so the names set
 * here appear in its raw SQL.
 */
using GALREVAN.ProjectManagement.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.ProjectManagement.DB
{
    /// <summary>The project-management tables; their SQL is DB/Schema.sql.</summary>
    public class ProjectMngDbContext : DbContext
    {
        /// <summary>
        /// Provider and connection come from the options supplied at registration.
        /// </summary>
        public ProjectMngDbContext(DbContextOptions<ProjectMngDbContext> options) : base(options)
        {
        }

        public DbSet<PmProject> Projects { get; set; }
        public DbSet<PmTask> Tasks { get; set; }
        public DbSet<PmTaskRelation> TaskRelations { get; set; }
        public DbSet<ProjectTemplate> ProjectTemplates { get; set; }
        public DbSet<PmTaskExtendProperty> TaskExtendProperties { get; set; }

        /// <summary>
        /// Only table names are set here; keys and columns follow EF Core conventions and
        /// attributes, such as the Key attribute that makes TaskId the key of PmTaskExtendProperty.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<PmProject>().ToTable("PmProjects");
            modelBuilder.Entity<PmTask>().ToTable("PmTasks");
            modelBuilder.Entity<PmTaskRelation>().ToTable("PmTaskRelations");
            modelBuilder.Entity<ProjectTemplate>().ToTable("ProjectTemplates");
            modelBuilder.Entity<PmTaskExtendProperty>().ToTable("PmTaskExtendProperties");
        }
    }
}
