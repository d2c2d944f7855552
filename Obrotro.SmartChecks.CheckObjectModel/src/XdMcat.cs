/*
 * Models an entity identified by a non-empty Guid, with an optional name and three optional Guids
 * stored under the names xdSiteId, xdSiteConfigId and xdSiteBrokerId. Each public property reads
 * and writes a typed container that the constructor registers with the Entity base under a fixed
 * name, and only the id is marked as a key. The Id setter is private and only the constructor
 * calls it.
 */
using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    public class XdMcat : Entity
    {
        private GuidPropertyContainer mIdPropertyContainer;
        private NonWhiteSpaceStringPropertyContainer mNamePropertyContainer;
        private GuidPropertyContainer mXdSiteIdPropertyContainer;
        private GuidPropertyContainer mXdSiteConfigIdPropertyContainer;
        private GuidPropertyContainer mXdSiteBrokerIdPropertyContainer;

        /// <summary>
        /// These names are the keys under which AddProperty registers each container.
        /// </summary>
        private const string PROPERTY_NAME_ID = "id";
        private const string PROPERTY_NAME_NAME = "name";
        private const string PROPERTY_NAME_XDSITEID = "xdSiteId";
        private const string PROPERTY_NAME_XDSITECONFIGID = "xdSiteConfigId";
        private const string PROPERTY_NAME_XDSITEBROKERID = "xdSiteBrokerId";

        public XdMcat(Guid id)
            : base()
        {
            // Containers must be registered before any property setter runs, because each setter
            // writes into the field assigned here.
            this.AddProperty(PROPERTY_NAME_ID, mIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: true, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_NAME, mNamePropertyContainer = new NonWhiteSpaceStringPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_XDSITEID, mXdSiteIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_XDSITECONFIGID, mXdSiteConfigIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_XDSITEBROKERID, mXdSiteBrokerIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);

            // Goes through the private setter, so an empty Guid makes the constructor throw after
            // the containers are registered.
            this.Id = id;
        }

        public Guid Id
        {
            get
            {
                // The container holds a nullable Guid, and the second Value unwraps it; the
                // constructor either stores a non-empty id or throws.
                return mIdPropertyContainer.Value.Value;
            }
            private set
            {
                if (value == default(Guid))
                {
                    throw new ArgumentException("Value cannot be default(Guid)", "value");
                }
                mIdPropertyContainer.Value = value;
            }
        }

        public string Name
        {
            get
            {
                return mNamePropertyContainer.Value;
            }
            set
            {
                mNamePropertyContainer.Value = value;
            }
        }

        /// <summary>
        /// Null means no value; unlike Id, nothing here rejects Guid.Empty.
        /// </summary>
        public Guid? XdSiteId
        {
            get
            {
                return mXdSiteIdPropertyContainer.Value;
            }
            set
            {
                mXdSiteIdPropertyContainer.Value = value;
            }
        }

        public Guid? XdSiteConfigId
        {
            get
            {
                return mXdSiteConfigIdPropertyContainer.Value;
            }
            set
            {
                mXdSiteConfigIdPropertyContainer.Value = value;
            }
        }

        public Guid? XdSiteBrokerId
        {
            get
            {
                return mXdSiteBrokerIdPropertyContainer.Value;
            }
            set
            {
                mXdSiteBrokerIdPropertyContainer.Value = value;
            }
        }
    }
}
