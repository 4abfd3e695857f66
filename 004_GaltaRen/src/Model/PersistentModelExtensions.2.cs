/*
 * Copies every public property of the model's runtime type, subclass properties included, into a
 * dictionary keyed by property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GaltaRen.Model
{
    public static class PersistentModelExtensions
    {
        public static Dictionary<string, object> ToDictionary(this PersistentModel model)
            => model.GetType()
                .GetProperties()
                .ToDictionary(p => p.Name, p => p.GetValue(model));
    }
}
