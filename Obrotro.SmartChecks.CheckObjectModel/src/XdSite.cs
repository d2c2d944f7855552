/*
 * Models an entity that carries up to three Guid identifiers (id, configId and brokerId), all
 * registered as key properties, plus an optional name. The constructor refuses to build a site
 * unless at least one of the three is non-null and non-empty. It then registers the four
 * containers with the Entity base and stores each identifier, turning Guid.Empty into null. After
 * construction the public setters store values without that check.
 */
using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    public class XdSite : Entity
    {
        private GuidPropertyContainer mIdPropertyContainer;
        private NonWhiteSpaceStringPropertyContainer mNamePropertyContainer;
        private GuidPropertyContainer mConfigIdPropertyContainer;
        private GuidPropertyContainer mBrokerIdPropertyContainer;

        private const string PROPERTY_NAME_ID = "id";
        private const string PROPERTY_NAME_NAME = "name";
        private const string PROPERTY_NAME_CONFIGID = "configId";
        private const string PROPERTY_NAME_BROKERID = "brokerId";

        public XdSite(Guid? id, Guid? configId, Guid? brokerId)
            : base()
        {
            // Each clause is true when its argument is null or Guid.Empty, so the throw needs all
            // three to be missing; for example (null, Guid.Empty, null) throws while (null, null,
            // some Guid) passes.
            if ((!id.HasValue || id.Value == default(Guid)) && (!configId.HasValue || configId.Value == default(Guid)) && (!brokerId.HasValue || brokerId.Value == default(Guid)))
            {
                throw new ArgumentException("None of the parameters 'id', 'configId' and 'brokerId' has a valid value");
            }

            // The check above runs first, so a rejected call registers no properties.
            this.AddProperty(PROPERTY_NAME_ID, mIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: true, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_CONFIGID, mConfigIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: true, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_BROKERID, mBrokerIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: true, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_NAME, mNamePropertyContainer = new NonWhiteSpaceStringPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);

            // The setters run after registration because they write into containers created only
            // by the AddProperty calls above. A default Guid passed here is stored as none.
            this.Id = id == Guid.Empty ? null : id;
            // Comparing a Guid? with Guid.Empty is false for null, so null stays null and only an
            // empty Guid is mapped to null.
            this.ConfigId = configId == Guid.Empty ? null : configId;
            this.BrokerId = brokerId == Guid.Empty ? null : brokerId;
        }

        public Guid? Id
        {
            get
            {
                return mIdPropertyContainer.Value;
            }
            set
            {
                // Unlike the constructor, this setter stores Guid.Empty as given.
                mIdPropertyContainer.Value = value;
            }
        }

        public Guid? ConfigId
        {
            get
            {
                return mConfigIdPropertyContainer.Value;
            }
            set
            {
                mConfigIdPropertyContainer.Value = value;
            }
        }

        public Guid? BrokerId
        {
            get
            {
                return mBrokerIdPropertyContainer.Value;
            }
            set
            {
                mBrokerIdPropertyContainer.Value = value;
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
    }
}
