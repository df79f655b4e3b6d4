/*
 * Join row recording that a user signed up for a training and whether they attended; keyed by both
 * ids.
 */
namespace ProffesionalTrainingManagementApp.Models
{
    public class UserTraining
    {
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public int TrainingId { get; set; }
        public Training Training { get; set; }
        public bool IsAttended { get; set; }
    }
}
