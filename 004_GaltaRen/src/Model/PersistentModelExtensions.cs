/*
 * Maps each public property of the model's runtime type, subclass properties included, to its
 * current value by name.
 */
using System.Collections.Generic;
using System.Linq;


namespace GaltaRen.Model
{
    public static class PersistentModelExtensions
    {
        public static Dictionary<string, object> ToDictionary(this PersistentModel model)
        {
            return model.GetType()
                        .GetProperties()
                        .ToDictionary(p => p.Name, p => p.GetValue(model));
        }
    }
}
