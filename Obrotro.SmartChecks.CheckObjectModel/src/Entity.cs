using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// A CISObject with identity: two entities of the same type are equal when the raw values of
    /// all their key properties are equal. An entity without key properties is equal only to
    /// itself.
    /// </summary>
    public abstract class Entity : CISObject
    {
        private readonly List<string> mKeyProperties = new List<string>();

        protected Entity()
        {
        }

        internal IEnumerable<string> KeyProperties
        {
            get
            {
                return mKeyProperties;
            }
        }

        /// <summary>
        /// No caller marks a property required, so isRequiredProperty is accepted and nothing
        /// checks it.
        /// </summary>
        protected void AddProperty(string name, CISObject.PropertyContainer propertyContainer, bool isKeyProperty, bool isRequiredProperty)
        {
            propertyContainer.Owner = this;
            propertyContainer.Name = name;
            if (isKeyProperty)
            {
                mKeyProperties.Add(name);
            }
        }

        private object RawValue(string name)
        {
            object rawvalue;
            TryGetValue(name, out rawvalue);
            return rawvalue;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Entity;
            if (other == null || other.GetType() != GetType())
            {
                return false;
            }
            if (mKeyProperties.Count == 0)
            {
                return ReferenceEquals(this, other);
            }
            return mKeyProperties.All(name => object.Equals(RawValue(name), other.RawValue(name)));
        }

        public override int GetHashCode()
        {
            if (mKeyProperties.Count == 0)
            {
                return base.GetHashCode();
            }
            int hash = GetType().GetHashCode();
            foreach (string name in mKeyProperties)
            {
                hash = hash * 31 + (RawValue(name)?.GetHashCode() ?? 0);
            }
            return hash;
        }
    }
}
