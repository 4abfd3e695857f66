/*
 * Shared fields for stored entities: a Guid identity, nullable creation and modification times,
 * and the modifying user's name.
 */
using System;

namespace GaltaRen.Model
{
    public interface IPersistentModel
    {
        Guid Id { get; set; }

        DateTime? CreatedDate { get; set; }

        DateTime? ModifiedDate { get; set; }

        string ModifiedByUserName { get; set; }
    }
}
