using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// One alert an output processor raises: its fixed id (the key) and optional detail data, an
    /// object with public readable members (DataPropertyContainer).
    /// </summary>
    public class Alert : Entity
    {
        private GuidPropertyContainer mIdPropertyContainer;
        private DataPropertyContainer mDataPropertyContainer;

        private const string PROPERTY_NAME_ID = "id";
        private const string PROPERTY_NAME_DATA = "data";

        public Alert(Guid id)
            : base()
        {
            this.AddProperty(PROPERTY_NAME_ID, mIdPropertyContainer = new GuidPropertyContainer(), isKeyProperty: true, isRequiredProperty: false);
            this.AddProperty(PROPERTY_NAME_DATA, mDataPropertyContainer = new DataPropertyContainer(), isKeyProperty: false, isRequiredProperty: false);
            if (id == default(Guid))
            {
                throw new ArgumentException("Value cannot be default(Guid)", "id");
            }
            mIdPropertyContainer.Value = id;
        }

        public Guid Id
        {
            get
            {
                return mIdPropertyContainer.Value.Value;
            }
        }

        public object Data
        {
            get
            {
                return mDataPropertyContainer.Value;
            }
            set
            {
                mDataPropertyContainer.Value = value;
            }
        }

        /// <summary>
        /// Adds the alert to the result when the condition holds.
        /// </summary>
        public static void FillResult(bool condition, Alert alert, Result result)
        {
            FillResult(condition, null, alert, result);
        }

        /// <summary>
        /// Adds the alert to the result when the condition holds; only then is dataFactory called,
        /// and what it returns becomes the alert's data.
        /// </summary>
        public static void FillResult(bool condition, Func<object> dataFactory, Alert alert, Result result)
        {
            if (!condition)
            {
                return;
            }
            if (dataFactory != null)
            {
                alert.Data = dataFactory();
            }
            var alerts = result.Alerts ?? new Sequence<Alert>();
            alerts.Add(alert);
            result.Alerts = alerts;
        }
    }
}
