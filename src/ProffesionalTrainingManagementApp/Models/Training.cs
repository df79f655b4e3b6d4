/*
 * A dated training session that belongs to one project through ProjectId and holds the sign-up
 * rows of the users who joined it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ProffesionalTrainingManagementApp.Models
{
    public class Training
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public int ProjectId { get; set; }
        public Project Project { get; set; }
        public ICollection<UserTraining> UserTrainings { get; set; }
    }
}
