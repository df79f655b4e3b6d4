/*
 * A project groups trainings; only its name is required when a posted form is validated.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ProffesionalTrainingManagementApp.Models
{
    public class Project
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        public ICollection<Training> Trainings { get; set; }
    }
}
