using System.Globalization;
using System.Linq;
using BelmeVo;

namespace Sierra2.Shared.UI
{
	/// <summary>
	/// Saves the current profile: skin and font colour under Profiles\name, and each device's
	/// settings through Device.Save.
	/// </summary>
	public class Profiles
	{
		/// <summary>
		/// Set when a skin or font colour changed since the last save.
		/// </summary>
		public static bool IsDirty = false;

		/// <summary>
		/// Keeps letters, digits, spaces, '-' and '_', so the name is a plain Settings key; null
		/// gives "".
		/// </summary>
		public static string CleanName(string name)
		{
			return new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
		}

		/// <summary>
		/// Saves under name, or under CurrentProfile when name is null.
		/// </summary>
		public void Save(string name)
		{
			CommonViewModel vm = SharedUIMain.Inst.CommonVM;
			name = name ?? vm.CurrentProfile;
			if (string.IsNullOrEmpty(name))
			{
				return;
			}

			Settings.Set("Profiles\\" + name + "\\SkinPath", vm.SkinPath);
			Settings.Set("Profiles\\" + name + "\\FontColor", vm.FontColor.ToString(CultureInfo.InvariantCulture));
			foreach (DeviceViewModel device in vm.AllDeviceList)
			{
				device.Device.Save();
			}
			vm.CurrentProfile = name;
			IsDirty = false;
		}
	}

	public static class SelectedCulture
	{
		/// <summary>
		/// The UI culture kept in Settings, else the current one.
		/// </summary>
		public static CultureInfo ReadReg()
		{
			string name = Settings.Get("Culture", "");
			return name == "" ? CultureInfo.CurrentUICulture : new CultureInfo(name);
		}
	}
}
