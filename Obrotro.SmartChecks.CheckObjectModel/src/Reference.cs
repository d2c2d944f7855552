using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// Points at an entity by the raw values of its key properties.
    /// </summary>
    public class Reference : CISObject
    {
        public Reference(Entity entity)
        {
            foreach (string name in entity.KeyProperties)
            {
                object rawvalue;
                if (entity.TryGetValue(name, out rawvalue))
                {
                    this[name] = rawvalue;
                }
            }
        }
    }
}
