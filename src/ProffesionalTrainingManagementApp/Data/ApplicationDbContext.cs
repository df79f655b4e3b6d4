/*
 * Defines the Entity Framework model: the Identity tables for AppUser plus projects, trainings and
 * the join rows linking users to trainings.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using ProffesionalTrainingManagementApp.Models;

namespace ProffesionalTrainingManagementApp.Data
{
    public class ApplicationDbContext : IdentityDbContext<AppUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        public DbSet<Project> Projects { get; set; }
        public DbSet<Training> Trainings { get; set; }
        public DbSet<UserTraining> UserTrainings { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            // The composite key allows at most one sign-up row per user and training; calling base
            // first keeps Identity's own mappings.
            builder.Entity<UserTraining>().HasKey(ut => new { ut.AppUserId, ut.TrainingId });
        }
    }
}
