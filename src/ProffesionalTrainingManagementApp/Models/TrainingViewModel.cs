/*
 * Bundles a list of trainings with an int-keyed map of sign-up flags for one view.
 */
using System.Collections.Generic;

namespace ProffesionalTrainingManagementApp.Models
{
    public class TrainingViewModel
    {
        public List<Training> Trainings { get; set; }
        public Dictionary<int, bool> IsSignedUp { get; set; }
    }
}
