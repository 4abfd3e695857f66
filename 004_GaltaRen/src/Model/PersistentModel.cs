/*
 * Base document carrying a Guid Id, nullable creation and modification times, and the modifying
 * user's name.
 */
using System;


namespace GaltaRen.Model
{
    public class PersistentModel : IPersistentModel
    {
        public Guid Id { get; set; }

        public DateTime? CreatedDate { get; set; }

        public DateTime? ModifiedDate { get; set; }

        public string ModifiedByUserName { get; set; }

        public PersistentModel()
        {
        }
    }
}
