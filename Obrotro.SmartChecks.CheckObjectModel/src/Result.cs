using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// What an output processor returns: the alerts raised, under "alerts" (stored the way
    /// SequencePropertyContainer stores a sequence).
    /// </summary>
    public class Result : Entity
    {
        private SequencePropertyContainer<Alert> mAlertsPropertyContainer;

        private const string PROPERTY_NAME_ALERTS = "alerts";

        public Result()
            : base()
        {
            this.AddProperty(PROPERTY_NAME_ALERTS, mAlertsPropertyContainer = new SequencePropertyContainer<Alert>(), isKeyProperty: false, isRequiredProperty: false);
        }

        public Sequence<Alert> Alerts
        {
            get
            {
                return mAlertsPropertyContainer.Value;
            }
            set
            {
                mAlertsPropertyContainer.Value = value;
            }
        }
    }
}
