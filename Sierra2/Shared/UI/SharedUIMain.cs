using System;
using System.Linq;
using System.Windows;
using BelmeVo;
using Telerik.Windows.Controls;

namespace Sierra2.Shared.UI
{
	/// <summary>
	/// The UI's shared state: the view model kept in Settings, the profile manager, the event
	/// aggregator, and the backend host that runs the plug-ins Program loaded.
	/// </summary>
	public class SharedUIMain
	{
		public static readonly SharedUIMain Inst = new SharedUIMain();
		public static bool IsInit = false;
		public static EventAggregator EventAggr = new EventAggregator();

		public CommonViewModel CommonVM { get; private set; }
		public Profiles ProfileManager { get; private set; }
		public BackendHost Host { get; private set; }

		public void Init()
		{
			CommonVM = new CommonViewModel();
			ProfileManager = new Profiles();

			var plugIns = Program.Assemblies.Values.SelectMany(a => a.GetTypes())
				.Where(t => t.IsSubclassOf(typeof(BackendPlugIn)) && !t.IsAbstract)
				.Select(t => (BackendPlugIn)Activator.CreateInstance(t));
			Host = new BackendHost(plugIns);
			Host.DeviceEvent += e =>
			{
				if (e.Reason == BackendPlugIn.EventArgs.UpdateReason.New)
				{
					Application.Current.Dispatcher.BeginInvoke((Action)(() => CommonVM.AllDeviceList.Add(new DeviceViewModel(e.Device))));
				}
			};
			Host.Start();
		}
	}

	/// <summary>
	/// One device as the UI shows it; BGColor is its icon's highlight.
	/// </summary>
	public class DeviceViewModel : ViewModelBase
	{
		private System.Windows.Media.Color bgColor = System.Windows.Media.Colors.Black;

		public DeviceViewModel(Device device)
		{
			Device = device;
		}

		public Device Device { get; private set; }

		public System.Windows.Media.Color BGColor
		{
			get { return bgColor; }
			set
			{
				bgColor = value;
				OnPropertyChanged("BGColor");
			}
		}
	}

	public static class SmartDispatcher
	{
		public static bool isExiting = false;
	}
}
