/*
 * Edits the router ini settings: login, password and an ordered server list, read in the
 * constructor and written back by Apply to the same path. The first server is the default one and
 * the rest are direct ones, and a collection-changed handler keeps that marking on whichever item
 * is first. Preset buttons either replace the whole list or append one endpoint. Load and save
 * failures are shown in a message box, not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace qsc.Plaza2
{
	sealed partial class ConfigControl : UserControl
	{
		const string ROUTER_SECTION = "P2MQRouter";
		const string PORT = "port";

		const string AUTH_SECTION = "AS:NS";
		const string USERNAME = "USERNAME";
		const string PASSWORD = "PASSWORD";

		const string SRV_SECTION = "ROUTEINFO";
		const string DEFAULT_SRV = "default";
		const string DIRECT_SRV = "direct";

		/// <summary>
		/// Bindable server row: address and port are kept as text, and Type is a label chosen by
		/// isDefault, which only SetType changes.
		/// </summary>
		sealed class P2Server : INotifyPropertyChanged
		{
			public string Type
			{
				get
				{
					return isDefault ? "Дефолтный" : "Директный";
				}
			}

			public string Value
			{
				get
				{
					return Address + ":" + port;
				}
				set
				{
					var values = value.Split(':');
					if (values.Length == 2)
					{
						Address = values[0];
						port = values[1];
					}
					else
					{
						Address = "0.0.0.0";
						port = "0";
					}
				}
			}
			public string Address { get; set; }

			public string Port
			{
				get
				{
					return port;
				}
				set
				{
					int x;
					// Non-numeric or negative text becomes "0" and larger numbers are clamped, so
					// "70000" gives "65535"; the change is announced on every set, even with the
					// same text.
					if (int.TryParse(value, out x) && x >= 0)
					{
						if (x > 0xFFFF) port = 0xFFFF.ToString();
						else port = x.ToString();
					}
					else port = "0";
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("Port"));
				}
			}

			bool isDefault = false;
			string port;

			public event PropertyChangedEventHandler PropertyChanged;
			public void SetType(bool isDefault)
			{
				if (this.isDefault != isDefault)
				{
					this.isDefault = isDefault;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("Type"));
				}
			}

			public P2Server()
			{
				Address = "194.247.133.25";
				port = "4001";
			}
			public P2Server(string value)
			{
				Value = value;
			}
		}

		P2Server defaultServer;
		ObservableCollection<P2Server> srvList;

		QScalp.IniFile iniFile;

		/// <summary>
		/// Only the first username and password values are used; the default key gives its first
		/// value and the direct key all of its values in order, so the default lands at index 0. On
		/// a load failure the control keeps what was read before it.
		/// </summary>
		public ConfigControl()
		{
			InitializeComponent();

			srvList = new ObservableCollection<P2Server>();
			try
			{
				// Открытие
				iniFile = new QScalp.IniFile();
				iniFile.Load(Plaza2.RouterIniFilePath);

				// Логин/пароль
				var tagValue = iniFile[AUTH_SECTION, USERNAME];
				if (tagValue != null && tagValue.Count > 0)
				{
					login.Text = tagValue[0];
				}
				tagValue = iniFile[AUTH_SECTION, PASSWORD];
				if (tagValue != null && tagValue.Count > 0)
				{
					pswd.Password = tagValue[0];
				}

				// Информация про сервера
				tagValue = iniFile[SRV_SECTION, DEFAULT_SRV];
				if (tagValue != null && tagValue.Count > 0)
				{
					srvList.Add(new P2Server(tagValue[0]));
				}
				tagValue = iniFile[SRV_SECTION, DIRECT_SRV];
				if (tagValue != null)
				{
					foreach (var v in tagValue) srvList.Add(new P2Server(v));
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Ошибка",
					MessageBoxButton.OK, MessageBoxImage.Hand,
					MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
			}
			// Attached only after the initial fill, then run once by hand with null arguments,
			// which it ignores, so the first loaded entry gets marked default.
			srvList.CollectionChanged += srvList_CollectionChanged;
			servers.ItemsSource = srvList;
			srvList_CollectionChanged(this, null);
		}

		private void srvList_CollectionChanged(object sender,
			NotifyCollectionChangedEventArgs e)
		{
			// Keeps index 0 as the only default: an empty list drops the reference, and when
			// another item moves to the front the old one is unmarked first.
			if (srvList.Count == 0)
			{
				defaultServer = null;
			}
			else if (defaultServer != srvList[0])
			{
				if (defaultServer != null) defaultServer.SetType(false);
				defaultServer = srvList[0];
				defaultServer.SetType(true);
			}
		}

		private void preset1_Click(object sender, RoutedEventArgs e)
		{
			// Clear resets defaultServer, and the first Add after it becomes the new default.
			srvList.Clear();
			srvList.Add(new P2Server("194.247.133.25:4001"));
			srvList.Add(new P2Server("194.247.133.20:4001"));
			srvList.Add(new P2Server("194.247.133.26:4003"));
			srvList.Add(new P2Server("194.247.133.27:4004"));
		}

		private void preset2_Click(object sender, RoutedEventArgs e)
		{
			srvList.Clear();
			srvList.Add(new P2Server("192.168.157.25:4001"));
			srvList.Add(new P2Server("192.168.157.26:4003"));
			srvList.Add(new P2Server("194.247.133.20:4001"));
			srvList.Add(new P2Server("192.168.157.27:4004"));
		}

		private void preset3_Click(object sender, RoutedEventArgs e)
		{
			srvList.Clear();
			srvList.Add(new P2Server("192.200.208.25:4001"));
			srvList.Add(new P2Server("192.200.208.26:4003"));
			srvList.Add(new P2Server("192.200.208.20:4001"));
			srvList.Add(new P2Server("192.200.208.27:4004"));
		}

		private void preset4_Click(object sender, RoutedEventArgs e)
		{
			srvList.Clear();
			srvList.Add(new P2Server("91.208.232.246:3001"));
		}

		private void preset5_Click(object sender, RoutedEventArgs e)
		{
			srvList.Clear();
			srvList.Add(new P2Server("194.247.133.16:4001"));
		}

		private void preset6_Click(object sender, RoutedEventArgs e)
		{
			// Appends without clearing, so the entry is direct unless the list was empty.
			srvList.Add(new P2Server("194.247.133.25:4101"));
		}

		private void preset7_Click(object sender, RoutedEventArgs e)
		{
			srvList.Add(new P2Server("194.247.133.10:4001"));
		}

		private void clearServers_Click(object sender, RoutedEventArgs e)
		{
			srvList.Clear();
		}

		/// <summary>
		/// Index 0 goes under the default key and the rest, shifted down by one, under the direct
		/// key; an empty list writes null to both. Login and password are always written as single
		/// values.
		/// </summary>
		public void Apply()
		{
			try
			{
				string[] servers, direct;
				if (srvList.Count > 0)
				{
					servers = new string[] { srvList[0].Value };
					direct = new string[srvList.Count - 1];
					for (int i = 1; i < srvList.Count; i++)
						direct[i - 1] = srvList[i].Value;
				}
				else
				{
					direct = null;
					servers = null;
				}
				iniFile[SRV_SECTION, DEFAULT_SRV] = servers;
				iniFile[SRV_SECTION, DIRECT_SRV] = direct;
				iniFile[AUTH_SECTION, USERNAME] = new string[] { login.Text };
				iniFile[AUTH_SECTION, PASSWORD] = new string[] { pswd.Password };

				iniFile.Save(Plaza2.RouterIniFilePath);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Ошибка",
					MessageBoxButton.OK, MessageBoxImage.Hand,
					MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
			}
		}
	}
}
