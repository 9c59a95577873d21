/*
 * Every property reads Settings on each get and falls back to a fixed default when nothing is
 * stored. Each setter writes Settings through Set and then raises PropertyChanged, so the view
 * model keeps no copy of these values. AllDeviceList is the one member held only in memory.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BelmeVo;
using Telerik.Windows.Controls;

namespace Sierra2.Shared.UI
{
	/// <summary>
	/// The window's size, state, skin, font colour and profile, each kept in Settings under its
	/// own name, and the devices the backend found.
	/// </summary>
	public class CommonViewModel : ViewModelBase
	{
		public ObservableCollection<DeviceViewModel> AllDeviceList { get; } = new ObservableCollection<DeviceViewModel>();

		/// <summary>
		/// The name is both the Settings key and the property name that is raised, so the two must
		/// stay equal.
		/// </summary>
		private void Set(string name, object value)
		{
			Settings.Set(name, value);
			OnPropertyChanged(name);
		}

		public double WinHeight
		{
			get { return Settings.Get("WinHeight", 720.0); }
			set { Set("WinHeight", value); }
		}

		public double WinWidth
		{
			get { return Settings.Get("WinWidth", 1280.0); }
			set { Set("WinWidth", value); }
		}

		public double WinTop
		{
			get { return Settings.Get("WinTop", 100.0); }
			set { Set("WinTop", value); }
		}

		public double WinLeft
		{
			get { return Settings.Get("WinLeft", 100.0); }
			set { Set("WinLeft", value); }
		}

		public WindowState WinState
		{
			get
			{
				WindowState state;
				// The enum is written through Set and read back as text. Text that names no
				// WindowState falls back to Normal.
				return System.Enum.TryParse(Settings.Get("WinState", "Normal"), out state) ? state : WindowState.Normal;
			}
			set { Set("WinState", value); }
		}

		public string SkinPath
		{
			get { return Settings.Get("SkinPath", "Skins/ElmetecDark.xaml"); }
			set { Set("SkinPath", value); }
		}

		public Color FontColor
		{
			get { return (Color)ColorConverter.ConvertFromString(Settings.Get("FontColor", "#FFFFFFFF")); }
			// Stored as "#AARRGGBB" text. For example, opaque white is "#FFFFFFFF", which the
			// getter parses back with ColorConverter.
			set { Set("FontColor", value.ToString(CultureInfo.InvariantCulture)); }
		}

		/// <summary>
		/// Null until a profile has been saved.
		/// </summary>
		public string CurrentProfile
		{
			get
			{
				string name = Settings.Get("CurrentProfile", "");
				return name == "" ? null : name;
			}
			// Null is stored as "", and the getter turns "" back into null.
			set { Set("CurrentProfile", value ?? ""); }
		}
	}
}
