/*
 * Holds the connection settings and the password box of the settings control. Settings fills
 * defaults for server, port and flags, and Clone makes a memberwise copy, which is enough because
 * every property is a string or a value type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QScalp.Connector;

namespace qsc.SmartCom
{
    sealed partial class ConfigControl : UserControl
    {
        public ConfigControl()
        {
            InitializeComponent();
        }

        public string Password
        {
            get { return pswd.Password; }
            set { pswd.Password = value; }
        }
    }

    public sealed class Settings : ICloneable
    {
        public string Server { get; set; }
        public short  Port   { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool   KillService { get; set; }
        public bool LoadHistory { get; set; }
        public int LogLevel { get; set; }

        public Settings()
        {
            Server   = "203.0.113.34";
            Port     = 8090;
            Login    = String.Empty;
            Password = String.Empty;
            KillService = true;
            // LogLevel is not set here and stays 0.
            LoadHistory = false;
        }
        
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
