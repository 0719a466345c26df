using System;
using System.Windows;
using QScalp;
using QScalp.Connector;

namespace qsc.SmartCom
{
    /// <summary>
    /// SmartCOM Connector class.
    /// </summary>
    public sealed class SmartComConnector : IConnector, IConfigurable, IDisposable
    {
        #region IConnector Members

        /// <summary>
        /// Gets the connector name.
        /// </summary>
        public string Name { get { return "SmartCOM"; } }

        /// <summary>
        /// Gets the stock provider.
        /// </summary>
        public IStockProvider StockProvider { get; private set; }

        /// <summary>
        /// Gets the deals provider.
        /// </summary>
        public IDealsProvider DealsProvider { get; private set; }

        /// <summary>
        /// Gets the trader.
        /// </summary>
        public ITrader Trader { get; private set; }

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public SmartComConnector()
        {
            // The key is set before the providers and the trader are created, so they can use it
            // as soon as they exist.
            SmartCom.CKey = QScalp.Security.GetKey(Name);
            StockProvider = new StockProvider();
            DealsProvider = new DealsProvider();
            Trader = new Trader();
        }

        #endregion

        #region IConfigurable Members

        /// <summary>
        /// Called when the portfolio needs securities.
        /// </summary>
        /// <returns>List of <see cref="QScalp.SecurityInfo"/>.</returns>
        public object GetSecurities()
        {
            return new Securities().GetData();
        }

        /// <summary>
        /// Called when the trader needs accounts.
        /// </summary>
        /// <returns>List of <see cref="QScalp.AccountInfo"/>.</returns>
        public object GetAccounts()
        {
            return new Accounts().GetData();
        }

        /// <summary>
        /// Stores or gets the connector settings.
        /// </summary>
        public object Settings
        {
            get { return SmartCom.Settings; }
            set
            {
                // A null value or one of another type is silently ignored, so the setter never
                // clears the settings.
                var settings = value as Settings;
                if (settings != null) SmartCom.Settings = settings;
            }
        }

        /// <summary>
        /// When called, should return a WPF element which
        /// will be placed on the configuration dialog.
        /// </summary>
        /// <returns>WPF element.</returns>
        public FrameworkElement GetConfigElement()
        {
            var confControl = new ConfigControl();
            // Edits are made on a clone, so cancelling the dialog leaves the active settings
            // untouched; they replace them only in ApplyConfig.
            var settings = (Settings)SmartCom.Settings.Clone();

            confControl.DataContext = settings;
            // The password is handed to the control separately instead of through the data
            // context, and ApplyConfig reads it back the same way.
            confControl.Password = settings.Password;

            return confControl;
        }

        /// <summary>
        /// Will be called when OK button is pressed on
        /// the configuration dialog.
        /// </summary>
        /// <param name="element">Element obtained with
        /// <see cref="GetConfigElement"/>.</param>
        public void ApplyConfig(FrameworkElement element)
        {
            var settings = element.DataContext as Settings;
            var confControl = element as ConfigControl;

            // Anything other than a ConfigControl bound to a Settings instance is ignored, and the
            // current settings stay in effect.
            if (settings != null && confControl != null)
            {
                // Copy the password back before publishing the settings, or the stored settings
                // would carry the value from before the edit.
                settings.Password = confControl.Password;
                SmartCom.Settings = settings;
            }
        }

        #endregion

        /// <summary>
        /// Clears the connector.
        /// </summary>
        public void Dispose()
        {
            // Stop is called on every Dispose, even if the connector never started.
            SmartCom.Stop();
        }
    }
}
